/*
 * Lists DNS question classes: IN is 1 through HS at 4, and Any is 255.
 */
namespace LocoNS;

internal enum DnsQuestionClass
{
    IN = 1,
    CS,
    CH,
    HS,
    /* * */
    Any = 255
}
