using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using lib.ecl4.connect.Interfaces;
using lib.ecl4.connect.Models;
using lib.ecl4.connect.Services;
using Xunit;

namespace WebViewer.Tests
{
    public class DiscoveryTests : IDisposable
    {
        /// <summary>
        /// The factory is a singleton, so this Set replaces the logger factory for every later
        /// getter.
        /// </summary>
        readonly IEcl4Controller _controller = ECL4Factory.Instance.Set(new LogCapture().Factory()).GetEcl4Controller();
        /// <summary>
        /// Loopback stands for the local address the probes go out from; events report it as
        /// 127.0.0.1.
        /// </summary>
        readonly NetworkAddress _na = new NetworkAddress { Address = IPAddress.Loopback, Mask = IPAddress.Parse("255.0.0.0"), InterfaceId = "lo", IsUp = true };

        public void Dispose()
        {
            ((IDisposable)_controller).Dispose();
        }

        [Fact]
        public void AnsweringDeviceGoesUpThenDownAndStopEndsTheProbes()
        {
            var probes = new ConcurrentQueue<string>();
            var up = new ConcurrentQueue<string>();
            var down = new ConcurrentQueue<string>();
            // The device thread reads these flags: clearing answer makes the device fall silent,
            // and clearing running ends the thread.
            var answer = true;
            var running = true;
            // Receive fills this with the prober's endpoint, which is reused later to send a late
            // answer.
            IPEndPoint prober = null;
            _controller.UpDevice += (na, ip, type) =>
            {
                up.Enqueue(na.Address + " " + ip + " " + type);
                // Only the first call throws, so the second UpDevice shows the receive loop
                // survived a failing handler.
                if (up.Count == 1)
                    throw new InvalidOperationException("the first handler fails");
            };
            _controller.DownDevice += (na, ip, type) => down.Enqueue(ip + " " + type);

            // A stand-in ECL4 controller: it answers each probe with its type.
            using (var device = new UdpClient(new IPEndPoint(IPAddress.Any, 12345)))
            {
                // The short timeout makes the loop recheck running every 100 ms.
                device.Client.ReceiveTimeout = 100;
                var listen = new Thread(() =>
                {
                    while (running)
                    {
                        try
                        {
                            probes.Enqueue(Encoding.ASCII.GetString(device.Receive(ref prober)));
                            if (answer)
                                device.Send(Encoding.ASCII.GetBytes("ECL4"), 4, prober);
                        }
                        catch (SocketException) { }
                    }
                });
                listen.Start();

                _controller.StartEcl4Discovery(_na);
                LogCapture.WaitFor(() => up.Count == 2);
                // The extra 1.5 s shows that no third UpDevice follows while the device keeps
                // answering.
                Thread.Sleep(1500);
                // The handler that threw did not end the receiving; after that the device is up once.
                Assert.Equal(new[] { "127.0.0.1 127.0.0.1 ECL4", "127.0.0.1 127.0.0.1 ECL4" }, up);
                // Every probe carries the same fixed ASCII payload.
                Assert.All(probes, p => Assert.Equal("0123456789ab", p));
                Assert.Empty(down);

                // Once the device stops answering, the controller must report it down once its
                // wait runs out.
                answer = false;
                LogCapture.WaitFor(() => down.Count > 0);
                // DownDevice gives the device IP and the type it answered with, without the local
                // address.
                Assert.Equal(new[] { "127.0.0.1 ECL4" }, down);

                _controller.StopEcl4Discovery(_na);
                // Lets any probe already in flight arrive before the queue is drained.
                Thread.Sleep(1100);
                while (probes.TryDequeue(out _)) { }
                // Over two seconds with no new probe shows that probing has stopped.
                Thread.Sleep(2100);
                Assert.Empty(probes);
                // The stopped discovery's socket is closed: a late answer raises nothing.
                device.Send(Encoding.ASCII.GetBytes("ECL4"), 4, prober);
                Thread.Sleep(500);
                // Still two: the late answer raised no UpDevice.
                Assert.Equal(2, up.Count);

                // The loop ends within one receive timeout, and the join finishes before the using
                // block closes the socket.
                running = false;
                listen.Join();
            }
        }

