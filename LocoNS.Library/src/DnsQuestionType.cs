/*
 * Lists DNS query types: A is 1 through TXT at 16, AAAA is 28, and AXFR 252 through All at 255.
 */
namespace LocoNS;

internal enum DnsQuestionType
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
    /* QTypes specific */
    AXFR = 252,
    MAILB,
    MAILA,
    All
}
