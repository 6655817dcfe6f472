/*
 * Turns the system hosts file into add and remove events for single-label and ".local" names.
 * Start parses the file once and raises EntryAdded for each entry on the caller's thread, then
 * starts a background thread that about every three seconds reparses it, diffs the result against
 * CurrentEntries and raises EntryRemoved and then EntryAdded for the differences. Parsing is
 * skipped while the file's last write time matches a static cache. Stop cancels and joins the
 * thread, after which Start throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Serilog;

namespace LocoNS;

internal sealed class StorageLearnHostsThread : IDisposable
{
    private readonly CancellationTokenSource CancellationTokenSource = new();
    private readonly Lock SyncRoot = new();
    /// <summary>
    /// Filled by Start before Thread.Start and afterwards changed only by Run; pairs are equal when
    /// both the name (ordinal) and the address match.
    /// </summary>
    private readonly List<KeyValuePair<string, IPAddress>> CurrentEntries = [];

    /// <summary>
    /// Set to null by Stop, which makes a later Start throw and a later Stop return at once.
    /// </summary>
    private Thread? Thread;

    public StorageLearnHostsThread()
    {
        Thread = new Thread(Run)
        {
            Name = "Hosts file learning",
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
        };
    }

    public void Start()
    {
        using (SyncRoot.EnterScope())
        {
            if (Thread == null)
            {
                throw new InvalidOperationException("Cannot restart Hosts learning.");
            }
            // A second Start while the thread runs does nothing.
            if (Thread.IsAlive)
            {
                return;
            }
            Log.Debug("Starting Hosts learning thread...");

            // Subscribers hold every current entry by the time Start returns; a missing file still
            // starts the thread, which picks the file up once it exists.
            if (RetrieveAllEntries(out ReadOnlyCollection<KeyValuePair<string, IPAddress>> entries))
            {
                CurrentEntries.AddRange(entries);
                foreach (KeyValuePair<string, IPAddress> item in CurrentEntries)
                {
                    OnEntryAdded(item.Key, item.Value);
                }
            }
            else
            {
                Log.Information("Hosts: File not found");
            }

            Thread.Start();
        }
    }

    public void Stop()
    {
        using (SyncRoot.EnterScope())
        {
            if (Thread == null)
            {
                return;
            }

            Log.Debug("Stopping Hosts learning thread...");

            // Cancel must come before Join because Run leaves its loop only after seeing the
            // token, which it checks at most about 250 ms apart while idle.
            CancellationTokenSource.Cancel();
            if (Thread.IsAlive)
            {
                Thread.Join();
            }

            Thread = null;
        }
    }

    /// <summary>
    /// Checks the token on each pass and sleeps 250 ms until more than 3000 ms have passed since
    /// the last poll, so reparses come every 3 to about 3.25 s plus work time, the first about 3 s
    /// after Start's own load.
    /// </summary>
    private void Run()
    {
        Log.Debug("Hosts learning thread started");

        CancellationToken cancellationToken = CancellationTokenSource.Token;
        Stopwatch sw = Stopwatch.StartNew();
        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            if (sw.ElapsedMilliseconds > 3000) // Every three seconds
            {
                Stopwatch elapsedWatch = Stopwatch.StartNew();
                if (RetrieveAllEntries(out ReadOnlyCollection<KeyValuePair<string, IPAddress>> entries))
                {
                    for (int i = CurrentEntries.Count - 1; i >= 0; i--)
                    {
                        KeyValuePair<string, IPAddress> currentEntry = CurrentEntries[i];
                        if (!entries.Contains(currentEntry))
                        {
                            CurrentEntries.RemoveAt(i);

                            OnEntryRemoved(currentEntry.Key, currentEntry.Value);
                        }
                    }
                    // Checking against the growing list means a pair listed twice in the file
                    // raises only one add here.
                    foreach (KeyValuePair<string, IPAddress> receivedEntry in entries)
                    {
                        if (!CurrentEntries.Contains(receivedEntry))
                        {
                            CurrentEntries.Add(receivedEntry);

                            OnEntryAdded(receivedEntry.Key, receivedEntry.Value);
                        }
                    }
                    Log.Verbose("Hosts: Adjustments took {Elapsed}", elapsedWatch.Elapsed);
                }
                else
                {
                    Log.Verbose("Hosts: No adjustments took {Elapsed}", elapsedWatch.Elapsed);
                }

                // Reset Stopwatch
                sw.Restart();
            }
            else
            {
                // Yield
                Thread.Sleep(250);
            }
        }
        Log.Debug("Hosts learning thread stopped");
    }

    private static readonly char[] WhitespaceChars = [' ', '\t'];
    /// <summary>
    /// Static, so every instance shares the cache, which is keyed by the file's last write time in
    /// UTC.
    /// </summary>
    private static DateTime CacheUpdateTime = DateTime.MinValue;
    private static ReadOnlyCollection<KeyValuePair<string, IPAddress>>? CacheContent;

    private static bool RetrieveAllEntries(out ReadOnlyCollection<KeyValuePair<string, IPAddress>> entries)
    {
        Stopwatch sw = Stopwatch.StartNew();
        string filepath = Environment.OSVersion.Platform == PlatformID.Win32NT
            ? @"C:\Windows\System32\drivers\etc\hosts"
            : @"/etc/hosts";
        if (File.Exists(filepath))
        {
            DateTime writeTime = File.GetLastWriteTimeUtc(filepath);
            // An unchanged write time returns the same collection instance, so Run's diff finds no
            // differences.
            if (CacheContent != null && writeTime == CacheUpdateTime)
            {
                Log.Verbose("Hosts: Cache lookup took {Elapsed}", sw.Elapsed);
                entries = CacheContent;
                return true;
            }

            List<KeyValuePair<string, IPAddress>> result = [];
            foreach (string line in File.ReadAllLines(filepath))
            {
                string actual = (line.Contains('#', StringComparison.Ordinal) ? line[..line.IndexOf('#', StringComparison.Ordinal)] : line).Trim();
                string[] parts = actual.Split(WhitespaceChars, StringSplitOptions.RemoveEmptyEntries);
                // The length check also guards parts[0], since a trimmed non-empty line splits
                // into at least one part; an address with no names passes but adds nothing, and
                // loopback addresses are skipped.
                if (actual.Length >= 2 && IPAddress.TryParse(parts[0], out IPAddress? address) && !IPAddress.IsLoopback(address))
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        byte[] bytes = address.GetAddressBytes();
                        if (bytes[0] == 169 && bytes[1] == 254)
                        {
                            // IPv4 Link-Local
                            continue;
                        }
                    }
                    else if (address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        if (address.IsIPv6LinkLocal)
                        {
                            continue;
                        }
                    }

                    for (int i = 1; i < parts.Length; i++)
                    {
                        string item = parts[i].TrimEnd('.');
                        if (item.EndsWith(".local", StringComparison.OrdinalIgnoreCase) || !item.Contains('.', StringComparison.Ordinal))
                        {
                            if (!item.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
                            {
                                item += ".local";
                            }
                            item += ".";
                            result.Add(new KeyValuePair<string, IPAddress>(item, address));
                        }
                    }
                }
            }

            // The write time was read before the file, so an edit during the read yields a newer
            // time and is reparsed on the next poll.
            CacheUpdateTime = writeTime;
            CacheContent = result.AsReadOnly();
            Log.Verbose("Hosts: IP gathering took {Elapsed}", sw.Elapsed);
            entries = CacheContent;
            return true;
        }

        Log.Verbose("Hosts: Not finding hosts file took {Elapsed}", sw.Elapsed);
        // With no file, the cache stays as it is and Run changes nothing, so learned entries
        // remain until the file returns without them.
        entries = new ReadOnlyCollection<KeyValuePair<string, IPAddress>>([]);
        return false;
    }

    public event EventHandler<DnsEntryEventArgs>? EntryAdded;

    /// <summary>
    /// Handlers run synchronously on the raising thread, Start's caller or Run's thread, so a slow
    /// handler delays polling.
    /// </summary>
    private void OnEntryAdded(string domainName, IPAddress address)
    {
        Log.Information("Hosts: Added {Host} @ {IP}", domainName, address);
        EntryAdded?.Invoke(this, new DnsEntryEventArgs(domainName, address));
    }

    public event EventHandler<DnsEntryEventArgs>? EntryRemoved;

    private void OnEntryRemoved(string domainName, IPAddress address)
    {
        Log.Information("Hosts: Removed {Host} @ {IP}", domainName, address);
        EntryRemoved?.Invoke(this, new DnsEntryEventArgs(domainName, address));
    }

    /// <summary>
    /// Stop joins the thread first, so Run has ended before the token source is disposed.
    /// </summary>
    public void Dispose()
    {
        Stop();
        CancellationTokenSource.Dispose();
    }
}
