/*
 * Lists DNS record types: A is 1 through TXT at 16, plus AAAA at 28.
 */
namespace LocoNS;

internal enum DnsResourceType
{
    A = 1,
    NS,
    MD,
    MF,
    CNAME,
    SOA,
    MB,
    MG,
    MR,
    NULL,
    WKS,
    PTR,
    HINFO,
    MINFO,
    MX,
    TXT,
    AAAA = 28,
}
