/*
 * Scores one DNS name with several independent checks and returns the raised flags, a "; "-joined
 * reason text and the highest label entropy. Each label is checked for entropy and length, the
 * second-level label for its consonant share, and the last two labels for novelty through
 * SeenDomainStore. Two 60 s rate windows count TXT lookups per process and domain, and NXDOMAIN
 * results per process. These windows live on the instance, so counts add up only across calls to
 * the same DnsHeuristics. A plain suffix match against a fixed list marks tracker domains.
 */
using System.Collections.Concurrent;
using BrariRo.Grpc;

namespace BrariRo.Service.Dns;

public sealed class DnsHeuristics
{
    private readonly SeenDomainStore _seenStore;

    // Trackers (adtech and analytics telemetry)
    private static readonly HashSet<string> KnownTrackers = new(StringComparer.OrdinalIgnoreCase)
    {
        "doubleclick.net", "google-analytics.com", "googletagmanager.com", "adnxs.com", "criteo.com",
        "scorecardresearch.com", "clarity.ms", "hotjar.com", "segment.io", "mixpanel.com", "appsflyer.com",
        "branch.io", "quantserve.com", "taboola.com", "outbrain.com", "amplitude.com"
    };

    /// <summary>
    /// Millisecond timestamps of recent TXT lookups, keyed "process:domain". A queue is pruned only
    /// when a later lookup with the same key arrives, and keys stay in the map once added.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentQueue<long>> _txtQueryTimestamps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// NXDOMAIN timestamps keyed by process name alone.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentQueue<long>> _nxdomainTimestamps = new(StringComparer.OrdinalIgnoreCase);

    public DnsHeuristics(SeenDomainStore seenStore)
    {
        _seenStore = seenStore;
    }

    /// <summary>
    /// Bits per character over the string's character counts, rounded to two places; null or empty
    /// gives 0. Example: "aabb" has two symbols at p=0.5, giving 1.0. Sixteen distinct characters
    /// give exactly 4.0, which does not pass the strict &gt; 4.0 test below, so a label needs at
    /// least 17 distinct characters to flag.
    /// </summary>
    public static double CalculateShannonEntropy(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0.0;
        var frequencies = new Dictionary<char, int>();
        foreach (char c in s)
        {
            frequencies[c] = frequencies.TryGetValue(c, out int count) ? count + 1 : 1;
        }
        double length = s.Length;
        double entropy = 0.0;
        foreach (var freq in frequencies.Values)
        {
            double p = freq / length;
            entropy -= p * Math.Log2(p);
        }
        return Math.Round(entropy, 2);
    }

