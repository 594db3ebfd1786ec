/*
 * Builds per-executable network traffic baselines. Each one holds 24 hourly buckets with a running
 * mean and variance for inbound and outbound rates, plus a capped set of destinations already
 * seen. Entries are keyed by a hash of the binary path, or of the process name when the path is
 * blank. RecordSample creates and updates entries, and InspectBaseline reads one hour's statistics
 * and reports whether a destination is new. The dictionary is capped by eviction when entries are
 * added. The whole store is loaded from JSON at construction and written back only when SaveToDisk
 * is called.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace BrariRo.Service.Telemetry;

/// <summary>
/// Persistent per-process network traffic baseline store.
/// Binary paths are keyed by FNV-1a 64-bit hashing. Traffic telemetry samples are
/// tracked in hour-bucket mean and variance arrays using Exponentially Weighted Moving Average (EWMA).
/// </summary>
public sealed class ProcessBaselineStore
{
    private static readonly TimeSpan IdleEvictionThreshold = TimeSpan.FromDays(7);
    private static readonly string StorageDir = Path.Combine(
        ServicePaths.CommonDataRoot,
        "BrariRo");
    private static readonly string BaselineFilePath = Path.Combine(StorageDir, "traffic_baselines.json");

    private readonly ILogger<ProcessBaselineStore> _logger;
    private readonly ConcurrentDictionary<ulong, ProcessTrafficBaseline> _baselines = new();
    private readonly object _persistLock = new();

    /// <summary>
    /// Each new sample contributes 10% to a bucket's mean and variance, and the accumulated history
    /// keeps the other 90%.
    /// </summary>
    private const double Alpha = 0.1; // EWMA smoothing factor
    private const int MaxTrackedApps = 512;
    private const int MaxDestinationsPerApp = 256;

    public ProcessBaselineStore(ILogger<ProcessBaselineStore> logger)
    {
        _logger = logger;
        LoadFromDisk();
    }

    /// <summary>
    /// Computes an FNV-1a 64-bit hash of a normalised binary path.
    /// </summary>
    public static ulong ComputeFnv1a64(string path)
    {
        // Zero doubles as a "no path" result. Callers then retry with the process name.
        if (string.IsNullOrWhiteSpace(path))
        {
            return 0;
        }

        // Trimming and lowercasing make paths that differ only in case or surrounding spaces share
        // one baseline.
        string normalized = path.Trim().ToLowerInvariant();
        ulong hash = 14695981039346656037UL;
        foreach (char c in normalized)
        {
            // Both bytes of each UTF-16 character are fed in, low byte first, using the standard
            // FNV-1a offset basis and prime.
            hash ^= (byte)c;
            hash *= 1099511628211UL;
            hash ^= (byte)(c >> 8);
            hash *= 1099511628211UL;
        }
        return hash;
    }

    /// <summary>
    /// Retrieves or initializes the baseline for a given process and binary path.
    /// </summary>
    public ProcessTrafficBaseline GetOrCreateBaseline(string processName, string binaryPath, DateTime utcNow)
    {
        // If both the path and the name are blank, the key is 0 and all such processes share one
        // baseline.
        ulong key = ComputeFnv1a64(binaryPath);
        if (key == 0) key = ComputeFnv1a64(processName);

        // ConcurrentDictionary may run this factory more than once under contention, but only one
        // result is stored. Eviction therefore happens only when a new key is being added.
        return _baselines.GetOrAdd(key, _ =>
        {
            if (_baselines.Count >= MaxTrackedApps)
            {
                EvictStaleApps(utcNow);
            }

            var baseline = new ProcessTrafficBaseline
            {
                AppKey = key,
                ProcessName = processName,
                BinaryPath = binaryPath,
                FirstSeenUtcMs = new DateTimeOffset(utcNow).ToUnixTimeMilliseconds(),
                LastSeenUtcMs = new DateTimeOffset(utcNow).ToUnixTimeMilliseconds()
            };

            // The array starts out full of nulls, so every hour needs a bucket before RecordSample
            // indexes it by hour.
            for (int i = 0; i < 24; i++)
            {
                baseline.Buckets[i] = new HourlyTrafficBucket();
            }

            return baseline;
        });
    }

    /// <summary>
    /// Records a traffic sample for the specified application.
    /// </summary>
    public void RecordSample(string processName, string binaryPath, double inBytesPerSec, double outBytesPerSec, IEnumerable<string> destinations, DateTime utcNow)
    {
        ProcessTrafficBaseline baseline = GetOrCreateBaseline(processName, binaryPath, utcNow);
        // The baseline object itself serves as the lock, so updates to different processes can run
        // in parallel.
        lock (baseline)
        {
            baseline.LastSeenUtcMs = new DateTimeOffset(utcNow).ToUnixTimeMilliseconds();
            int hour = utcNow.Hour;
            HourlyTrafficBucket bucket = baseline.Buckets[hour];

            // Negative rates are treated as zero before they enter the statistics.
            double safeIn = Math.Max(0.0, inBytesPerSec);
            double safeOut = Math.Max(0.0, outBytesPerSec);

            if (bucket.SampleCount == 0)
            {
                bucket.MeanIn = safeIn;
                bucket.VarIn = 0.0;
                bucket.MeanOut = safeOut;
                bucket.VarOut = 0.0;
            }
            else
            {
                // EWMA update
                double prevMeanIn = bucket.MeanIn;
                bucket.MeanIn = (1.0 - Alpha) * prevMeanIn + Alpha * safeIn;
                // Variance uses the deviation from the already updated mean. For example, with a
                // mean of 100, a sample of 200 gives a new mean of 110 and a variance of 0.9 times
                // the old variance plus 810.
                bucket.VarIn = (1.0 - Alpha) * bucket.VarIn + Alpha * Math.Pow(safeIn - bucket.MeanIn, 2.0);

                double prevMeanOut = bucket.MeanOut;
                bucket.MeanOut = (1.0 - Alpha) * prevMeanOut + Alpha * safeOut;
                bucket.VarOut = (1.0 - Alpha) * bucket.VarOut + Alpha * Math.Pow(safeOut - bucket.MeanOut, 2.0);
            }
            bucket.SampleCount++;
            bucket.LastUpdatedUtcMs = baseline.LastSeenUtcMs;

            foreach (string dest in destinations)
            {
                if (string.IsNullOrWhiteSpace(dest)) continue;
                // Once 256 destinations are stored, every later non-blank destination increments
                // the counter, including ones already known. Below the cap, adding a duplicate
                // leaves the set unchanged.
                if (baseline.KnownDestinations.Count < MaxDestinationsPerApp)
                {
                    baseline.KnownDestinations.Add(dest);
                }
                else
                {
                    baseline.DestinationSaturationCounter++;
                }
            }
        }
    }

    /// <summary>
    /// Inspects an existing baseline for the specified process, binary, and time.
    /// </summary>
    public (bool Exists, double MeanIn, double VarIn, double MeanOut, double VarOut, int SampleCount, bool NewDest) InspectBaseline(string processName, string binaryPath, int hour, string destination)
    {
        // Uses the same key fallback as GetOrCreateBaseline, so lookups match the entries
        // RecordSample created.
        ulong key = ComputeFnv1a64(binaryPath);
        if (key == 0) key = ComputeFnv1a64(processName);

        if (!_baselines.TryGetValue(key, out ProcessTrafficBaseline? baseline))
        {
            // An unknown process reports every destination as new, even a blank one.
            return (false, 0.0, 0.0, 0.0, 0.0, 0, true);
        }

        lock (baseline)
        {
            HourlyTrafficBucket bucket = baseline.Buckets[Math.Clamp(hour, 0, 23)];
            // A blank destination never counts as new when the baseline exists. The comparison
            // ignores case because the set was created case-insensitive.
            bool newDest = !string.IsNullOrWhiteSpace(destination) && !baseline.KnownDestinations.Contains(destination);
            return (true, bucket.MeanIn, bucket.VarIn, bucket.MeanOut, bucket.VarOut, bucket.SampleCount, newDest);
        }
    }

    /// <summary>
    /// First removes every entry idle for more than 7 days. If 512 or more entries still remain, it
    /// removes the 64 least recently seen; for example, 512 active entries drop to 448.
    /// </summary>
    private void EvictStaleApps(DateTime utcNow)
    {
        long cutoffMs = new DateTimeOffset(utcNow - IdleEvictionThreshold).ToUnixTimeMilliseconds();

        var staleKeys = _baselines
            .Where(kvp => kvp.Value.LastSeenUtcMs < cutoffMs)
            .OrderBy(kvp => kvp.Value.LastSeenUtcMs)
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (ulong key in staleKeys)
        {
            _baselines.TryRemove(key, out _);
        }

        if (_baselines.Count >= MaxTrackedApps)
        {
            // Evict oldest 64 items LRU style
            var oldestKeys = _baselines
                .OrderBy(kvp => kvp.Value.LastSeenUtcMs)
                .Take(64)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (ulong key in oldestKeys)
            {
                _baselines.TryRemove(key, out _);
            }
        }
    }

    public void SaveToDisk()
    {
        lock (_persistLock)
        {
            try
            {
                Directory.CreateDirectory(StorageDir);
                // Copies the current values into a list before serializing them.
                var allBaselines = _baselines.Values.ToList();
                string json = JsonSerializer.Serialize(allBaselines, new JsonSerializerOptions { WriteIndented = false });
                string temp = BaselineFilePath + ".tmp";
                File.WriteAllText(temp, json);
                File.Move(temp, BaselineFilePath, overwrite: true);
                _logger.LogDebug("Persisted {Count} traffic baselines to {Path}", allBaselines.Count, BaselineFilePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to persist traffic baselines to disk");
            }
        }
    }

    private void LoadFromDisk()
    {
        lock (_persistLock)
        {
            try
            {
                if (!File.Exists(BaselineFilePath)) return;
                string json = File.ReadAllText(BaselineFilePath);
                var loaded = JsonSerializer.Deserialize<List<ProcessTrafficBaseline>>(json);
                if (loaded is null) return;

                _baselines.Clear();
                foreach (var b in loaded)
                {
                    // Entries are re-keyed by their stored AppKey, and a later duplicate
                    // overwrites an earlier one. No eviction runs here, so a loaded store can
                    // start above the cap.
                    _baselines[b.AppKey] = b;
                }
                _logger.LogInformation("Loaded {Count} traffic baselines from disk", _baselines.Count);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load traffic baselines from disk; starting with fresh store");
            }
        }
    }
}

/// <summary>
/// Behavioural traffic profile for a specific process binary.
/// </summary>
public sealed class ProcessTrafficBaseline
{
    public ulong AppKey { get; set; }
    public string ProcessName { get; set; } = "";
    public string BinaryPath { get; set; } = "";
    public long FirstSeenUtcMs { get; set; }
    public long LastSeenUtcMs { get; set; }
    /// <summary>
    /// Indexed by UTC hour of day, from 0 to 23.
    /// </summary>
    public HourlyTrafficBucket[] Buckets { get; set; } = new HourlyTrafficBucket[24];
    public HashSet<string> KnownDestinations { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counts destinations that arrived after the destination set reached its cap.
    /// </summary>
    public int DestinationSaturationCounter { get; set; }
}

/// <summary>
/// Traffic mean/variance bucket for a single hour of day.
/// </summary>
public sealed class HourlyTrafficBucket
{
    /// <summary>
    /// Mean and variance are EWMA values for one hour of day, in bytes per second and its square.
    /// </summary>
    public double MeanIn { get; set; }
    public double VarIn { get; set; }
    public double MeanOut { get; set; }
    public double VarOut { get; set; }
    /// <summary>
    /// Zero marks a bucket that has never been updated, so the next sample seeds it directly.
    /// </summary>
    public int SampleCount { get; set; }
    public long LastUpdatedUtcMs { get; set; }
}
