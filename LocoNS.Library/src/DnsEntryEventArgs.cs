using System;
using System.Net;


namespace LocoNS
{
    /// <summary>
    /// Represents the DNS entry.
    /// </summary>
    internal sealed class DnsEntryEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DnsEntryEventArgs"/> class.
        /// </summary>
        /// <param name="domainName">Domain name</param>
        /// <param name="address">IP address.</param>
        public DnsEntryEventArgs(string domainName, IPAddress address)
        {
            DomainName = domainName;
            Address = address;
        }

        #region Properties
        /// <summary>
        /// Gets the domain name.
        /// </summary>
        public string DomainName { get; }

        /// <summary>
        /// Gets the IP address.
        /// </summary>
        public IPAddress Address { get; }
        #endregion
    }
}
