/*
 * Declares the query option enumerations, each member given an explicit integer so numeric values
 * keep their meaning if members are reordered.
 */
namespace BrariRo.Desktop.Queries
{
    public enum QueryAggregation
    {
        Sum = 0,
        Max = 1,
        Timeseries = 2,
    }

    public enum QueryIntent
    {
        TopTalkers = 0,
        ProcessTotal = 1,
        Timeline = 2,
        /// <summary>
        /// Unknown is 3, not 0, so an unset QueryIntent defaults to TopTalkers.
        /// </summary>
        Unknown = 3,
    }

    public enum QueryMetric
    {
        Upload = 0,
        Download = 1,
        Total = 2,
    }

    public enum TimePreset
    {
        Last5m = 0,
        LastHour = 1,
        Today = 2,
        Yesterday = 3,
        Last7d = 4,
    }

    public enum TimeRangeKind
    {
        Preset = 0,
        Absolute = 1,
    }
}
