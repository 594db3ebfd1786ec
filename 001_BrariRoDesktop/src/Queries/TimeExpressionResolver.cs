/*
 * Turns phrases such as "last 3 hours", "yesterday", "last friday" or "at 2pm" into a start/end
 * window in Unix milliseconds. Resolve lowercases the text and runs a fixed series of substring
 * checks and compiled regexes, returning on the first match, so the order of the checks decides
 * which reading wins. Day-based windows use the calendar date of the reference clock in that
 * clock's own offset, so with the default UTC clock they are UTC days. When nothing matches, the
 * window is today from midnight to now.
 */
using System.Text.RegularExpressions;

namespace BrariRo.Desktop.Queries;

/// <summary>
/// Pure regex + arithmetic resolver for time expressions. Takes the NL text
/// and a UTC clock reference ("now") and returns a concrete window.
/// Handles: last N min/hr, today, yesterday, this/last &lt;weekday&gt;, at &lt;H&gt;.
/// </summary>
public static class TimeExpressionResolver
{
    /// <summary>
    /// Captures N in "past/last N hours" and also accepts "hr", "hrs" or a bare "h", with or
    /// without a space before the unit.
    /// </summary>
    private static readonly Regex NumberHourRegex = new(
        @"\b(?:past|last)\s+(\d+)\s*(?:hours?|hrs?|h)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Captures N in "past/last N minutes" and also accepts "min", "mins" or a bare "m", so "last
    /// 15m" gives 15.
    /// </summary>
    private static readonly Regex NumberMinRegex = new(
        @"\b(?:past|last)\s+(\d+)\s*(?:minutes?|mins?|m)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Group 1 is the hour, group 2 the optional two-digit minutes and group 3 an optional am/pm.
    /// The lead word may be "at", "during" or "during my".
    /// </summary>
    private static readonly Regex TimeAtRegex = new(
        @"\b(?:at|during(?:\s+my)?)\s+(\d{1,2})(?::(\d{2}))?\s*(am|pm)?\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex LastDayRegex = new(
        @"\b(?:last|past)\s+(monday|tuesday|wednesday|thursday|friday|saturday|sunday)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The "this" prefix is optional, so a bare weekday also matches, which is why the "last
    /// &lt;weekday&gt;" check must run first.
    /// </summary>
    private static readonly Regex ThisDayRegex = new(
        @"\b(?:this\s+)?(monday|tuesday|wednesday|thursday|friday|saturday|sunday)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Passing nowRef fixes the clock so results are repeatable, and every window is measured from
    /// that one instant.
    /// </summary>
    public static ResolvedTimeRange Resolve(string text, DateTimeOffset? nowRef = null)
    {
        var now = nowRef ?? DateTimeOffset.UtcNow;
        // The plain Contains checks below only work because the text is lowercased here.
        var lower = text.ToLowerInvariant().Trim();

        // ── last 5 minutes ──
        if (lower.Contains("last 5 min") || lower.Contains("last 5m") ||
            lower.Contains("past 5 min") || lower.Contains("past 5m") ||
            Regex.IsMatch(lower, @"\b5 minutes"))
        {
            // This runs ahead of the general minute regex so that five minutes maps to the Last5m
            // preset rather than an absolute window.
            return new ResolvedTimeRange
            {
                Kind = TimeRangeKind.Preset,
                Preset = TimePreset.Last5m,
                StartUtcMs = now.AddMinutes(-5).ToUnixTimeMilliseconds(),
                EndUtcMs = now.ToUnixTimeMilliseconds(),
                SourceText = "last 5 minutes"
            };
        }

        // ── last N minutes ──
        var matchMin = NumberMinRegex.Match(lower);
        // A count too large for int fails TryParse, and the text falls through to the later
        // checks.
        if (matchMin.Success && int.TryParse(matchMin.Groups[1].Value, out var minCount))
        {
            return new ResolvedTimeRange
            {
                Kind = TimeRangeKind.Absolute,
                StartUtcMs = now.AddMinutes(-minCount).ToUnixTimeMilliseconds(),
                EndUtcMs = now.ToUnixTimeMilliseconds(),
                SourceText = $"last {minCount} minutes"
            };
        }

        // ── last hour ──
        if (lower.Contains("last hour") || lower.Contains("past hour") ||
            Regex.IsMatch(lower, @"\b1 hour") ||
            (Regex.IsMatch(lower, @"\b(?:past|last) 60\b") && !NumberHourRegex.IsMatch(lower)))
        {
            // The bare "60" form only fires when no hour unit follows, so "last 60 hours" still
            // reaches the N-hours branch.
            return new ResolvedTimeRange
            {
                Kind = TimeRangeKind.Preset,
                Preset = TimePreset.LastHour,
                StartUtcMs = now.AddHours(-1).ToUnixTimeMilliseconds(),
                EndUtcMs = now.ToUnixTimeMilliseconds(),
                SourceText = "last hour"
            };
        }

        // ── last N hours ──
        var matchH = NumberHourRegex.Match(lower);
        if (matchH.Success && int.TryParse(matchH.Groups[1].Value, out var hours))
        {
            return new ResolvedTimeRange
            {
                Kind = TimeRangeKind.Absolute,
                StartUtcMs = now.AddHours(-hours).ToUnixTimeMilliseconds(),
                EndUtcMs = now.ToUnixTimeMilliseconds(),
                SourceText = $"last {hours} hours"
            };
        }

        // ── yesterday ──
        if (lower.Contains("yesterday"))
        {
            // Yesterday runs from the previous midnight to one millisecond before today's
            // midnight, both read in now's offset.
            var start = now.Date.AddDays(-1);
            var end = now.Date.AddMilliseconds(-1);
            return new ResolvedTimeRange
            {
                Kind = TimeRangeKind.Preset,
                Preset = TimePreset.Yesterday,
                StartUtcMs = new DateTimeOffset(start, now.Offset).ToUnixTimeMilliseconds(),
                EndUtcMs = new DateTimeOffset(end, now.Offset).ToUnixTimeMilliseconds(),
                SourceText = "yesterday"
            };
        }

        // ── last week ──
        if (lower.Contains("last 7") || lower.Contains("last week") ||
            lower.Contains("past week") || lower.Contains("past 7"))
        {
            return new ResolvedTimeRange
            {
                Kind = TimeRangeKind.Preset,
                Preset = TimePreset.Last7d,
                StartUtcMs = now.AddDays(-7).ToUnixTimeMilliseconds(),
                EndUtcMs = now.ToUnixTimeMilliseconds(),
                SourceText = "last 7 days"
            };
        }

        // ── last <weekday> ──
        var matchLast = LastDayRegex.Match(lower);
        if (matchLast.Success && Enum.TryParse<DayOfWeek>(matchLast.Groups[1].Value, true, out var lastDay))
        {
            DateTime target;
            // If today is the named day, the result is the same weekday one week back. Otherwise
            // it steps back to this week's Sunday (DayOfWeek 0), goes back one more week, then
            // moves forward to the named day. On a Wednesday, "last monday" gives -3 - 7 + 1 = -9
            // days.
            if (now.DayOfWeek == lastDay)
                target = now.Date.AddDays(-7);
            else
                target = now.Date.AddDays(-(int)now.DayOfWeek).AddDays(-7).AddDays((int)lastDay);
            return new ResolvedTimeRange
            {
                Kind = TimeRangeKind.Absolute,
                StartUtcMs = new DateTimeOffset(target, now.Offset).ToUnixTimeMilliseconds(),
                EndUtcMs = new DateTimeOffset(target.AddDays(1).AddMilliseconds(-1), now.Offset).ToUnixTimeMilliseconds(),
                SourceText = $"last {lastDay}"
            };
        }

        // ── at <time> ──
        var matchAt = TimeAtRegex.Match(lower);
        if (matchAt.Success && int.TryParse(matchAt.Groups[1].Value, out var hourAt))
        {
            var minuteAt = 0;
            // Group 2 is always two digits, so the parse succeeds whenever it matched. Without it,
            // the minutes stay 0.
            if (matchAt.Groups[2].Success)
                int.TryParse(matchAt.Groups[2].Value, out minuteAt);
            var ampm = matchAt.Groups[3].Value.ToLowerInvariant();
            // "3pm" becomes 15 and "12am" becomes 0. With no suffix the hour is taken as written,
            // so "at 3" means 03:00.
            if (ampm == "pm" && hourAt < 12) hourAt += 12;
            if (ampm == "am" && hourAt == 12) hourAt = 0;

            // The result is a one-hour slot on now's date, so "at 2:30 pm" gives 14:30 to 15:30.
            // It is flagged Guessed and carries a notice for the user to confirm.
            var targetStart = now.Date.AddHours(hourAt).AddMinutes(minuteAt);
            var targetEnd = targetStart.AddHours(1);
            return new ResolvedTimeRange
            {
                Kind = TimeRangeKind.Absolute,
                StartUtcMs = new DateTimeOffset(targetStart, now.Offset).ToUnixTimeMilliseconds(),
                EndUtcMs = new DateTimeOffset(targetEnd, now.Offset).ToUnixTimeMilliseconds(),
                SourceText = $"{hourAt:D2}:{minuteAt:D2}",
                Guessed = true,
                DisambiguationNotice = $"I guessed {targetStart:h:mm tt}–{targetEnd:h:mm tt} today — adjust?"
            };
        }

        // ── this <weekday> ──
        var matchThis = ThisDayRegex.Match(lower);
        if (matchThis.Success && Enum.TryParse<DayOfWeek>(matchThis.Groups[1].Value, true, out var thisDay))
        {
            var curDay = (int)now.DayOfWeek;
            var targetDay = (int)thisDay;
            var daysBack = targetDay - curDay;
            // A positive difference would fall later this week, so a week is taken off, which
            // keeps the target to today or the past six days. On a Wednesday, "friday" gives 5 - 3
            // = 2, then -5.
            if (daysBack > 0) daysBack -= 7;
            var target = now.Date.AddDays(daysBack);
            return new ResolvedTimeRange
            {
                Kind = TimeRangeKind.Absolute,
                StartUtcMs = new DateTimeOffset(target, now.Offset).ToUnixTimeMilliseconds(),
                EndUtcMs = new DateTimeOffset(target.AddDays(1).AddMilliseconds(-1), now.Offset).ToUnixTimeMilliseconds(),
                SourceText = $"{thisDay}"
            };
        }

        // ── fallback: today ──
        var todayStart = now.Date;
        // The window ends at now rather than at midnight, so it never reaches into the future.
        return new ResolvedTimeRange
        {
            Kind = TimeRangeKind.Preset,
            Preset = TimePreset.Today,
            StartUtcMs = new DateTimeOffset(todayStart, now.Offset).ToUnixTimeMilliseconds(),
            EndUtcMs = now.ToUnixTimeMilliseconds(),
            SourceText = "today"
        };
    }
}
