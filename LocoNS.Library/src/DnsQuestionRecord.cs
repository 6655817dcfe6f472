/*
 * Holds one parsed question: the name as DnsMessage builds it with a trailing dot, the query type,
 * the unicast-response bit, and the class with that bit removed.
 */
namespace LocoNS
{
    internal sealed class DnsQuestionRecord
    {
        internal DnsQuestionRecord(string domainName, DnsQuestionType type, bool unicastRequested, DnsQuestionClass @class)
        {
            DomainName = domainName;
            Type = type;
            UnicastRequested = unicastRequested;
            Class = @class;
        }

        #region Properties
        public string DomainName { get; }
        public DnsQuestionType Type { get; }
        public bool UnicastRequested { get; }
        public DnsQuestionClass Class { get; }
        #endregion
    }
}
