using System;
using System.Collections.Generic;

namespace BrariRo.Desktop.Queries;

public sealed class TimeRange
{
    public TimeRangeKind Kind { get; set; }
    public TimePreset? Preset { get; set; }
    public long StartUtcMs { get; set; }
    public long EndUtcMs { get; set; }
    public string SourceText { get; set; } = string.Empty;
}

public sealed class ProcessFilter
{
    public string? Query { get; set; }
    public string? Resolved { get; set; }
    public List<string> DisambiguationCandidates { get; set; } = new();
}

/// <summary>
/// Structured boundary object representing a validated telemetry query.
/// Acts as the single typed execution path for all downstream query logic.
/// </summary>
public sealed class StructuredQuery
{
    public string Schema { get; set; } = "brariro.nl-query/v1";
    public QueryIntent Intent { get; set; } = QueryIntent.Unknown;
    public TimeRange TimeRange { get; set; } = new();
    public ProcessFilter? ProcessFilter { get; set; }
    public QueryMetric Metric { get; set; } = QueryMetric.Total;
    public int TopN { get; set; } = 5;
    public QueryAggregation Aggregation { get; set; }

    public List<string> DisambiguationOptions { get; set; } = new();

    /// <summary>Validity flag and diagnostic context.</summary>
    public bool IsValid { get; set; } = true;

    /// <summary>Indicates if disambiguation is required before execution.</summary>
    public bool NeedsDisambiguation { get; set; } = false;

    /// <summary>Disambiguation prompt message presented to the user.</summary>
    public string? DisambiguationPrompt { get; set; }

    /// <summary>Clipping/clamping notice displayed in the Network Timeline Card (e.g. data retained limit).</summary>
    public string? ClampedNotice { get; set; }

    public string? ValidationError { get; set; }

    /// <summary>Validates query boundaries and clamps against DVR retention limits.</summary>
    public void Validate(long maxWindowMs)
    {
        if (Intent == QueryIntent.Unknown)
        {
            IsValid = false;
            ValidationError = "Could not determine intent for query.";
            return;
        }

        // An end time of zero or less is taken as "now" before the start is checked.
        if (TimeRange.EndUtcMs <= 0)
        {
            TimeRange.EndUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        // The start must be positive and strictly before the end; an empty range of zero length is
        // rejected.
        if (TimeRange.StartUtcMs <= 0 || TimeRange.StartUtcMs >= TimeRange.EndUtcMs)
        {
            IsValid = false;
            ValidationError = "Invalid time range: start timestamp must precede end timestamp.";
            return;
        }

        var durationMs = TimeRange.EndUtcMs - TimeRange.StartUtcMs;
        // Clamping keeps the end and moves the start forward. Example: a two-hour range with a
        // one-hour limit keeps its last 3,600,000 ms.
        if (maxWindowMs > 0 && durationMs > maxWindowMs)
        {
            TimeRange.StartUtcMs = TimeRange.EndUtcMs - maxWindowMs;
            // Integer division, so a limit of 90,000 ms reports "1 minutes".
            var minutes = maxWindowMs / 60000;
            ClampedNotice = $"Showing the last {minutes} minutes — that is all Pro DVR retains.";
        }
    }
}
