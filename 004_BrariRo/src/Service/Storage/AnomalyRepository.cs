/*
 * Keeps a rolling log of anomaly events in memory and mirrors the whole log to one JSON file under
 * the shared data root. The constructor reloads that file, and AppendEvent adds one event, trims
 * the list and rewrites the file. GetEvents and Get24HourCount only read the list. Every method
 * that touches the list holds the same lock, so appends, trims and queries never overlap.
 */
using System.Text.Json;
using BrariRo.Grpc;

namespace BrariRo.Service.Storage;

/// <summary>
/// Persistent log of security anomaly events and actions.
/// Holds up to 30 days of history and caches up to 10,000 most recent records.
/// </summary>
public sealed class AnomalyRepository
{
    /// <summary>
    /// Records older than this, measured from the current clock, are dropped whenever the log is
    /// pruned.
    /// </summary>
    private static readonly TimeSpan MaxRetention = TimeSpan.FromDays(30);
    private static readonly string StorageDir = Path.Combine(
        ServicePaths.CommonDataRoot,
        "BrariRo");
    private static readonly string EventsFilePath = Path.Combine(StorageDir, "anomaly_events.json");

    private readonly ILogger<AnomalyRepository> _logger;
    /// <summary>
    /// Hard cap after a prune. AppendEvent only prunes once the count passes this value plus 100,
    /// so the list stays between 10,000 and 10,100 records instead of trimming on every append.
    /// </summary>
    private const int MaxEvents = 10_000;
    private readonly object _ioLock = new object();
    /// <summary>
    /// Held in insertion order, which is assumed to be oldest first. The count trim in
    /// PruneInternal removes from the front on that basis.
    /// </summary>
    private readonly List<AnomalyEventRecord> _index = new();

    public record AnomalyEventRecord(
        long TimestampUtcMs,
        string ProcessName,
        string BinaryPath,
        double AnomalyScore,
        double InboundBytesPerSec,
        double OutboundBytesPerSec,
        string Trigger,
        List<string> Destinations);

    public AnomalyRepository(ILogger<AnomalyRepository> logger)
    {
        _logger = logger;
        LoadFromDisk();
    }

    /// <summary>
    /// Copies the proto fields into a record, so the stored list does not share the proto's
    /// destination collection. The whole file is rewritten on every call, inside the lock.
    /// </summary>
    public void AppendEvent(AnomalyEventProto evt)
    {
        var record = new AnomalyEventRecord(
            evt.TimestampUtcMs,
            evt.ProcessName,
            evt.BinaryPath,
            evt.AnomalyScore,
            evt.InboundBytesPerSec,
            evt.OutboundBytesPerSec,
            evt.Trigger,
            evt.Destinations.ToList());

        lock (_ioLock)
        {
            _index.Add(record);
            // With the buffer, the 10,101st record triggers a prune. If none of the records have
            // expired, 101 of the earliest entries are removed.
            if (_index.Count > MaxEvents + 100)
            {
                PruneInternal();
            }
            SaveToDiskInternal();
        }
    }

    /// <summary>
    /// Bounds of zero or below leave that side of the range open, so (0, 0) matches every record.
    /// The result is newest first and limited to between 1 and 512 events, whatever is requested.
    /// </summary>
    public List<AnomalyEventProto> GetEvents(long startUtcMs, long endUtcMs, int maxEvents)
    {
        int limit = Math.Clamp(maxEvents, 1, 512);

        lock (_ioLock)
        {
            return _index
                .Where(e => (startUtcMs <= 0 || e.TimestampUtcMs >= startUtcMs) &&
                            (endUtcMs <= 0 || e.TimestampUtcMs <= endUtcMs))
                .OrderByDescending(e => e.TimestampUtcMs)
                .Take(limit)
                .Select(e =>
                {
                    var proto = new AnomalyEventProto
                    {
                        TimestampUtcMs = e.TimestampUtcMs,
                        ProcessName = e.ProcessName,
                        BinaryPath = e.BinaryPath,
                        AnomalyScore = e.AnomalyScore,
                        InboundBytesPerSec = e.InboundBytesPerSec,
                        OutboundBytesPerSec = e.OutboundBytesPerSec,
                        Trigger = e.Trigger
                    };
                    proto.Destinations.AddRange(e.Destinations);
                    return proto;
                })
                .ToList();
        }
    }

    /// <summary>
    /// The cutoff is 24 hours before utcNow, in Unix milliseconds, and the boundary is inclusive.
    /// </summary>
    public int Get24HourCount(DateTime utcNow)
    {
        long cutoffMs = new DateTimeOffset(utcNow.AddHours(-24)).ToUnixTimeMilliseconds();
        lock (_ioLock)
        {
            return _index.Count(e => e.TimestampUtcMs >= cutoffMs);
        }
    }

    /// <summary>
    /// Callers must already hold _ioLock. The age filter runs first, and then only the count cap
    /// remains.
    /// </summary>
    private void PruneInternal()
    {
        DateTimeOffset cutoffTime = DateTimeOffset.UtcNow.Subtract(MaxRetention);
        long cutoffMs = cutoffTime.ToUnixTimeMilliseconds();
        _index.RemoveAll(e => e.TimestampUtcMs < cutoffMs);

        if (_index.Count > MaxEvents)
        {
            int surplus = _index.Count - MaxEvents;
            _index.RemoveRange(0, surplus);
        }
    }

    /// <summary>
    /// Writes a temporary file and then moves it over the real one, so the previous file stays
    /// whole if the write fails. Failures are only logged, and the in-memory list is kept.
    /// </summary>
    private void SaveToDiskInternal()
    {
        try
        {
            Directory.CreateDirectory(StorageDir);
            string json = JsonSerializer.Serialize(_index, new JsonSerializerOptions { WriteIndented = false });
            string temp = EventsFilePath + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, EventsFilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist anomaly events to {Path}", EventsFilePath);
        }
    }

    /// <summary>
    /// A missing file, a null result or a parse error all leave the log empty. Loaded records are
    /// pruned immediately, but the trimmed list is not written back until the next append.
    /// </summary>
    private void LoadFromDisk()
    {
        lock (_ioLock)
        {
            try
            {
                if (!File.Exists(EventsFilePath)) return;
                string json = File.ReadAllText(EventsFilePath);
                var loaded = JsonSerializer.Deserialize<List<AnomalyEventRecord>>(json);
                if (loaded != null)
                {
                    _index.Clear();
                    _index.AddRange(loaded);
                    PruneInternal();
                    _logger.LogInformation("Loaded {Count} anomaly events from {Path}", _index.Count, EventsFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load anomaly events from {Path}; starting with empty log", EventsFilePath);
            }
        }
    }
}
