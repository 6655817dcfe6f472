/*
 * Lists DNS resource record classes, from IN at 1 through HS at 4.
 */
namespace LocoNS;

internal enum DnsResourceClass
{
    IN = 1,
    CS,
    CH,
    HS
}
