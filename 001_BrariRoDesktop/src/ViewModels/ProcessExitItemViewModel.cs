/*
 * Turns a process-exit summary received over gRPC into a display row and lets the user act on it.
 * FromProto precomputes the display strings (lifetime, traffic volume, destinations, exit time and
 * a coloured verdict badge) into init-only properties. BlockApp asks the telemetry client for a
 * permanent disable-all firewall mode on the binary, with IsBusy and IsBlocked guarding against
 * repeat requests. Timeline seeking and evidence export are handed to callbacks supplied by the
 * caller.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;
using Grpc.Core;
using BrariRo.Grpc;
using BrariRo.Shared.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BrariRo.Desktop.ViewModels;

public sealed partial class ProcessExitItemViewModel : ObservableObject
{
    private readonly GrpcTelemetryClient _grpc;

    [ObservableProperty]
    private bool _isBlocked;

    [ObservableProperty]
    private string _blockButtonText = "🛡️ Block App";

    [ObservableProperty]
    private bool _isBusy;

    public int ProcessId { get; init; }
    public string ProcessName { get; init; } = "";
    public string BinaryPath { get; init; } = "";
    public string CommandLine { get; init; } = "";
    public int ExitCode { get; init; }
    public long StartTimeUtcMs { get; init; }
    public long ExitTimestampUtcMs { get; init; }
    public string FormattedExitTime { get; init; } = "";
    public string LifetimeText { get; init; } = "";
    public string VolumeSummary { get; init; } = "";
    public int PeakSocketCount { get; init; }
    public string LastDestinationsSummary { get; init; } = "";
    public string Verdict { get; init; } = "";
    public string SignerName { get; init; } = "";
    public bool IsSystem32Masquerading { get; init; }

    public string VerdictDisplayName { get; init; } = "";
    public string VerdictBadgeColor { get; init; } = "#808080"; // Gray
    public string VerdictTextColor { get; init; } = "#FFFFFF";

    /// <summary>
    /// Settable, unlike the data properties; a null callback makes the matching command do nothing.
    /// </summary>
    public Action<long>? OnSeekRequested { get; set; }
    public Action<ProcessExitItemViewModel>? OnExportRequested { get; set; }

    public ProcessExitItemViewModel(GrpcTelemetryClient grpc)
    {
        _grpc = grpc;
    }

    [RelayCommand]
    private async Task BlockApp()
    {
        // Ignores clicks while a request is in flight or after a successful block, so repeated
        // clicks don't send duplicate requests.
        if (IsBusy || IsBlocked) return;

        IsBusy = true;
        try
        {
            // Only the success flag is used; the note passed along includes the PID so the request
            // can be matched to this row.
            var (success, _) = await _grpc.SetAppFirewallModeAsync(
                ProcessName,
                BinaryPath,
                AppFirewallMode.DisableAll,
                RuleScope.Permanent,
                0,
                $"Blocked from Ephemeral Process Forensics (PID {ProcessId})");

            // On failure IsBlocked stays false and the text is unchanged, so a later click
            // retries.
            if (success)
            {
                IsBlocked = true;
                BlockButtonText = "✓ Blocked";
            }
        }
        catch (Exception)
        {
            // ignore
        }
        finally
        {
            // Reset in finally so a thrown call cannot leave the row stuck busy and refusing every
            // later click.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void JumpToTimeline()
    {
        // Seeks to the exit time, not the start time.
        OnSeekRequested?.Invoke(ExitTimestampUtcMs);
    }

    [RelayCommand]
    private void ExportEvidence()
    {
        OnExportRequested?.Invoke(this);
    }

    public static ProcessExitItemViewModel FromProto(
        ProcessExitSummaryProto proto,
        GrpcTelemetryClient grpc,
        Action<long>? onSeek = null,
        Action<ProcessExitItemViewModel>? onExport = null)
    {
        // Local time is used only for the HH:mm:ss label; ExitTimestampUtcMs itself stays in UTC
        // milliseconds.
        var exitDt = DateTimeOffset.FromUnixTimeMilliseconds(proto.ExitTimestampUtcMs).LocalDateTime;

        string lifetimeText;
        // Three ranges: 850 gives "850ms", 4200 gives "4.2s" with one decimal, and anything from
        // 60000 up is shown as whole minutes plus the remaining seconds.
        if (proto.LifetimeMs < 1000)
        {
            lifetimeText = $"{proto.LifetimeMs}ms";
        }
        else if (proto.LifetimeMs < 60000)
        {
            lifetimeText = $"{proto.LifetimeMs / 1000.0:F1}s";
        }
        else
        {
            lifetimeText = $"{proto.LifetimeMs / 60000}m {proto.LifetimeMs % 60000 / 1000}s";
        }

        var volumeSummary = $"↓ {UnitFormatService.FormatBytes(proto.BytesIn)}  ·  ↑ {UnitFormatService.FormatBytes(proto.BytesOut)}";
        // Shows at most the first four destinations, comma-separated, and an em dash when there
        // are none.
        var destSummary = proto.LastDestinations.Count > 0
            ? string.Join(", ", proto.LastDestinations.Take(4))
            : "—";

        // Verdict logic
        string badgeColor = "#6B7280"; // Grayish
        string textColor = "#FFFFFF";
        // Unrecognised verdicts keep their raw text and the gray badge.
        string displayName = proto.Verdict;

        // Masquerading is checked first and overrides any signature verdict, so a signed binary
        // flagged as masquerading still gets the red suspicious badge.
        if (proto.IsSystem32Masquerading)
        {
            badgeColor = "#EF4444"; // Red
            displayName = "SUSPICIOUS (System32 Masquerade)";
        }
        else if (proto.Verdict == "Signed")
        {
            badgeColor = "#10B981"; // Green
            // A blank signer name falls back to the generic "Signed (Valid)" label.
            displayName = !string.IsNullOrWhiteSpace(proto.SignerName) ? $"Signed: {proto.SignerName}" : "Signed (Valid)";
        }
        else if (proto.Verdict == "Unsigned")
        {
            badgeColor = "#F59E0B"; // Orange
            displayName = "Unsigned Binary";
        }
        else if (proto.Verdict == "Invalid")
        {
            badgeColor = "#EF4444"; // Red
            displayName = "Signature Invalid";
        }

        return new ProcessExitItemViewModel(grpc)
        {
            ProcessId = proto.ProcessId,
            ProcessName = proto.ProcessName,
            BinaryPath = proto.BinaryPath,
            CommandLine = proto.CommandLine,
            ExitCode = proto.ExitCode,
            StartTimeUtcMs = proto.StartTimeUtcMs,
            ExitTimestampUtcMs = proto.ExitTimestampUtcMs,
            FormattedExitTime = exitDt.ToString("HH:mm:ss"),
            LifetimeText = lifetimeText,
            VolumeSummary = volumeSummary,
            PeakSocketCount = proto.PeakSocketCount,
            LastDestinationsSummary = destSummary,
            Verdict = proto.Verdict,
            SignerName = proto.SignerName,
            IsSystem32Masquerading = proto.IsSystem32Masquerading,
            VerdictDisplayName = displayName,
            VerdictBadgeColor = badgeColor,
            VerdictTextColor = textColor,
            OnSeekRequested = onSeek,
            OnExportRequested = onExport
        };
    }
}
