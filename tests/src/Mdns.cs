using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LocoNS.Tests;

/// <summary>Sends queries and announcements to the LocoNS under test, on 127.0.0.1 and 224.0.0.251 in the test namespace.</summary>
static class Mdns
{
    /// <summary>
    /// The name queried to find out whether an engine or program is answering yet.
    /// </summary>
    public const string Healthcheck = "4CA1D9E0-A7F1-45AA-AA4E-8D2E5F20C937.local";

    /// <summary>
    /// Builds a query with a fixed header and then the name, each label written as a length byte
    /// followed by its ASCII text. A trailing dot is trimmed, so "tv.local" and "tv.local." give
    /// the same bytes.
    /// </summary>
    public static byte[] QueryBytes(string name, DnsQuestionType type)
    {
        List<byte> bytes = [0x12, 0x34, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0];
        foreach (string label in name.TrimEnd('.').Split('.'))
        {
            bytes.Add((byte)label.Length);
            bytes.AddRange(Encoding.ASCII.GetBytes(label));
        }
        // The zero byte ends the name. The question type fills only the low byte of its two-byte
        // field.
        bytes.AddRange([0, 0, (byte)type, 0, 1]);
        return [.. bytes];
    }

    /// <summary>Queries 127.0.0.1:5353, asking again until a response comes or the time is up.</summary>
    public static DnsMessage? Query(string name, DnsQuestionType type = DnsQuestionType.A, int milliseconds = 10000)
    {
        using Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // The socket is bound to an ephemeral loopback port, so the engine's unicast reply comes
        // back to this socket.
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        // Receive gives up after 300 ms with a SocketException, so the loop sends the query again
        // about three times a second until the deadline.
        socket.ReceiveTimeout = 300;
        byte[] buffer = new byte[9000];
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < milliseconds)
        {
            socket.SendTo(QueryBytes(name, type), new IPEndPoint(IPAddress.Loopback, 5353));
            try
            {
                // Packets that parse as queries are skipped. Only SocketException is caught, so a
                // reply that fails to parse ends the call with its exception.
                DnsMessage reply = DnsMessage.FromBytes(buffer.AsSpan(0, socket.Receive(buffer)));
                if (!reply.IsQuery)
                    return reply;
            }
            catch (SocketException)
            {
            }
        }
        // A null result means no reply arrived in time. Tests pass a short time limit when they
        // expect no answer.
        return null;
    }

    /// <summary>
    /// Returns the record data as strings, or an empty array when no reply came.
    /// </summary>
    public static string[] Answers(string name, DnsQuestionType type = DnsQuestionType.A, int milliseconds = 10000) =>
        Query(name, type, milliseconds)?.AnswerRecords.Select(a => a.Data.ToString()!).ToArray() ?? [];

    /// <summary>Sends an unsolicited response to 224.0.0.251:5353 out of the loopback interface.</summary>
    public static void Announce(string name, string address, int ttl)
    {
        IPAddress ip = IPAddress.Parse(address);
        // The record type, A or AAAA, follows the address family. The cache-flush flag is left
        // unset.
        DnsResourceRecord record = ip.AddressFamily == AddressFamily.InterNetwork
            ? new(name, DnsResourceType.A, false, DnsResourceClass.IN, ttl, new DnsARecord(ip.GetAddressBytes()))
            : new(name, DnsResourceType.AAAA, false, DnsResourceClass.IN, ttl, new DnsAAAARecord(ip.GetAddressBytes()));
        // The response is built by parsing a query for the same name and answering it with the one
        // record.
        byte[] bytes = DnsMessage.FromBytes(QueryBytes(name, DnsQuestionType.A)).CreateAnswer(new([record])).ToBytes();
        using Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
        socket.SendTo(bytes, new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353));
    }

    public static Engine StartEngine(EngineOptions options)
    {
        Engine engine = new(options);
        engine.Start();
        // Query blocks for up to 10 seconds until the engine answers the health-check name.
        Assert.NotNull(Query(Healthcheck));
        return engine;
    }

    public static EngineOptions Loopback => new() { IPList = new([IPAddress.Loopback]) };

    public static void Run(string command) => Process.Start("sh", ["-c", command])!.WaitForExit();

    /// <summary>
    /// Polls every 100 ms. The condition is checked once more after the deadline, so a condition
    /// that became true during the last sleep still counts.
    /// </summary>
    public static bool Until(Func<bool> condition, int milliseconds)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (!condition() && sw.ElapsedMilliseconds < milliseconds)
            Thread.Sleep(100);
        return condition();
    }
}

/// <summary>The built LocoNS program, started as its users start it, with its console output collected.</summary>
sealed class LocoProcess : IDisposable
{
    private readonly Process Process;
    private readonly StringBuilder Output = new();

    public LocoProcess(string arguments, params (string Name, string Value)[] environment)
    {
        // The executable is expected next to the test assembly. Arguments and environment
        // overrides are passed the way a user would set them.
        ProcessStartInfo info = new(Path.Combine(AppContext.BaseDirectory, "LocoNS"), arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (name, value) in environment)
            info.Environment[name] = value;
        Process = Process.Start(info)!;
        // The output events fire on other threads, so both streams append to one shared builder
        // under a lock.
        Process.OutputDataReceived += (_, e) => { lock (Output) Output.AppendLine(e.Data); };
        Process.ErrorDataReceived += (_, e) => { lock (Output) Output.AppendLine(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
        // The constructor fails with the collected output unless "Engine started." appears within
        // 20 seconds.
        Assert.True(WaitFor("Engine started.", 20000), Text);
    }

    public string Text
    {
        get { lock (Output) return Output.ToString(); }
    }

    public bool WaitFor(string text, int milliseconds = 10000) => Mdns.Until(() => Text.Contains(text), milliseconds);

    public bool HasExited => Process.HasExited;

    /// <summary>
    /// Sends SIGINT, the signal Ctrl+C sends, through the shell's kill command.
    /// </summary>
    public void Interrupt() => Mdns.Run($"kill -INT {Process.Id}");

    public void Dispose()
    {
        if (!Process.HasExited)
            Process.Kill();
        Process.WaitForExit();
    }
}
