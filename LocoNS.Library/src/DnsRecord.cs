/*
 * Base record data. It keeps the raw data bytes and hands out copies through GetRawBytes. Create
 * picks the A or AAAA subclass by resource type and uses the plain base type for any other.
 */
namespace LocoNS
{
    internal class DnsRecord
    {
        private readonly byte[] Bytes;

        protected DnsRecord(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] GetRawBytes()
        {
            byte[] ret = new byte[Bytes.Length];
            System.Buffer.BlockCopy(Bytes, 0, ret, 0, ret.Length);
            return ret;
        }

        internal static DnsRecord Create(byte[] bytes, DnsResourceType type)
        {
            return type switch
            {
                DnsResourceType.A => new DnsARecord(bytes),
                DnsResourceType.AAAA => new DnsAAAARecord(bytes),
                _ => new DnsRecord(bytes),
            };
        }
    }
}
