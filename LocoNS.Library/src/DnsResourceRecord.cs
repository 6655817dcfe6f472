/*
 * Holds one resource record, parsed or built for a reply: owner name, type, cache-flush bit, class
 * without that bit, signed TTL, and the typed data that DnsMessage writes back as the record data.
 */
namespace LocoNS
{
    internal sealed class DnsResourceRecord
    {
        internal DnsResourceRecord(string domainName, DnsResourceType type, bool cacheFlush, DnsResourceClass @class, int ttl, DnsRecord data)
        {
            DomainName = domainName;
            Type = type;
            CacheFlush = cacheFlush;
            Class = @class;
            TimeToLive = ttl;
            Data = data;
        }

        #region Properties
        public string DomainName { get; }
        public DnsResourceType Type { get; }
        public bool CacheFlush { get; }
        public DnsResourceClass Class { get; }
        public int TimeToLive { get; }
        public DnsRecord Data { get; }
        #endregion
    }
}
