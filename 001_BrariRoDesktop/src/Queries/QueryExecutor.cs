/*
 * Runs a StructuredQuery against historical telemetry fetched through GrpcTelemetryClient and
 * turns the outcome into a QueryExecutionResult for the UI. ExecuteAsync copies the time bounds
 * and clamp notice, rejects invalid queries, and asks the gRPC client for a window measured in
 * minutes. It then dispatches on Intent to one of three static handlers, which fill the answer
 * text and score rows in place. A failed validation or gRPC call comes back as Success = false
 * rather than as an exception, and FormatBytes and FormatRate are the shared public formatters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrariRo.Desktop.Services;

namespace BrariRo.Desktop.Queries;

/// <summary>Describes a single aggregated process score on the leaderboard.</summary>
public sealed class ProcessScoreItem
{
    public string ProcessName { get; set; } = string.Empty;
    public long Bytes { get; set; }
    public string FormattedBytes { get; set; } = string.Empty;
    public double PeakRate { get; set; }
    public string FormattedRate { get; set; } = string.Empty;
}

/// <summary>Result payload returned to the UI rendering the conversational bubble and context card.</summary>
public sealed class QueryExecutionResult
{
    /// <summary>
    /// Stays true when no data is found; only an invalid query or a failed gRPC call sets it false.
    /// </summary>
    public bool Success { get; set; } = true;
    public string AnswerText { get; set; } = string.Empty;
    /// <summary>
    /// Copied from StructuredQuery.ClampedNotice, even when the query is invalid or returns no
    /// data.
    /// </summary>
    public string? DetailNotice { get; set; }
    public List<ProcessScoreItem> ProcessResults { get; set; } = new();

    // Timeline bounds for Network Timeline Card playback slider
    public long StartTimestampMs { get; set; }
    public long EndTimestampMs { get; set; }
    /// <summary>
    /// SampleCount and TotalBytes are filled only on the timeline path; the other intents leave
    /// them at zero.
    /// </summary>
    public int SampleCount { get; set; }
    public double TotalBytes { get; set; }
}

/// <summary>
/// Locally executes a validated StructuredQuery against the historical DVR telemetry (via GrpcTelemetryClient).
/// Computes byte totals and peak throughput rates. Powers the Network Timeline Card output.
/// </summary>
public sealed class QueryExecutor
{
    private readonly GrpcTelemetryClient _grpcClient;

    public QueryExecutor(GrpcTelemetryClient grpcClient)
    {
        _grpcClient = grpcClient;
    }

    /// <summary>
    /// Executes a query against the local historical arena.
    /// </summary>
    public async Task<QueryExecutionResult> ExecuteAsync(StructuredQuery query, CancellationToken ct = default)
    {
        // Bounds and notice are set before any check, so every returned result carries them,
        // failed or not.
        var result = new QueryExecutionResult
        {
            StartTimestampMs = query.TimeRange.StartUtcMs,
            EndTimestampMs = query.TimeRange.EndUtcMs,
            DetailNotice = query.ClampedNotice
        };

        // A query that never went through StructuredQuery.Validate keeps IsValid's default of true
        // and passes this check.
        if (!query.IsValid)
        {
            result.Success = false;
            result.AnswerText = query.ValidationError ?? "Invalid query.";
            return result;
        }

        // Query historic local DVR telemetry arena, looking back from now to the query start
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The fetch spans from the query start to now rather than to EndUtcMs, with a floor of one
        // minute and a cap of 1440 minutes. Example: a start 90 minutes ago gives 5,400,000 ms and
        // 90 minutes; a start 20 seconds ago is raised to 60,000 ms, giving 1 minute; 61 seconds
        // rounds up to 2.
        var effectiveDurationMs = Math.Max(60_000L, nowMs - query.TimeRange.StartUtcMs);
        var minutes = (int)Math.Min(1440, Math.Ceiling(effectiveDurationMs / 60_000.0));
        if (minutes <= 0) minutes = 5; // Zero-duration or invalid inversions fall back to 5m minimum window

        BrariRo.Grpc.HistoricalTelemetryResponse history;
        try
        {
            history = await _grpcClient.GetHistoricalTelemetryAsync(minutes, includeConnections: false, ct: ct);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, becomes a failed result carrying the exception
            // message instead of propagating.
            result.Success = false;
            result.AnswerText = "Failed to query historical DVR telemetry: " + ex.Message;
            return result;
        }

        // A null response, or one with neither samples nor process totals, yields a successful
        // result with only a message.
        if (history == null || (history.TrafficSamples.Count == 0 && history.TopProcesses.Count == 0))
        {
            result.AnswerText = "No network data recorded for that period.";
            return result;
        }

        // The query's own time phrase, e.g. "last hour", is reused verbatim in every answer
        // sentence.
        var rangeLabel = !string.IsNullOrEmpty(query.TimeRange.SourceText)
            ? query.TimeRange.SourceText
            : "in this period";

        // Timeline and any intent not listed here share the timeline handler.
        switch (query.Intent)
        {
            case QueryIntent.TopTalkers:
                ExecuteTopTalkers(query, history, result, rangeLabel);
                break;
            case QueryIntent.ProcessTotal:
                ExecuteProcessTotal(query, history, result, rangeLabel);
                break;
            case QueryIntent.Timeline:
            default:
                ExecuteTimeline(history, result, rangeLabel);
                break;
        }

        return result;
    }

    /// <summary>
    /// Ranks the pre-aggregated TopProcesses by the chosen metric, using sent plus received for
    /// anything but Upload or Download. OrderByDescending is stable, so ties keep the server's
    /// order. A TopN of zero or less makes Take return nothing, which produces the no-activity
    /// message.
    /// </summary>
    private static void ExecuteTopTalkers(StructuredQuery query, BrariRo.Grpc.HistoricalTelemetryResponse history, QueryExecutionResult result, string rangeLabel)
    {
        // History.TopProcesses already aggregates bytes per process across the window
        // Sort descending by metric query
        var rankedProcesses = query.Metric switch
        {
            QueryMetric.Upload => history.TopProcesses.OrderByDescending(p => p.BytesSent),
            QueryMetric.Download => history.TopProcesses.OrderByDescending(p => p.BytesReceived),
            _ => history.TopProcesses.OrderByDescending(p => p.BytesSent + p.BytesReceived), // Total
        };

        var topN = rankedProcesses.Take(query.TopN).ToList();

        if (topN.Count == 0)
        {
            result.AnswerText = $"No application network activity observed {rangeLabel}.";
            return;
        }

        var winner = topN.First();
        var bytes = query.Metric switch
        {
            QueryMetric.Upload => winner.BytesSent,
            QueryMetric.Download => winner.BytesReceived,
            _ => winner.BytesSent + winner.BytesReceived,
        };

        var metricVerb = query.Metric switch
        {
            QueryMetric.Upload => "uploaded",
            QueryMetric.Download => "downloaded",
            _ => "transferred"
        };

        // The peak is window-wide, not per process: it is the outbound peak, or the inbound peak
        // when the outbound peak is zero.
        var rate = history.PeakOutRate > 0 ? history.PeakOutRate : history.PeakInRate;

        result.AnswerText = $"{winner.ProcessName} {metricVerb} the most {rangeLabel}: " +
            $"**{FormatBytes(bytes)}** total, peaking at {FormatRate(rate)}.";

        foreach (var p in topN)
        {
            var pBytes = query.Metric switch
            {
                QueryMetric.Upload => p.BytesSent,
                QueryMetric.Download => p.BytesReceived,
                _ => p.BytesSent + p.BytesReceived,
            };

            result.ProcessResults.Add(new ProcessScoreItem
            {
                ProcessName = p.ProcessName,
                Bytes = pBytes,
                FormattedBytes = FormatBytes(pBytes),
            });
        }
    }

    /// <summary>
    /// Looks up one process by its resolved name, falling back to the user's raw text. The first
    /// TopProcesses entry that matches by exact name, by name plus ".exe" (so "chrome" in history
    /// matches "chrome.exe"), or by prefix wins. An earlier prefix match therefore beats a later
    /// exact one.
    /// </summary>
    private static void ExecuteProcessTotal(StructuredQuery query, BrariRo.Grpc.HistoricalTelemetryResponse history, QueryExecutionResult result, string rangeLabel)
    {
        var target = query.ProcessFilter?.Resolved ?? query.ProcessFilter?.Query ?? "";
        
        // Find matching process in aggregated history
        var proc = history.TopProcesses.FirstOrDefault(p =>
            p.ProcessName.Equals(target, StringComparison.OrdinalIgnoreCase) ||
            (p.ProcessName + ".exe").Equals(target, StringComparison.OrdinalIgnoreCase) ||
            p.ProcessName.StartsWith(target, StringComparison.OrdinalIgnoreCase));

        if (proc == null)
        {
            result.AnswerText = $"No network activity recorded for **{target}** {rangeLabel}.";
            return;
        }

        var bytes = query.Metric switch
        {
            QueryMetric.Upload => proc.BytesSent,
            QueryMetric.Download => proc.BytesReceived,
            _ => proc.BytesSent + proc.BytesReceived,
        };

        var metricVerb = query.Metric switch
        {
            QueryMetric.Upload => "uploaded",
            QueryMetric.Download => "downloaded",
            _ => "used"
        };

        result.AnswerText = $"**{proc.ProcessName}** {metricVerb} **{FormatBytes(bytes)}** {rangeLabel}.";
        result.ProcessResults.Add(new ProcessScoreItem
        {
            ProcessName = proc.ProcessName,
            Bytes = bytes,
            FormattedBytes = FormatBytes(bytes)
        });
    }

    /// <summary>
    /// Reports the combined in and out byte totals and the sample count; the individual samples are
    /// not read here.
    /// </summary>
    private static void ExecuteTimeline(BrariRo.Grpc.HistoricalTelemetryResponse history, QueryExecutionResult result, string rangeLabel)
    {
        var totalBytes = history.TotalInBytes + history.TotalOutBytes;
        result.SampleCount = history.TrafficSamples.Count;
        result.TotalBytes = totalBytes;
        result.AnswerText = $"Showing all network activity {rangeLabel} (**{FormatBytes(totalBytes)}** total transferred across {history.TrafficSamples.Count} samples).";
    }

    /// <summary>
    /// Each tier divides by 1024. Example: 1,572,864 bytes is at least 1024², so 1,572,864 /
    /// 1,048,576 gives "1.5 MB", while 900 gives "900 B". Negative values fall through to the bytes
    /// branch.
    /// </summary>
    public static string FormatBytes(double bytes)
    {
        if (bytes >= 1024.0 * 1024.0 * 1024.0) return $"{bytes / (1024.0 * 1024.0 * 1024.0):F1} GB";
        if (bytes >= 1024.0 * 1024.0) return $"{bytes / (1024.0 * 1024.0):F1} MB";
        if (bytes >= 1024.0) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes:F0} B";
    }

    /// <summary>
    /// Uses the same 1024 steps but has no GB tier, so 3 GiB/s prints as "3072.0 MB/s".
    /// </summary>
    public static string FormatRate(double bytesPerSec)
    {
        if (bytesPerSec >= 1024.0 * 1024.0) return $"{bytesPerSec / (1024.0 * 1024.0):F1} MB/s";
        if (bytesPerSec >= 1024.0) return $"{bytesPerSec / 1024.0:F1} KB/s";
        return $"{bytesPerSec:F0} B/s";
    }
}
