/*
 * Wraps one UDP socket. Listen binds it with broadcast allowed and starts a background thread that
 * hands each datagram and its sender to the callback. SendData uses the socket Listen creates, so
 * Initilize and Listen come first. Dispose closes the socket, which breaks the blocked receive.
 */
#region using

using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using lib.ecl4.connect.Interfaces;
using Microsoft.Extensions.Logging;

#endregion

namespace lib.ecl4.connect.Services
{
    public class UDPService : IInitilize<UDPService>, IDisposable
    {
        private ILogger _logger;
        private UdpClient _udp;
        private Action<byte[], IPEndPoint> _callback;
        /// <summary>
        /// Volatile so the receive thread sees the flag that Dispose sets.
        /// </summary>
        private volatile bool _disposed;

        public UDPService Initilize(ILoggerFactory lf)
        {
            _logger = lf?.CreateLogger(GetType().FullName);
            return this;
        }

        public UDPService Listen(IPEndPoint listen, Action<byte[], IPEndPoint> callback)
        {
            _callback = callback;
            _udp = new UdpClient(listen) { EnableBroadcast = true };
            new Thread(Receive) { IsBackground = true, Name = "udp " + listen }.Start();
            return this;
        }

        public void SendData(IPEndPoint ep, byte[] data)
        {
            _udp.Send(data, data.Length, ep);
        }

        public void Dispose()
        {
            // The flag is set before closing, so the receive error the close causes ends the loop
            // instead of looping on.
            _disposed = true;
            _udp?.Close();
        }

        private void Receive()
        {
            while (!_disposed)
            {
                IPEndPoint from = null;
                byte[] data;
                try
                {
                    data = _udp.Receive(ref from);
                }
                catch (Exception)
                {
                    // A failed receive is retried, unless the loop condition then sees the
                    // disposed flag.
                    continue;
                }
                try
                {
                    _callback(data, from);
                }
                catch (Exception ex)
                {
                    // A throwing callback is only logged; receiving goes on with the next
                    // datagram.
                    _logger?.LogError(ex, "udp data from {0}", from);
                }
            }
        }
    }
}
