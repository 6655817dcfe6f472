/*
 * Runs the responder. It decides which local addresses get a listening client, answers A and AAAA
 * questions from Storage, and can learn names from the responses it hears. Multicast addresses in
 * the options get a client at once in the constructor, while the rest become an allow list that
 * filters addresses reported by the discovery thread. Clients live in a dictionary guarded by
 * SyncRoot, and every client's MessageReceived event feeds one shared handler. Start wires up the
 * discovery events, Stop cancels and tears clients down, and WaitForStop blocks until Stop has
 * finished.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;


namespace LocoNS
{
    public sealed class Engine : IDisposable
    {
        public Engine()
            :this(EngineOptions.Default)
        {
        }

        public Engine(EngineOptions options)
        {
            if (options is null)
            {
                throw new ArgumentNullException(nameof(options), "Options cannot be null.");
            }

            List<IPAddress> addresses = new();
            foreach (var address in options.IPList)
            {
                // Any address that is neither IPv4 nor IPv6 rejects the whole options object.
                switch (address.AddressFamily)
                {
                    case AddressFamily.InterNetwork: // IPv4
                    case AddressFamily.InterNetworkV6: // IPv6
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(options), "Only IPv4 and IPv6 addresses are allowed.");
                }

                // IPv4 multicast is the range of first octets 224-239; IPv6 uses the framework's
                // multicast check.
                bool isMulticast = address.AddressFamily == AddressFamily.InterNetworkV6
                    ? address.IsIPv6Multicast
                    : (address.GetAddressBytes()[0] is >= 224 and <= 239);

                if (isMulticast)
                {
                    // AllowedIPs is still null here, so AddIPAddress accepts the multicast address
                    // and starts its client immediately, before Start is called.
                    AddIPAddress(null, new IPAddressEventArgs(address));
                }
                else
                {
                    addresses.Add(address);
                }
            }

            // Only unicast or wildcard addresses remain here. If none remain, Start never hooks up
            // discovery.
            AllowedIPs = addresses.AsReadOnly();
            Options = options;
            DiscoveryThread = new(Options);
            Storage = new(Options);
        }

        private readonly ReadOnlyCollection<IPAddress> AllowedIPs;
        private readonly EngineOptions Options;
        readonly IPAddressDiscoveryThread DiscoveryThread;
        /// <summary>
        /// Maps each bound address to its running client; it is read and changed only under
        /// SyncRoot.
        /// </summary>
        readonly Dictionary<IPAddress, MDnsClientThread> IPAddressToClientDict = new();
        /// <summary>
        /// Cancelled by Stop. Once cancelled, it keeps AddIPAddress from starting new clients and
        /// releases WaitForStop.
        /// </summary>
        readonly CancellationTokenSource CancellationTokenSource = new();
        readonly Lock SyncRoot = new();
        bool IsStarted;

        /// <summary>
        /// Starts a client for an IPv4 or IPv6 address that passes the allow list. Other address
        /// families fall through the switch and are ignored.
        /// </summary>
        private void AddIPAddress(object? sender, IPAddressEventArgs e)
        {
            var address = e.IPAddress;
            switch (address.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                case AddressFamily.InterNetworkV6:
                    {
                        using var scope = SyncRoot.EnterScope();
                        if (CancellationTokenSource.IsCancellationRequested)
                            break;

                        // Addresses are compared by their raw bytes rendered as hyphenated hex
                        // text, so an IPv6 scope id plays no part.
                        var hex = BitConverter.ToString(address.GetAddressBytes());
                        bool isAllowed = false;
                        // AllowedIPs is null only while the constructor is still running, which is
                        // how multicast addresses skip the filter.
                        if (AllowedIPs is null)
                        {
                            isAllowed = true;
                        }
                        else
                        {
                            foreach (var allowed in AllowedIPs)
                            {
                                if (allowed.AddressFamily == address.AddressFamily)
                                {
                                    // A wildcard entry admits every address of its own family
                                    // only; IPAddress.Any does not admit IPv6 addresses.
                                    if (allowed.Equals(IPAddress.Any) || allowed.Equals(IPAddress.IPv6Any))
                                    {
                                        isAllowed = true;
                                        break;
                                    }
                                    else
                                    {
                                        if (hex.Equals(BitConverter.ToString(allowed.GetAddressBytes()), StringComparison.Ordinal))
                                        {
                                            isAllowed = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        if (isAllowed)
                        {
                            MDnsClientThread t = new(address);
                            // Dictionary.Add throws if the address already has a client.
                            IPAddressToClientDict.Add(address, t);
                            // The handler is attached before Start, so no message from the new
                            // client is missed.
                            t.MessageReceived += MessageReceived;
                            t.Start();
                            Log.Information("Added {IP} client", t);
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Detaches and stops the client for the address if one exists; an unknown address does
        /// nothing.
        /// </summary>
        private void RemoveIPAddress(object? sender, IPAddressEventArgs e)
        {
            var address = e.IPAddress;
            using var scope = SyncRoot.EnterScope();
            if (IPAddressToClientDict.TryGetValue(address, out MDnsClientThread? t))
            {
                IPAddressToClientDict.Remove(address);
                t.MessageReceived -= MessageReceived;
                t.Stop();
                Log.Information("Removed {IP} client", t);
            }
        }

        /// <summary>
        /// Answers queries from Storage or learns from responses, depending on the QR bit of the
        /// parsed message.
        /// </summary>
        private void MessageReceived(object? sender, MessageEventArgs e)
        {
            var sw = Stopwatch.StartNew();
            var message = e.Message;
            if (message.IsQuery)
            {
                // Stays true only while no question has matched Storage, and it sets the log level
                // used for the reply.
                bool isHealthcheck = true;
                List<DnsResourceRecord> outRecords = new();
                foreach (var q in message.Questions)
                {
                    var domainName = q.DomainName;
                    if (domainName.Equals(HEALTHCHECK_QUERY, StringComparison.Ordinal))
                    {
                        Log.Debug("Looking up {DomainName} (healthcheck)", domainName);
                        // The healthcheck reply uses a different name from the question, a
                        // loopback A record and a TTL of 1.
                        outRecords.Add(new DnsResourceRecord(HEALTHCHECK_RESPONSE, DnsResourceType.A, false, DnsResourceClass.IN, 1, new DnsARecord(IPAddress.Loopback.GetAddressBytes())));
                    }
                    else if (Storage.TryGet(domainName, out var addresses))
                    {
                        isHealthcheck = false;
                        Log.Debug("Looking up {DomainName}", domainName);
                        foreach (var a in addresses)
                        {
                            // Only A questions get IPv4 records and only AAAA questions get IPv6
                            // ones; other question types add nothing.
                            if (q.Type == DnsQuestionType.A)
                            {
                                if (a.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    outRecords.Add(new DnsResourceRecord(domainName, DnsResourceType.A, false, DnsResourceClass.IN, Options.DefaultTtl, new DnsARecord(a.GetAddressBytes())));
                                }
                            }
                            else if (q.Type == DnsQuestionType.AAAA)
                            {
                                if (a.AddressFamily == AddressFamily.InterNetworkV6)
                                {
                                    outRecords.Add(new DnsResourceRecord(domainName, DnsResourceType.AAAA, false, DnsResourceClass.IN, Options.DefaultTtl, new DnsAAAARecord(a.GetAddressBytes())));
                                }
                            }
                        }
                    }
                }

                // With no matching records nothing is sent, so unknown names get no reply.
                if (outRecords.Count > 0)
                {
                    // CreateAnswer keeps the query's identifier, and the reply goes to e.Endpoint
                    // through the client that received the query.
                    var response = message.CreateAnswer(outRecords.AsReadOnly());
                    e.Client.SendTo(response.ToBytes(), e.Endpoint);
                    Log.Verbose("Response sent in {Time}", sw.Elapsed);

                    foreach(var rec in outRecords)
                    {
                        if (isHealthcheck)
                        {
                            Log.Debug("Responded for healthcheck {DomainName} with {Record} (via {Client})", rec.DomainName, rec.Data, e.Client);
                        }
                        else
                        {
                            Log.Information("Responded for {DomainName} with {Record} (via {Client})", rec.DomainName, rec.Data, e.Client);
                        }

                    }
                }
            }
            else if (Options.LearnFromResponses)
            {
                // Only A and AAAA answers are learned; any other record data leaves ip null and is
                // skipped.
                foreach (var answer in message.AnswerRecords)
                {
                    IPAddress? ip = default;
                    if (answer.Data is DnsARecord ipv4)
                    {
                        ip = ipv4.Address;
                    }
                    else if (answer.Data is DnsAAAARecord ipv6)
                    {
                        ip = ipv6.Address;
                    }

                    if (ip is not null)
                    {
                        string domainName = answer.DomainName;
                        // The healthcheck name is never stored.
                        if (!domainName.Equals(HEALTHCHECK_QUERY, StringComparison.Ordinal))
                        {
                            // Short TTLs are raised to the configured floor. For example, a TTL of
                            // 10 with MinimumTtl 60 is stored as 60.
                            int ttl = Math.Max(answer.TimeToLive, Options.MinimumTtl);
                            // The sender's address is passed along, and a log line is written only
                            // when Add returns true.
                            if (Storage.Add(domainName, ip, ttl, e.Endpoint.Address.ToString(), 0))
                            {
                                Log.Information("Learned {DomainName} @ {Address} (TTL={ttl})", domainName, ip, ttl);
                            }
                        }
                    }
                }
            }
        }

        private const string HEALTHCHECK_QUERY = "4CA1D9E0-A7F1-45AA-AA4E-8D2E5F20C937.local.";
        private const string HEALTHCHECK_RESPONSE = "4CA1D9E0-A7F1-45AA-AA4E-8D2E5F20C938.local.";

        #region Public methods
        /// <summary>
        /// A second call while the engine is started throws.
        /// </summary>
        public void Start()
        {
            using (var scope = SyncRoot.EnterScope())
            {
                if (IsStarted)
                {
                    throw new InvalidOperationException("Engine has already been started.");
                }
                IsStarted = true;

                Log.Debug("Starting engine threads...");

                // With an empty allow list, only the multicast clients from the constructor run
                // and discovery stays idle.
                if (AllowedIPs.Count > 0)
                {
                    DiscoveryThread.IPAdded += AddIPAddress;
                    DiscoveryThread.IPRemoved += RemoveIPAddress;
                    DiscoveryThread.Start();
                }
                Log.Information("Engine started.");
            }
        }

        /// <summary>
        /// A second call, or a call before Start, returns at once.
        /// </summary>
        public void Stop()
        {
            using (var scope = SyncRoot.EnterScope())
            {
                if (!IsStarted)
                    return;
                IsStarted = false;

                Log.Debug("Stopping engine threads...");

                // Cancellation comes first, so a discovery event that waits on the lock during
                // teardown sees the flag in AddIPAddress and adds nothing.
                CancellationTokenSource.Cancel();
                DiscoveryThread.Dispose();
                foreach (var address in IPAddressToClientDict.Keys)
                {
                    RemoveIPAddress(null, new IPAddressEventArgs(address));
                }
                Log.Information("Engine fully stopped.");
            }
        }

        /// <summary>
        /// Returns only after Stop has run. Cancel signals the wait handle, and entering SyncRoot
        /// then waits until Stop releases the lock after removing clients.
        /// </summary>
        public void WaitForStop()
        {
            CancellationTokenSource.Token.WaitHandle.WaitOne();
            using var scope = SyncRoot.EnterScope();
        }
        #endregion

        public Storage Storage { get; }

        /// <summary>
        /// Stops the engine if it is running, then disposes Storage and the cancellation source.
        /// </summary>
        public void Dispose()
        {
            Stop();
            foreach (var address in IPAddressToClientDict.Keys)
            {
                RemoveIPAddress(null, new IPAddressEventArgs(address));
            }
            Storage.Dispose();
            CancellationTokenSource.Dispose();
        }
    }
}
