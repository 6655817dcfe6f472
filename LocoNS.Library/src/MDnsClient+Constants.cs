using System.Net;
namespace LocoNS;

partial class MDnsClient
{
    /// <summary>
    /// One known address per address family.
    /// </summary>
    private readonly IPAddress MulticastIPv4Address = IPAddress.Parse("224.0.0.251");
    // https://www.iana.org/assignments/ipv6-multicast-addresses/ipv6-multicast-addresses.xhtml
    private readonly IPAddress MulticastIPv6Address = IPAddress.Parse("ff02::fb");

    private const int MulticastPort = 5353;
}
