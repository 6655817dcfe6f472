/*
 * Builds an mDNS server from command-line options and environment variables, runs it, and keeps it
 * running until it stops. Main declares the options, and its handler resolves each setting through
 * a GetParameterValue overload. Each overload tries the command line first, then an environment
 * variable, then a built-in default. Logging is set up twice, first at Warning so that parsing
 * problems show, then at the chosen level. Execute then starts the Engine, makes Ctrl+C either
 * print the learned entries or stop the engine, and rewrites a temp file with the entries every 15
 * seconds until the engine stops.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Timers;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Display;
using System.Globalization;

namespace LocoNS
{
    static class App
    {
        public static void Execute(EngineOptions options)
        {
            Log.Information("Configuring server engine");
            Engine serverEngine = new Engine(options);

            // Measures the time since startup or since the last Ctrl+C dump; the handler below
            // uses it to tell a single press from a quick second press.
            Stopwatch ctrlcPressTimer = Stopwatch.StartNew();
            Console.CancelKeyPress += (sender, e) =>
            {
                // A press more than one second after the last dump only prints the entries:
                // e.Cancel keeps the process alive, and the restart starts a new one-second window
                // for a second press.
                if (ctrlcPressTimer.ElapsedMilliseconds > 1000)
                {
                    e.Cancel = true;
                    Console.WriteLine();
                    DumpEntries(serverEngine, Console.Out);
                    Console.WriteLine();

                    ctrlcPressTimer.Restart();
                    return;
                }

                // A press within that window falls through here, so a second press within one
                // second, or a press in the first second after startup, stops the engine; e.Cancel
                // stays false, so the default Ctrl+C termination also goes ahead.
                Log.Fatal("Ctrl+C");

                serverEngine.Stop();
            };

            Log.Information("Starting server engine");
            serverEngine.Start();

            // The interval is in milliseconds (15000 = 15 s); the timer repeats, and Elapsed runs
            // on a thread-pool thread alongside the engine.
            System.Timers.Timer dumpEntriesTimer = new System.Timers.Timer(15000d);
            dumpEntriesTimer.Elapsed += (sender, e) =>
            {
                // Any error while writing the dump is swallowed, so a failed write is simply
                // retried on the next tick.
                try
                {
                    using (FileStream fileStream = File.OpenWrite(Path.Combine(Path.GetTempPath(), "entries.log")))
                    {
                        // File.OpenWrite does not truncate an existing file, so the length is
                        // reset first; otherwise a shorter dump would leave old lines at the end.
                        fileStream.SetLength(0);
                        using (StreamWriter streamWriter = new StreamWriter(fileStream))
                            DumpEntries(serverEngine, streamWriter);
                    }
                }
                catch (Exception)
                {
                }
            };
            dumpEntriesTimer.Start();

            // Blocks until the engine stops; Serilog is flushed before Environment.Exit so
            // buffered log lines are not lost, and the process exits with code 113.
            serverEngine.WaitForStop();
            Log.CloseAndFlush();
            Environment.Exit(113);
        }

        public static void SetupLogging(LogEventLevel logLevel)
        {
            // Routes Serilog's own internal errors, such as sink failures, to standard error.
            Serilog.Debugging.SelfLog.Enable(Console.Error);
            // Events at Warning and above go to standard error and the rest to standard output;
            // the template prints time with milliseconds and a one-letter level.
            Log.Logger = new Serilog.LoggerConfiguration()
                .MinimumLevel.Is(logLevel)
                .WriteTo.Console(logLevel, outputTemplate: "{Timestamp:HH:mm:ss.fff} {Level:u1} {Message:lj}{NewLine}{Exception}", formatProvider: CultureInfo.InvariantCulture, standardErrorFromLevel: LogEventLevel.Warning)
                .CreateLogger();
        }

        static void Main(string[] args)
        {
            // Value options are nullable so an absent option reads as null and GetParameterValue
            // can fall back to the environment variable.
            var defaultTtl = new System.CommandLine.Option<int?>(new[] { "--default-ttl", "-d" }, "Default TTL for response entries")
            {
                Arity = System.CommandLine.ArgumentArity.ExactlyOne,
                IsRequired = false
            };

            var logLevel = new System.CommandLine.Option<string>(new[] { "--log-level", "-l" }, "Debug level [Verbose, Debug, Information, Warning, Error, Fatal]")
            {
                Arity = System.CommandLine.ArgumentArity.ExactlyOne,
                IsRequired = false
            };

            var ip = new System.CommandLine.Option<string>(new[] { "--ip", "-i" }, "List of IP addresses to bind to")
            {
                Arity = System.CommandLine.ArgumentArity.ExactlyOne,
                IsRequired = false
            };

            var minimumTtl = new System.CommandLine.Option<int?>(new[] { "--minimum-ttl", "-m" }, "Minimum TTL for learned entries")
            {
                Arity = System.CommandLine.ArgumentArity.ExactlyOne,
                IsRequired = false
            };

            // Zero arity makes these plain flags: present gives true, absent leaves null, so the
            // environment variable is consulted.
            var noHosts = new System.CommandLine.Option<bool?>(new[] { "--no-hosts", "-H" }, "mDNS will not read `/etc/hosts` file")
            {
                Arity = System.CommandLine.ArgumentArity.Zero,
                IsRequired = false
            };

            var noLearn = new System.CommandLine.Option<bool?>(new[] { "--no-learn", "-L" }, "mDNS will not learn from observed network responses")
            {
                Arity = System.CommandLine.ArgumentArity.Zero,
                IsRequired = false
            };

            var preferLearned = new System.CommandLine.Option<bool?>("--prefer-learned", "IP response will be ordered to prefer learned addresse")
            {
                Arity = System.CommandLine.ArgumentArity.Zero,
                IsRequired = false
            };

            var useInoperableInterfaces = new System.CommandLine.Option<bool?>("--use-inoperable-interfaces", "If used, mDNS will also use inoperable interfaces")
            {
                Arity = System.CommandLine.ArgumentArity.Zero,
                IsRequired = false
            };

            var useUnsupportedInterfaces = new System.CommandLine.Option<bool?>("--use-unsupported-interfaces", "If used, mDNS will also use interfaces that don't support multicast")
            {
                Arity = System.CommandLine.ArgumentArity.Zero,
                IsRequired = false
            };

            var rootCommand = new System.CommandLine.RootCommand("LocoNS");
            rootCommand.Add(defaultTtl);
            rootCommand.Add(ip);
            rootCommand.Add(logLevel);
            rootCommand.Add(minimumTtl);
            rootCommand.Add(noHosts);
            rootCommand.Add(noLearn);
            rootCommand.Add(preferLearned);
            rootCommand.Add(useInoperableInterfaces);
            rootCommand.Add(useUnsupportedInterfaces);

            // The no-learn value is parsed up front and captured by the handler closure instead of
            // being passed in the handler's bound options.
            bool? noLearnValue = rootCommand.Parse(args).GetValueForOption(noLearn);
            rootCommand.SetHandler(
                (defaultTtlValue, logLevelValue, minimumTtlValue, noHostsValue, preferLearnedValue, useInoperableInterfacesValue, useUnsupportedInterfacesValue, ipValue) =>
                {
                    // Temporary Warning-level logger so that parse warnings from the calls below
                    // are visible before the real log level is known.
                    SetupLogging(LogEventLevel.Warning);
                    int defaultTtl = GetParameterValue(defaultTtlValue, "DEFAULT_TTL", EngineOptions.Default.DefaultTtl, 0, int.MaxValue);
                    ReadOnlyCollection<IPAddress> ip = GetParameterValue(ipValue, "IP", EngineOptions.Default.IPList);
                    LogEventLevel logLevel = GetParameterValue(logLevelValue, "LOG_LEVEL", LogEventLevel.Information);
                    int minimumTtl = GetParameterValue(minimumTtlValue, "MINIMUM_TTL", EngineOptions.Default.MinimumTtl, 0, int.MaxValue);
                    // Negative flags are the inverse of the engine options, so the default passed
                    // is the negated option default; with nothing set, noHosts = !LearnFromHosts
                    // and then LearnFromHosts = !noHosts returns the original default.
                    bool noHosts = GetParameterValue(noHostsValue, "NO_HOSTS", !EngineOptions.Default.LearnFromHosts);
                    bool noLearn = GetParameterValue(noLearnValue, "NO_LEARN", !EngineOptions.Default.LearnFromResponses);
                    // Prefer-learned maps inversely to OrderEternalFirst, the same way the other
                    // negative flags do.
                    bool preferLearned = GetParameterValue(preferLearnedValue, "PREFER_LEARNED", !EngineOptions.Default.OrderEternalFirst);
                    bool useInoperableInterfaces = GetParameterValue(useInoperableInterfacesValue, "USE_INOPERABLE_INTERFACES", EngineOptions.Default.UseInoperableInterfaces);
                    bool useUnsupportedInterfaces = GetParameterValue(useUnsupportedInterfacesValue, "USE_UNSUPPORTED_INTERFACES", EngineOptions.Default.UseUnsupportedInterfaces);

                    EngineOptions engineOptions = new EngineOptions
                    {
                        DefaultTtl = defaultTtl,
                        IPList = ip,
                        LearnFromHosts = !noHosts,
                        LearnFromResponses = !noLearn,
                        MinimumTtl = minimumTtl,
                        OrderEternalFirst = !preferLearned,
                        UseInoperableInterfaces = useInoperableInterfaces,
                        UseUnsupportedInterfaces = useUnsupportedInterfaces,
                    };

                    // Replaces the temporary logger with one at the chosen level before the engine
                    // starts.
                    SetupLogging(logLevel);
                    Execute(engineOptions);
                },
                defaultTtl, logLevel, minimumTtl, noHosts, preferLearned, useInoperableInterfaces, useUnsupportedInterfaces, ip
            );

            // Parses args again and runs the handler with the bound option values.
            rootCommand.Invoke(args);
        }

        /// <summary>
        /// Integer resolution clamps command-line and environment values to [minValue, maxValue]
        /// with a warning, for example MINIMUM_TTL=-5 gives 0. An environment value that is not an
        /// integer, such as "abc", logs a warning and returns defaultValue unclamped. Warnings name
        /// the environment variable even when the value came from the command line.
        /// </summary>
        private static int GetParameterValue(int? commandLineValue, string environmentVariableName, int defaultValue, int minValue, int maxValue)
        {
            if (commandLineValue != null)
            {
                if (commandLineValue < minValue)
                {
                    Log.Warning("Cannot parse {Variable}='{Value}' (min={MinValue})", environmentVariableName, commandLineValue.Value, minValue);
                    return minValue;
                }
                if (commandLineValue > maxValue)
                {
                    Log.Warning("Cannot parse {Variable}='{Value}' (max={MaxValue})", environmentVariableName, commandLineValue.Value, maxValue);
                    return maxValue;
                }

                return commandLineValue.Value;
            }

            string? variableValue = Environment.GetEnvironmentVariable(environmentVariableName)?.Trim();
            if (!string.IsNullOrWhiteSpace(variableValue))
            {
                if (int.TryParse(variableValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int tmpValue))
                {
                    if (tmpValue < minValue)
                    {
                        Log.Warning("Cannot parse {Variable}='{Value}' (min={MinValue})", environmentVariableName, tmpValue, minValue);
                        return minValue;
                    }
                    if (tmpValue > maxValue)
                    {
                        Log.Warning("Cannot parse {Variable}='{Value}' (max={MaxValue})", environmentVariableName, tmpValue, maxValue);
                        return maxValue;
                    }

                    return tmpValue;
                }
                Log.Warning("Cannot parse {Variable}='{Value}'", environmentVariableName, variableValue);
            }
            return defaultValue;
        }

        /// <summary>
        /// A null or whitespace-only command-line value counts as absent, and the environment
        /// variable is used instead.
        /// </summary>
        private static ReadOnlyCollection<IPAddress> GetParameterValue(string? commandLineValue, string environmentVariableName, ReadOnlyCollection<IPAddress> defaultValue)
        {
            string? strValue = null;

            if (!string.IsNullOrWhiteSpace(commandLineValue))
            {
                strValue = commandLineValue;
            }
            else
            {
                string? variableValue = Environment.GetEnvironmentVariable(environmentVariableName)?.Trim();
                if (!string.IsNullOrWhiteSpace(variableValue))
                {
                    strValue = variableValue;
                }
            }

            if (strValue != null)
            {
                List<IPAddress> ip = new List<IPAddress>();
                foreach (string strAddress in strValue.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {

                    if (IPAddress.TryParse(strAddress, out IPAddress? address))
                    {
                        ip.Add(address);
                    }
                    else if ("any".Equals(strAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        ip.Add(IPAddress.Any);
                        ip.Add(IPAddress.IPv6Any);
                    }
                    else if ("any4".Equals(strAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        ip.Add(IPAddress.Any);
                    }
                    else if ("any6".Equals(strAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        ip.Add(IPAddress.IPv6Any);
                    }
                    else
                    {
                        // An unparsable part is reported and skipped, while the remaining parts
                        // are still used.
                        Log.Warning("Cannot parse {Variable}='{Value}' ('{Part}')", environmentVariableName, strValue, strAddress);
                    }
                }

                // If no part parsed, for example "bogus", the default list is returned instead of
                // an empty one.
                if (ip.Count > 0)
                    return ip.AsReadOnly();
            }

            return defaultValue;
        }

        /// <summary>
        /// Level names match case-insensitively. An invalid command-line value is reported and then
        /// falls through to the environment variable, and then to defaultValue.
        /// </summary>
        private static LogEventLevel GetParameterValue(string? commandLineValue, string environmentVariableName, LogEventLevel defaultValue)
        {
            if (commandLineValue != null)
            {
                if (Enum.TryParse<LogEventLevel>(commandLineValue?.Trim(), true, out LogEventLevel tmpValue))
                {
                    return tmpValue;
                }

                Log.Warning("Cannot parse {Variable}='{Value}'", environmentVariableName, commandLineValue);
            }

            string? variableValue = Environment.GetEnvironmentVariable(environmentVariableName)?.Trim();
            if (!string.IsNullOrWhiteSpace(variableValue))
            {
                if (Enum.TryParse(variableValue, true, out LogEventLevel tmpValue))
                {
                    return tmpValue;
                }

                Log.Warning("Cannot parse {Variable}='{Value}'", environmentVariableName, variableValue);
            }
            return defaultValue;
        }

        /// <summary>
        /// A flag given on the command line wins outright. The environment value accepts true/false
        /// in any case, yes/no, or 1/0. Anything else logs a warning and yields defaultValue.
        /// </summary>
        private static bool GetParameterValue(bool? commandLineValue, string environmentVariableName, bool defaultValue)
        {
            if (commandLineValue.HasValue)
                return commandLineValue.Value;

            string? variableValue = Environment.GetEnvironmentVariable(environmentVariableName)?.Trim();
            if (!string.IsNullOrWhiteSpace(variableValue))
            {
                if (bool.TryParse(variableValue, out bool tmpValue))
                {
                    return tmpValue;
                }
                if (variableValue.Equals("yes", StringComparison.OrdinalIgnoreCase) || variableValue.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (variableValue.Equals("no", StringComparison.OrdinalIgnoreCase) || variableValue.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                Log.Warning("Cannot parse {Variable}='{Value}'", environmentVariableName, variableValue);
            }
            return defaultValue;
        }

        /// <summary>
        /// Copies the engine's entries into a list, sorts them by domain name ignoring case, and
        /// writes one row each. The columns are left-aligned and padded to 48, 32 and 7 characters.
        /// An empty store writes a single "(no entries)" line instead.
        /// </summary>
        private static void DumpEntries(Engine engine, TextWriter stream)
        {
            List<StorageItem> storageItems = new List<StorageItem>(engine.Storage.GetAllEntries());
            storageItems.Sort((a, b) => string.Compare(a.DomainName, b.DomainName, StringComparison.OrdinalIgnoreCase));
            foreach (StorageItem storageItem in storageItems)
            {
                stream.WriteLine($"{storageItem.DomainName,-48} {storageItem.Address,-32} ({storageItem.Ttl,-7} {storageItem.Source})");
            }

            if (storageItems.Count == 0)
                stream.WriteLine("(no entries)");
        }
    }
}
