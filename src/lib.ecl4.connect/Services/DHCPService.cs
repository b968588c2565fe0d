/*
 * Runs a small DHCP server for each observed local network address. Each address gets a UDP
 * listener on port 67. Its packets are parsed, sorted by the message-type option, and routed
 * through the Announced and Request events to handlers that pick an address and broadcast an offer
 * or acknowledgement to port 68. Addresses come first from a per-address list of known MAC
 * bindings and otherwise from that address's pool. Listeners start and stop as the network control
 * service reports an address going up or down. Initilize must run before observers are added,
 * because it creates the observer list and wires the default handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using lib.ecl4.connect.Delegates;
using lib.ecl4.connect.Enums;
using lib.ecl4.connect.Helpers;
using lib.ecl4.connect.Models;
using lib.ecl4.connect.Interfaces;
using Microsoft.Extensions.Logging;

namespace lib.ecl4.connect.Services
{
    internal class DHCPService : IInitilize<DHCPService>, INetObserver<DHCPService, IDhcpPool>, IDisposable
    {
        /// <summary>
        /// Copied into each reply's ServerName data, which CreateOptionStruct sends as the
        /// DomainName option when the client requests that option.
        /// </summary>
        public static readonly string DHCP_NAME = "ECL4 control dhcp";
        public static readonly IPAddress SEND_BR = IPAddress.Broadcast;
        /// <summary>
        /// One entry per observed local address, holding that address's listener, pool and MAC
        /// bindings. It stays null until Initilize creates it.
        /// </summary>
        private List<NADhcp> _obcervers;
        private INetControl _ncs = null;
        private ILogger _logger;
        /// <summary>
        /// Standard DHCP ports: the server listens on 67, and replies go to clients on 68.
        /// </summary>
        const int LISTEN_PORT = 67;
        const int SEND_PORT = 68;
        /// <summary>
        /// Raised by OnDataRecieved for DISCOVER and REQUEST packets; Initilize subscribes
        /// AnnouncedControl and RequestControl to these two events.
        /// </summary>
        public event AnnouncedEventHandler Announced;
        public event RequestEventHandler Request;
        /// <summary>
        /// Raised by RequestControl after an acknowledgement is sent, with the address, the
        /// assigned IP and the MAC.
        /// </summary>
        public event AssignedEventHandler Assigned;
        private IPEndPoint GetListenEP(NetworkAddress na)
        {
            return new IPEndPoint(na.Address, LISTEN_PORT);
        }
        /// <summary>
        /// Every reply goes to the limited broadcast address on the client port, whatever the
        /// client's current address.
        /// </summary>
        private IPEndPoint sendEP { get; } = new IPEndPoint(SEND_BR, SEND_PORT);

        public DHCPService()
        {
        }
        /// <summary>
        /// Unhooks Update from the network control service and disposes every observer, which
        /// closes its listener, before dropping the list.
        /// </summary>
        public void Dispose()
        {
            if (_ncs != null)
            {
                _ncs.UpIPAdress -= Update;
                _ncs.DownIPAdress -= Update;
            }
            if (_obcervers != null)
                foreach (var o in _obcervers)
                    o.Dispose();
            _obcervers = null;
            _logger = null;
        }
        ~DHCPService()
        {
            Dispose();
        }
        /// <summary>
        /// Must be called before AddObserver or Update. It creates the observer list and subscribes
        /// the two default handlers that OnDataRecieved reaches through the events.
        /// </summary>
        public DHCPService Initilize(ILoggerFactory lf)
        {
            _logger = lf.CreateLogger(GetType());
            _obcervers = new List<NADhcp>();
            Announced += AnnouncedControl;
            Request += RequestControl;
            return this;
        }

        /// <summary>
        /// Registers an address only once; a second call with the same address keeps the first
        /// pool. Update then starts or stops the listener only when the stored up state differs
        /// from na's.
        /// </summary>
        public DHCPService AddObserver(NetworkAddress na, IDhcpPool pool)
        {
            lock (this)
            {
                if (!_obcervers.Any(o => o.Address == na.Address))
                    _obcervers.Add(new NADhcp { DhcpPool = pool }.Clone(na));
                Update(na);
            }
            return this;
        }
        /// <summary>
        /// Disposes matching observers first, closing their listeners, then removes them from the
        /// list.
        /// </summary>
        public DHCPService RemoveObserver(NetworkAddress na)
        {
            _obcervers.Where(n => n.Address == na.Address).ToList().ForEach(n => n.Dispose());
            _obcervers.RemoveAll(n => n.Address == na.Address);
            return this;
        }
        /// <summary>
        /// Up and down notifications both go to Update, which tells them apart by na.IsUp.
        /// </summary>
        public DHCPService SetNetControlService(INetControl nc)
        {
            _ncs = nc;
            nc.UpIPAdress += Update;
            nc.DownIPAdress += Update;
            return this;
        }
        /// <summary>
        /// Addresses that were never added as observers are ignored.
        /// </summary>
        public void Update(NetworkAddress na)
        {
            var n = _obcervers.Where(w => w.Address == na.Address).FirstOrDefault();
            if (n == null) return;
            Update(n, na);
        }
        private void Update(NADhcp n, NetworkAddress na)
        {
            // Acts only on a change of state, so repeated up notifications don't restart the
            // listener.
            if (n.IsUp == na.IsUp) return;
            n.IsUp = na.IsUp;
            if (na.IsUp)
                StartDHCPServer(n);
            else
                StopDHCPServer(n);
        }

        /// <summary>
        /// Closes any previous listener before binding a new one on the address's port 67. Each
        /// received datagram is passed to OnDataRecieved together with this observer, and the
        /// sender's endpoint is ignored. A failure is only logged and leaves UDP null, so no
        /// replies can be sent for this address.
        /// </summary>
        public void StartDHCPServer(NADhcp na)
        {
            try
            {
                StopDHCPServer(na);
                na.UDP = ECL4Factory.Instance.GetUDPService(GetListenEP(na), (DData, RIpEndPoint) => OnDataRecieved(na, DData));
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex.Message);
            }
        }
        private void StopDHCPServer(NADhcp n)
        {
            // Does nothing when there is no listener, so StartDHCPServer can call it
            // unconditionally.
            if (n.UDP == null) return;
            n.UDP.Dispose();
            n.UDP = null;
        }
        /// <summary>
        /// Answers a DHCPDISCOVER with a DHCPOFFER that carries a 5-second lease. The router, log
        /// server and DNS fields are filled with 0.0.0.0.
        /// </summary>
        private void AnnouncedControl(NetworkAddress na, DhcpModel d_DHCP, string MacId)
        {
            string reqIP = GetIPAdd(na, MacId);
            d_DHCP.dData.IPAddr = reqIP;
            d_DHCP.dData.SubMask = na.Mask.ToString();
            d_DHCP.dData.LeaseTime = 5;
            d_DHCP.dData.ServerName = DHCP_NAME;
            d_DHCP.dData.MyIP = na.Address.ToString();
            d_DHCP.dData.RouterIP = "0.0.0.0";
            d_DHCP.dData.LogServerIP = "0.0.0.0";
            d_DHCP.dData.DomainIP = "0.0.0.0";
            SendDHCPMessage(na, DHCPMsgType.DHCPOFFER, d_DHCP);
            _logger.LogInformation("IP requested for Mac: " + MacId);
        }
        /// <summary>
        /// Returns the address already bound to this MAC. Otherwise it takes the next address from
        /// the pool and binds it, so a client gets the same address in its offer and in its
        /// acknowledgement. Bindings are only ever added. Returns null when na is not an NADhcp. It
        /// throws when the pool returns null; OnDataRecieved catches and logs that, so the client
        /// gets no reply.
        /// </summary>
        private string GetIPAdd(NetworkAddress na, string MacId)
        {
            var nadhcp = na as NADhcp;
            if (nadhcp == null) return null;
            var ip = nadhcp.KnownList.Where(kv => kv.MacId == MacId).Select(s=>s.Address).FirstOrDefault();
            if (ip != null)
                return ip.ToString();
            ip = nadhcp.DhcpPool.GetNextIP();
            if (ip == null)
                throw new Exception("dhcp pool overflow");
            nadhcp.KnownList.Add(new KnownDevice{MacId = MacId, Address = ip});
            return ip.ToString();
        }


        /// <summary>
        /// Answers a DHCPREQUEST with a DHCPACK and a 2000-second lease, then raises Assigned. The
        /// address the client asked for is not read; the MAC binding alone decides.
        /// </summary>
        private void RequestControl(NetworkAddress na, DhcpModel d_DHCP, string MacId)
        {
            string reqIP = GetIPAdd(na, MacId);
            d_DHCP.dData.IPAddr = reqIP;
            d_DHCP.dData.SubMask = na.Mask.ToString();
            d_DHCP.dData.LeaseTime = 2000;
            d_DHCP.dData.ServerName = DHCP_NAME;
            d_DHCP.dData.MyIP = na.Address.ToString();
            d_DHCP.dData.RouterIP = "0.0.0.0";
            d_DHCP.dData.LogServerIP = "0.0.0.0";
            d_DHCP.dData.DomainIP = "0.0.0.0";
            SendDHCPMessage(na, DHCPMsgType.DHCPACK, d_DHCP);
            _logger.LogInformation("IP " + d_DHCP.dData.IPAddr + " Assigned to Mac: " + MacId);
            Assigned(na, reqIP, MacId);
        }
        /// <summary>
        /// Walks the received option bytes, which are laid out as code, length, data, looking for
        /// the given code. Example: for options 53,1,1,55,3,1,3,6 and code 55, index 0 holds 53;
        /// its length 1 advances the index by 2, and the loop increment brings it to 3. There 55
        /// matches, so bytes 1,3,6 are returned. Returns null when the code isn't found or when an
        /// exception has been logged.
        /// </summary>
        private byte[] GetOptionData(DHCPOptionEnum DHCPTyp, DhcpModel d_DHCP)
        {
            int optionStart = 0;
            byte optionLen = 0;
            byte[] optData;
            try
            {
                optionStart = (int)DHCPTyp;
                for (int optCount = 0; optCount < d_DHCP.dStruct.D_options.Length; optCount++)
                {
                    if (d_DHCP.dStruct.D_options[optCount] == optionStart)
                    {
                        optionLen = d_DHCP.dStruct.D_options[optCount + 1];
                        optData = new byte[optionLen];
                        Array.Copy(d_DHCP.dStruct.D_options, optCount + 2, optData, 0, optionLen);
                        return optData;
                    }
                    optionLen = d_DHCP.dStruct.D_options[optCount + 1];
                    optCount += optionLen + 1;
                }
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex.Message);
            }
            finally
            {
                optData = null;
            }
            return null;
        }
        /// <summary>
        /// Reads option 53, the message type. Returns the value 0 when the option is absent or
        /// can't be read.
        /// </summary>
        public DHCPMsgType GetMsgType(DhcpModel d_DHCP)
        {
            try
            {
                byte[] OP = GetOptionData(DHCPOptionEnum.DHCPMessageTYPE, d_DHCP);
                if (OP != null)
                    return (DHCPMsgType)OP[0];
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex.Message);
            }
            return (DHCPMsgType)0;
        }

        /// <summary>
        /// Entry point for each datagram on an observer's listener. The MAC string is built from
        /// the first hlen bytes of chaddr. Only DISCOVER and REQUEST are answered; every other
        /// type, and any parse or handler exception, ends here with at most a log line.
        /// </summary>
        public void OnDataRecieved(NADhcp na, byte[] DData)
        {
            try
            {
                DhcpModel d_DHCP = new DhcpModel().Read(DData);
                DHCPMsgType msgType = GetMsgType(d_DHCP);
                string MacId = d_DHCP.dStruct.D_chaddr.ByteToString(d_DHCP.dStruct.D_hlen);

                switch (msgType)
                {
                    case DHCPMsgType.DHCPDISCOVER:
                        Announced(na, d_DHCP, MacId);
                        break;
                    case DHCPMsgType.DHCPREQUEST:
                        Request(na, d_DHCP, MacId);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex.Message);
            }
        }
        /// <summary>
        /// Uses na's own listener when na is an NADhcp; otherwise it looks up the observer with the
        /// same address. With no listener, nothing is sent. The request is turned into the reply in
        /// place: op 2 marks a BOOTP reply, yiaddr carries the chosen address, and the options are
        /// rebuilt. Header fields such as xid and chaddr keep the request's values. If IPAddr is
        /// null, Parse throws and the failure is only logged.
        /// </summary>
        public void SendDHCPMessage(NetworkAddress na, DHCPMsgType msgType, DhcpModel d_DHCP)
        {
            var nadhcp = na as NADhcp;
            var udp = nadhcp != null ? nadhcp.UDP :
                _obcervers
                    .Where(w => w.Address == na.Address)
                    .Select(s => s.UDP)
                    .FirstOrDefault();
            if (udp == null) return;
            try
            {
                d_DHCP.dStruct.D_op = 0x02;
                //Send to broadcast
                d_DHCP.dStruct.D_yiaddr = IPAddress.Parse(d_DHCP.dData.IPAddr).GetAddressBytes();
                CreateOptionStruct(ref d_DHCP, msgType);
                byte[] sendDataDHCP = BuildDataStructure(d_DHCP.dStruct);
                udp?.SendData(sendEP, sendDataDHCP);
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex.Message);
            }
        }
        /// <summary>
        /// Builds the reply's option list from scratch, so the client's Parameter Request List has
        /// to be read before D_options is cleared. Message type and server identifier come first.
        /// Then each requested option this code can fill follows, in the client's order; NetBIOS
        /// and codes without a case are skipped.
        /// </summary>
        private void CreateOptionStruct(ref DhcpModel d_DHCP, DHCPMsgType OptionReplyMsg)
        {
            byte[] optParamReqList;
            byte[] tData;
            byte[] optionData;
            try
            {
                optParamReqList = GetOptionData(DHCPOptionEnum.ParameterRequestList, d_DHCP);
                d_DHCP.dStruct.D_options = null;

                //Add the Option Elements from the Parameter Request List
                //Options are added for the request
                CreateOptionElement(DHCPOptionEnum.DHCPMessageTYPE, new byte[] { (byte)OptionReplyMsg }, ref d_DHCP.dStruct.D_options);
                byte[] localIP = IPAddress.Parse(d_DHCP.dData.MyIP).GetAddressBytes();
                CreateOptionElement(DHCPOptionEnum.ServerIdentifier, localIP, ref d_DHCP.dStruct.D_options);
                //check the other option requested
                foreach (byte option in optParamReqList ?? new byte[0])
                {

                    tData = null;
                    switch ((DHCPOptionEnum)option)
                    {
                        case DHCPOptionEnum.SubnetMask:
                            tData = IPAddress.Parse(d_DHCP.dData.SubMask).GetAddressBytes();
                            break;

                        case DHCPOptionEnum.Router:
                            tData = IPAddress.Parse(d_DHCP.dData.RouterIP).GetAddressBytes();
                            break;

                        case DHCPOptionEnum.DomainNameServer:
                            tData = IPAddress.Parse(d_DHCP.dData.DomainIP).GetAddressBytes();
                            break;

                        case DHCPOptionEnum.DomainName:
                            tData = System.Text.Encoding.ASCII.GetBytes(d_DHCP.dData.ServerName);
                            break;

                        case DHCPOptionEnum.ServerIdentifier:
                            tData = IPAddress.Parse(d_DHCP.dData.MyIP).GetAddressBytes();
                            break;

                        case DHCPOptionEnum.LogServer:
                            tData = IPAddress.Parse(d_DHCP.dData.LogServerIP).GetAddressBytes();
                            break;
                        case DHCPOptionEnum.NetBIOSoverTCPIPNameServer:
                            break;
                    }

                    if (tData != null)
                        CreateOptionElement((DHCPOptionEnum)option, tData, ref d_DHCP.dStruct.D_options);
                }

                //Options for the Lease Server configuration
                optionData = new byte[4];
                // Lease time in network byte order: 2000 is 0x000007D0, which gives bytes 00 00 07
                // D0. The same four bytes are sent for lease, renewal T1 and rebinding T2.
                optionData[3] = (byte)(d_DHCP.dData.LeaseTime);
                optionData[2] = (byte)(d_DHCP.dData.LeaseTime >> 8);
                optionData[1] = (byte)(d_DHCP.dData.LeaseTime >> 16);
                optionData[0] = (byte)(d_DHCP.dData.LeaseTime >> 24);
                CreateOptionElement(DHCPOptionEnum.IPAddressLeaseTime, optionData, ref d_DHCP.dStruct.D_options);
                CreateOptionElement(DHCPOptionEnum.RenewalTimeValue_T1, optionData, ref d_DHCP.dStruct.D_options);
                CreateOptionElement(DHCPOptionEnum.RebindingTimeValue_T2, optionData, ref d_DHCP.dStruct.D_options);

                //Add a "End" element to the options, we are done adding options
                Array.Resize(ref d_DHCP.dStruct.D_options, d_DHCP.dStruct.D_options.Length + 1);
                // Writes end option 255 into the byte just added by the resize.
                Array.Copy(new byte[] { 0xff }, 0,
                    d_DHCP.dStruct.D_options, d_DHCP.dStruct.D_options.Length - 1, 1);

                return;
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex.Message);
            }
            finally
            {
                optParamReqList = null;
                tData = null;
                optionData = null;
            }
    }
        /// <summary>
        /// Appends one code, length, data element to AddtoMe, creating the array when it is null.
        /// The length byte is DataToAdd.Length cast to byte.
        /// </summary>
        private void CreateOptionElement(DHCPOptionEnum Code, byte[] DataToAdd, ref byte[] AddtoMe)
        {
            try
            {
                byte[] DatToAddTmp = new byte[DataToAdd.Length + 2];
                DatToAddTmp[0] = (byte)Code;
                DatToAddTmp[1] = (byte)(DataToAdd.Length);
                Array.Copy(DataToAdd, 0, DatToAddTmp, 2, DataToAdd.Length);
                if (AddtoMe == null)
                    Array.Resize(ref AddtoMe, DatToAddTmp.Length);
                else
                    Array.Resize(ref AddtoMe, AddtoMe.Length + DatToAddTmp.Length);
                Array.Copy(DatToAddTmp, 0, AddtoMe, AddtoMe.Length - DatToAddTmp.Length, DatToAddTmp.Length);
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex.Message);
            }
        }
        /// <summary>
        /// Serializes the fixed BOOTP header fields in wire order, then the magic cookie and the
        /// options. Each field array is copied as it is, so its size must already match the wire
        /// format.
        /// </summary>
        private byte[] BuildDataStructure(DhcpModel.DhcpStruct dStruct)
        {
            byte[] bytTmp;
            try
            {
                bytTmp = new byte[0];
                AddOptionElement(new byte[] { dStruct.D_op }, ref bytTmp);
                AddOptionElement(new byte[] { dStruct.D_htype }, ref bytTmp);
                AddOptionElement(new byte[] { dStruct.D_hlen }, ref bytTmp);
                AddOptionElement(new byte[] { dStruct.D_hops }, ref bytTmp);
                AddOptionElement(dStruct.D_xid, ref bytTmp);
                AddOptionElement(dStruct.D_secs, ref bytTmp);
                AddOptionElement(dStruct.D_flags, ref bytTmp);
                AddOptionElement(dStruct.D_ciaddr, ref bytTmp);
                AddOptionElement(dStruct.D_yiaddr, ref bytTmp);
                AddOptionElement(dStruct.D_siaddr, ref bytTmp);
                AddOptionElement(dStruct.D_giaddr, ref bytTmp);
                AddOptionElement(dStruct.D_chaddr, ref bytTmp);
                AddOptionElement(dStruct.D_sname, ref bytTmp);
                AddOptionElement(dStruct.D_file, ref bytTmp);
                AddOptionElement(dStruct.M_Cookie, ref bytTmp);
                AddOptionElement(dStruct.D_options, ref bytTmp);
                return bytTmp;
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex.Message);
                return null;
            }
            finally
            {
                bytTmp = null;
            }
        }
        /// <summary>
        /// Plain byte concatenation despite the name: it grows TargetArray and copies FromValue to
        /// its end, with no code or length prefix.
        /// </summary>
        private void AddOptionElement(byte[] FromValue, ref byte[] TargetArray)
        {
            try
            {
                if (TargetArray != null)
                    Array.Resize(ref TargetArray, TargetArray.Length + FromValue.Length);
                else
                    Array.Resize(ref TargetArray, FromValue.Length);
                Array.Copy(FromValue, 0, TargetArray, TargetArray.Length - FromValue.Length, FromValue.Length);
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex.Message);
            }
        }

    }
    /// <summary>
    /// Per-address DHCP state: the listener, the pool that addresses come from, and the MAC
    /// bindings handed out so far.
    /// </summary>
    internal class NADhcp : NetworkAddress, IDisposable
    {
        public UDPService UDP { get; set; }
        public IDhcpPool DhcpPool { get; set; }
        public void Dispose()
        {
            UDP?.Dispose();
        }
        /// <summary>
        /// MAC-to-address bindings. GetIPAdd only adds to this list, so a client keeps its address
        /// for as long as the observer lives.
        /// </summary>
        public List<KnownDevice> KnownList { get; } = new List<KnownDevice>();

    }
    internal class KnownDevice
    {
        public string MacId { get; set; }
        public IPAddress Address { get; set; }
    }

}
