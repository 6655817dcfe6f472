/*
 * Tracks the local unicast IP addresses on interfaces that pass the option filters and raises
 * IPAdded or IPRemoved as that set changes. Start takes a first snapshot on the caller's thread
 * and raises IPAdded for each address in it. It then starts a low-priority background thread that
 * rescans about every 30 seconds and compares the result with the snapshot. Stop cancels, joins
 * and drops the thread, so an instance runs at most once and Start after Stop throws. Handlers run
 * on the caller's thread for the first snapshot and on the background thread after that.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
// ReSharper disable UseCollectionExpression
namespace LocoNS;

internal sealed class IPAddressDiscoveryThread : IDisposable
{
    /// <summary>
    /// Null once Stop has run; Start uses this to refuse a restart, and Stop uses it to make repeat
    /// calls do nothing.
    /// </summary>
    private Thread? Thread;
    private readonly EngineOptions Options;
    private readonly Lock SyncRoot = new();
    private readonly CancellationTokenSource CancellationTokenSource = new();
    /// <summary>
    /// Holds the addresses last reported through the events; Start replaces it, and after that only
    /// Run changes it.
    /// </summary>
    private List<IPAddress> CurrentIPs = [];

    public IPAddressDiscoveryThread(EngineOptions options)
    {
        Options = options;
        Thread = new Thread(Run)
        {
            Name = "Network Detection",
            IsBackground = true,
            Priority = ThreadPriority.Lowest,
        };
    }

    public void Start()
    {
        using (SyncRoot.EnterScope())
        {
            if (Thread is null)
            {
                throw new InvalidOperationException("Cannot restart IP discovery.");
            }
            if (Thread.IsAlive) return;

            Serilog.Log.Debug("Starting IP discovery thread...");
            // The snapshot is taken before the thread starts, so every address present at start is
            // reported before Start returns.
            CurrentIPs = new List<IPAddress>(GetAllIPs(Options));
            foreach (var ip in CurrentIPs)
            {
                OnIPAdded(ip);
            }
            Thread.Start();
        }
    }

    public void Stop()
    {
        using (SyncRoot.EnterScope())
        {
            if (Thread is null) return;

            Serilog.Log.Debug("Stopping IP discovery thread...");
            // Cancelling before Join lets Run leave its loop after its current sleep or rescan, so
            // Join can return.
            CancellationTokenSource.Cancel();
            if (Thread.IsAlive)
            {
                Thread.Join();
            }
            // With the thread cleared, a later Start throws and a later Stop or Dispose returns at
            // once.
            Thread = null;
        }
    }

    /// <summary>
    /// Thread runner.
    /// </summary>
    private void Run()
    {
        Serilog.Log.Debug("IP discovery thread started");
        var cancellationToken = CancellationTokenSource.Token;
        var stopwatch = Stopwatch.StartNew();
        while (true)
        {
            if (cancellationToken.IsCancellationRequested) break;

            // A rescan happens only once more than 30000 ms have passed since the last one; in
            // between, the loop checks for cancellation every 250 ms.
            if (stopwatch.ElapsedMilliseconds > 30000)
            {
                var elapsedWatch = Stopwatch.StartNew();
                var ips = new List<IPAddress>(GetAllIPs(Options));
                // Going backwards keeps indices valid while removing; addresses that are gone
                // raise IPRemoved before any new address raises IPAdded.
                for (int x = CurrentIPs.Count - 1; x >= 0; --x)
                {
                    var ip = CurrentIPs[x];
                    if (ips.Contains(ip)) continue;

                    CurrentIPs.RemoveAt(x);
                    OnIPRemoved(ip);
                }
                foreach (var ip in ips)
                {
                    // An address reported by several interfaces raises IPAdded only once, because
                    // the first copy is already in CurrentIPs when the next is checked.
                    if (CurrentIPs.Contains(ip)) continue;

                    CurrentIPs.Add(ip);
                    OnIPAdded(ip);
                }
                Serilog.Log.Verbose("Discovery: Adjustments took {Elapsed}", elapsedWatch.Elapsed);
                stopwatch.Restart();
                continue;
            }
            Thread.Sleep(250);
        }

        Serilog.Log.Debug("IP discovery thread stopped");
    }

    /// <summary>
    /// Collects every unicast address of each interface that is up and supports multicast, unless
    /// the options allow interfaces that fail either check. If any exception occurs during the
    /// pass, the partial list is discarded, the error is logged, and the method waits 1 ms and
    /// starts over. It returns only after a complete pass.
    /// </summary>
    private static ReadOnlyCollection<IPAddress> GetAllIPs(EngineOptions options)
    {
        bool useInop = options.UseInoperableInterfaces;
        bool useUnsupported = options.UseUnsupportedInterfaces;

        var watch = Stopwatch.StartNew();

        while (true)
        {
            var ips = new List<IPAddress>();
            try
            {
                foreach (var interf in NetworkInterface.GetAllNetworkInterfaces())
                {
                    var name = interf.Name;
                    var status = interf.OperationalStatus;
                    if (status != OperationalStatus.Up)
                    {
                        if (useInop)
                        {
                            Serilog.Log.Verbose("Discovery: Using {Interface} although it is not up ({Status})", name, status);
                        }
                        else
                        {
                            Serilog.Log.Verbose("Discovery: Skipping {Interface} because it is not up ({Status})", name, status);
                            continue;
                        }
                    }
                    if (!interf.SupportsMulticast)
                    {
                        if (useUnsupported)
                        {
                            Serilog.Log.Verbose("Discovery: Using {Interface} although it doesn't support multicast", name);
                        }
                        else
                        {
                            Serilog.Log.Verbose("Discovery: Skipping {Interface} because it doesn't support multicast", name);
                            continue;
                        }
                    }

                    var addresses = interf.GetIPProperties().UnicastAddresses;
                    if (addresses.Count == 0)
                    {
                        Serilog.Log.Verbose("Discovery: Skipping {Interface} because it has no IP addresses", name);
                        continue;
                    }
                    foreach (var address in addresses)
                    {
                        ips.Add(address.Address);
                    }
                }
                Serilog.Log.Verbose("Discovery: IP gathering took {Elapsed}", watch.Elapsed);
                return ips.AsReadOnly();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("Discovery: IP gathering failed: {Exception}", ex.Message);
                Thread.Sleep(1);
            }
        }
    }

    public event EventHandler<IPAddressEventArgs>? IPAdded;

    private void OnIPAdded(IPAddress address)
    {
        Serilog.Log.Debug("Discovery: Added {IP}", address);
        // Handlers run synchronously on the raising thread, so an exception thrown by a handler
        // propagates into Start or Run.
        IPAdded?.Invoke(this, new IPAddressEventArgs(address));
    }

    public event EventHandler<IPAddressEventArgs>? IPRemoved;

    private void OnIPRemoved(IPAddress address)
    {
        Serilog.Log.Debug("Discovery: Removed {IP}", address);
        IPRemoved?.Invoke(this, new IPAddressEventArgs(address));
    }

    public void Dispose()
    {
        // Stop runs first because it cancels through the token source that is disposed next.
        Stop();
        CancellationTokenSource.Dispose();
    }
}

internal sealed class IPAddressEventArgs(IPAddress ipAddress) : EventArgs
{
    public IPAddress IPAddress { get; } = ipAddress;
}
