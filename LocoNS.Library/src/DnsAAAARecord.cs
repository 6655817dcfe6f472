/*
 * Wraps the data of an AAAA resource record as an IPv6 address, keeping the raw bytes in the base
 * record and giving the address text through ToString.
 */
using System;
using System.Net;


namespace LocoNS
{
    // See https://datatracker.ietf.org/doc/html/rfc3596#section-2.2
    internal sealed class DnsAAAARecord : DnsRecord
    {
        internal DnsAAAARecord(byte[] bytes)
            :base(bytes)
        {
            // Any length other than 16 bytes throws before Address is set.
            if (bytes.Length != 16)
            {
                throw new ArgumentOutOfRangeException(nameof(bytes), "Invalid IPv6 address length.");
            }
            Address = new IPAddress(bytes);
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
