/*
 * View model for a report screen. It holds the user's report choices as observable properties. The
 * generate command turns the chosen format and timeframe strings into a format key and a minute
 * count. For a past timeframe it fetches historical telemetry over gRPC, then passes the options,
 * the root view model and any history to ReportExporterService. The static option arrays supply
 * the exact strings that the switches match.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;
using BrariRo.Grpc;

namespace BrariRo.Desktop.ViewModels;

public partial class ReportGeneratorViewModel : ObservableObject
{
    private readonly MainWindowViewModel _rootVm;

    [ObservableProperty]
    private string _reportTitle = "BrariRo Network & Security Report";

    [ObservableProperty]
    private string _selectedTimeframe = "Real-Time Snapshot";

    [ObservableProperty]
    private string _selectedReportType = "Executive Summary";

    [ObservableProperty]
    private string _selectedFormat = "HTML Dashboard (.html)";

    [ObservableProperty]
    private string _selectedTheme = "Dark Slate";

    [ObservableProperty]
    private string _outputDirectory = ReportExporterService.GetSavedReportsDirectory();

    /// <summary>
    /// This hook runs after OutputDirectory changes. Blank or whitespace values are not saved, so
    /// clearing the box leaves the stored folder as it was.
    /// </summary>
    partial void OnOutputDirectoryChanged(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            ReportExporterService.SaveReportsDirectory(value);
    }

    [ObservableProperty]
    private bool _includeProcesses = true;

    [ObservableProperty]
    private bool _includeConnections = true;

    [ObservableProperty]
    private bool _includeFirewallStatus = true;

    [ObservableProperty]
    private bool _includeAdapterDetails = true;

    [ObservableProperty]
    private string _statusMessage = "Ready to generate report.";

    [ObservableProperty]
    private string _lastGeneratedPath = string.Empty;

    [ObservableProperty]
    private bool _hasGeneratedFile;

    /// <summary>
    /// The root view model is kept only to be passed to ReportExporterService.GenerateReport on
    /// each run.
    /// </summary>
    public ReportGeneratorViewModel(MainWindowViewModel rootVm)
    {
        _rootVm = rootVm;
    }

    [RelayCommand]
    private async Task GenerateReportAsync()
    {
        try
        {
            StatusMessage = "Querying telemetry and generating report...";

            // The switch matches the exact strings in FormatOptions. The HTML entry and any
            // unmatched text both fall to "html".
            string formatKey;
            switch (SelectedFormat)
            {
                case "CSV Spreadsheet (.csv)": formatKey = "csv"; break;
                case "Both HTML & CSV": formatKey = "both"; break;
                default: formatKey = "html"; break;
            }

            // Minutes are hours times 60: 24 hours is 24 × 60 = 1440, 7 days is 7 × 1440 = 10080,
            // and 30 days is 30 × 1440 = 43200. "Real-Time Snapshot" and any unmatched text give
            // 0.
            int timeframeMinutes;
            switch (SelectedTimeframe)
            {
                case "Last 1 Hour": timeframeMinutes = 60; break;
                case "Last 24 Hours": timeframeMinutes = 1440; break;
                case "Last 7 Days": timeframeMinutes = 10080; break;
                case "Last 30 Days": timeframeMinutes = 43200; break;
                default: timeframeMinutes = 0; break;
            }

            HistoricalTelemetryResponse? historicalData = null;

            // With 0 minutes no client is created, and historicalData stays null for the exporter.
            if (timeframeMinutes > 0)
            {
                // The using declaration disposes the client when the if block ends, after the
                // awaited call has returned.
                using var grpc = new GrpcTelemetryClient();
                historicalData = await grpc.GetHistoricalTelemetryAsync(
                    timeframeMinutes,
                    IncludeProcesses,
                    IncludeConnections);
            }

            var options = new ReportExporterService.ReportOptions(
                ReportTitle,
                SelectedReportType,
                formatKey,
                SelectedTheme,
                OutputDirectory,
                IncludeProcesses,
                IncludeConnections,
                IncludeFirewallStatus,
                IncludeAdapterDetails);

            string outPath = ReportExporterService.GenerateReport(
                _rootVm,
                options,
                historicalData);

            LastGeneratedPath = outPath;
            // An empty path keeps the open-file option off even when no exception was thrown.
            HasGeneratedFile = !string.IsNullOrEmpty(outPath);

            StatusMessage = $"✓ Report saved successfully to:\n{outPath}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"❌ Failed to generate report: {ex.Message}";
        }
    }

    [RelayCommand]
    private void OpenReportsFolder()
    {
        try
        {
            // A blank box falls back to the saved reports directory.
            string folder = string.IsNullOrWhiteSpace(OutputDirectory)
                ? ReportExporterService.GetSavedReportsDirectory()
                : OutputDirectory;

            // CreateDirectory does nothing if the folder exists, so the shell always gets an
            // existing folder to open.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true,
                Verb = "open"
            });
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not open folder: {ex.Message}";
        }
    }

    [RelayCommand]
    private void OpenGeneratedFile()
    {
        // This returns silently when nothing has been generated yet or the file has since been
        // moved or deleted.
        if (string.IsNullOrEmpty(LastGeneratedPath) || !File.Exists(LastGeneratedPath))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = LastGeneratedPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not open file: {ex.Message}";
        }
    }

    /// <summary>
    /// These strings must match the case labels in GenerateReportAsync character for character. A
    /// renamed entry silently falls to the default branch.
    /// </summary>
    public static string[] TimeframeOptions { get; } = new[] { "Real-Time Snapshot", "Last 1 Hour", "Last 24 Hours", "Last 7 Days", "Last 30 Days" };
    public static string[] ReportTypeOptions { get; } = new[] { "Executive Summary", "Application Traffic Profiler", "Security & Firewall Audit" };
    public static string[] FormatOptions { get; } = new[] { "HTML Dashboard (.html)", "CSV Spreadsheet (.csv)", "Both HTML & CSV" };
    public static string[] ThemeOptions { get; } = new[] { "Dark Slate", "Light Executive", "Cyber High-Contrast" };
}
