using System.Collections.ObjectModel;
namespace LocoNS;

/// <summary>
/// Options. This type is immutable and thread-safe.
/// </summary>
public sealed partial record EngineOptions
{
    private int _defaultTtl = 90; // 1.5 minutes (in seconds)
    /// <summary>Gets the initial (default) TTL used when an answer's TTL has not been set.</summary>
    /// <remarks>This is a multicast DNS query suggested (and maximum) TTL; the default is 1.5 minutes.</remarks>
    public int DefaultTtl
    {
        get => _defaultTtl;
        init
        {
            if (value > 0)
            {
                _defaultTtl = value;
            }
        }
    }

    private ReadOnlyCollection<System.Net.IPAddress> _ipList =
                                                          new([System.Net.IPAddress.Any, System.Net.IPAddress.IPv6Any]);
    /// <summary>
    /// Gets the list of IP addresses.
    /// </summary>
    /// <remarks>The default is any IPv4 and any IPv6 address; the value must not be null.</remarks>
    public ReadOnlyCollection<System.Net.IPAddress> IPList
    {
        get => _ipList;
        init
        {
            ArgumentNullException.ThrowIfNull(value);
            _ipList = value;
        }
    }

    private int _minimumTtl = 60; // One minute (in seconds)
    /// <summary>
    /// Gets the minimum TTL an answer may have.
    /// </summary>
    /// <remarks>
    /// The default is one minute.
    /// </remarks>
    public int MinimumTtl
    {
        get => _minimumTtl;
        init
        {
            if (value > 0)
            {
                _minimumTtl = value;
            }
        }
    }

    private readonly bool _learnFromHosts = true;
    /// <summary>
    /// Gets a value indicating whether to learn from the hosts file.
    /// </summary>
    public bool LearnFromHosts
    {
        get => _learnFromHosts;
        init => _learnFromHosts = value;
    }

    private readonly bool _learnFromResponses = true;
    /// <summary>
    /// Gets a value indicating whether to learn from unsolicited response answers.
    /// </summary>
    public bool LearnFromResponses
    {
        get => _learnFromResponses;
        init => _learnFromResponses = value;
    }

    private readonly bool _orderEternalFirst = true;
    /// <summary>
    /// Gets a value indicating whether to show answers with infinite TTL first in a result.
    /// </summary>
    public bool OrderEternalFirst
    {
        get => _orderEternalFirst;
        init => _orderEternalFirst = value;
    }

    private readonly bool _useInoperable;
    /// <summary>
    /// Gets a value indicating whether to use interfaces that are not up.
    /// </summary>
    public bool UseInoperableInterfaces
    {
        get => _useInoperable;
        init => _useInoperable = value;
    }

    private readonly bool _useUnsupported;
    /// <summary>
    /// Gets a value indicating whether to use interfaces that don't support multicast
    /// (even though they're reported as up).
    /// </summary>
    public bool UseUnsupportedInterfaces
    {
        get => _useUnsupported;
        init => _useUnsupported = value;
    }
}
