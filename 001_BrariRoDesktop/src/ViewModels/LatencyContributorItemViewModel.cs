/*
 * Holds one display row for a process reported as adding latency, built from a
 * LatencyContributorResult by FromResult, which turns the upload rate and handshake time into
 * text. The quarantine command passes the row to a callback given by its creator and, once that
 * finishes, marks the row quarantined and changes its button label.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;

namespace BrariRo.Desktop.ViewModels
{
    public sealed partial class LatencyContributorItemViewModel : ObservableObject
    {
        /// <summary>
        /// Optional; when it is null the quarantine command does nothing.
        /// </summary>
        private readonly Func<LatencyContributorItemViewModel, System.Threading.Tasks.Task>? _onQuarantine;

        public string ProcessName    { get; init; } = "";
        public string ProcessPath    { get; init; } = "";
        public uint   Pid            { get; init; }
        public double OverlapFraction { get; init; }
        public string PeakUploadText { get; init; } = "0 B/s";
        public string AvgHandshakeRttText { get; init; } = "—";
        public string FormattedSummary { get; init; } = "";

        /// <summary>
        /// The P0 format shows the fraction as a whole percentage in the current culture, so 0.374
        /// shows as about 37 percent.
        /// </summary>
        public string OverlapPercentText => $"{OverlapFraction:P0}";

        [ObservableProperty] private bool   _isQuarantined;
        [ObservableProperty] private string _quarantineButtonText = "Quarantine";

        public LatencyContributorItemViewModel(Func<LatencyContributorItemViewModel, System.Threading.Tasks.Task>? onQuarantine = null)
        {
            _onQuarantine = onQuarantine;
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task QuarantineAsync()
        {
            // The guard allows one quarantine per row; if the callback throws, both flags stay
            // unset and the command can run again.
            if (IsQuarantined) return;
            if (_onQuarantine != null)
            {
                await _onQuarantine(this);
                IsQuarantined = true;
                QuarantineButtonText = "Quarantined";
            }
        }

        public static LatencyContributorItemViewModel FromResult(
            LatencyContributorResult res,
            Func<LatencyContributorItemViewModel, System.Threading.Tasks.Task>? onQuarantine = null)
        {
            // A handshake time of zero or less shows as a dash, and any other value is rounded to
            // whole milliseconds, so 42.6 becomes "43 ms".
            return new LatencyContributorItemViewModel(onQuarantine)
            {
                ProcessName        = res.ProcessName,
                ProcessPath        = res.ProcessPath,
                Pid                = res.Pid,
                OverlapFraction    = res.OverlapFraction,
                PeakUploadText     = UnitFormatService.Instance.FormatRate(res.PeakUploadBytesPerSec),
                AvgHandshakeRttText = res.AvgHandshakeRttMs > 0 ? $"{res.AvgHandshakeRttMs:F0} ms" : "—",
                FormattedSummary   = res.FormattedSummary
            };
        }
    }
}
