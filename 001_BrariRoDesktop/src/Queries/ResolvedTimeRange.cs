/*
 * Holds a time window in Unix milliseconds, with its kind, preset and source phrase, a guessed
 * flag and an optional notice.
 */
namespace BrariRo.Desktop.Queries;

public sealed class ResolvedTimeRange
{
    public long StartUtcMs { get; set; }
    public long EndUtcMs { get; set; }
    public TimePreset? Preset { get; set; }
    public TimeRangeKind Kind { get; set; }
    public string SourceText { get; set; } = string.Empty;
    public bool Guessed { get; set; }
    public string? DisambiguationNotice { get; set; }
}
