using System.Net;
using System.Net.Sockets;
namespace LocoNS;

/// <summary>Represents a multicast DNS client.</summary>
internal sealed partial class MDnsClient : IDisposable
{
    #region Constructors
    /// <summary>
    /// Initializes a new instance of the <see cref="MDnsClient"/> class with the specified IP address.
    /// </summary>
    /// <param name="address">The IP address of the local interface to use.</param>
    /// <exception cref="ArgumentNullException">Address is null.</exception>
    public MDnsClient(IPAddress address)
    {
        if (address is null)
        {
            throw new ArgumentNullException(nameof(address), "Address is null.");
        }

        Address = address;

        IsIPv6 = Address.AddressFamily == AddressFamily.InterNetworkV6;
        IsMulticast = IsIPv6 ? Address.IsIPv6Multicast : (Address.GetAddressBytes()[0] >= 224 && Address.GetAddressBytes()[0] <= 239);

        Socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        Socket.SetSocketOption(SocketOptionLevel.Socket,
            SocketOptionName.ReuseAddress, true);
        Serilog.Log.Verbose("{0} Created", this);
    }
    #endregion

    #region Fields
    /// <summary>
    /// The IP address of the local interface to use.
    /// </summary>
    public IPAddress Address { get; }

    /// <summary>
    /// Indicates whether the socket is for IPv6.
    /// </summary>
    public bool IsIPv6 { get; }

    /// <summary>
    /// Indicates whether the socket is a multicast socket.
    /// </summary>
    public bool IsMulticast { get; }
    #endregion

    #region Implementation
    /// <summary>
    /// Connects the socket and adds the necessary multicast membership.
    /// </summary>
    public void Connect()
    {
        IPEndPoint endpoint = new(IsIPv6 ? IPAddress.IPv6Any : IPAddress.Any, MulticastPort);
        Socket.Bind(endpoint);
        Serilog.Log.Debug("{0} Bound", this);
        if (IsMulticast)
        {
            if (IsIPv6)
            {
                Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership, new IPv6MulticastOption(Address));
            }
            else
            {
                Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(Address, IPAddress.Any));
            }
        }
        else
        {
            // According to https://groups.google.com/forum/#!topic/comp.protocols.dns.bind/zdmLjJN7OFE
            // Linux requires the interface index to work properly for IPv6
            if (IsIPv6)
            {
                Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership, new IPv6MulticastOption(MulticastIPv6Address, Address.ScopeId));
            }
            else
            {
                Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(MulticastIPv4Address, Address));
            }
        }
        Serilog.Log.Debug("{0} Membership added", this);
    }

    /// <summary>
    /// Disconnects the socket and drops any multicast membership.
    /// </summary>
    public void Disconnect()
    {
        if (Socket.Connected)
        {
            if (IsMulticast)
            {
                if (IsIPv6)
                {
                    Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.DropMembership, new IPv6MulticastOption(Address));
                }
                else
                {
                    Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, new MulticastOption(Address, IPAddress.Any));
                }
            }
            else
            {
                if (IsIPv6)
                {
                    Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.DropMembership, new IPv6MulticastOption(MulticastIPv6Address, Address.ScopeId));
                }
                else
                {
                    Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, new MulticastOption(MulticastIPv4Address, Address));
                }
            }
            Serilog.Log.Debug("{0} Membership dropped", this);
            Socket.Disconnect(false);
        }
    }

    /// <summary>
    /// Receives a datagram into a buffer and stores the endpoint.
    /// </summary>
    /// <param name="buffer">An array of type Byte that is the storage location for the received data.</param>
    /// <param name="remoteEP">An EndPoint, specified by reference, that represents the remote host that sent the datagram.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <returns>The number of bytes received.</returns>
    public int ReceiveFrom(byte[] buffer, ref EndPoint remoteEP, CancellationToken cancellationToken)
    {
        var result = Socket.ReceiveFromAsync(buffer, remoteEP, cancellationToken).AsTask().GetAwaiter().GetResult();
        remoteEP = result.RemoteEndPoint;
        if (result.ReceivedBytes > 0)
        {
            return result.ReceivedBytes;
        }

        Thread.Sleep(1); // This avoids any CPU spike
        return default;
    }

    public int SendTo(byte[] buffer, EndPoint remoteEP)
    {
        return Socket.SendTo(buffer, remoteEP);
    }
    #endregion

    #region Framework
    public override string ToString()
    {
        return IsIPv6 ? (IsMulticast ? $"[{Address}]:{MulticastPort}*" : $"[{Address}]:{MulticastPort}") : (IsMulticast ? $"{Address}:{MulticastPort}*" : $"{Address}:{MulticastPort}");
    }

    public void Dispose()
    {
        Disconnect();
        Socket.Dispose();
    }
    #endregion
}
