/*
 * Tests the tray form frMain with a service provider whose only log sink is a LogCapture, so the
 * assertions read logged lines. Private members are reached by reflection: Member reads a field,
 * and the tests invoke TryUpNetAdapter and UpIPAdress directly with hand-made adapters and
 * addresses. Dispose stops the form's controller first, so its timers cannot run into the next
 * test, then disposes the form and the provider.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ecl4.connect;
using lib.ecl4.connect.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace WebViewer.Tests
{
    /// <summary>The tray form, built with a service provider as Program.Main builds one; needs a display (xvfb-run).</summary>
    public class TrayTests : IDisposable
    {
        readonly LogCapture _log = new LogCapture();
        readonly ServiceProvider _sp;
        readonly frMain _form;

        public TrayTests()
        {
            // ClearProviders keeps all other sinks out, and Trace level lets every line reach the
            // capture.
            _sp = new ServiceCollection()
                .AddLogging(config => config.ClearProviders().AddProvider(_log).SetMinimumLevel(LogLevel.Trace))
                .BuildServiceProvider();
            // Builds the form as the program does; construction alone starts network discovery, as
            // the first test checks in the log.
            _form = new frMain(_sp);
        }

        public void Dispose()
        {
            // The program ends with its form; here the controller's timers must stop before the next test.
            Member<IDisposable>("_controller").Dispose();
            _form.Dispose();
            _sp.Dispose();
        }

        T Member<T>(string name)
        {
            // If no such field exists, GetField returns null and this line throws.
            return (T)typeof(frMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
        }

        [Fact]
        public void StartShowsTheTrayIconAndMenuAndExitCloses()
        {
            var tray = Member<NotifyIcon>("niTray");

            // The tray icon is visible straight after construction, with 16 by 16 icons for both
            // tray and form.
            Assert.True(tray.Visible);
            Assert.Equal(new Size(16, 16), tray.Icon.Size);
            Assert.Equal(new Size(16, 16), _form.Icon.Size);
            // Only ToolStripMenuItem entries count, so separators are skipped; texts must match
            // exactly and in order.
            Assert.Equal(new[] { "WebViewer", "Искать в сети", "Выход" }, tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Select(i => i.Text));
            Assert.True(_log.Has("Network discovery started"));

            Member<ToolStripMenuItem>("miExit").PerformClick();
            // The exit item closes and disposes the form.
            Assert.True(_form.IsDisposed);
        }

        [Fact]
        public void OnlyAnRndisAdapterIsSetUp()
        {
            var upAdapter = typeof(frMain).GetMethod("TryUpNetAdapter", BindingFlags.NonPublic | BindingFlags.Instance);

            // A non-RNDIS adapter is logged as up but is not configured.
            upAdapter.Invoke(_form, new object[] { new NetworkAdapter { Id = "eth", AdapterName = "Intel Ethernet", InterfaceName = "eth0" } });
            Assert.True(_log.Has("Adapter up Intel Ethernet: eth0"));
            Assert.False(_log.Has("Adapter is RNDIS"));

            upAdapter.Invoke(_form, new object[] { new NetworkAdapter { Id = "usb", AdapterName = "Remote NDIS based Internet Sharing Device RNDIS Gadget", InterfaceName = "usb0" } });
            Assert.True(_log.Has("Adapter is RNDIS"));
            Assert.True(_log.Has("Try set ip 192.168.111.1 for usb0"));
            Assert.True(_log.Has("Adapter sets"));
        }

        [Fact]
        public void SearchInNetworkProbesEachAddressThatComesUp()
        {
            var upIPAdress = typeof(frMain).GetMethod("UpIPAdress", BindingFlags.NonPublic | BindingFlags.Instance);
            var na = new NetworkAddress { Address = IPAddress.Loopback, Mask = IPAddress.Parse("255.0.0.0"), InterfaceId = "lo", IsUp = true };
            using (var device = new UdpClient(new IPEndPoint(IPAddress.Any, 12345)))
            {
                IPEndPoint from = null;
                device.Client.ReceiveTimeout = 2500;

                // Before the search item is clicked, an address coming up is only logged: no probe
                // reaches port 12345 within 2.5 s.
                upIPAdress.Invoke(_form, new object[] { na });
                Assert.True(_log.Has("IP up 127.0.0.1: lo"));
                Assert.Throws<SocketException>(() => device.Receive(ref from));

                // Clicking the network search item turns probing on, so the same address reported
                // again is probed with the fixed payload.
                Member<ToolStripMenuItem>("smiNetDiscovery").PerformClick();
                upIPAdress.Invoke(_form, new object[] { na });
                Assert.Equal("0123456789ab", Encoding.ASCII.GetString(device.Receive(ref from)));
            }
        }
    }
}