    /// <summary>
    /// The high-entropy and long-label flags are each added at most once, and their reason names
    /// the first label that qualified. The name is trimmed, stripped of trailing dots and
    /// lowercased, and empty labels from doubled dots are dropped.
    /// </summary>
    public (List<DnsFlagProto> flags, string reason, double entropy) EvaluateQuery(string queryName, uint queryType, bool isNxdomain, string processName)
    {
        var flags = new List<DnsFlagProto>();
        var reasons = new List<string>();
        double maxEntropy = 0.0;

        // A blank name returns early, so it touches neither rate window nor the seen store.
        if (string.IsNullOrWhiteSpace(queryName)) return ([], "", 0.0);

        // 1. Normalize domain name
        var normalized = queryName.Trim().TrimEnd('.').ToLowerInvariant();
        var labels = normalized.Split('.', StringSplitOptions.RemoveEmptyEntries);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // 2. Length & Entropy Analysis
        foreach (var label in labels)
        {
            var entropy = CalculateShannonEntropy(label);
            if (entropy > maxEntropy) maxEntropy = entropy;

            // Detect high entropy subdomains (>= 16 chars and entropy > 4.0)
            if (label.Length >= 16 && entropy > 4.0)
            {
                if (!flags.Contains(DnsFlagProto.DnsFlagHighEntropy))
                {
                    flags.Add(DnsFlagProto.DnsFlagHighEntropy);
                    reasons.Add($"High Shannon entropy ({entropy:F2}) on label '{Truncate(label, 12)}'");
                }
            }

            // Detect abnormally long labels (> 40 chars)
            if (label.Length > 40)
            {
                if (!flags.Contains(DnsFlagProto.DnsFlagLongLabel))
                {
                    flags.Add(DnsFlagProto.DnsFlagLongLabel);
                    reasons.Add($"Suspicious label length ({label.Length} chars > 40)");
                }
            }
        }

        // 3. DGA Pattern Check (more than 75% consonants in second-level domain)
        if (labels.Length >= 2)
        {
            // Example: "xkqzrtbvmp" has 10 letters and no vowels, ratio 1.0, and flags. "facebook"
            // has 8 letters and 4 vowels, ratio 0.5, and does not. Only a, e, i, o and u count as
            // vowels, and digits are left out of both counts.
            var sld = labels[labels.Length - 2];
            if (sld.Length >= 8)
            {
                var alphaChars = sld.Count(char.IsLetter);
                if (alphaChars >= 8)
                {
                    var consonants = alphaChars - sld.Count(c => "aeiou".Contains(char.ToLowerInvariant(c)));
                    double ratio = (double)consonants / alphaChars;
                    if (ratio > 0.75)
                    {
                        flags.Add(DnsFlagProto.DnsFlagDgaPattern);
                        reasons.Add($"DGA pattern detected (consonant ratio {ratio:P0})");
                    }
                }
            }
        }

        // 4. TXT Query Volume (DNS tunneling)
        if (queryType == 16)
        {
            var key = processName + ":" + normalized;
            var queue = _txtQueryTimestamps.GetOrAdd(key, _ => new ConcurrentQueue<long>());
            queue.Enqueue(now);
            // The new timestamp is enqueued before pruning, so the 11th TXT lookup for one key
            // within 60 s is the first to flag.
            PruneQueue(queue, now - 60000);

            if (queue.Count > 10)
            {
                flags.Add(DnsFlagProto.DnsFlagTxtVolume);
                reasons.Add($"Abnormal TXT query volume ({queue.Count} queries in 60s - DNS tunneling pattern)");
            }
        }

        // 5. NXDOMAIN burst (DGA resolution failure probing)
        if (isNxdomain)
        {
            // Under "System Resolver" every pending-path NXDOMAIN shares this one queue; the 21st
            // within 60 s flags.
            var queue = _nxdomainTimestamps.GetOrAdd(processName, _ => new ConcurrentQueue<long>());
            queue.Enqueue(now);
            PruneQueue(queue, now - 60000);

            if (queue.Count > 20)
            {
                flags.Add(DnsFlagProto.DnsFlagNxdomainBurst);
                reasons.Add($"NXDOMAIN burst ({queue.Count} failed lookups in 60s - DGA probing indicator)");
            }
        }

        // 6. First-Seen Novel Domains
        if (labels.Length >= 2)
        {
            // Only the last two labels are used, so "a.example.co.uk" is judged as "co.uk". The
            // pair goes to the seen store on every lookup with at least two labels, whether or not
            // it flags.
            var tld1 = labels[labels.Length - 2] + "." + labels[labels.Length - 1];
            if (_seenStore.IsFirstSeenAndRecord(tld1))
            {
                flags.Add(DnsFlagProto.DnsFlagFirstSeenDomain);
                reasons.Add("First-seen novel domain infrastructure (" + tld1 + ")");
            }
        }

        // 7. Tracker Suffix Match
        foreach (var tracker in KnownTrackers)
        {
            // This is a plain suffix test, so both "api.segment.io" and "mysegment.io" match, and
            // only the first match in the set's order is reported.
            if (normalized.EndsWith(tracker, StringComparison.OrdinalIgnoreCase))
            {
                flags.Add(DnsFlagProto.DnsFlagTrackerDomain);
                reasons.Add("Known adtech / analytics telemetry endpoint (" + tracker + ")");
                break;
            }
        }

        return (flags, string.Join("; ", reasons), maxEntropy);
    }

    private static void PruneQueue(ConcurrentQueue<long> q, long cutoff)
    {
        // Drops timestamps from the front and stops at the first one inside the window.
        while (q.TryPeek(out long oldest) && oldest < cutoff)
        {
            q.TryDequeue(out _);
        }
    }

    /// <summary>
    /// Example: a 20-character label shows its first 12 characters followed by "…".
    /// </summary>
    private static string Truncate(string s, int maxLen) => s.Length > maxLen ? s[..maxLen] + "…" : s;
}
