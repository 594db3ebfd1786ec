using BrariRo.Grpc;
using BrariRo.Shared.Models;

namespace BrariRo.Service.Telemetry;

/// <summary>
/// Scores each connection poll's per-application traffic against that application's baseline for
/// the hour (ProcessBaselineStore) and records what stands out in the anomaly log:
/// VOLUME_SPIKE (far above the hour's mean), FIRST_SEEN_DESTINATION (an established application
/// sending to an address it never used) and OFF_HOURS_BURST (heavy traffic in an hour the
/// application is rarely active, once it has been known for a day). Every sample is then added to
/// the baseline.
/// </summary>
public sealed class AnomalyScorer
{
    /// <summary>Samples an hour bucket needs before a spike against it counts.</summary>
    private const int MinBaselineSamples = 30;
    /// <summary>Standard deviations above the mean that make a spike.</summary>
    private const double SpikeScore = 4.0;
    /// <summary>Rates below this are never flagged, whatever the baseline.</summary>
    private const double MinFlagBytesPerSec = 64 * 1024;
    private const double MinBurstBytesPerSec = 1024 * 1024;
    private static readonly TimeSpan MinAgeForOffHours = TimeSpan.FromDays(1);
    /// <summary>An application is flagged at most once in this time.</summary>
    private static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(1);

    private readonly ProcessBaselineStore _baselines;
    private readonly AnomalyEventLog _eventLog;
    private readonly ILogger<AnomalyScorer> _logger;
    private readonly object _lock = new();
    private readonly Dictionary<uint, (long Sent, long Received, DateTime At)> _previous = new();
    private readonly Dictionary<string, DateTime> _lastFlagged = new(StringComparer.OrdinalIgnoreCase);

    public AnomalyScorer(ProcessBaselineStore baselines, AnomalyEventLog eventLog, ILogger<AnomalyScorer> logger)
    {
        _baselines = baselines;
        _eventLog = eventLog;
        _logger = logger;
    }

    /// <summary>
    /// One poll: rates come from each process's byte counters against the previous poll, summed
    /// per application (binary path, or name without one).
    /// </summary>
    public void Observe(IReadOnlyList<ProcessTrafficSummary> summaries, IReadOnlyList<ConnectionSnapshot> connections, DateTime utcNow)
    {
        lock (_lock)
        {
            var rates = new List<(ProcessTrafficSummary Summary, double In, double Out)>();
            foreach (var s in summaries)
            {
                if (s.Pid <= 4) continue;
                if (_previous.TryGetValue(s.Pid, out var prev) && utcNow > prev.At)
                {
                    double seconds = (utcNow - prev.At).TotalSeconds;
                    rates.Add((s, Math.Max(0, s.BytesReceived - prev.Received) / seconds,
                                  Math.Max(0, s.BytesSent - prev.Sent) / seconds));
                }
                _previous[s.Pid] = (s.BytesSent, s.BytesReceived, utcNow);
            }
            // A process unseen for a minute starts afresh when it comes back.
            foreach (var pid in _previous.Where(p => utcNow - p.Value.At > StaleAfter).Select(p => p.Key).ToList())
                _previous.Remove(pid);

            foreach (var app in rates.GroupBy(r => string.IsNullOrEmpty(r.Summary.ProcessPath) ? r.Summary.ProcessName : r.Summary.ProcessPath,
                         StringComparer.OrdinalIgnoreCase))
            {
                var first = app.First().Summary;
                var pids = app.Select(r => r.Summary.Pid).ToHashSet();
                var destinations = connections
                    .Where(c => pids.Contains(c.Pid) && IsRemote(c.RemoteAddress))
                    .Select(c => c.RemoteAddress).Distinct().ToList();
                double inRate = app.Sum(r => r.In), outRate = app.Sum(r => r.Out);

                Score(first.ProcessName, first.ProcessPath, inRate, outRate, destinations, utcNow);
                _baselines.RecordSample(first.ProcessName, first.ProcessPath, inRate, outRate, destinations, utcNow);
            }
        }
    }

    private void Score(string name, string path, double inRate, double outRate, List<string> destinations, DateTime utcNow)
    {
        if (Math.Max(inRate, outRate) < MinFlagBytesPerSec) return;
        var key = string.IsNullOrEmpty(path) ? name : path;
        if (_lastFlagged.TryGetValue(key, out var last) && utcNow - last < Cooldown) return;

        var baseline = _baselines.InspectBaseline(name, path, utcNow.Hour, "");
        if (!baseline.Exists) return;
        var newDestinations = destinations
            .Where(d => _baselines.InspectBaseline(name, path, utcNow.Hour, d).NewDest).ToList();

        double zIn = ZScore(inRate, baseline.MeanIn, baseline.VarIn);
        double zOut = ZScore(outRate, baseline.MeanOut, baseline.VarOut);
        double score = Math.Max(zIn, zOut);
        bool established = baseline.SampleCount >= MinBaselineSamples;

        string? trigger = null;
        if (established && score >= SpikeScore)
            trigger = "VOLUME_SPIKE";
        else if (established && newDestinations.Count > 0 && outRate >= MinFlagBytesPerSec)
            trigger = "FIRST_SEEN_DESTINATION";
        else if (!established && Math.Max(inRate, outRate) >= MinBurstBytesPerSec &&
                 new DateTimeOffset(utcNow).ToUnixTimeMilliseconds() - _baselines.GetOrCreateBaseline(name, path, utcNow).FirstSeenUtcMs
                     >= (long)MinAgeForOffHours.TotalMilliseconds)
            trigger = "OFF_HOURS_BURST";
        if (trigger == null) return;

        _lastFlagged[key] = utcNow;
        var evt = new AnomalyEventProto
        {
            TimestampUtcMs = new DateTimeOffset(utcNow).ToUnixTimeMilliseconds(),
            ProcessName = name,
            BinaryPath = path,
            AnomalyScore = Math.Round(score, 2),
            InboundBytesPerSec = inRate,
            OutboundBytesPerSec = outRate,
            Trigger = trigger
        };
        evt.Destinations.AddRange(newDestinations.Concat(destinations.Except(newDestinations)).Take(16));
        _eventLog.Record(evt);
        _logger.LogWarning("Anomaly {Trigger}: {Process} in {In:F0} B/s, out {Out:F0} B/s (score {Score:F1})",
            trigger, name, inRate, outRate, score);
    }

    /// <summary>
    /// Deviations above the mean; the deviation used is at least a quarter of the mean and 1 KB/s,
    /// so a flat baseline does not turn every small change into a spike.
    /// </summary>
    private static double ZScore(double rate, double mean, double variance)
        => (rate - mean) / Math.Max(Math.Sqrt(variance), Math.Max(mean * 0.25, 1024));

    private static bool IsRemote(string address)
        => !string.IsNullOrEmpty(address) && address != "*" && address != "0.0.0.0" && address != "::";
}
