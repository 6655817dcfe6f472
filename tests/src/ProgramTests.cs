/*
 * Tests that run the built LocoNS executable with command-line arguments and environment
 * variables, then check its DNS answers and its console text. Each test owns a LocoProcess through
 * a using block, so the program is killed before the next test starts.
 */
namespace LocoNS.Tests;

/// <summary>The jobs of the LocoNS program, started as its users start it.</summary>
public class ProgramTests
{
    [Fact]
    public void SettingsFromTheEnvironmentShapeTheAnswers()
    {
        using LocoProcess loco = new("", ("IP", "127.0.0.1"), ("DEFAULT_TTL", "30"));

        DnsMessage? reply = Mdns.Query("printer.local");

        // Only the IPv4 hosts address is answered to an A query, and it carries the TTL of 30 from
        // the environment.
        DnsResourceRecord answer = Assert.Single(reply!.AnswerRecords);
        Assert.Equal(("printer.local.", "192.0.2.10", 30), (answer.DomainName, answer.Data.ToString(), answer.TimeToLive));
        Assert.Contains("Added 127.0.0.1:5353 client", loco.Text);
    }

    [Fact]
    public void NoLearnAndNoHostsEachTurnOffTheirOwnSourceAlone()
    {
        // -L turns off learning: an announced name goes unanswered, while the hosts file still
        // answers.
        using (LocoProcess loco = new("--ip 127.0.0.1 -L"))
        {
            // Waiting for the health-check answer first means the announcement is not sent before
            // the program listens.
            Assert.NotNull(Mdns.Query(Mdns.Healthcheck));
            Mdns.Announce("tv.local.", "192.0.2.50", 60);
            Assert.Equal(["192.0.2.10"], Mdns.Answers("printer.local"));
            Assert.Empty(Mdns.Answers("tv.local", milliseconds: 1000));
        }
        // -H turns off the hosts file: the learned name is answered and printer.local is not.
        using (LocoProcess loco = new("--ip 127.0.0.1 -H"))
        {
            Assert.NotNull(Mdns.Query(Mdns.Healthcheck));
            Mdns.Announce("tv.local.", "192.0.2.50", 60);
            Assert.Equal(["192.0.2.50"], Mdns.Answers("tv.local"));
            Assert.Empty(Mdns.Answers("printer.local", milliseconds: 1000));
        }
    }

    [Fact]
    public void EveryValueThatCannotBeParsedIsReported()
    {
        using LocoProcess loco = new("-d -5 -l bogus", ("PREFER_LEARNED", "maybe"), ("IP", "nonsense"));

        // The short flag -d is reported under its environment name DEFAULT_TTL together with its
        // lower bound. Invalid values are reported, yet the program still reaches "Engine
        // started.".
        foreach (string warning in new[] { "DEFAULT_TTL='-5' (min=0)", "LOG_LEVEL='bogus'", "PREFER_LEARNED='maybe'", "IP='nonsense'" })
            Assert.Contains("Cannot parse " + warning, loco.Text);
    }

    [Fact]
    public void InterfacesAreRescannedForAddedAndRemovedAddresses()
    {
        // The extra address is added to lo before the program starts, so the first scan should
        // find it.
        Mdns.Run("ip addr add 198.51.100.1/32 dev lo");
        try
        {
            using LocoProcess loco = new("--ip any4");
            Assert.True(loco.WaitFor("Added 198.51.100.1:5353 client"), loco.Text);
            // With any4, no IPv6 loopback client is expected.
            Assert.DoesNotContain("[::1]", loco.Text);

            Mdns.Run("ip addr del 198.51.100.1/32 dev lo; ip addr add 198.51.100.2/32 dev lo");

            // After one address is swapped for another, a rescan within 40 seconds has to add the
            // new client and log the removal of the old one.
            Assert.True(loco.WaitFor("Added 198.51.100.2:5353 client", 40000), loco.Text);
            Assert.Contains("Removed 198.51.100.1:5353 client", loco.Text);
        }
        finally
        {
            // Both deletions run whichever address is present. Run ignores the exit code, so the
            // one that fails does no harm.
            Mdns.Run("ip addr del 198.51.100.1/32 dev lo; ip addr del 198.51.100.2/32 dev lo");
        }
    }

    [Fact]
    public void CtrlCPrintsTheEntriesAndASecondOneWithinASecondStops()
    {
        // TMPDIR points at a fresh directory, so the entries.log the program writes can be found
        // and read.
        string temp = Directory.CreateTempSubdirectory().FullName;
        using LocoProcess loco = new("--ip 127.0.0.1", ("TMPDIR", temp));
        Assert.NotNull(Mdns.Query(Mdns.Healthcheck));
        Mdns.Announce("tv.local.", "192.0.2.50", 120);
        Assert.NotEmpty(Mdns.Answers("tv.local"));
        Thread.Sleep(1000);

        loco.Interrupt();

        Assert.True(loco.WaitFor("(Eternal Hosts)"), loco.Text);
        // The entry announced with TTL 120 is listed with its time shown as 0:01:xx or 0:02:xx and
        // its sender, 127.0.0.1.
        Assert.Matches(@"tv\.local\. +192\.0\.2\.50 +\(0:0[12]:\d\d +127\.0\.0\.1\)", loco.Text);
        Assert.True(Mdns.Until(() => File.Exists(Path.Combine(temp, "entries.log")), 20000));
        Assert.Contains("printer.local.", File.ReadAllText(Path.Combine(temp, "entries.log")));
        // A single interrupt only lists the entries; the program keeps running.
        Assert.False(loco.HasExited);

        // Two interrupts 200 ms apart, which is within one second, make the program stop.
        loco.Interrupt();
        Thread.Sleep(200);
        loco.Interrupt();

        Assert.True(Mdns.Until(() => loco.HasExited, 5000), loco.Text);
        Assert.Contains("Engine fully stopped.", loco.Text);
    }
}
