/*
 * Wraps the data of an A resource record as an IP address, keeping the raw bytes in the base
 * record and giving the address text through ToString.
 */
using System;
using System.Net;


namespace LocoNS
{
    // See https://datatracker.ietf.org/doc/html/rfc1035#section-3.4.1
    internal sealed class DnsARecord : DnsRecord
    {
        internal DnsARecord(byte[] bytes)
            :base(bytes)
        {
            // A 4-byte buffer yields an IPv4 address and a 16-byte buffer an IPv6 one; any other
            // length throws.
            switch (bytes.Length)
            {
                case 4:
                case 16:
                    Address = new IPAddress(bytes);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(bytes), "Invalid IPv4 address length.");
            }
        }

        #region Properties
        public IPAddress Address { get; }
        #endregion


        #region Methods
        public override string ToString()
        {
            return Address.ToString();
        }
        #endregion
    }
}
