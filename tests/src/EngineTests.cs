/*
 * Tests that drive a real Engine on loopback with actual mDNS packets and then check both what it
 * answers and what its Storage holds. Most tests start the engine through Mdns.StartEngine, send
 * announcements or queries with the Mdns helpers, and poll with Mdns.Until, because the engine
 * learns and sweeps in the background. The hosts-file test rewrites /etc/hosts and puts the
 * original back in a finally block, so the other tests still find the entries they expect there.
 */
namespace LocoNS.Tests;

/// <summary>The jobs of the library's Engine, run as App runs it, with real mDNS packets on loopback.</summary>
public class EngineTests
{
    /// <summary>
    /// Turns each stored entry for one name into "address lifetime-seconds source", so a test can
    /// compare the TTL and the origin of an entry as one string.
    /// </summary>
    private static string[] Entries(Engine engine, string domainName) =>
        engine.Storage.GetAllEntries().Where(e => e.DomainName == domainName).Select(e => $"{e.Address} {e.Ttl.Lifetime.TotalSeconds} {e.Source}").ToArray();

    [Fact]
    public void HostsFileChangesAreFollowed()
    {
        // The original text is kept so the finally block can restore /etc/hosts even when an
        // assertion fails.
        string original = File.ReadAllText("/etc/hosts");
        using Engine engine = new();
        Thread.Sleep(1000); // the second Engine re-reads the file at other moments
        using Engine other = new();
        try
        {
            Assert.NotEmpty(Entries(engine, "nas.local."));

            // Replacing "nas.local" with "#" comments out the rest of that line, and the bare
            // "camera" line should come back from storage as "camera.local.".
            File.WriteAllText("/etc/hosts", original.Replace("nas.local", "#") + "192.0.2.30 camera\n");

            // Both engines must drop nas.local. and gain camera.local. within 6 seconds, even
            // though they were created a second apart.
            foreach (Engine e in new[] { engine, other })
                Assert.True(Mdns.Until(() => Entries(e, "camera.local.").Length == 1 && Entries(e, "nas.local.").Length == 0, 6000));
        }
        finally
        {
            File.WriteAllText("/etc/hosts", original);
        }
    }

    /// <summary>
    /// With MinimumTtl at 300, the A record announced with TTL 120 is stored as 300, while the AAAA
    /// record's 600 is already above the minimum and stays 600. The source is the sender's address,
    /// 127.0.0.1.
    /// </summary>
    [Fact]
    public void ResponsesAreLearnedWithTheMinimumTtlAndTheSender()
    {
        using Engine engine = Mdns.StartEngine(Mdns.Loopback with { MinimumTtl = 300 });

        Mdns.Announce("tv.local.", "192.0.2.50", 120);
        Mdns.Announce("tv.local.", "fd00::50", 600);

        // An AAAA query gets only the IPv6 address, even though an A record for the same name is
        // stored.
        Assert.Equal(["fd00::50"], Mdns.Answers("tv.local", DnsQuestionType.AAAA));
        Assert.Equal(["192.0.2.50 300 127.0.0.1", "fd00::50 600 127.0.0.1"], Entries(engine, "tv.local.").Order());
    }

    [Theory]
    [InlineData(true, new[] { "192.0.2.10", "192.0.2.77" })]
    [InlineData(false, new[] { "192.0.2.77", "192.0.2.10" })]
    public void QueriesAreAnsweredHostsFirstUnlessLearnedArePreferred(bool orderEternalFirst, string[] expected)
    {
        using Engine engine = Mdns.StartEngine(Mdns.Loopback with { DefaultTtl = 45, OrderEternalFirst = orderEternalFirst });
        Mdns.Announce("printer.local.", "192.0.2.77", 120);
        // Three entries are expected: the two hosts-file addresses of printer.local. plus the
        // learned 192.0.2.77.
        Assert.True(Mdns.Until(() => Entries(engine, "printer.local.").Length == 3, 5000));

        DnsMessage reply = Mdns.Query("printer.local")!;

        Assert.Equal(expected, reply.AnswerRecords.Select(a => a.Data.ToString()));
        // The AAAA hosts entry is not in the reply to an A query. Every answer carries the
        // DefaultTtl of 45, including the learned one that was announced with 120.
        Assert.All(reply.AnswerRecords, a => Assert.Equal((DnsResourceType.A, 45), (a.Type, a.TimeToLive)));
    }

    [Fact]
    public void HealthcheckIsAnsweredWithLoopback()
    {
        using Engine engine = Mdns.StartEngine(Mdns.Loopback);

        DnsMessage? reply = Mdns.Query(Mdns.Healthcheck);

        DnsResourceRecord answer = Assert.Single(reply!.AnswerRecords);
        Assert.Equal(("4CA1D9E0-A7F1-45AA-AA4E-8D2E5F20C938.local.", DnsResourceType.A, "127.0.0.1"), (answer.DomainName, answer.Type, answer.Data.ToString()));
    }

    /// <summary>
    /// With MinimumTtl at 1, one-second announcements are kept for about one second.
    /// </summary>
    [Fact]
    public void LearnedEntriesExpireAndAreSweptAway()
    {
        using Engine engine = Mdns.StartEngine(Mdns.Loopback with { MinimumTtl = 1 });
        Mdns.Announce("tv.local.", "192.0.2.50", 1);
        Mdns.Announce("radio.local.", "192.0.2.51", 1);
        Assert.NotEmpty(Mdns.Answers("tv.local"));

        Thread.Sleep(1500);

        // After 1.5 seconds the expired tv.local. is no longer answered, yet radio.local. stays in
        // storage until the background sweep removes it within 11 seconds.
        Assert.Empty(Mdns.Answers("tv.local", milliseconds: 1000));
        Assert.NotEmpty(Entries(engine, "radio.local."));
        Assert.True(Mdns.Until(() => Entries(engine, "radio.local.").Length == 0, 11000));
    }

    [Fact]
    public void EnginesCreatedInTurnServeTheHostsFileUntilCleared()
    {
        // Two passes check that a new engine works after an earlier one was stopped and waited
        // for.
        for (int i = 0; i < 2; i++)
        {
            using Engine engine = Mdns.StartEngine(Mdns.Loopback);
            Assert.Equal(["192.0.2.10"], Mdns.Answers("printer.local"));
            Assert.Contains(engine.Storage.GetAllEntries(), e => e.DomainName == "printer.local.");

            // Clear also removes the hosts-file entries, so printer.local. goes unanswered until
            // the engine is rebuilt.
            engine.Storage.Clear();

            Assert.Empty(Mdns.Answers("printer.local", milliseconds: 1000));
            engine.Stop();
            engine.WaitForStop();
        }
    }
}
