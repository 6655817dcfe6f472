/*
 * Tests for the rules the engine depends on: exact DNS wire format for writing and parsing,
 * rejection of malformed messages, the ordering and TTL rules of Storage, and which hosts-file
 * entries become local names. The Storage tests switch LearnFromHosts off, so only the entries
 * they add are present.
 */
using System.Net;

namespace LocoNS.Tests;

/// <summary>The rules that the jobs rest on: DNS messages, the storage and the hosts file.</summary>
public class RuleTests
{
    /// <summary>
    /// The exact bytes expected for an answer about tv.local. with TTL 120 and the cache-flush bit
    /// set. Other tests append to these bytes or cut them short.
    /// </summary>
    private static readonly byte[] TvAnswer =
    [
        0x12, 0x34, 0x80, 0x00, 0, 0, 0, 1, 0, 0, 0, 0,
        2, (byte)'t', (byte)'v', 5, (byte)'l', (byte)'o', (byte)'c', (byte)'a', (byte)'l', 0,
        0, 1, 0x80, 1, 0, 0, 0, 120, 0, 4, 192, 0, 2, 50,
    ];

    [Fact]
    public void MessagesAreWrittenWithTheRootLabelAndCacheFlushBit()
    {
        DnsResourceRecord record = new("tv.local.", DnsResourceType.A, true, DnsResourceClass.IN, 120, new DnsARecord([192, 0, 2, 50]));

        // The answer is built from a parsed query, the same way Mdns.Announce builds its
        // responses.
        byte[] bytes = DnsMessage.FromBytes(Mdns.QueryBytes("tv.local", DnsQuestionType.A)).CreateAnswer(new([record])).ToBytes();

        Assert.Equal(TvAnswer, bytes);
    }

    [Fact]
    public void NamePointersAreFollowedBackwards()
    {
        // The appended AAAA record names itself with a compression pointer back to offset 12,
        // where the first record's name begins.
        byte[] bytes = [.. TvAnswer, 0xC0, 12, 0, 28, 0, 1, 0, 0, 0, 60, 0, 16, 0xFD, .. new byte[14], 0x50];
        // Raises the answer count to two, so the parser reads the appended record too.
        bytes[7] = 2;

        DnsMessage message = DnsMessage.FromBytes(bytes);

        Assert.False(message.IsQuery);
        Assert.Equal(["tv.local. 192.0.2.50 120 True", "tv.local. fd00::50 60 False"],
            message.AnswerRecords.Select(a => $"{a.DomainName} {a.Data} {a.TimeToLive} {a.CacheFlush}"));
        Assert.IsType<DnsAAAARecord>(message.AnswerRecords[1].Data);
    }

    [Fact]
    public void MalformedMessagesAreRefused()
    {
        // The record's name pointer points at its own offset, 12, so following it would never end.
        byte[] selfPointer = [.. TvAnswer[..12], 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 1, 0, 4, 1, 2, 3, 4];
        Assert.Throws<ArgumentOutOfRangeException>(() => DnsMessage.FromBytes(selfPointer));
        // Eleven bytes are too few for a message header.
        Assert.Throws<ArgumentOutOfRangeException>(() => DnsMessage.FromBytes(TvAnswer[..11]));
        // One trailing byte after the last record is also refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => DnsMessage.FromBytes([.. TvAnswer, 0]));
    }

    [Fact]
    public void StorageOrdersByPriorityThenRemainingTtl()
    {
        using Storage storage = new(new EngineOptions { LearnFromHosts = false });
        // Hosts entries pass a null TTL and an explicit priority. Learned entries keep the default
        // priority.
        storage.Add("tv.local.", IPAddress.Parse("192.0.2.1"), 60, "a");
        storage.Add("tv.local.", IPAddress.Parse("192.0.2.2"), null, "Hosts", -100);
        storage.Add("tv.local.", IPAddress.Parse("192.0.2.3"), 120, "b");
        storage.Add("tv.local.", IPAddress.Parse("192.0.2.4"), null, "Hosts", 100);

        // The lookup ignores case, so "TV.local." finds "tv.local.".
        Assert.True(storage.TryGet("TV.local.", out var addresses));
        // Priority 100 sorts first and -100 last. The two learned entries in between are ordered
        // by remaining TTL, with 120 ahead of 60.
        Assert.Equal(["192.0.2.4", "192.0.2.3", "192.0.2.1", "192.0.2.2"], addresses.Select(a => a.ToString()));
    }

    [Fact]
    public void StorageKeepsTheLongerTtlOfAnAddressAndRefusesExpiredOnes()
    {
        using Storage storage = new(new EngineOptions { LearnFromHosts = false });
        IPAddress address = IPAddress.Parse("192.0.2.1");

        Assert.True(storage.Add("tv.local.", address, 60, "a"));
        // For an address that is already stored, a shorter TTL is refused and a longer one
        // replaces the entry along with its source.
        Assert.False(storage.Add("tv.local.", address, 30, "b"));
        Assert.True(storage.Add("tv.local.", address, 600, "c"));
        // A TTL of 0 counts as already expired and is refused even under a new name, which leaves
        // one entry.
        Assert.False(storage.Add("radio.local.", address, 0, "d"));

        StorageItem item = Assert.Single(storage.GetAllEntries());
        Assert.Equal(("c", 600d), (item.Source, item.Ttl.Lifetime.TotalSeconds));
    }

    [Fact]
    public void HostsFileGivesLocalNamesOfRoutableAddressesOnly()
    {
        using Storage storage = new(new EngineOptions());

        // The expected list depends on the /etc/hosts of the test environment. Each name is stored
        // with ".local." appended.
        Assert.Equal(
            ["nas-alias.local. 192.0.2.11", "nas.local. 192.0.2.11", "printer.local. 192.0.2.10", "printer.local. fd00::20", "scanner.local. 192.0.2.12"],
            storage.GetAllEntries().Select(e => $"{e.DomainName} {e.Address}").Order());
        // Hosts-file entries have no expiry.
        Assert.All(storage.GetAllEntries(), e => Assert.True(e.Ttl.IsEternal));
    }
}
