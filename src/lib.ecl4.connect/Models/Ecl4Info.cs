/*
 * Last-known state of one discovered device. NoConnection turns true once more than
 * MaxWaitConnection ms have passed since LastConnetionDate: with a 3000 ms limit, a last contact
 * 3.5 s ago gives true.
 */
using System;
using System.Net;

namespace lib.ecl4.connect.Models
{
    public class Ecl4Info
    {
        public IPAddress Adress { get; set; }
        public string InterfaceId { get; set; }
        public IPAddress AdapterAdress { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// ms
        /// </summary>
        public double MaxWaitConnection { get; set; }
        public bool IsUp { get; set; }
        public DateTime LastConnetionDate { get; set; }
        public bool NoConnection => (DateTime.Now - LastConnetionDate).TotalMilliseconds > MaxWaitConnection;
    }
}
