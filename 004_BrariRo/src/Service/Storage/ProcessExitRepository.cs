/*
 * Keeps a history of exited processes. RecordExit builds a record with an Authenticode verdict and
 * puts it at the front of a newest-first buffer capped at 512 entries. GetRecentExits filters that
 * buffer and converts matches to gRPC messages. Flush writes to a JSON file only when something
 * was recorded since the last save. The constructor reloads the file, dropping entries older than
 * 14 days. Saving merges the buffer with the file's existing contents, removes duplicates, keeps
 * the newest 5000 and writes through a temporary file. One lock guards the buffer, the dirty flag
 * and the last-exit time.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using BrariRo.Service.Security;

namespace BrariRo.Service.Storage;

/// <summary>
/// JSON POCO representation of an exited process record.
/// </summary>
public sealed class ProcessExitRecord
{
    /// <summary>
    /// These JSON names fix the on-disk format, so renaming the C# properties is harmless, but
    /// changing a string here makes existing files load that field as its default.
    /// </summary>
    [JsonPropertyName("pid")]
    public uint Pid { get; set; }

    [JsonPropertyName("processName")]
    public string ProcessName { get; set; } = "";

    [JsonPropertyName("binaryPath")]
    public string BinaryPath { get; set; } = "";

    [JsonPropertyName("commandLine")]
    public string CommandLine { get; set; } = "";

    [JsonPropertyName("exitCode")]
    public int ExitCode { get; set; }

    [JsonPropertyName("startTimeUtcMs")]
    public long StartTimeUtcMs { get; set; }

    [JsonPropertyName("exitTimeUtcMs")]
    public long ExitTimeUtcMs { get; set; }

    [JsonPropertyName("lifetimeMs")]
    public long LifetimeMs { get; set; }

    [JsonPropertyName("totalBytesIn")]
    public long TotalBytesIn { get; set; }

    [JsonPropertyName("totalBytesOut")]
    public long TotalBytesOut { get; set; }

    [JsonPropertyName("peakSockets")]
    public int PeakSockets { get; set; }

    [JsonPropertyName("lastDestinations")]
    public List<string> LastDestinations { get; set; } = new();

    /// <summary>
    /// Stays "Unknown" only for records deserialized without this field; RecordExit always sets it
    /// from the verifier result.
    /// </summary>
    [JsonPropertyName("signatureStatus")]
    public string SignatureStatus { get; set; } = "Unknown";

    [JsonPropertyName("signerName")]
    public string SignerName { get; set; } = "";

    [JsonPropertyName("isSystem32Masquerading")]
    public bool IsSystem32Masquerading { get; set; }

    /// <summary>
    /// Converts this in-memory DTO into a gRPC Protobuf summary.
    /// </summary>
    public global::BrariRo.Grpc.ProcessExitSummaryProto ToProto()
    {
        var proto = new global::BrariRo.Grpc.ProcessExitSummaryProto
        {
            ProcessId = (int)Pid,
            ProcessName = ProcessName,
            BinaryPath = BinaryPath,
            CommandLine = CommandLine,
            ExitCode = ExitCode,
            StartTimeUtcMs = StartTimeUtcMs,
            ExitTimestampUtcMs = ExitTimeUtcMs,
            LifetimeMs = LifetimeMs,
            BytesIn = (ulong)Math.Max(0, TotalBytesIn),
            BytesOut = (ulong)Math.Max(0, TotalBytesOut),
            PeakSocketCount = PeakSockets,
            Verdict = SignatureStatus,
            SignerName = SignerName,
            IsSystem32Masquerading = IsSystem32Masquerading
        };
        // Repeated fields on generated protobuf messages are read-only collections, so they are
        // filled after the initializer instead of assigned.
        proto.LastDestinations.AddRange(LastDestinations);
        return proto;
    }
}

/// <summary>
/// Repository managing persistent historical process exit logging in JSON.
/// Writes only on flush, loads on construction, with atomic writes.
/// </summary>
public sealed class ProcessExitRepository
{
    private static readonly TimeSpan RetentionPeriod = TimeSpan.FromDays(14);
    /// <summary>
    /// The disk cap is larger than the memory cap because each save merges the buffer into what the
    /// file already holds, so the file can keep more history than the buffer.
    /// </summary>
    private const int MaxInMemoryCount = 512;
    private const int MaxDiskRecords = 5000;

    /// <summary>
    /// Flush holds this lock for the whole disk read and write, so RecordExit and GetRecentExits
    /// wait while a save is running.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<ProcessExitRecord> _inMemoryList = new(MaxInMemoryCount);
    private readonly string _storageDir;
    private readonly string _filePath;

    /// <summary>
    /// Set by RecordExit and cleared by Flush once SaveToDisk returns.
    /// </summary>
    private bool _isDirty;
    private long _lastProcessExitUtcMs = 0;
    /// <summary>
    /// Read under the lock because 64-bit reads are not guaranteed atomic on 32-bit platforms.
    /// </summary>
    public long LastProcessExitUtcMs { get { lock (_lock) return _lastProcessExitUtcMs; } }

    public ProcessExitRepository()
    {
        _storageDir = Path.Combine(ServicePaths.CommonDataRoot, "BrariRo");
        _filePath = Path.Combine(_storageDir, "process_exits.json");
        LoadFromDisk();
    }

    /// <summary>
    /// Records an exited process and stores it in a 512-entry rolling buffer.
    /// </summary>
    public void RecordExit(
        uint pid,
        string processName,
        string binaryPath,
        string commandLine,
        int exitCode,
        long startTimeUtcMs,
        long exitTimeUtcMs,
        long totalBytesIn,
        long totalBytesOut,
        int peakSockets,
        IEnumerable<string> destinations)
    {
        // Clamped so bad clocks give zero, e.g. start 1000 and exit 900 gives 0, not -100.
        var lifetimeMs = Math.Max(0L, exitTimeUtcMs - startTimeUtcMs);
        // Verification runs before taking the lock, so slow file checks do not block readers.
        var verify = AuthenticodeVerifier.Verify(binaryPath, processName);

        var record = new ProcessExitRecord
        {
            Pid = pid,
            ProcessName = processName,
            BinaryPath = binaryPath,
            CommandLine = commandLine,
            ExitCode = exitCode,
            StartTimeUtcMs = startTimeUtcMs,
            ExitTimeUtcMs = exitTimeUtcMs,
            LifetimeMs = lifetimeMs,
            TotalBytesIn = totalBytesIn,
            TotalBytesOut = totalBytesOut,
            PeakSockets = peakSockets,
            LastDestinations = destinations.Take(16).ToList(),
            SignatureStatus = verify.Status,
            SignerName = verify.SignerName,
            IsSystem32Masquerading = verify.IsSystem32Masquerading
        };

        lock (_lock)
        {
            // Order follows arrival, not ExitTimeUtcMs; the 513th insert pushes out the entry at
            // the end, which is the oldest arrival.
            _inMemoryList.Insert(0, record);
            if (_inMemoryList.Count > MaxInMemoryCount)
            {
                _inMemoryList.RemoveAt(_inMemoryList.Count - 1);
            }
            // Holds the exit time of the latest call, which is not always the largest exit time
            // seen.
            _lastProcessExitUtcMs = exitTimeUtcMs;
            _isDirty = true;
        }
    }

    /// <summary>
    /// Fetches recent exits, optionally filtering by sinceUtcMs and substring name filter.
    /// </summary>
    public List<global::BrariRo.Grpc.ProcessExitSummaryProto> GetRecentExits(long sinceUtcMs, int limit, string filter = "")
    {
        lock (_lock)
        {
            var query = _inMemoryList.AsEnumerable();

            // A zero or negative value turns the time filter off.
            if (sinceUtcMs > 0)
            {
                query = query.Where(r => r.ExitTimeUtcMs >= sinceUtcMs);
            }

            if (!string.IsNullOrWhiteSpace(filter))
            {
                // The trimmed term is matched case-insensitively against name, path or signer, so
                // "  chrome " matches "Chrome.exe".
                var term = filter.Trim();
                query = query.Where(r =>
                    r.ProcessName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    r.BinaryPath.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    r.SignerName.Contains(term, StringComparison.OrdinalIgnoreCase));
            }

            // For example, 0 gives 50, 500 gives 200 and 30 stays 30.
            var actualLimit = limit > 0 ? Math.Min(limit, 200) : 50;
            // The query is lazy over the shared list, so ToList must run here, inside the lock.
            return query.Take(actualLimit).Select(r => r.ToProto()).ToList();
        }
    }

    /// <summary>
    /// Saves the list to JSON atomically only if new records have arrived.
    /// </summary>
    public void Flush()
    {
        lock (_lock)
        {
            // Skips the disk entirely when nothing was recorded since the last save.
            if (!_isDirty) return;
            SaveToDisk();
            _isDirty = false;
        }
    }

    private void LoadFromDisk()
    {
        lock (_lock)
        {
            try
            {
                // With no file the buffer stays empty and LastProcessExitUtcMs stays 0.
                if (!File.Exists(_filePath)) return;

                var json = File.ReadAllText(_filePath);
                var records = JsonSerializer.Deserialize<List<ProcessExitRecord>>(json);

                if (records is { Count: > 0 })
                {
                    // Filter records older than 14 days locally upon loading
                    var cutoffMs = DateTimeOffset.UtcNow.Subtract(RetentionPeriod).ToUnixTimeMilliseconds();
                    // Sorting newest-first matches the order RecordExit keeps, so index 0 is the
                    // most recent exit.
                    var filtered = records
                        .Where(r => r.ExitTimeUtcMs >= cutoffMs)
                        .OrderByDescending(r => r.ExitTimeUtcMs)
                        .Take(MaxInMemoryCount)
                        .ToList();

                    _inMemoryList.Clear();
                    _inMemoryList.AddRange(filtered);
                    
                    if (_inMemoryList.Count > 0)
                    {
                        _lastProcessExitUtcMs = _inMemoryList[0].ExitTimeUtcMs;
                    }
                }
            }
            catch (Exception)
            {
                // Corrupt history file — fail safe and start clean
            }
        }
    }

    private void SaveToDisk()
    {
        try
        {
            Directory.CreateDirectory(_storageDir);

            List<ProcessExitRecord> diskRecords;
            if (File.Exists(_filePath))
            {
                try
                {
                    var json = File.ReadAllText(_filePath);
                    // Records are keyed by pid, start and exit time; the buffer is concatenated
                    // first, so First() keeps the in-memory copy when a record is both buffered
                    // and already on disk.
                    var existing = JsonSerializer.Deserialize<List<ProcessExitRecord>>(json) ?? new List<ProcessExitRecord>();
                    
                    // Deduplicate & merge sorted results
                    diskRecords = _inMemoryList
                        .Concat(existing)
                        .GroupBy(r => $"{r.Pid}:{r.StartTimeUtcMs}:{r.ExitTimeUtcMs}")
                        .Select(g => g.First())
                        .OrderByDescending(r => r.ExitTimeUtcMs)
                        .Take(MaxDiskRecords)
                        .ToList();
                }
                catch
                {
                    // If the existing file cannot be read or parsed, it is replaced by the buffer
                    // contents alone.
                    diskRecords = _inMemoryList.ToList(); // Fall back to buffer
                }
            }
            else
            {
                diskRecords = _inMemoryList.ToList();
            }

            // Write atomically: write to .tmp file, then move over existing log file
            var tmpFile = _filePath + ".tmp";
            // Compact output keeps a file of up to 5000 records small.
            var opts = new JsonSerializerOptions { WriteIndented = false };
            var finalJson = JsonSerializer.Serialize(diskRecords, opts);
            File.WriteAllText(tmpFile, finalJson);
            
            // A partly written file only ever exists under the .tmp name, so a crash mid-write
            // leaves the previous log intact.
            File.Move(tmpFile, _filePath, overwrite: true);
        }
        catch (Exception)
        {
            // Ignore and keep in-memory copy
        }
    }
}
