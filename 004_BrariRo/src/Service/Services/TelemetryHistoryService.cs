/*
 * Buffers per-second throughput samples and, every 60 samples, condenses them into a minute rollup
 * with averages, peaks, top processes and a connection sample. Each rollup is appended to a JSON
 * file for the current UTC hour. QueryHistory reads every such file, keeps rollups inside the
 * requested window and builds a gRPC response with peaks, estimated totals, per-minute samples
 * and, optionally, merged process and connection lists. Files created more than 30 days ago are
 * deleted at construction and after each flush. RecordSample does its buffer and file work under
 * one lock, while QueryHistory reads the files without taking it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BrariRo.Shared.Models;

namespace BrariRo.Service.Services;

/// <summary>
/// Service to manage durable storage of telemetry history in JSON files.
/// Stores up to 30 days of minute rollups in hourly files and prunes automatically.
/// </summary>
public sealed class TelemetryHistoryService
{
    /// <summary>
    /// Shared directory for the hourly rollup files; the writer, the reader and the pruner all
    /// match the "rollup_*.json" pattern inside it.
    /// </summary>
    private static readonly string HistoryDir = Path.Combine(
        ServicePaths.CommonDataRoot,
        "BrariRo", "history");

    /// <summary>
    /// One minute of stored history; its property names become the JSON keys written to disk, so
    /// renaming one changes the file format.
    /// </summary>
    public record MinuteRollup(
        long TimestampMs,
        double AvgInBytesPerSec,
        double AvgOutBytesPerSec,
        double PeakInBytesPerSec,
        double PeakOutBytesPerSec,
        List<BrariRo.Shared.Models.ProcessTrafficSummary> TopProcesses,
        List<BrariRo.Shared.Models.ConnectionSnapshot> ConnectionsSample);

    /// <summary>
    /// Samples gathered since the last flush; it is only read or changed while _lock is held.
    /// </summary>
    private readonly List<BrariRo.Shared.Models.ThroughputSample> _minuteBuffer = new();
    private readonly object _lock = new();

    public TelemetryHistoryService()
    {
        // Failures to create the directory or to prune are ignored, so construction never throws;
        // later writes that fail are likewise swallowed inside FlushMinuteRollup.
        try { Directory.CreateDirectory(HistoryDir); PruneOldFiles(); } catch { }
    }

    /// <summary>
    /// Records a snapshot and rolls up to a minute file if 60 samples (1 minute) have elapsed.
    /// </summary>
    public void RecordSample(BrariRo.Shared.Models.SystemSnapshot snapshot)
    {
        // Keeps concurrent callers from interleaving buffer adds and clears with the hour file's
        // read-modify-write.
        lock (_lock)
        {
            _minuteBuffer.Add(new BrariRo.Shared.Models.ThroughputSample
            {
                Timestamp = snapshot.Timestamp,
                InBytesPerSec = snapshot.TotalInBytesPerSec,
                OutBytesPerSec = snapshot.TotalOutBytesPerSec
            });

            if (_minuteBuffer.Count >= 60) // snapshots arrive at 1Hz
            {
                // The process and connection lists come only from this final snapshot, while the
                // rates cover all 60 buffered samples.
                FlushMinuteRollup(snapshot);
                // The buffer is cleared even if the flush failed, because the flush swallows its
                // exceptions, so a failed minute is dropped rather than retried.
                _minuteBuffer.Clear();
            }
        }
    }

    private void FlushMinuteRollup(BrariRo.Shared.Models.SystemSnapshot latestSnapshot)
    {
        try
        {
            // Average and Max throw on an empty sequence, so this guard must stay before them.
            if (_minuteBuffer.Count == 0) return;

            double avgIn = _minuteBuffer.Average(s => s.InBytesPerSec);
            double avgOut = _minuteBuffer.Average(s => s.OutBytesPerSec);
            // For example, inbound rates of 100, 300 and 200 give an average of 200 and a peak of
            // 300.
            double peakIn = _minuteBuffer.Max(s => s.InBytesPerSec);
            double peakOut = _minuteBuffer.Max(s => s.OutBytesPerSec);

            // Take top 20 processes and top 30 active connections at this specific minute
            var topProcs = latestSnapshot.ProcessSummaries
                .OrderByDescending(p => p.BytesSent + p.BytesReceived)
                .Take(20)
                .ToList();

            // These are the first 30 connections in snapshot order, without any sorting.
            var activeConns = latestSnapshot.Connections.Take(30).ToList();

            // The timestamp is the flush time, not the snapshot's own Timestamp.
            var rollup = new MinuteRollup(
                TimestampMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                AvgInBytesPerSec: Math.Round(avgIn, 2),
                AvgOutBytesPerSec: Math.Round(avgOut, 2),
                PeakInBytesPerSec: Math.Round(peakIn, 2),
                PeakOutBytesPerSec: Math.Round(peakOut, 2),
                TopProcesses: topProcs,
                ConnectionsSample: activeConns);

            // Save hour-bucketed rollup (combining into hour file to keep files small)
            string hourKey = DateTime.UtcNow.ToString("yyyyMMdd_HH");
            // Every minute flushed during the same UTC hour lands in the same file, so one file
            // holds up to about 60 rollups.
            string filePath = Path.Combine(HistoryDir, $"rollup_{hourKey}.json");

            List<MinuteRollup> rollups = new();
            if (File.Exists(filePath))
            {
                // The whole hour file is reread and rewritten on every flush.
                string json = File.ReadAllText(filePath);
                // A file holding JSON null yields an empty list; invalid JSON throws, and the
                // catch then drops this minute.
                rollups = JsonSerializer.Deserialize<List<MinuteRollup>>(json) ?? new List<MinuteRollup>();
            }

            rollups.Add(rollup);
            string serialized = JsonSerializer.Serialize(rollups, new JsonSerializerOptions { WriteIndented = false });
            File.WriteAllText(filePath, serialized);

            // Pruning here lets a long-running service remove expired files without a restart.
            PruneOldFiles();
        }
        catch { }
    }

    /// <summary>
    /// Queries historical data from the JSON rollup files within the requested timeframe.
    /// </summary>
    public BrariRo.Grpc.HistoricalTelemetryResponse QueryHistory(BrariRo.Grpc.HistoricalTelemetryRequest request)
    {
        var response = new BrariRo.Grpc.HistoricalTelemetryResponse();
        long endMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A zero or negative timeframe falls back to 60 minutes.
        int timeframe = request.TimeframeMinutes <= 0 ? 60 : request.TimeframeMinutes;
        long startMs = DateTimeOffset.UtcNow.AddMinutes(-timeframe).ToUnixTimeMilliseconds();

        response.StartTimestampMs = startMs;
        response.EndTimestampMs = endMs;

        try
        {
            // Every hour file is read whatever hour its name shows; selection relies only on the
            // stored timestamps.
            string[] files = Directory.GetFiles(HistoryDir, "rollup_*.json");
            List<MinuteRollup> allRelevant = new();

            foreach (string file in files)
            {
                try
                {
                    // A file that cannot be read or parsed is skipped, and the other files still
                    // contribute.
                    string json = File.ReadAllText(file);
                    var rollups = JsonSerializer.Deserialize<List<MinuteRollup>>(json);
                    if (rollups != null)
                    {
                        // Only the lower bound is applied, so rollups written after endMs was
                        // taken are kept as well.
                        allRelevant.AddRange(rollups.Where(r => r.TimestampMs >= startMs));
                    }
                }
                catch { }
            }

            if (allRelevant.Count > 0)
            {
                // Files are not enumerated in a fixed order, so sorting puts the emitted samples
                // in time order.
                allRelevant = allRelevant.OrderBy(r => r.TimestampMs).ToList();

                // Compute peak rates
                response.PeakInRate = allRelevant.Max(r => r.PeakInBytesPerSec);
                response.PeakOutRate = allRelevant.Max(r => r.PeakOutBytesPerSec);

                // Summarize total bytes transferred (Avg * 60 for minute duration)
                double totalIn = allRelevant.Sum(r => r.AvgInBytesPerSec * 60);
                // Each rollup is assumed to cover a full 60 seconds; an average of 1000 B/s adds
                // 60000 bytes.
                double totalOut = allRelevant.Sum(r => r.AvgOutBytesPerSec * 60);
                // The cast to long drops any fractional byte.
                response.TotalInBytes = (long)totalIn;
                response.TotalOutBytes = (long)totalOut;

                // Convert samples
                foreach (var rollup in allRelevant)
                {
                    response.TrafficSamples.Add(new BrariRo.Grpc.ThroughputSampleProto
                    {
                        Timestamp = rollup.TimestampMs,
                        InBytesPerSec = rollup.AvgInBytesPerSec,
                        OutBytesPerSec = rollup.AvgOutBytesPerSec
                    });
                }

                // Filter process and connection lists
                if (request.IncludeProcesses)
                {
                    // Processes are merged by name, so different PIDs that share a name are
                    // combined. Pid comes from the earliest occurrence, ConnectionCount is the
                    // largest value seen rather than a sum, and byte counts are added across
                    // minutes.
                    var mergedProcesses = allRelevant
                        .SelectMany(r => r.TopProcesses)
                        .GroupBy(p => p.ProcessName)
                        .Select(g => new BrariRo.Grpc.ProcessTrafficSummaryProto
                        {
                            ProcessName = g.Key,
                            Pid = g.First().Pid,
                            ConnectionCount = g.Max(p => p.ConnectionCount),
                            BytesSent = g.Sum(p => p.BytesSent),
                            BytesReceived = g.Sum(p => p.BytesReceived)
                        })
                        .OrderByDescending(p => p.BytesSent + p.BytesReceived)
                        .Take(25)
                        .ToList();

                    response.TopProcesses.AddRange(mergedProcesses);
                }

                if (request.IncludeConnections)
                {
                    // Duplicates are removed by connection Id, and the copy from the earliest
                    // minute is the one kept.
                    var seenConns = new Dictionary<string, BrariRo.Grpc.ConnectionSnapshotProto>();
                    foreach (var connection in allRelevant.SelectMany(r => r.ConnectionsSample))
                    {
                        if (!seenConns.ContainsKey(connection.Id))
                        {
                            seenConns[connection.Id] = new BrariRo.Grpc.ConnectionSnapshotProto
                            {
                                Id = connection.Id,
                                Protocol = connection.Protocol,
                                LocalAddress = connection.LocalAddress,
                                LocalPort = connection.LocalPort,
                                RemoteAddress = connection.RemoteAddress,
                                RemotePort = connection.RemotePort,
                                State = connection.State,
                                Pid = connection.Pid,
                                ProcessName = connection.ProcessName,
                                ProcessPath = connection.ProcessPath,
                                Direction = connection.Direction,
                                BytesSent = connection.BytesSent,
                                BytesReceived = connection.BytesReceived
                            };
                        }
                    }

                    // At most 30 connections are returned, taken as the first values the
                    // dictionary enumerates.
                    response.ConnectionSamples.AddRange(seenConns.Values.Take(30));
                }
            }
        }
        catch { }

        // If an exception occurs, the response still has its start and end timestamps plus
        // whatever was added before the failure.
        return response;
    }

    private void PruneOldFiles()
    {
        try
        {
            string[] files = Directory.GetFiles(HistoryDir, "rollup_*.json");
            // Age is judged by each file's creation time, not by the hour in its name or the
            // stored rollup timestamps.
            DateTime oldest = DateTime.UtcNow.AddDays(-30);
            foreach (var file in files)
            {
                var fileInfo = new FileInfo(file);
                if (fileInfo.CreationTimeUtc < oldest)
                {
                    File.Delete(file);
                }
            }
        }
        catch { }
    }
}