        [Fact]
        public void DeviceGoesDownWithoutAnUpDeviceHandler()
        {
            var down = new ConcurrentQueue<string>();
            // Only DownDevice has a handler; the device must still be tracked and later reported
            // down.
            _controller.DownDevice += (na, ip, type) => down.Enqueue(ip + " " + type);
            using (var device = new UdpClient(new IPEndPoint(IPAddress.Any, 12345)))
            {
                IPEndPoint from = null;
                // Long enough to catch the first probe.
                device.Client.ReceiveTimeout = 2500;
                _controller.StartEcl4Discovery(_na);
                device.Receive(ref from);
                // A single answer followed by silence, so DownDevice should arrive within
                // WaitFor's 5 s.
                device.Send(Encoding.ASCII.GetBytes("ECL4"), 4, from);
                LogCapture.WaitFor(() => down.Count > 0);
                Assert.Equal(new[] { "127.0.0.1 ECL4" }, down);
            }
        }

        [Fact]
        public void IsNormUIWaitsForThePageAndChecksItsTitle()
        {
            // Nothing listens on 127.0.0.2:80: the wait ends after its attempts.
            var unreachable = Task.Run(() => _controller.IsNormUI(IPAddress.Parse("127.0.0.2")));
            // Started before the server listens, so this call must keep trying until the page
            // appears.
            var dorrevia = Task.Run(() => _controller.IsNormUI(IPAddress.Loopback));
            // Gives the early attempts time to fail before port 80 opens.
            Thread.Sleep(1500);
            var http = new TcpListener(IPAddress.Loopback, 80);
            http.Start();
            try
            {
                Serve(http, "<html><head><title>Dorrevia</title></head><body></body></html>");
                // A 200 reply whose title matches gives true.
                Assert.True(dorrevia.Wait(10000) && dorrevia.Result);

                var other = Task.Run(() => _controller.IsNormUI(IPAddress.Loopback));
                Serve(http, "<html><head><title>Router</title></head><body></body></html>");
                // A different title gives false; written as !Wait || Result so a timeout fails the
                // test as well.
                Assert.False(!other.Wait(10000) || other.Result);

                var failing = Task.Run(() => _controller.IsNormUI(IPAddress.Loopback));
                // The right title with status 500 still gives false.
                Serve(http, "<html><head><title>Dorrevia</title></head><body></body></html>", "500 Internal Server Error");
                Assert.False(!failing.Wait(10000) || failing.Result);
                // Up to 40 s for the unreachable host's attempts to run out, after which it must
                // give false.
                Assert.False(!unreachable.Wait(40000) || unreachable.Result);
            }
            finally
            {
                // Frees port 80 even when an assertion fails.
                http.Stop();
            }
        }

        /// <summary>
        /// Accepts one connection, reads the request once without parsing it, replies with the
        /// given status and page, then closes; each IsNormUI call needs its own Serve.
        /// </summary>
        static void Serve(TcpListener http, string page, string status = "200 OK")
        {
            var accept = http.AcceptTcpClientAsync();
            Assert.True(accept.Wait(10000));
            using (var client = accept.Result)
            using (var stream = client.GetStream())
            {
                stream.Read(new byte[4096], 0, 4096);
                var body = Encoding.ASCII.GetBytes(page);
                // Content-Length and Connection: close let the client read the whole body and know
                // the reply is over.
                var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/html\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
        }

        [Fact]
        public void PortServiceGivesTheLowestFreePort()
        {
            // The cached, shared PortService, so PortMin is restored in finally for later tests.
            var ps = ECL4Factory.Instance.PortService;
            var keep = ps.PortMin;
            var taken = new List<UdpClient>();
            ps.PortMin = 51000;
            try
            {
                // Nothing is bound yet, so the answer is PortMin itself.
                Assert.Equal(51000, ps.GetUdpPort());
                taken.Add(new UdpClient(new IPEndPoint(IPAddress.Loopback, 51000)));
                Assert.Equal(51001, ps.GetUdpPort());
                taken.Add(new UdpClient(new IPEndPoint(IPAddress.Loopback, 51001)));
                // With 51003 taken but 51002 free, the lowest gap is returned, not the port after
                // the highest one taken.
                taken.Add(new UdpClient(new IPEndPoint(IPAddress.Loopback, 51003)));
                Assert.Equal(51002, ps.GetUdpPort());
            }
            finally
            {
                ps.PortMin = keep;
                taken.ForEach(u => u.Close());
            }
        }
    }
}
