/*
 * Drives the controller's DHCP server over loopback with hand-built client messages and checks the
 * replies byte by byte. Each test instance owns a controller, a client socket on port 68 and a
 * queue that AssignedIP fills; Dispose releases both, so the next test can bind port 68 again. Ask
 * builds a 240-byte header plus options, sends it and parses the reply's options into a
 * dictionary. The tests cover offers and acks, pool exhaustion and the limits of DhcpPool.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using lib.ecl4.connect.Interfaces;
using lib.ecl4.connect.Models;
using lib.ecl4.connect.Services;
using Xunit;

namespace WebViewer.Tests
{
    /// <summary>DHCP server on 127.0.0.1:67; replies go to 255.255.255.255:68 and come back over lo.</summary>
    public class DhcpTests : IDisposable
    {
        readonly LogCapture _log = new LogCapture();
        readonly IEcl4Controller _controller;
        readonly UdpClient _client = new UdpClient(new IPEndPoint(IPAddress.Any, 68));
        readonly IPEndPoint _server = new IPEndPoint(IPAddress.Loopback, 67);
        readonly ConcurrentQueue<string> _assigned = new ConcurrentQueue<string>();
        /// <summary>
        /// Incremented before each send, so every message has a fresh transaction id that the reply
        /// must echo.
        /// </summary>
        uint _xid = 0x1000;

        public DhcpTests()
        {
            _controller = ECL4Factory.Instance.Set(_log.Factory()).GetEcl4Controller();
            _controller.AssignedIP += (na, ip, mac) => _assigned.Enqueue(na.Address + " " + ip + " " + mac);
            // A 2 s timeout turns a missing reply into a SocketException, which Ask maps to null.
            _client.Client.ReceiveTimeout = 2000;
        }

        public void Dispose()
        {
            ((IDisposable)_controller).Dispose();
            _client.Close();
        }

        void Start(IPAddress stop)
        {
            var na = new NetworkAddress { Address = IPAddress.Loopback, Mask = IPAddress.Parse("255.0.0.0"), InterfaceId = "lo", IsUp = true };
            _controller.StartDhcp(na, new DhcpPool(IPAddress.Parse("127.0.0.2"), stop));
        }

        /// <summary>Sends one message for hardware address 0A:00:00:00:00:mac, with or without a parameter request list; returns the reply's yiaddr, or null without reply.</summary>
        string Ask(byte type, byte mac, byte replyType, int lease, bool requestList = true)
        {
            var xid = ++_xid;
            var m = new byte[240];
            // Op 1 is a request, htype 1 is Ethernet, and hlen 6 is the number of hardware-address
            // bytes.
            m[0] = 1; m[1] = 1; m[2] = 6;
            // BitConverter writes host byte order, and the reply check reads it back the same way,
            // so only an exact echo is tested.
            BitConverter.GetBytes(xid).CopyTo(m, 4);
            // The hardware address starts at byte 28: first byte 0x0A, sixth byte mac. Mac 1 gives
            // the server text 0A0000000001.
            m[28] = 0x0A; m[33] = mac;
            // The magic cookie fills bytes 236 to 239, so options start at 240.
            new byte[] { 99, 130, 83, 99 }.CopyTo(m, 236);
            // Option 53 carries the message type, option 55 asks for mask, router, name server and
            // log server, and 255 ends the options.
            m = m.Concat(new byte[] { 53, 1, type }).Concat(requestList ? new byte[] { 55, 4, 1, 3, 6, 7 } : new byte[0]).Concat(new byte[] { 255 }).ToArray();
            _client.Send(m, m.Length, _server);

            byte[] r;
            try
            {
                IPEndPoint from = null;
                r = _client.Receive(ref from);
            }
            catch (SocketException)
            {
                return null;
            }
            var o = new Dictionary<int, byte[]>();
            // Walks tag, length, value triples from 240 to the end tag; for example, 53,1,2 stores
            // o[53] = {2} and moves i on by 3.
            for (var i = 240; r[i] != 255; i += r[i + 1] + 2)
                o[r[i]] = r.Skip(i + 2).Take(r[i + 1]).ToArray();

            // Op 2 marks a reply.
            Assert.Equal(2, r[0]);
            Assert.Equal(xid, BitConverter.ToUInt32(r, 4));
            Assert.Equal(new[] { replyType }, o[53]);
            Assert.Equal(new byte[] { 127, 0, 0, 1 }, o[54]);
            if (requestList)
            {
                Assert.Equal(new byte[] { 255, 0, 0, 0 }, o[1]);
                Assert.Equal(new byte[] { 0, 0, 0, 0 }, o[7]);
            }
            // Option 51 is a big-endian lease in seconds; the calls below expect 5 on offers and
            // 2000 on acks.
            Assert.Equal(lease, (o[51][0] << 24) | (o[51][1] << 16) | (o[51][2] << 8) | o[51][3]);
            // The offered or acknowledged address, yiaddr, sits in bytes 16 to 19.
            return new IPAddress(r.Skip(16).Take(4).ToArray()).ToString();
        }

        [Fact]
        public void DiscoverGetsOfferAndRequestGetsAck()
        {
            Start(null);

            Assert.Equal("127.0.0.2", Ask(1, 1, 2, 5));
            Assert.Equal("127.0.0.2", Ask(3, 1, 5, 2000));
            Assert.Equal("127.0.0.3", Ask(1, 2, 2, 5));
            Assert.Equal("127.0.0.2", Ask(3, 1, 5, 2000));
            Assert.Equal("127.0.0.2", Ask(3, 1, 5, 2000, false));

            // Only the three acks raise AssignedIP, each naming the serving address, the address
            // given and the hex hardware address.
            LogCapture.WaitFor(() => _assigned.Count == 3);
            Assert.Equal(Enumerable.Repeat("127.0.0.1 127.0.0.2 0A0000000001", 3), _assigned);
        }

        [Fact]
        public void EmptyPoolGetsNoReplyButKnownClientKeepsItsAddress()
        {
            Start(IPAddress.Parse("127.0.0.3"));

            Assert.Equal("127.0.0.2", Ask(1, 1, 2, 5));
            // The second client finds the pool empty: no reply, and the log records the overflow.
            Assert.Null(Ask(1, 2, 2, 5));
            Assert.True(_log.Has("dhcp pool overflow"));
            // A client that already holds an address is still acked.
            Assert.Equal("127.0.0.2", Ask(3, 1, 5, 2000));
        }

        [Fact]
        public void PoolStopsAtItsStopAddressOrTheTopOfItsMask()
        {
            var byStop = new DhcpPool(IPAddress.Parse("10.1.2.3"), IPAddress.Parse("10.1.2.5"));
            Assert.Equal(new[] { "10.1.2.3", "10.1.2.4", null }, new[] { byStop.GetNextIP(), byStop.GetNextIP(), byStop.GetNextIP() }.Select(ip => ip?.ToString()));

            var byMask = new DhcpPool(IPAddress.Parse("10.1.2.253"));
            // Without a stop, .253 and .254 come out, then null instead of .255.
            Assert.Equal(new[] { "10.1.2.253", "10.1.2.254", null }, new[] { byMask.GetNextIP(), byMask.GetNextIP(), byMask.GetNextIP() }.Select(ip => ip?.ToString()));
        }
    }
}
