/*
 * Runs one MDnsClient on its own low-priority background thread. That thread joins the multicast
 * group and receives datagrams into a 64 KiB buffer. It logs and parses each datagram as a
 * DnsMessage, then raises MessageReceived with the client, the sender and the message. A socket
 * error ends only the inner receive loop, and receiving resumes with a fresh buffer. Cancellation
 * ends both loops and disconnects the client. Stop cancels, waits for the thread and disposes the
 * client, so the instance cannot be started again.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
namespace LocoNS;

internal sealed class MDnsClientThread : IDisposable
{
    private readonly MDnsClient Client;
    private Thread? Thread;
    /// <summary>
    /// Shared by all instances; each Run takes the next value to label its log lines.
    /// </summary>
    private static int ThreadIndex;

    private readonly Lock SyncRoot = new();
    private readonly CancellationTokenSource CancellationTokenSource = new();

    public MDnsClientThread(IPAddress address)
    {
        if (address is null)
        {
            throw new ArgumentNullException(nameof(address), "Address is null.");
        }

        // The client is created first so the thread name can include its address and port through
        // ToString.
        Client = new MDnsClient(address);

        Thread = new Thread(Run)
        {
            Name = "Client " + Client,
            IsBackground = true,
            Priority = ThreadPriority.Lowest,
        };
    }

    #region Thread Management
    public void Start()
    {
        using (SyncRoot.EnterScope())
        {
            if (Thread is null)
            {
                throw new InvalidOperationException("Cannot restart IP discovery.");
            }

            if (Thread.IsAlive) return;

            Serilog.Log.Debug("Starting client thread for {Client}...", Client);
            Thread.Start();
        }
    }

    public void Stop()
    {
        using (SyncRoot.EnterScope())
        {
            if (Thread is null) return;

            Serilog.Log.Debug("Stopping client thread for {Client}...", Client);
            CancellationTokenSource.Cancel();
            if (Thread.IsAlive)
            {
                Thread.Join();
            }
            Thread = null;
            // The client is disposed only after Join returns, so the receive thread has finished
            // using the socket.
            Client.Dispose();
        }
    }

    /// <summary>
    /// Thread runner.
    /// </summary>
    private void Run()
    {
        // Interlocked gives each thread a distinct number even when several start at once.
        int threadIndex = Interlocked.Increment(ref ThreadIndex);
        Serilog.Log.Debug("Started client thread for {Client}...", Client);

        try
        {
            // If binding or joining fails, the thread ends without receiving, and the client stays
            // for Stop to dispose.
            Client.Connect();
        }
        catch (SocketException ex)
        {
            Serilog.Log.Error("Errored client thread for {Client}: {Message}", Client, ex.Message);
            return;
        }

        var cancellationToken = CancellationTokenSource.Token;

        while (!cancellationToken.IsCancellationRequested)
        {
            // 65536 bytes holds any UDP payload over IPv4.
            byte[] buffer = new byte[65536];
            // The wildcard endpoint with port 0 only fixes the address family; ReceiveFrom
            // replaces it with the sender's endpoint.
            EndPoint endpoint = new IPEndPoint(Client.IsIPv6 ? IPAddress.IPv6Any : IPAddress.Any, 0);

            int packetIndex = 0;
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Cancelling the token during a pending receive raises
                    // OperationCanceledException. It is caught and ignored, and the loop condition
                    // then ends the loop.
                    int receivedBytes = Client.ReceiveFrom(buffer, ref endpoint, cancellationToken);
                    if (receivedBytes > 0)
                    {
                        ++packetIndex;
                        Process(threadIndex, packetIndex, (IPEndPoint)endpoint, buffer, receivedBytes);
                    }
                }
                catch (SocketException ex)
                {
                    Serilog.Log.Warning(ex, "Socket error: {0}", ex.SocketErrorCode);
                    // Only the inner loop ends here; the outer loop starts over with a new buffer
                    // and endpoint unless cancellation was requested.
                    break;
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        Client.Disconnect();
        Serilog.Log.Debug("Stopped client thread for {Client}...", Client);
    }
    #endregion

    private void Process(int threadIndex, int packetIndex, IPEndPoint endpoint, byte[] buffer, int count)
    {
        Serilog.Log.Verbose("#{0}/{1} Received {2} bytes, from {3}",
            threadIndex, packetIndex, count, endpoint);
        Serilog.Log.Verbose("#{0}/{1} Data (hex): {2}",
            threadIndex, packetIndex, BitConverter.ToString(buffer, 0, count));
        Serilog.Log.Verbose("#{0}/{1} Data: {2}",
            threadIndex, packetIndex, GetPrintableText(buffer, 0, count));

        try
        {
            // Only the received bytes are parsed. A parse error or an exception from a handler is
            // logged as a warning and the packet is dropped, so one bad packet does not stop the
            // thread.
            var message = DnsMessage.FromBytes(buffer.AsSpan(0, count));
            Serilog.Log.Verbose("#{0}/{1} 0x{2:X4}: {3} QD:{4} AN:{5} NS:{6} AR:{7}", threadIndex, packetIndex, message.Identifier, message.IsQuery ? "Query" : "Response", message.Questions.Count, message.AnswerRecords.Count, message.AuthorityRecords.Count, message.AdditionalRecords.Count);

            OnMessageReceived(Client, endpoint, message);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "#{0}/{1} Error processing message: {2}", threadIndex, packetIndex, ex.Message);
        }
    }

    /// <summary>
    /// Printable ASCII bytes 32 to 126 appear as characters and all other bytes as two hex digits,
    /// separated by a middle dot; for example, bytes 0x41 0x00 give "A·00".
    /// </summary>
    private static string GetPrintableText(byte[] buffer, int offset, int count)
    {
        StringBuilder sb = new();
        for (int x = 0; x < count; x++)
        {
            var b = buffer[offset + x];
            if (b >= 32 && b <= 126) sb.Append((char)b);
            else sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:X2}", b);
            if (x < count - 1) sb.Append('·');
        }
        return sb.ToString();
    }

    public event EventHandler<MessageEventArgs>? MessageReceived;

    private void OnMessageReceived(MDnsClient client, IPEndPoint endpoint, DnsMessage message)
    {
        MessageReceived?.Invoke(this, new MessageEventArgs(client, endpoint, message));
    }

    public override string ToString()
    {
        return Client.ToString();
    }

    public void Dispose()
    {
        // Stop runs first because it cancels through the token source that is disposed next.
        Stop();
        CancellationTokenSource.Dispose();
    }
}

/// <summary>
/// Carries the receiving client, the sender's endpoint and the parsed message to MessageReceived
/// handlers.
/// </summary>
internal sealed class MessageEventArgs(MDnsClient client, IPEndPoint endpoint, DnsMessage message) : EventArgs
{
    public MDnsClient Client { get; } = client;
    public IPEndPoint Endpoint { get; } = endpoint;
    public DnsMessage Message { get; } = message;
}
