/*
 * Lists DNS response codes 0 to 3 and Refused at 5; 4 has no member.
 */
namespace LocoNS;

internal enum DnsResponseCode
{
    NoError,
    FormatError,
    ServerFailure,
    NameError,
    Refused = 5,
}
