/*
 * Turns free text into a StructuredQuery using keyword tests and regular expressions, resolving
 * process names through the injected ProcessFuzzyMatcher. Parse picks the metric first, then tries
 * intent branches in a fixed order: a "how much" process question, top-talker keywords, timeline
 * keywords, any single word the matcher recognises, and finally top talkers as a default. Each
 * branch that returns resolves the time window from the original-case text with
 * TimeExpressionResolver and copies it in through ApplyTimeRange. Parse does not call Validate;
 * QueryTranslator calls it afterwards.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrariRo.Desktop.Queries;

/// <summary>
/// Deterministic, regex and fuzzy-matching-based parser that translates natural-language telemetry
/// questions into structured queries without requiring Phi Silica NPU hardware. Acts as a fallback on standard
/// x64/ARM64 PCs.
/// </summary>
public sealed class TemplateQueryParser
{
    private readonly ProcessFuzzyMatcher _fuzzyMatcher;

    /// <summary>
    /// The matcher is shared, so names registered on it through RegisterObservedProcess become
    /// resolvable here.
    /// </summary>
    public TemplateQueryParser(ProcessFuzzyMatcher fuzzyMatcher)
    {
        _fuzzyMatcher = fuzzyMatcher;
    }

    /// <summary>
    /// When nowRef is given, it replaces the current UTC time as the reference passed to
    /// TimeExpressionResolver.
    /// </summary>
    public StructuredQuery Parse(string input, DateTimeOffset? nowRef = null)
    {
        var now = nowRef ?? DateTimeOffset.UtcNow;
        var rawText = input?.Trim() ?? string.Empty;
        // The lowered copy drives the keyword and regex tests; rawText keeps its case for time
        // resolution and the word split.
        var lower = rawText.ToLowerInvariant();
        
        var query = new StructuredQuery();

        // Empty or null input returns with Intent left at Unknown and IsValid false, before any
        // branch runs.
        if (string.IsNullOrWhiteSpace(rawText))
        {
            query.IsValid = false;
            query.ValidationError = "Query text cannot be empty.";
            return query;
        }

        // 1. Resolve Metric (Upload / Download / Total)
        if (lower.Contains("upload") || lower.Contains("sent") || lower.Contains("outbound"))
        {
            // Upload keywords are tested first, so text naming both directions, e.g. "uploaded and
            // downloaded", becomes Upload.
            query.Metric = QueryMetric.Upload;
        }
        else if (lower.Contains("download") || lower.Contains("received") || lower.Contains("inbound"))
        {
            query.Metric = QueryMetric.Download;
        }
        else
        {
            query.Metric = QueryMetric.Total;
        }

        // 2. Classify Intent (Top Talkers vs ProcessTotal vs Timeline)
        // Intent matching for "how much did [app/process] [download/upload] ..."
        if (lower.StartsWith("how much did ") || lower.StartsWith("how much data did ") || lower.StartsWith("how much bandwidth did ") || lower.StartsWith("how much ") || lower.Contains(" usage ") || lower.Contains(" total traffic"))
        {
            // Extract process target if present (e.g. "how much did chrome download")
            var procPart = ExtractProcessNameCandidate(lower);
            // When no process name can be extracted, this branch sets nothing and control falls
            // through to the keyword branches below. Example: "how much did chrome download today"
            // yields "chrome", which the alias table resolves to chrome.exe.
            if (!string.IsNullOrEmpty(procPart))
            {
                var match = _fuzzyMatcher.Match(procPart);
                query.Intent = QueryIntent.ProcessTotal;
                query.Aggregation = QueryAggregation.Sum;
                query.ProcessFilter = new ProcessFilter
                {
                    Query = procPart,
                    Resolved = match.Resolved
                };

                // An ambiguous match leaves Resolved null and copies the candidates, at most four,
                // into the filter, the prompt ("Did you mean a.exe or b.exe?") and
                // DisambiguationOptions.
                if (match.IsAmbiguous)
                {
                    query.ProcessFilter.DisambiguationCandidates.AddRange(match.DisambiguationCandidates);
                    query.NeedsDisambiguation = true;
                    query.DisambiguationPrompt = "Did you mean " + string.Join(" or ", match.DisambiguationCandidates) + "?";
                    query.DisambiguationOptions.AddRange(match.DisambiguationCandidates);
                }

                // Extract Time Range
                var rangeParse = TimeExpressionResolver.Resolve(rawText, now);
                // Runs after the process prompt is set, so a guessed time that has a notice
                // replaces that prompt.
                ApplyTimeRange(query, rangeParse);

                return query;
            }
        }

        // Reached only when the first branch did not return, so "how much did chrome upload the
        // most" stays a process total.
        if (lower.Contains("which app") || lower.Contains("what app") || lower.Contains("who uploaded") || lower.Contains("who downloaded") || lower.Contains("the most") || lower.Contains("top talkers") || lower.Contains("top downloading") || lower.Contains("top uploading") || lower.Contains("biggest talkers") || lower.Contains("top apps"))
        {
            query.Intent = QueryIntent.TopTalkers;
            query.Aggregation = QueryAggregation.Sum;
            query.TopN = 5;

            var rangeParse = TimeExpressionResolver.Resolve(rawText, now);
            ApplyTimeRange(query, rangeParse);

            return query;
        }

        if (lower.Contains("network activity") || lower.Contains("traffic") || lower.Contains("timeline") || lower.Contains("show me") || lower.Contains("call") || lower.Contains("during"))
        {
            query.Intent = QueryIntent.Timeline;
            query.Aggregation = QueryAggregation.Timeseries;
            
            var rangeParse = TimeExpressionResolver.Resolve(rawText, now);
            ApplyTimeRange(query, rangeParse);

            return query;
        }

        // Process-filter intent using fuzzy matching on individual words
        var words = rawText.Split(new[] { ' ', '?', ',', '!' }, StringSplitOptions.RemoveEmptyEntries);
        // The first word the matcher resolves or finds ambiguous decides the filter. Because the
        // matcher also matches substrings, a word found inside several known names counts as
        // ambiguous.
        foreach (var word in words)
        {
            var match = _fuzzyMatcher.Match(word);
            if (match.IsMatched || match.IsAmbiguous)
            {
                query.Intent = QueryIntent.ProcessTotal;
                query.Aggregation = QueryAggregation.Sum;
                query.ProcessFilter = new ProcessFilter
                {
                    Query = word,
                    Resolved = match.Resolved
                };

                if (match.IsAmbiguous)
                {
                    query.ProcessFilter.DisambiguationCandidates.AddRange(match.DisambiguationCandidates);
                    query.NeedsDisambiguation = true;
                    query.DisambiguationPrompt = "Did you mean " + string.Join(" or ", match.DisambiguationCandidates) + "?";
                    query.DisambiguationOptions.AddRange(match.DisambiguationCandidates);
                }

                var rangeParse = TimeExpressionResolver.Resolve(rawText, now);
                ApplyTimeRange(query, rangeParse);

                return query;
            }
        }

        // Default graceful fallback: Top Talkers
        query.Intent = QueryIntent.TopTalkers;
        query.Aggregation = QueryAggregation.Sum;
        query.TopN = 5;
        
        // The default still resolves a time window, so an unrecognised question becomes the top
        // five talkers over that window.
        var fallbackRange = TimeExpressionResolver.Resolve(rawText, now);
        ApplyTimeRange(query, fallbackRange);
        return query;
    }

    /// <summary>
    /// Replaces the whole TimeRange with a fresh copy of the resolver's values. It can set
    /// NeedsDisambiguation but never clears a flag set earlier.
    /// </summary>
    private static void ApplyTimeRange(StructuredQuery query, ResolvedTimeRange resolved)
    {
        query.TimeRange = new TimeRange
        {
            Kind = resolved.Kind,
            Preset = resolved.Preset,
            StartUtcMs = resolved.StartUtcMs,
            EndUtcMs = resolved.EndUtcMs,
            SourceText = resolved.SourceText
        };

        if (resolved.Guessed && !string.IsNullOrEmpty(resolved.DisambiguationNotice))
        {
            query.NeedsDisambiguation = true;
            query.DisambiguationPrompt = resolved.DisambiguationNotice;
        }
    }

    /// <summary>
    /// Returns one token of letters, digits, '_', '-' or '.' that is followed by a usage verb. The
    /// first pattern may match anywhere in the text, the second only at its start, and the verbs
    /// have no word boundary, so "uploaded" matches "upload". Example: "how much chrome uploaded"
    /// gives "chrome"; "chrome bandwidth usage today" gives "chrome" through the second pattern;
    /// anything else gives null.
    /// </summary>
    private static string? ExtractProcessNameCandidate(string lower)
    {
        // Matches "how much did chrome download", "how much chrome uploaded"
        var howMuchMatch = Regex.Match(lower, @"(?:how\s+much\s+(?:did\s+)?|what\s+did\s+|show\s+)([a-zA-Z0-9_\-\.]+)\s+(?:download|upload|send|receive|use|consume)", RegexOptions.IgnoreCase);
        if (howMuchMatch.Success)
        {
            return howMuchMatch.Groups[1].Value.Trim();
        }

        // Matches "spotify download", "chrome traffic"
        var totalUsageMatch = Regex.Match(lower, @"^([a-zA-Z0-9_\-\.]+)\s+(?:download|upload|send|receive|use|traffic|bandwidth)", RegexOptions.IgnoreCase);
        if (totalUsageMatch.Success)
        {
            return totalUsageMatch.Groups[1].Value.Trim();
        }

        return null;
    }

    private static readonly Regex ProcessTotalRegex = new(@"(?:how\s+much\s+(?:did\s+)?|what\s+did\s+|show\s+)?([a-zA-Z0-9_\-\.\s]+?)\s+(?:download|upload|send|receive|use|consume)(?:ed)?(?:\s+(?:how\s+much|data|bandwidth|traffic))?\s*(.*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TopTalkersRegex = new(@"(?:which|what|who|top|biggest)\s+(?:app|apps|process|processes|program|programs|talker|talkers)?\s*(?:uploaded|downloaded|sent|received|used|talked|bandwidth|traffic)?\s*(?:the\s+most|highest|peak|top)?\s*(.*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
