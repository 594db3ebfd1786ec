/*
 * Loads up to 100 recent process-exit records from the telemetry client, filtered by FilterText,
 * and shows them as item view models. Each filter change and each Refresh starts a load, and
 * IsLoading together with _reloadPending collapses overlapping requests into a single follow-up
 * load. Every item gets seek and export callbacks that forward to the optional chart and to the
 * OnSeekRequested and OnExportRequested handlers.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;

namespace BrariRo.Desktop.ViewModels;

public sealed partial class RecentlyExitedProcessesViewModel : ObservableObject
{
    public ObservableCollection<ProcessExitItemViewModel> ExitedProcesses { get; } = new();

    [ObservableProperty] private string _filterText = "";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private int _totalCount;

    private readonly GrpcTelemetryClient _grpc;
    private readonly ThroughputChartViewModel? _chart;
    /// <summary>
    /// This flag is set when a load is requested while another is running, and it is cleared when
    /// the follow-up load starts.
    /// </summary>
    private bool _reloadPending;

    /// <summary>
    /// Optional callback invoked when a process exit record requests seeking to its timestamp.
    /// </summary>
    public Action<long>? OnSeekRequested { get; set; }

    /// <summary>
    /// Optional callback invoked when an export is requested for a process exit record.
    /// </summary>
    public Action<ProcessExitItemViewModel>? OnExportRequested { get; set; }

    public RecentlyExitedProcessesViewModel(GrpcTelemetryClient grpc, ThroughputChartViewModel? chart = null)
    {
        _grpc = grpc;
        _chart = chart;
    }

    [RelayCommand]
    public async Task Refresh()
    {
        await LoadRecentExitsAsync();
    }

    [RelayCommand]
    public void ClearFilter()
    {
        FilterText = "";
    }

    partial void OnFilterTextChanged(string value)
    {
        // The load is fire-and-forget; any exception from the load is caught inside it and shown
        // in StatusMessage.
        _ = LoadRecentExitsAsync();
    }

    public async Task LoadRecentExitsAsync()
    {
        // A change that arrives while a load is running is queued, and one more load runs
        // with the current filter once the running load finishes.
        if (IsLoading)
        {
            _reloadPending = true;
            return;
        }
        IsLoading = true;
        StatusMessage = "Loading exited process forensics…";

        try
        {
            // Fetch latest 100 terminated process exits
            var exits = await _grpc.GetRecentExitsAsync(limit: 100, filter: FilterText);

            // The list is rebuilt on the UI thread because ExitedProcesses is bound to the view.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                ExitedProcesses.Clear();
                foreach (var proto in exits)
                {
                    var item = ProcessExitItemViewModel.FromProto(proto, _grpc,
                        onSeek: ts => {
                            // The callbacks read _chart and OnSeekRequested when they are invoked,
                            // so a handler assigned after loading is still called.
                            _chart?.SeekToTimestamp(ts);
                            OnSeekRequested?.Invoke(ts);
                        },
                        onExport: it => OnExportRequested?.Invoke(it));
                    ExitedProcesses.Add(item);
                }
                TotalCount = ExitedProcesses.Count;
                StatusMessage = TotalCount == 0
                    ? "No terminated processes recorded."
                    : $"Showing {TotalCount} terminated processes.";
            });
        }
        catch (Exception ex)
        {
            // On failure the previous list and TotalCount stay as they were; only the status text
            // changes.
            StatusMessage = "Error querying exited processes: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
            // This runs after both success and failure. The follow-up load reads FilterText as it
            // is at that moment, so several changes during one load trigger only one extra load.
            if (_reloadPending)
            {
                _reloadPending = false;
                _ = LoadRecentExitsAsync();
            }
        }
    }
}
