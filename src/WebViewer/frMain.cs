/*
 * Runs as a tray icon and reacts to events from the library's ECL4 controller. When an adapter
 * named "RNDIS Gadget" comes up, its profile is made Private and it gets the static address
 * IpRNDIS/24. When that address appears, a DHCP pool is started from the next address, and device
 * discovery begins on it. When a device is found, it opens in a browser if the controller's
 * IsNormUI check passes; otherwise a balloon error is shown. A menu toggle starts or stops
 * discovery on every known address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ecl4.connect
{
    public class frMain : System.Windows.Forms.Form
    {
        lib.ecl4.connect.Services.ECL4Factory _factory;
        /// <summary>
        /// Compared as a string with na.Address.ToString(), so it must stay in canonical dotted
        /// form or the RNDIS address will never match.
        /// </summary>
        readonly string IpRNDIS = "192.168.111.1";            
        lib.ecl4.connect.Interfaces.IEcl4Controller _controller;
        /// <summary>
        /// Set by the menu toggle. When true, every address that comes up later also gets device
        /// discovery, not just the RNDIS one.
        /// </summary>
        bool _netScan = false;

        Microsoft.Extensions.DependencyInjection.ServiceProvider _sp;
        Microsoft.Extensions.Logging.ILogger _logger;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.NotifyIcon niTray;
        private System.Windows.Forms.ContextMenuStrip cmMain;
        private System.Windows.Forms.ToolStripSeparator sep1;
        private System.Windows.Forms.ToolStripMenuItem miLabel;
        private System.Windows.Forms.ToolStripMenuItem miExit;
        private System.ComponentModel.BackgroundWorker bgwMain;
        private System.Windows.Forms.ToolStripMenuItem smiNetDiscovery;

        /// <summary>
        /// Handlers are attached before StartNetworkDiscovery so that no event raised once
        /// discovery runs goes unhandled. Requires _sp and _logger to be set already.
        /// </summary>
        void InitBL()
        {
            _factory = lib.ecl4.connect.Services.ECL4Factory.Instance.Set(_sp.GetService<ILoggerFactory>());
            _controller = _factory.GetEcl4Controller();

            _controller.UpAdapter += TryUpNetAdapter;
            _controller.DownAdapter += DownNetAdapter;
            _controller.UpIPAdress += UpIPAdress;
            _controller.DownIPAdress += DownIPAdress;

            _controller.UpDevice += UpDevice;
            _controller.DownDevice += DownDevice;

            _controller.AssignedIP += AssignedIP;

            _controller.StartNetworkDiscovery(1000);
            _logger.LogInformation("Network discovery started");

        }

        private void AssignedIP(lib.ecl4.connect.Models.NetworkAddress na, string ipAdd, string macId)
        {
            _logger.LogInformation("Assigned ip {0} [selfIP {1}] for device {2}", ipAdd, na.Address, macId);
        }

        private void UpDevice(lib.ecl4.connect.Models.NetworkAddress na, System.Net.IPAddress foundIP, string type)
        {
            _logger.LogInformation("Device up {0}: {1}[{2}]", type, foundIP, na.Address);
            // A found device opens in a browser only if IsNormUI accepts it; otherwise the user
            // sees Error.Code1.
            if (_controller.IsNormUI(foundIP))
            {
                StartBrouser(foundIP);
                return;
            }
            Notify(Notifications.Error.Code1);

        }

        /// <summary>
        /// Looks under HKLM\SOFTWARE\Clients\StartMenuInternet for a registered Chrome, then Edge,
        /// and uses the first one found. If neither is registered, the URL is handed to
        /// Process.Start for the system's default handler.
        /// </summary>
        static void StartBrouser(System.Net.IPAddress foundIP)
        {
            var browsers = new string[] { "Chrome", "Edge" };
            var regPath = @"SOFTWARE\Clients\StartMenuInternet";

            var brouserSubKeys = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath).GetSubKeyNames();
            foreach (var name in browsers)
            {
                if (StartInBrowser(foundIP, regPath, brouserSubKeys, name))
                    return;
            }
            System.Diagnostics.Process.Start("http://" + foundIP.ToString());
        }

        /// <summary>
        /// Picks the first subkey whose name contains the browser name and returns false only when
        /// there is none. Otherwise it reads the default value of that key's shell\open\command and
        /// starts it with the device URL as argument.
        /// </summary>
        private static bool StartInBrowser(System.Net.IPAddress foundIP, string regPath, string[] brouserSubKeys, string name)
        {
            var commandPath = @"shell\open\command";
            var keyname = brouserSubKeys.FirstOrDefault(f => f.Contains(name));
            if (keyname == null)
                return false;

            // Path.Combine is used here to join registry key names with backslashes.
            regPath = Path.Combine(regPath, keyname, commandPath);
            var browserCommand = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath).GetValue(null).ToString();
            System.Diagnostics.Process.Start(browserCommand, "http://" + foundIP.ToString());
            return true;
        }

        private void Notify(string message)
        {
            _logger.LogError(message);
            // The balloon is requested for 15000 ms and is titled "Ошибка" (error).
            niTray.ShowBalloonTip(15000, "Ошибка", message, ToolTipIcon.Error);
        }

        private void DownDevice(lib.ecl4.connect.Models.NetworkAddress na, System.Net.IPAddress lostIP, string type)
        {
            _logger.LogInformation("Device down {0}[{1}]", lostIP, na.Address);
        }

        private void UpIPAdress(lib.ecl4.connect.Models.NetworkAddress na)
        {
            _logger.LogInformation("IP up {0}: {1}", na.Address, na.InterfaceId);

            // With the network toggle on, any new address gets device discovery, not only the
            // RNDIS address.
            if (this._netScan)
                _controller.StartEcl4Discovery(na);

            if (na.Address.ToString() != IpRNDIS)
                return;

            _logger.LogInformation("IP hook {0}: {1}", na.Address, na.InterfaceId);
            var pool = new lib.ecl4.connect.Services.DhcpPool(Helpers.IPHelper.GetNextIpAddress(na.Address, 1), null, null);

            _controller.StartDhcp(na, pool);
            _controller.StartEcl4Discovery(na);

        }

        private void DownIPAdress(lib.ecl4.connect.Models.NetworkAddress na)
        {
            _logger.LogInformation("IP down {0}: {1}", na.Address, na.InterfaceId);
        }

        /// <summary>
        /// Catches and logs any failure in adapter setup, so exceptions do not escape into the
        /// controller's event call.
        /// </summary>
        private void TryUpNetAdapter(lib.ecl4.connect.Models.NetworkAdapter na)
        {
            try
            {
                UpNetAdapter(na);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "TryUpNetAdapter error " + na.InterfaceName);
            }
        }

        private void UpNetAdapter(lib.ecl4.connect.Models.NetworkAdapter na)
        {
            _logger.LogInformation("Adapter up {0}: {1}", na.AdapterName, na.InterfaceName);

            // Only adapters whose AdapterName contains "RNDIS Gadget" are configured. The profile
            // category is set before the static address is added.
            if (na.AdapterName.Contains("RNDIS Gadget"))
            {
                _logger.LogInformation("Adapter is RNDIS");
                TrySetPrivateIfNeed(na);

                _logger.LogInformation("Try set ip " + IpRNDIS + " for " + na.InterfaceName);
                TryAddIP(na, IpRNDIS);

                _logger.LogInformation("Adapter sets");
            }

        }

        private void DownNetAdapter(lib.ecl4.connect.Models.NetworkAdapter na)
        {
            _logger.LogInformation("Adapter down {0}: {1}", na.AdapterName, na.InterfaceName);
        }

        private void TrySetPrivateIfNeed(lib.ecl4.connect.Models.NetworkAdapter na)
        {
            try
            {
                SetPrivateIfNeed(na);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SetPrivateIfNeed error:");
            }

        }

        /// <summary>
        /// Finds the connection profile whose Id equals the adapter's Id and does nothing if there
        /// is none. Only a Public profile is switched to Private. The profile is then read again so
        /// the log shows the category actually in effect; that read can also find nothing, hence
        /// the null-conditional.
        /// </summary>
        void SetPrivateIfNeed(lib.ecl4.connect.Models.NetworkAdapter na)
        {
            var fwAdapter = Helpers.PSHelper.GetNetworkFWAdapters().Where(w => w.Id == na.Id).FirstOrDefault();
            if (fwAdapter == null)
                return;

            if (fwAdapter.NetworkCategory == lib.ecl4.connect.Enums.NetworkCategory.Public)
            {
                Helpers.PSHelper.SetNetworkCategory(na.InterfaceName, lib.ecl4.connect.Enums.NetworkCategory.Private);
            }
                fwAdapter = Helpers.PSHelper.GetNetworkFWAdapters().Where(w => w.Id == na.Id).FirstOrDefault();
            _logger.LogInformation("Adapter {0}:{1} category {2}", na.AdapterName, na.InterfaceName, fwAdapter?.NetworkCategory);
        }

        /// <summary>
        /// Tries New-NetIPAddress with a /24 prefix first and falls back to netsh only if that call
        /// throws.
        /// </summary>
        private void TryAddIP(lib.ecl4.connect.Models.NetworkAdapter na, string ip)
        {
            try
            {
                Helpers.PSHelper.TryAddIP(na.InterfaceName, ip);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "TryAddIP error:");
                TryAddIPNetSH(na, ip);
            }
        }

        void TryAddIPNetSH(lib.ecl4.connect.Models.NetworkAdapter na, string ip)
        {
            try
            {
                // Double quotes are removed because the name is wrapped in quotes inside the netsh
                // argument string.
                var interfaceName = na.InterfaceName?.Replace("\"", string.Empty);
                Process.Start("netsh", $"interface ipv4 set address name=\"{interfaceName}\" static {ip} 24");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "TryAddIPNetSH error:");
            }
        }

        /// <summary>
        /// Clears _netScan so that addresses appearing later are skipped, and stops discovery on
        /// every address known now.
        /// </summary>
        private void StopNetObcerve()
        {
            _netScan = false;
            foreach (var na in _controller.GetNetworkAdresses())
                _controller.StopEcl4Discovery(na);
        }

        /// <summary>
        /// Sets _netScan so that addresses appearing later are covered too, and starts discovery on
        /// every address known now.
        /// </summary>
        private void StartNetObserve()
        {
            _netScan = true;
            foreach (var na in _controller.GetNetworkAdresses())
                _controller.StartEcl4Discovery(na);
        }

        /// <summary>
        /// The order matters. The logger must exist and InitializeComponent must create niTray
        /// before InitBL attaches handlers that log and may call Notify.
        /// </summary>
        public frMain(Microsoft.Extensions.DependencyInjection.ServiceProvider sp)
        {
            this._sp = sp;
            _logger = sp.GetService<ILoggerFactory>().CreateLogger(this.GetType());
            InitializeComponent();
            InitBL();

        }

        ~frMain()
        {
            niTray?.Dispose();
        }


        /// <summary>
        /// Minimizing hides the form from the taskbar and leaves only the tray icon.
        /// </summary>
        private void frMain_Resize(object sender, EventArgs e)
        {
            if (WindowState == System.Windows.Forms.FormWindowState.Minimized)
            {
                this.Hide();
                niTray.Visible = true;
            }
        }

        private void miExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The form starts minimized and is hidden on load, so the app lives only in the tray.
        /// </summary>
        private void frMain_Load(object sender, EventArgs e)
        {
            niTray.Visible = true;
            this.Hide();
            this.Visible = false;
        }

        private void bgwMain_DoWork(object sender, DoWorkEventArgs e)
        {

        }

        /// <summary>
        /// CheckOnClick makes each click flip Checked, which raises this handler and starts or
        /// stops discovery.
        /// </summary>
        private void smiNetDiscovery_CheckedChanged(object sender, EventArgs e)
        {
            if (smiNetDiscovery.Checked)
                StartNetObserve();
            else
                StopNetObcerve();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                niTray.Dispose(); // Mono's NotifyIcon(IContainer) does not join the container
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the tray icon and its context menu, which holds a label, a separator, the
        /// "Искать в сети" (search the network) toggle, and "Выход" (exit). Both components are
        /// registered in the components container.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frMain));
            this.niTray = new System.Windows.Forms.NotifyIcon(this.components);
            this.cmMain = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.miLabel = new System.Windows.Forms.ToolStripMenuItem();
            this.sep1 = new System.Windows.Forms.ToolStripSeparator();
            this.smiNetDiscovery = new System.Windows.Forms.ToolStripMenuItem();
            this.miExit = new System.Windows.Forms.ToolStripMenuItem();
            this.bgwMain = new System.ComponentModel.BackgroundWorker();
            this.cmMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // niTray
            // 
            this.niTray.ContextMenuStrip = this.cmMain;
            this.niTray.Icon = ((System.Drawing.Icon)(resources.GetObject("niTray.Icon")));
            this.niTray.Text = "WebViewer";
            this.niTray.Visible = true;
            // 
            // cmMain
            // 
            this.cmMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miLabel,
            this.sep1,
            this.smiNetDiscovery,
            this.miExit});
            this.cmMain.Name = "cmMain";
            this.cmMain.Size = new System.Drawing.Size(149, 76);
            // 
            // miLabel
            // 
            this.miLabel.Name = "miLabel";
            this.miLabel.Size = new System.Drawing.Size(148, 22);
            this.miLabel.Text = "WebViewer";
            // 
            // sep1
            // 
            this.sep1.Name = "sep1";
            this.sep1.Size = new System.Drawing.Size(145, 6);
            // 
            // smiNetDiscovery
            // 
            this.smiNetDiscovery.CheckOnClick = true;
            this.smiNetDiscovery.Name = "smiNetDiscovery";
            this.smiNetDiscovery.Size = new System.Drawing.Size(148, 22);
            this.smiNetDiscovery.Text = "Искать в сети";
            this.smiNetDiscovery.CheckedChanged += new System.EventHandler(this.smiNetDiscovery_CheckedChanged);
            // 
            // miExit
            // 
            this.miExit.Name = "miExit";
            this.miExit.Size = new System.Drawing.Size(148, 22);
            this.miExit.Text = "Выход";
            this.miExit.Click += new System.EventHandler(this.miExit_Click);
            // 
            // bgwMain
            // 
            this.bgwMain.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgwMain_DoWork);
            // 
            // frMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frMain";
            this.Text = "WebViewer";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.frMain_Load);
            this.Resize += new System.EventHandler(this.frMain_Resize);
            this.cmMain.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
