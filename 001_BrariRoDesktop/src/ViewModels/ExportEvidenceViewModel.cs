/*
 * Drives the export of a signed evidence bundle. ExportToFile turns the chosen timeframe into a
 * millisecond window ending now, asks the user where to save, requests the bundle bytes from the
 * telemetry service and writes them to the picked file. StatusText, IsExporting and IsSuccess
 * report progress to the view. IsExporting blocks a second export while one is running.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;

namespace BrariRo.Desktop.ViewModels;

public sealed partial class ExportEvidenceViewModel : ObservableObject
{
    private readonly GrpcTelemetryClient _grpc;

    [ObservableProperty] private string _selectedTimeframe = "Last 1 Hour";
    [ObservableProperty] private string _exportLabel = "Forensic Incident Review";
    [ObservableProperty] private bool _sanitizePii = true;
    [ObservableProperty] private bool _includeMachineHash = true;
    [ObservableProperty] private bool _isExporting;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isSuccess;

    public Action? OnCompleted { get; set; }

    public ExportEvidenceViewModel(GrpcTelemetryClient grpc)
    {
        _grpc = grpc;
    }

    public static IReadOnlyList<string> TimeframeOptions { get; } = new List<string>
    {
        "Last 15 Minutes",
        "Last 1 Hour",
        "Last 6 Hours",
        "Last 24 Hours"
    };

    [RelayCommand]
    public async Task ExportToFile(IStorageProvider storageProvider)
    {
        // Re-entry guard: a call made while an export is pending returns at once. The flag is
        // cleared in finally on every path, including cancel and the early returns.
        if (IsExporting) return;
        IsExporting = true;
        StatusText = "Sealing forensic evidence with LocalMachine Ed25519 key…";

        try
        {
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Any unmatched label, including "Last 1 Hour", falls to one hour. For example, "Last
            // 6 Hours" gives 21,600,000 ms, so startMs is six hours before nowMs.
            long durationMs = SelectedTimeframe switch
            {
                "Last 15 Minutes" => 15 * 60 * 1000,
                "Last 6 Hours" => 6 * 3600 * 1000,
                "Last 24 Hours" => 24 * 3600 * 1000,
                _ => 3600 * 1000L
            };
            long startMs = nowMs - durationMs;

            // Suggested name uses the current UTC time to the second, e.g.
            // BrariRo_Evidence_20250101_093000.lwfx.
            string fileName = $"BrariRo_Evidence_{DateTime.UtcNow:yyyyMMdd_HHmmss}.lwfx";

            // The save location is chosen before the service call, so cancelling the picker sends
            // no export request.
            var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save Signed Forensic Evidence Bundle",
                DefaultExtension = "lwfx",
                SuggestedFileName = fileName,
                FileTypeChoices = new[] { new FilePickerFileType("BrariRo Evidence (*.lwfx)") { Patterns = new[] { "*.lwfx" } } }
            });

            if (file == null)
            {
                StatusText = "Export cancelled.";
                return;
            }

            byte[] bundleBytes = await _grpc.ExportSignedEvidenceAsync(startMs, nowMs, ExportLabel, SanitizePii, IncludeMachineHash);
            // An empty array is treated as the service's failure signal, and nothing is written to
            // the picked file.
            if (bundleBytes.Length == 0)
            {
                StatusText = "Failed to generate evidence bundle from service.";
                return;
            }

            // await using disposes the stream once the write finishes or throws.
            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(bundleBytes);

            IsSuccess = true;
            StatusText = $"✓ Evidence sealed successfully to: {file.Name}";
        }
        catch (Exception ex)
        {
            StatusText = $"Export error: {ex.Message}";
        }
        finally
        {
            IsExporting = false;
        }
    }
}
