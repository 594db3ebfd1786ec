/*
 * Keeps a filtered, sorted list of per-process rows in step with the latest system snapshot.
 * Update groups the snapshot's connections by PID, filters the process summaries by the search
 * text, sorts them by the chosen column, and then reconciles Items by PID. Existing row objects
 * are updated and moved rather than rebuilt. The last snapshot is kept so that sort commands and
 * search edits can rerun the same pass without new telemetry. Search edits are debounced by 300
 * ms, and the rerun is posted to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;
using BrariRo.Shared.Models;

namespace BrariRo.Desktop.ViewModels;

public sealed partial class ProcessTreeViewModel : ObservableObject
{
    public ObservableCollection<ProcessTreeItemViewModel> Items { get; } = new();
    private readonly GrpcTelemetryClient? _grpc;

    private SystemSnapshot? _lastSnapshot;
    private CancellationTokenSource? _searchCts;

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _sortColumn = "Bytes"; // default sorted by bytes (heaviest consumers first)
    [ObservableProperty] private bool _sortAscending = false;

    public ProcessTreeViewModel(GrpcTelemetryClient? grpc = null)
    {
        _grpc = grpc;
    }

    public bool HasSearchText => !string.IsNullOrEmpty(SearchText);

    [RelayCommand]
    private void ClearSearch() => SearchText = "";

    [RelayCommand]
    private void SortBy(string column)
    {
        // Choosing the active column again flips the direction, while a different column always
        // starts descending.
        if (SortColumn == column)
        {
            SortAscending = !SortAscending;
        }
        else
        {
            SortColumn = column;
            SortAscending = false;
        }

        // Before the first Update there is no snapshot, so only the sort state changes.
        if (_lastSnapshot != null)
            Update(_lastSnapshot);
    }

    public string SortIndicator(string column)
    {
        // Only the active column gets an arrow; for example, with SortColumn "PID" descending,
        // PidHeader reads "PID ▼" and the other headers have no suffix.
        if (SortColumn != column) return "";
        return SortAscending ? " ▲" : " ▼";
    }

    public string ProcessHeader => $"Process{SortIndicator("Process")}";
    public string PidHeader => $"PID{SortIndicator("PID")}";
    public string FirewallHeader => $"Firewall Rule{SortIndicator("Firewall")}";
    public string ConnectionsHeader => $"Connections{SortIndicator("Connections")}";
    public string ReceivedHeader => $"↓ Received{SortIndicator("Received")}";
    public string SentHeader => $"↑ Sent{SortIndicator("Sent")}";

    /// <summary>
    /// The header strings are computed, so they raise no change notifications of their own; the
    /// sort-property hooks at the end of the class call this method.
    /// </summary>
    private void NotifyHeadersChanged()
    {
        OnPropertyChanged(nameof(ProcessHeader));
        OnPropertyChanged(nameof(PidHeader));
        OnPropertyChanged(nameof(FirewallHeader));
        OnPropertyChanged(nameof(ConnectionsHeader));
        OnPropertyChanged(nameof(ReceivedHeader));
        OnPropertyChanged(nameof(SentHeader));
    }

    public void Update(SystemSnapshot s)
    {
        _lastSnapshot = s;

        // Connections are grouped once per pass, so each row can look up its own connections by
        // PID instead of scanning the whole list.
        var allConnectionsByPid = s.Connections
            .GroupBy(c => c.Pid)
            .ToDictionary(g => g.Key, g => g.AsEnumerable());

        // 1. Filter
        var query = SearchText.Trim();
        // The sort switch below falls back to total bytes (BytesSent + BytesReceived) for any
        // column name it does not list, which is how the default "Bytes" is handled.
        var filteredSummaries = s.ProcessSummaries.AsEnumerable();

        if (!string.IsNullOrEmpty(query))
        {
            // The match is a case-insensitive substring test against the name, the path, or the
            // text of the firewall mode.
            filteredSummaries = filteredSummaries.Where(p =>
                p.ProcessName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                p.ProcessPath.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                p.FirewallMode.ToString().Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        // 2. Sort
        var sortedSummaries = SortColumn switch
        {
            "Process" => SortAscending 
                ? filteredSummaries.OrderBy(x => x.ProcessName, StringComparer.OrdinalIgnoreCase).ToList()
                : filteredSummaries.OrderByDescending(x => x.ProcessName, StringComparer.OrdinalIgnoreCase).ToList(),
            "PID" => SortAscending
                ? filteredSummaries.OrderBy(x => x.Pid).ToList()
                : filteredSummaries.OrderByDescending(x => x.Pid).ToList(),
            "Firewall" => SortAscending
                ? filteredSummaries.OrderBy(x => x.FirewallMode).ToList()
                : filteredSummaries.OrderByDescending(x => x.FirewallMode).ToList(),
            "Connections" => SortAscending
                ? filteredSummaries.OrderBy(x => x.ConnectionCount).ToList()
                : filteredSummaries.OrderByDescending(x => x.ConnectionCount).ToList(),
            "Received" => SortAscending
                ? filteredSummaries.OrderBy(x => x.BytesReceived).ToList()
                : filteredSummaries.OrderByDescending(x => x.BytesReceived).ToList(),
            "Sent" => SortAscending
                ? filteredSummaries.OrderBy(x => x.BytesSent).ToList()
                : filteredSummaries.OrderByDescending(x => x.BytesSent).ToList(),
            _ => SortAscending
                ? filteredSummaries.OrderBy(x => x.BytesSent + x.BytesReceived).ToList()
                : filteredSummaries.OrderByDescending(x => x.BytesSent + x.BytesReceived).ToList(),
        };

        // 3. Update items collection smoothly
        var existingMap = new Dictionary<uint, ProcessTreeItemViewModel>();
        // The map is built before any removals, so rows that stay visible keep their object
        // identity across snapshots.
        foreach (var item in Items)
        {
            existingMap[item.Pid] = item;
        }

        var visiblePids = new HashSet<uint>(sortedSummaries.Select(p => p.Pid));

        // Remove old/filtered items
        for (int i = Items.Count - 1; i >= 0; i--)
        {
            // The loop walks backward so that RemoveAt does not shift indices that are still to be
            // checked.
            if (!visiblePids.Contains(Items[i].Pid))
            {
                Items.RemoveAt(i);
            }
        }

        // Update existing or add new items in sorted order
        for (int i = 0; i < sortedSummaries.Count; i++)
        {
            var summary = sortedSummaries[i];
            // A PID with no connections in this snapshot gets an empty sequence rather than a
            // missing entry.
            var connections = allConnectionsByPid.TryGetValue(summary.Pid, out var conns) 
                ? conns 
                : Enumerable.Empty<ConnectionSnapshot>();

            if (existingMap.TryGetValue(summary.Pid, out var item))
            {
                item.ApplySnapshot(summary, connections);

                // Re-order if position changed
                int currentIndex = Items.IndexOf(item);
                // After the removals, positions 0..i-1 already hold the rows sorted so far, so
                // moving this row to i places it correctly; for example, Items [B, A] sorted as
                // [A, B] moves A from index 1 to 0, and then B is already at index 1.
                if (currentIndex != i && currentIndex >= 0 && i < Items.Count)
                {
                    Items.Move(currentIndex, i);
                }
            }
            else
            {
                var newItem = new ProcessTreeItemViewModel(summary, connections, _grpc);
                // When i equals Items.Count, the new row belongs at the end, so it is appended
                // instead of inserted.
                if (i < Items.Count)
                {
                    Items.Insert(i, newItem);
                }
                else
                {
                    Items.Add(newItem);
                }
            }
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasSearchText));

        // Cancelling the previous delay means only the last edit within 300 ms leads to an Update.
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;

        // OnlyOnRanToCompletion skips the continuation when the delay is cancelled. The token is
        // checked again because cancellation can arrive after the delay has finished.
        Task.Delay(300, token).ContinueWith(_ =>
        {
            if (token.IsCancellationRequested) return;
            if (_lastSnapshot is { } s)
            {
                // The continuation runs on the thread pool, but Items is UI-bound, so Update is
                // posted to the UI thread and the token is rechecked there.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (token.IsCancellationRequested) return;
                    if (_lastSnapshot is { } snapshot)
                        Update(snapshot);
                });
            }
        }, token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }

    partial void OnSortColumnChanged(string value) => NotifyHeadersChanged();
    partial void OnSortAscendingChanged(bool value) => NotifyHeadersChanged();
}
