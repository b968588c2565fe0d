/*
 * Holds one DHCP message. Read splits raw bytes into the fixed BOOTP header fields of dStruct and
 * returns the same instance; dData is a separate set of text values that Read does not touch. The
 * header plus the 4-byte magic cookie take 240 bytes, the same offset the tests use to walk a
 * reply's options.
 */
using System.IO;

namespace lib.ecl4.connect.Models
{
    public class DhcpModel
    {
        public DhcpStruct dStruct;
        public DhcpData dData;

        /// <summary>
        /// Parses a BOOTP/DHCP message (RFC 2131).
        /// </summary>
        public DhcpModel Read(byte[] data)
        {
            using (var br = new BinaryReader(new MemoryStream(data)))
            {
                // Op 1 is a client request and op 2 a reply; the tests send 1 and expect 2.
                dStruct.D_op = br.ReadByte();
                dStruct.D_htype = br.ReadByte();
                dStruct.D_hlen = br.ReadByte();
                dStruct.D_hops = br.ReadByte();
                dStruct.D_xid = br.ReadBytes(4);
                dStruct.D_secs = br.ReadBytes(2);
                dStruct.D_flags = br.ReadBytes(2);
                dStruct.D_ciaddr = br.ReadBytes(4);
                dStruct.D_yiaddr = br.ReadBytes(4);
                dStruct.D_siaddr = br.ReadBytes(4);
                dStruct.D_giaddr = br.ReadBytes(4);
                // The hardware address field is 16 bytes wide; only its first D_hlen bytes hold
                // the address, e.g. 6 for Ethernet.
                dStruct.D_chaddr = br.ReadBytes(16);
                dStruct.D_sname = br.ReadBytes(64);
                dStruct.D_file = br.ReadBytes(128);
                dStruct.M_Cookie = br.ReadBytes(4);
                // Everything after byte 240 is kept as raw options. A message under 240 bytes
                // makes this count negative, and ReadBytes then throws.
                dStruct.D_options = br.ReadBytes(data.Length - 240);
            }
            return this;
        }

        public struct DhcpStruct
        {
            public byte D_op;
            public byte D_htype;
            public byte D_hlen;
            public byte D_hops;
            public byte[] D_xid;
            public byte[] D_secs;
            public byte[] D_flags;
            public byte[] D_ciaddr;
            public byte[] D_yiaddr;
            public byte[] D_siaddr;
            public byte[] D_giaddr;
            public byte[] D_chaddr;
            public byte[] D_sname;
            public byte[] D_file;
            public byte[] M_Cookie;
            public byte[] D_options;
        }

        public struct DhcpData
        {
            public string IPAddr;
            public string SubMask;
            public int LeaseTime;
            public string ServerName;
            public string MyIP;
            public string RouterIP;
            public string LogServerIP;
            public string DomainIP;
        }
    }
}
