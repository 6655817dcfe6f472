/*
 * Keeps an in-memory map from domain name to candidate addresses, with each name's list ordered by
 * priority and then by remaining lifetime. Add inserts or replaces entries, TryGet returns the
 * unexpired addresses in list order, and a timer sweeps expired items every ten seconds. When
 * options.LearnFromHosts is set, a hosts-file watcher feeds in eternal entries through Add and
 * deletes them when they leave the file. Callers, the timer and the watcher's thread all reach the
 * map only under RootLock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using Serilog;

namespace LocoNS;

public sealed class Storage : IDisposable
{
    /// <summary>
    /// Guards the dictionary and every list in it; Add, TryGet, Clear, GetAllEntries, the sweep and
    /// the hosts removal handler all take it.
    /// </summary>
    private readonly Lock RootLock = new();
    /// <summary>
    /// Names match case-insensitively, so "NAS.local." and "nas.local." share one list; Add keeps
    /// each list sorted so that the first item compares greatest.
    /// </summary>
    private readonly Dictionary<string, List<StorageItem>> StorageByDomainName = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Timers.Timer Timer;
    private readonly StorageLearnHostsThread? LearnHostsThread;

    internal Storage(EngineOptions options)
    {
        if (options.LearnFromHosts)
        {
            LearnHostsThread = new StorageLearnHostsThread();
            LearnHostsThread.EntryAdded += (sender, e) =>
            {
                // Hosts entries pass a null TTL, so they never expire, and take priority 100 or
                // -100, the clamp limits in StorageItem, which places them ahead of or behind
                // addresses of any other priority.
                Add(e.DomainName, e.Address, null, "Hosts", options.OrderEternalFirst ? 100 : -100);
            };
            LearnHostsThread.EntryRemoved += (sender, e) =>
            {
                // Runs on the watcher's thread and removes every item with that address under the
                // name, whatever its Source, walking backwards so RemoveAt doesn't shift unvisited
                // items, then drops an emptied list.
                using (RootLock.EnterScope())
                {
                    if (StorageByDomainName.TryGetValue(e.DomainName, out List<StorageItem>? items))
                    {
                        for (int i = items.Count - 1; i >= 0; i--)
                        {
                            if (e.Address.Equals(items[i].Address))
                            {
                                items.RemoveAt(i);
                            }
                        }
                        if (items.Count == 0)
                        {
                            StorageByDomainName.Remove(e.DomainName);
                        }
                    }
                }
            };
            LearnHostsThread.Start();
        }

        // Fires every 10000 ms on a thread-pool thread until disposed, which is why the sweep
        // takes RootLock.
        Timer = new System.Timers.Timer(10000);
        Timer.Elapsed += (sender, e) =>
        {
            Stopwatch sw = Stopwatch.StartNew();
            int removed = 0;
            int ips = 0;
            int domains = 0;
            using (RootLock.EnterScope())
            {
                // Keys are copied first because removing an emptied name while enumerating the
                // live Keys collection would throw.
                foreach (string domainName in StorageByDomainName.Keys.ToArray())
                {
                    List<StorageItem> items = StorageByDomainName[domainName];
                    domains++;
                    for (int i = items.Count - 1; i >= 0; i--)
                    {
                        if (items[i].Ttl.IsExpired)
                        {
                            items.RemoveAt(i);
                            removed++;
                        }
                        else
                        {
                            ips++;
                        }
                    }
                    if (items.Count == 0)
                    {
                        StorageByDomainName.Remove(domainName);
                    }
                }
            }

            // domains counts every name visited, including ones just emptied and removed, while
            // ips counts only surviving items.
            Log.Verbose("Storage: GC took {Elapsed} ({Count} items removed; {IPCount} IPs remain for {DomainCount} domains)",
                sw.Elapsed, removed, ips, domains);
        };
        Timer.Start();
    }

    /// <summary>
    /// Also drops hosts-learned entries; the watcher still lists them as current, so they return
    /// only after leaving and rejoining the hosts file.
    /// </summary>
    public void Clear()
    {
        using (RootLock.EnterScope())
        {
            StorageByDomainName.Clear();
            Log.Warning("Storage: All entries cleared.");
        }
    }

    internal bool Add(string domainName, IPAddress address, int? ttl, string source, int priority = 0)
    {
        // A ttl of 0 or less reports zero Remaining at once, so such a call returns false without
        // touching the map.
        TtlValue ttlValue = new(ttl);
        StorageItem wrapper = new(domainName, address, ttlValue, source, priority);

        using (RootLock.EnterScope())
        {
            if (ttlValue.IsExpired)
            {
                return false;
            }

            if (StorageByDomainName.TryGetValue(domainName, out List<StorageItem>? items))
            {
                bool replaced = false;
                for (int i = 0; i < items.Count; i++)
                {
                    StorageItem item = items[i];
                    if (address.Equals(item.Address))
                    {
                        // Two eternal items both report TimeSpan.MaxValue, so re-adding an eternal
                        // address keeps the first item with its Source and Priority.
                        if (ttlValue.Remaining <= item.Ttl.Remaining)
                        {
                            Log.Verbose("Storage: {DomainName} @ {IpAddress} (ignored)", domainName, address);
                            return false;
                        }
                        else
                        {
                            replaced = true;
                            // Each address appears at most once per name because this removal
                            // always precedes insertion, so stopping at the first match is enough.
                            items.RemoveAt(i);
                            break;
                        }
                    }
                }
                if (replaced)
                {
                    Log.Debug("Storage: {DomainName} @ {IpAddress} (replaced)", domainName, address);
                }
                else
                {
                    Log.Debug("Storage: {DomainName} @ {IpAddress} (added)", domainName, address);
                }

                // Inserts before the first item the new one outranks, keeping descending order:
                // with priorities [100, 0], a new 50 compares below 100 and above 0, giving [100,
                // 50, 0].
                for (int i = 0; i < items.Count; i++)
                {
                    if (wrapper.CompareTo(items[i]) > 0)
                    {
                        items.Insert(i, wrapper);
                        return true;
                    }
                }

                items.Add(wrapper);
                return true;
            }

            Log.Debug("Storage: {DomainName} @ {IpAddress} (new)", domainName, address);

            StorageByDomainName[domainName] = [wrapper];
            return true;
        }
    }

    /// <summary>
    /// Copies unexpired addresses in stored order, so callers see neither later changes nor items
    /// awaiting the sweep; if every item has expired, the name is removed and the call fails.
    /// </summary>
    internal bool TryGet(string domainName, [NotNullWhen(true)] out ReadOnlyCollection<IPAddress>? addresses)
    {
        using (RootLock.EnterScope())
        {
            if (StorageByDomainName.TryGetValue(domainName, out List<StorageItem>? items))
            {
                List<IPAddress> addressList = new(items.Count);
                foreach (StorageItem item in items)
                {
                    if (!item.Ttl.IsExpired)
                    {
                        addressList.Add(item.Address);
                    }
                }
                if (addressList.Count > 0)
                {
                    addresses = addressList.AsReadOnly();
                    return true;
                }
                StorageByDomainName.Remove(domainName);
            }
        }

        addresses = null;
        return false;
    }

    /// <summary>
    /// Returns a copy taken under the lock, with names sorted case-insensitively; expired items not
    /// yet swept are included.
    /// </summary>
    public IEnumerable<StorageItem> GetAllEntries()
    {
        List<StorageItem> result = [];
        using (RootLock.EnterScope())
        {
            List<string> domains = [.. StorageByDomainName.Keys];
            domains.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string domainName in domains)
            {
                foreach (StorageItem item in StorageByDomainName[domainName])
                {
                    result.Add(item);
                }
            }
        }
        return result;
    }

    public void Dispose()
    {
        LearnHostsThread?.Dispose();
        Timer.Dispose();
    }
}

public sealed class StorageItem : IComparable<StorageItem>
{
    internal StorageItem(string domainName, IPAddress address, TtlValue ttl, string source, int priority)
    {
        DomainName = domainName;
        Address = address;
        Ttl = ttl;
        Source = source;
        // Clamps to the range -100 to 100: 250 becomes 100 and -300 becomes -100.
        Priority = Math.Max(Math.Min(priority, 100), -100);
    }

    public string DomainName { get; }
    public IPAddress Address { get; }
    public TtlValue Ttl { get; }
    public string Source { get; }
    public int Priority { get; }

    /// <summary>
    /// A positive result means this item belongs earlier in a list; a null other counts as priority
    /// 0, so priority 5 compares above it and -5 below.
    /// </summary>
    public int CompareTo(StorageItem? other)
    {
        if (Priority == other?.Priority)
        {
            // Descending order
            return Ttl.Remaining.CompareTo(other.Ttl.Remaining);
        }
        // Descending order
        return Priority.CompareTo(other?.Priority ?? 0);
    }
}
