/*
 * Holds DNS header opcodes, numbered 0 (Query) to 2 (Status).
 */
namespace LocoNS;

internal enum DnsOpCode
{
    Query,
    InverseQuery,
    Status,
}
