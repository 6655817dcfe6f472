/*
 * Measures a time-to-live from construction with a Stopwatch; a null TTL gives a Lifetime of
 * TimeSpan.MaxValue, which never expires and reports MaxValue as Remaining.
 */
using System;
using System.Diagnostics;

namespace LocoNS;

public sealed class TtlValue
{
    private readonly Stopwatch Stopwatch;

    public TtlValue(int? ttl)
    {
        Lifetime = ttl == null ? TimeSpan.MaxValue : TimeSpan.FromSeconds(ttl.Value);
        Stopwatch = Stopwatch.StartNew();
    }

    public TimeSpan Lifetime { get; }

    public TimeSpan Remaining
    {
        get
        {
            if (Lifetime == TimeSpan.MaxValue)
            {
                return TimeSpan.MaxValue;
            }

            double elapsedSeconds = Stopwatch.Elapsed.TotalSeconds;
            if (elapsedSeconds >= Lifetime.TotalSeconds)
            {
                return TimeSpan.Zero;
            }

            // Elapsed time is truncated to whole seconds: a 60 s lifetime reports 58 s after 2.7 s
            // and 1 s after 59.5 s, and from 60 s on reports zero, which IsExpired tests.
            return TimeSpan.FromSeconds(Lifetime.TotalSeconds - (int)elapsedSeconds);
        }
    }

    public bool IsExpired => Remaining == TimeSpan.Zero;

    public bool IsEternal => Lifetime == TimeSpan.MaxValue;

    public override string ToString()
    {
        if (IsEternal)
        {
            return "Eternal";
        }
        if (IsExpired)
        {
            return "Expired";
        }
        else
        {
            string rem = Remaining.ToString();
            // Drops one leading zero, so "00:01:30" prints as "0:01:30".
            return rem.StartsWith('0') ? rem[1..] : rem;
        }
    }
}
