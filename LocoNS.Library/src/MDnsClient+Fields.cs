/*
 * Holds the UDP socket that the other MDnsClient parts create, bind and join.
 */
using System.Net.Sockets;
namespace LocoNS;

partial class MDnsClient
{
    private readonly Socket Socket;
}
