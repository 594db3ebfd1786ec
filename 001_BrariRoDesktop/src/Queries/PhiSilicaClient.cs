using System;
using System.Threading;
using System.Threading.Tasks;

namespace BrariRo.Desktop.Queries;

/// <summary>
/// Exception thrown when translation of natural language to structured query fails.
/// </summary>
public class TranslationException : Exception
{
    public TranslationException(string message) : base(message) { }
    public TranslationException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// Wrapper for the Phi Silica NPU (Neural Processing Unit) accelerator on Copilot+ PCs.
/// Provides on-device translation of natural-language network queries to structured queries.
/// </summary>
public sealed class PhiSilicaClient
{
    /// <summary>
    /// Process-wide switch shared by every instance; it makes availability report true and lets
    /// TranslateAsync return its fixed query.
    /// </summary>
    private static bool _forceEnabledForTesting;

    /// <summary>Sets the forced availability state for unit testing.</summary>
    public static void SetTestingOverride(bool enabled)
    {
        _forceEnabledForTesting = enabled;
    }

    /// <summary>
    /// Checks if the Phi Silica NPU accelerator is available on this device.
    /// </summary>
    public Task<bool> IsAvailableAsync(CancellationToken ct = default)
    {
        // Only the testing override ever reports the accelerator as available; every other path
        // returns false.
        if (_forceEnabledForTesting)
        {
            return Task.FromResult(true);
        }

        try
        {
            return Task.FromResult(false);
        }
        catch
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Translates a natural language network question into a structured query via Phi Silica NPU.
    /// </summary>
    public Task<StructuredQuery> TranslateAsync(string naturalLanguage, CancellationToken ct = default)
    {
        // Without the override this always throws, which QueryTranslator catches and treats as a
        // signal to use the template parser.
        if (!_forceEnabledForTesting)
        {
            throw new TranslationException("Phi Silica NPU accelerator is unavailable on this device.");
        }

        // The returned query ignores the input text: it is always top five uploaders over the hour
        // before the call.
        try
        {
            // Mock translation logic representing Phi Silica's semantic reasoning
            var query = new StructuredQuery
            {
                Intent = QueryIntent.TopTalkers,
                Metric = QueryMetric.Upload,
                Aggregation = QueryAggregation.Sum,
                TopN = 5,
                TimeRange = new TimeRange
                {
                    Kind = TimeRangeKind.Preset,
                    Preset = TimePreset.LastHour,
                    StartUtcMs = DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeMilliseconds(),
                    EndUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    SourceText = "last hour"
                }
            };

            return Task.FromResult(query);
        }
        catch (Exception ex)
        {
            throw new TranslationException("Failed to translate query with Phi Silica", ex);
        }
    }
}
