/*
 * Turns one anomaly event received over gRPC into a display row and routes the row's two user
 * actions back to its owner. FromProto does all formatting up front (trigger name and colour,
 * local clock time, rate text, a short destination list) and stores the results in init-only
 * properties, so a row never changes after it is built. The two commands do no work themselves:
 * they call whichever seek and export callbacks the creator passed in, and do nothing when none
 * was given.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;
using BrariRo.Grpc;
using System;
using System.Linq;

namespace BrariRo.Desktop.ViewModels
{
    /// <summary>
    /// One row in the anomaly list.
    ///
    /// Click → jump playback cursor to the clip start.
    /// Export → hand the clip to the export callback.
    /// </summary>
    public sealed partial class AnomalyClipItemViewModel : ObservableObject
    {
        /// <summary>
        /// Raw UTC milliseconds, kept unconverted; this value, not the local FormattedTime, is what
        /// a seek hands back.
        /// </summary>
        public long   TimestampUtcMs      { get; init; }
        public string FormattedTime       { get; init; } = "";
        public string ProcessName         { get; init; } = "";
        public string BinaryPath          { get; init; } = "";
        public double AnomalyScore        { get; init; }
        public string Trigger             { get; init; } = "";
        public string TriggerDisplayName  { get; init; } = "";
        public string TriggerColor        { get; init; } = "#FFAA00";
        public string RateSummary         { get; init; } = "";
        public string DestinationsSummary { get; init; } = "";

        /// <summary>
        /// Fires when the user clicks the row to hand back the clip start (UTC ms).
        /// </summary>
        public Action<long>? OnSeekRequested { get; set; }

        /// <summary>
        /// Fires when the user clicks Export.
        /// </summary>
        public Action<AnomalyClipItemViewModel>? OnExportRequested { get; set; }

        /// <summary>
        /// The toolkit generates JumpToClipCommand from this method; with no seek callback set,
        /// running it does nothing.
        /// </summary>
        [RelayCommand]
        private void JumpToClip()
        {
            OnSeekRequested?.Invoke(TimestampUtcMs);
        }

        [RelayCommand]
        private void ExportClip()
        {
            OnExportRequested?.Invoke(this);
        }

        public static AnomalyClipItemViewModel FromProto(
            AnomalyEventProto e,
            Action<long>?                  onSeek   = null,
            Action<AnomalyClipItemViewModel>? onExport = null)
        {
            // Converted to the machine's local zone only for display; the HH:mm:ss format below
            // drops the date, so events from different days can show the same time.
            var ts = DateTimeOffset.FromUnixTimeMilliseconds(e.TimestampUtcMs).LocalDateTime;

            // An unrecognised trigger code passes through as its raw text and gets the amber
            // fallback colour in the next switch.
            string triggerName = e.Trigger switch
            {
                "VOLUME_SPIKE"           => "Volume Spike",
                "FIRST_SEEN_DESTINATION" => "New Destination",
                "OFF_HOURS_BURST"        => "Off-Hours Burst",
                _                        => e.Trigger,
            };

            string triggerColor = e.Trigger switch
            {
                "VOLUME_SPIKE"           => "#FF3366",
                "FIRST_SEEN_DESTINATION" => "#00F0FF",
                "OFF_HOURS_BURST"        => "#FFAA00",
                _                        => "#FFAA00",
            };

            var units = UnitFormatService.Instance;
            string rateSummary = $"↓ {units.FormatRate(e.InboundBytesPerSec)}  ·  ↑ {units.FormatRate(e.OutboundBytesPerSec)}";
            // Only the first three destinations are shown and nothing marks the rest, so five
            // destinations yield three names; an empty list shows an em dash.
            string destsSummary = e.Destinations.Count > 0
                ? string.Join(", ", e.Destinations.Take(3))
                : "—";

            return new AnomalyClipItemViewModel
            {
                TimestampUtcMs      = e.TimestampUtcMs,
                FormattedTime       = ts.ToString("HH:mm:ss"),
                ProcessName         = e.ProcessName,
                BinaryPath          = e.BinaryPath,
                AnomalyScore        = e.AnomalyScore,
                Trigger             = e.Trigger,
                TriggerDisplayName  = triggerName,
                TriggerColor        = triggerColor,
                RateSummary         = rateSummary,
                DestinationsSummary = destsSummary,
                OnSeekRequested     = onSeek,
                OnExportRequested   = onExport,
            };
        }
    }
}
