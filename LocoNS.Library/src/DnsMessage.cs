/*
 * Parses and serializes DNS messages in the RFC 1035 wire layout, including the mDNS use of the
 * class field's top bit. FromBytes reads the 12-byte header, then walks the question, answer,
 * authority and additional sections in that order with one shared offset and one reused
 * StringBuilder, expanding compressed names on the way. Parsed messages are immutable.
 * CreateAnswer turns a query into a response that carries only answer records, and ToBytes writes
 * the header, the sections and uncompressed names back out through a per-thread buffer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading;


namespace LocoNS
{
    // See https://tools.ietf.org/html/rfc1035#section-4.1
    internal sealed class DnsMessage
    {
        #region Static builders
        /// <summary>
        /// Initializes a new instance of the <see cref="DnsMessage" /> class from bytes.
        /// </summary>
        /// <param name="data">The bytes.</param>
        /// <exception cref="ArgumentOutOfRangeException">Data is too short.</exception>
        public static DnsMessage FromBytes(Span<byte> data)
        {
            // The fixed header is 12 bytes: an identifier, two flag bytes and four 16-bit section
            // counts, all big-endian.
            if (data.Length < 12) 
            {
                throw new ArgumentOutOfRangeException(nameof(data), "Data is too short.");
            }

            // Byte 2 holds QR, the 4-bit opcode, AA, TC and RD, and byte 3 holds RA and the 4-bit
            // response code; the three bits between them are ignored. A clear QR bit means a
            // query. Example: byte 2 = 0x84 gives a response with opcode 0 and AA set.
            ushort identifier = (ushort)((data[0] << 8) | data[1]);
            bool isQuery = (data[2] & 0b1000_0000) == 0;
            DnsOpCode opCode = (DnsOpCode)((data[2] & 0b0111_1000) >> 3);
            bool isAuth = (data[2] & 0b0000_0100) != 0;
            bool isTrunc = (data[2] & 0b0000_0010) != 0;
            bool isRecDes = (data[2] & 0b0000_0001)  != 0;
            bool isRecAvail = (data[3] & 0b1000_0000) != 0;
            DnsResponseCode respCode = (DnsResponseCode)(data[3] & 0b0000_1111);
            ushort questionCount = (ushort)((data[4] << 8) | data[5]);
            ushort answerCount = (ushort)((data[6] << 8) | data[7]);
            ushort authorityCount = (ushort)((data[8] << 8) | data[9]);
            ushort additionalCount = (ushort)((data[10] << 8) | data[11]);

            StringBuilder sbName = new();
            // The sections follow the header directly, and each parser advances offset past what
            // it consumed, so they must run in this order.
            int offset = 12;
            var questionRecords = ParseQuestionRecord(data, questionCount, sbName, ref offset);
            var answerRecords = ParseResourceRecord(data, answerCount, sbName, ref offset);
            var authorityRecords = ParseResourceRecord(data, authorityCount, sbName, ref offset);
            var additionalRecords = ParseResourceRecord(data, additionalCount, sbName, ref offset);
            // Bytes left over after the last declared record reject the packet. Counts that claim
            // more records than exist run past the end instead and throw from the span indexer or
            // Slice.
            if (offset != data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(data), "Packet not fully parsed.");
            }

            // AsReadOnly wraps the lists so callers cannot change the sections.
            return new DnsMessage(identifier, isQuery, opCode, isAuth, isTrunc, isRecDes, isRecAvail, respCode, questionRecords.AsReadOnly(), answerRecords.AsReadOnly(), authorityRecords.AsReadOnly(), additionalRecords.AsReadOnly());
        }

        /// <summary>
        /// Reads count questions, each a name, a 16-bit type and a 16-bit class whose top bit is
        /// the unicast-response flag. Example: class bytes 0x80 0x01 give unicast true and class 1.
        /// </summary>
        private static List<DnsQuestionRecord> ParseQuestionRecord(Span<byte> data, int count, StringBuilder sbName, ref int offset)
        {
            List<DnsQuestionRecord> ret = new(count);
            for (int i = 0; i < count; ++i)
            {
                // sbName is shared across all records, so it is cleared before each name and
                // copied out with ToString before the next record.
                sbName.Clear();
                ParseName(data, sbName, ref offset);
                DnsQuestionType type = (DnsQuestionType)((data[offset + 0] << 8) | data[offset + 1]);
                offset += 2;
                bool unicast = (data[offset] & 0b1000_0000) != 0;
                DnsQuestionClass klass = (DnsQuestionClass)(((data[offset] & 0b0111_1111) << 8) | data[offset + 1]);
                offset += 2;
                ret.Add(new DnsQuestionRecord(sbName.ToString(), type, unicast, klass));
            }

            return ret;
        }

        /// <summary>
        /// Reads count resource records: a name, the type, the class with cache-flush in its top
        /// bit, a 32-bit TTL, a 16-bit data length, then that many data bytes.
        /// </summary>
        private static List<DnsResourceRecord> ParseResourceRecord(Span<byte> data, int count, StringBuilder sbName, ref int offset)
        {
            List<DnsResourceRecord> ret = new(count);
            for (int i = 0; i < count; ++i)
            {
                sbName.Clear();
                ParseName(data, sbName, ref offset);
                DnsResourceType type = (DnsResourceType)((data[offset + 0] << 8) | data[offset + 1]);
                offset += 2;
                bool cacheFlush = (data[offset] & 0b1000_0000) != 0;
                DnsResourceClass klass = (DnsResourceClass)(((data[offset] & 0b0111_1111) << 8) | data[offset + 1]);
                offset += 2;
                // The TTL is assembled into a signed int, so a wire value with its top bit set
                // comes out negative.
                int ttl = (data[offset + 0] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
                offset += 4;
                ushort len = (ushort)((data[offset + 0] << 8) | data[offset + 1]);
                offset += 2;
                var recordData = data.Slice(offset, len); // zero-copy
                offset += len;
                // ToArray copies the slice, so each DnsRecord owns its bytes apart from the packet
                // buffer. Create picks the typed record here, and A or AAAA data of the wrong
                // length throws.
                ret.Add(new DnsResourceRecord(sbName.ToString(), type, cacheFlush, klass, ttl, DnsRecord.Create(recordData.ToArray(), type)));
            }

            return ret;
        }

        /// <summary>
        /// Appends a possibly compressed name to sbName with a dot after each label and leaves
        /// offset just past the name. Example: 04 h o s t 05 l o c a l 00 yields host.local. and
        /// advances 12 bytes.
        /// </summary>
        private static void ParseName(Span<byte> data, StringBuilder sbName, ref int offset)
        {
            int start = offset;
            while (true)
            {
                var flag = data[offset];
                // If either of the two top bits is set, the label loop ends and this byte is read
                // as the start of a two-byte pointer.
                if ((flag & 0xc0) != 0)
                    break;

                offset++;
                // A zero length byte is the root label and ends an uncompressed name.
                if (flag == 0x00)
                    return;

                var label = data.Slice(offset, flag);
                offset += flag;
                var strLabel = Encoding.UTF8.GetString(label);
                sbName.Append(strLabel);
                sbName.Append('.');
            }

            // The pointer is the low 14 bits of two bytes, an absolute offset into the message.
            // Example: C0 0C points to offset 12, the first byte after the header.
            var refOffset = ((data[offset] & 0x3F) << 8) + data[offset + 1];
            // The target must lie before the start of this name, so each jump moves strictly
            // backward and a chain of pointers cannot loop forever.
            if (refOffset >= start)
            {
                throw new ArgumentOutOfRangeException(nameof(data), "Name pointer must refer to an earlier position.");
            }
            // The recursion works on a copy of the pointer value, so offset stays on the pointer
            // and the next line skips its two bytes. A pointer always ends the name.
            ParseName(data, sbName, ref refOffset);
            offset += 2;
        }
        #endregion


        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="DnsMessage" /> class.
        /// </summary>
        /// <param name="identifier">The transaction identifier.</param>
        /// <param name="isQuery">Is this message a query (or response).</param>
        /// <param name="opCode">Operation Code.</param>
        /// <param name="isAuthoritativeAnswer">Is this an authoritative answer.</param>
        /// <param name="isTruncated">Is this message truncated by transport limits.</param>
        /// <param name="isRecursionDesired">Is a recursive query desired by the client.</param>
        /// <param name="isRecursionAvailable">Is recursion available.</param>
        /// <param name="responseCode">Response Code.</param>
        /// <param name="questions">Question records.</param>
        /// <param name="answerRecords">Answer records.</param>
        /// <param name="authorityRecords">Authority records.</param>
        /// <param name="additionalRecords">Additional records.</param>
        private DnsMessage(
            ushort identifier,
            bool isQuery,
            DnsOpCode opCode,
            bool isAuthoritativeAnswer,
            bool isTruncated,
            bool isRecursionDesired,
            bool isRecursionAvailable,
            DnsResponseCode responseCode,
            ReadOnlyCollection<DnsQuestionRecord> questions,
            ReadOnlyCollection<DnsResourceRecord> answerRecords,
            ReadOnlyCollection<DnsResourceRecord> authorityRecords,
            ReadOnlyCollection<DnsResourceRecord> additionalRecords)
        {
            Identifier = identifier;
            IsQuery = isQuery;
            OpCode = opCode;
            IsAuthoritativeAnswer = isAuthoritativeAnswer;
            IsTruncated = isTruncated;
            IsRecursionDesired = isRecursionDesired;
            IsRecursionAvailable = isRecursionAvailable;
            ResponseCode = responseCode;
            Questions = questions;
            AnswerRecords = answerRecords;
            AuthorityRecords = authorityRecords;
            AdditionalRecords = additionalRecords;
        }
        #endregion


        #region Properties
        /// <summary>
        /// Gets the identifier. This is a 16-bit value for coordinating query/response pairs.
        /// </summary>
        public ushort Identifier { get; }

        /// <summary>
        /// Gets a value indicating whether this message is a query.
        /// </summary>
        public bool IsQuery { get; }

        /// <summary>
        /// Gets the operation code (<see cref="DnsOpCode"/>).
        /// </summary>
        public DnsOpCode OpCode { get; }

        /// <summary>
        /// Gets a value indicating whether this message is an authoritative answer.
        /// </summary>
        public bool IsAuthoritativeAnswer { get; }

        /// <summary>
        /// Gets a value indicating whether this message is truncated.
        /// </summary>
        public bool IsTruncated { get; }

        /// <summary>
        /// Gets a value indicating whether recursion is desired.
        /// </summary>
        public bool IsRecursionDesired { get; }

        /// <summary>
        /// Gets a value indicating whether recursion is available.
        /// </summary>
        public bool IsRecursionAvailable { get; }

        /// <summary>
        /// Gets the response code (<see cref="DnsResponseCode"/>).
        /// </summary>
        public DnsResponseCode ResponseCode { get; }

        /// <summary>
        /// Gets the question records.
        /// </summary>
        public IReadOnlyList<DnsQuestionRecord> Questions { get; }

        /// <summary>
        /// Gets the answer records.
        /// </summary>
        public IReadOnlyList<DnsResourceRecord> AnswerRecords { get; }

        /// <summary>
        /// Gets the authority records.
        /// </summary>
        public IReadOnlyList<DnsResourceRecord> AuthorityRecords { get; }

        /// <summary>
        /// Gets the additional records.
        /// </summary>
        public IReadOnlyList<DnsResourceRecord> AdditionalRecords { get; }
        #endregion


        #region Methods
        /// <summary>
        /// Creates an answer.
        /// </summary>
        /// <param name="answerRecords">list of answer records.</param>
        /// <param name="isAuthoritative">Mark this answer as coming from an authoritative source.</param>
        /// <exception cref="InvalidOperationException">Only queries can create an answer.</exception>
        public DnsMessage CreateAnswer(ReadOnlyCollection<DnsResourceRecord> answerRecords, bool isAuthoritative = false)
        {
            if (!IsQuery)
            {
                throw new InvalidOperationException("Only queries can create an answer.");
            }

            // The reply keeps the query's Identifier and OpCode so the asker can match it. It
            // clears TC, RD and RA, reports NoError, and carries no questions, authority or
            // additional records.
            return new DnsMessage(
                Identifier,
                false,               // a response
                OpCode,              // same as query
                isAuthoritative,
                false,
                false,
                false,
                DnsResponseCode.NoError,
                NoDnsQuestionRecord, // no records
                answerRecords,
                NoDnsResourceRecord, // no records
                NoDnsResourceRecord  // no records
                );
        }

        public byte[] ToBytes()
        {
            // Each thread reuses its own list with an initial capacity of 4096, so calls on
            // different threads do not share a buffer. The list must be cleared first because it
            // still holds the previous message.
            var bytes = ToBytesBuffer.Value!;
            bytes.Clear();
            bytes.Add((byte)(Identifier >> 8));
            bytes.Add((byte)(Identifier & 0xFF));

            // The flag layout mirrors parsing: QR in bit 7, the opcode in bits 3-6, then AA, TC
            // and RD. Example: a response with opcode 0 and AA set gives 0x84.
            byte flags = (byte)(IsQuery ? 0x00 : 0x80);
            flags |= (byte)((byte)OpCode << 3);
            flags |= (byte)(IsAuthoritativeAnswer ? 0x04 : 0x00);
            flags |= (byte)(IsTruncated ? 0x02 : 0x00);
            flags |= (byte)(IsRecursionDesired ? 0x01 : 0x00);
            bytes.Add(flags);

            byte flags2 = (byte)(IsRecursionAvailable ? 0x80 : 0x00);
            // The response code fills the low four bits, and bits 4-6 stay zero.
            flags2 |= (byte)ResponseCode;
            bytes.Add(flags2);

            // Counts are written big-endian, high byte first.
            bytes.Add((byte)(Questions.Count >> 8));
            bytes.Add((byte)(Questions.Count & 0xFF));
            bytes.Add((byte)(AnswerRecords.Count >> 8));
            bytes.Add((byte)(AnswerRecords.Count & 0xFF));
            bytes.Add((byte)(AuthorityRecords.Count >> 8));
            bytes.Add((byte)(AuthorityRecords.Count & 0xFF));
            bytes.Add((byte)(AdditionalRecords.Count >> 8));
            bytes.Add((byte)(AdditionalRecords.Count & 0xFF));

            foreach (DnsQuestionRecord question in Questions)
            {
                AppendQuestionBytes(bytes, question);
            }

            foreach (DnsResourceRecord answer in AnswerRecords)
            {
                AppendResourceBytes(bytes, answer);
            }

            foreach (DnsResourceRecord authority in AuthorityRecords)
            {
                AppendResourceBytes(bytes, authority);
            }

            foreach (DnsResourceRecord additional in AdditionalRecords)
            {
                AppendResourceBytes(bytes, additional);
            }

            // ToArray copies the buffer, so the returned array stays valid after the next call on
            // this thread reuses the list.
            return bytes.ToArray();
        }

        /// <summary>
        /// Writes the question's name, then its type and class as big-endian 16-bit values.
        /// </summary>
        private static void AppendQuestionBytes(List<byte> bytes, DnsQuestionRecord question)
        {
            AppendNameBytes(bytes, question.DomainName);
            bytes.Add((byte)(((int)question.Type) >> 8));
            bytes.Add((byte)(((int)question.Type) & 0xFF));
            bytes.Add((byte)(((int)question.Class) >> 8));
            bytes.Add((byte)(((int)question.Class) & 0xFF));
        }

        private static void AppendResourceBytes(List<byte> bytes, DnsResourceRecord resource)
        {
            AppendNameBytes(bytes, resource.DomainName);
            bytes.Add((byte)(((int)resource.Type) >> 8));
            bytes.Add((byte)(((int)resource.Type) & 0xFF));
            // The cache-flush flag is ORed into the top bit of the class's high byte, the reverse
            // of the parse step.
            bytes.Add((byte)((((int)resource.Class) >> 8) | (byte)(resource.CacheFlush ? 0x80 : 0x00)));
            bytes.Add((byte)(((int)resource.Class) & 0xFF));
            bytes.Add((byte)(resource.TimeToLive >> 24));
            bytes.Add((byte)(resource.TimeToLive >> 16));
            bytes.Add((byte)(resource.TimeToLive >> 8));
            bytes.Add((byte)(resource.TimeToLive & 0xFF));

            // GetRawBytes returns a copy of the stored data. Its length is written as the 16-bit
            // data length ahead of the bytes.
            byte[] data = resource.Data.GetRawBytes();
            bytes.Add((byte)(data.Length >> 8));
            bytes.Add((byte)(data.Length & 0xFF));
            bytes.AddRange(data);
        }

        /// <summary>
        /// Writes each dot-separated label with a length prefix and uses no compression. A fully
        /// qualified name such as host.local. splits into host, local and an empty last label, and
        /// that empty label writes the zero byte that ends the name.
        /// </summary>
        private static void AppendNameBytes(List<byte> bytes, string name)
        {
            string[] labels = name.Split('.');
            foreach (string label in labels)
            {
                var labelBytes = Encoding.UTF8.GetBytes(label);
                // Labels over 63 bytes throw, since larger lengths would set the pointer bits that
                // parsing checks.
                if (labelBytes.Length > 0x3F)
                {
                    throw new ArgumentOutOfRangeException(nameof(name), $"Label '{label}' in '{name}' too long.");
                }

                bytes.Add((byte)labelBytes.Length);
                bytes.AddRange(labelBytes);
            }
        }
        #endregion

        /// <summary>
        /// Shared empty sections for CreateAnswer; because they are read-only wrappers, every reply
        /// can reuse them.
        /// </summary>
        private static readonly ReadOnlyCollection<DnsQuestionRecord> NoDnsQuestionRecord = new(new List<DnsQuestionRecord>());
        private static readonly ReadOnlyCollection<DnsResourceRecord> NoDnsResourceRecord = new(new List<DnsResourceRecord>());
        private static readonly ThreadLocal<List<byte>> ToBytesBuffer = new(() => new List<byte>(4096));
    }
}
