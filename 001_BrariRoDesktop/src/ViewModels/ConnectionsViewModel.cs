using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;
using BrariRo.Shared.Models;

namespace BrariRo.Desktop.ViewModels;

public sealed partial class ConnectionsViewModel : ObservableObject
{
    private readonly GrpcTelemetryClient? _grpc;

    // Id of the connection whose detail pane the user opened. Kept across
    // scanner updates and selection resets (see Update / EndSort /
    // OnSelectedConnectionChanged).
    private string? _pinnedConnectionId;

    public ConnectionsViewModel() : this(null) { }

    public ConnectionsViewModel(GrpcTelemetryClient? grpc)
    {
        _grpc = grpc;
    }

    // All connections from scanner (unfiltered) — backing store
    private readonly Dictionary<string, ConnectionRowViewModel> _allById = new();

    // Filtered subset — bound to DataGrid
    public ObservableCollection<ConnectionRowViewModel> FilteredConnections { get; } = new();

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private bool _isDetailOpen;

    [ObservableProperty]
    private ConnectionDetailViewModel? _selectedDetail;

    [ObservableProperty]
    private ConnectionRowViewModel? _selectedConnection;

    /// <summary>
    /// Reconciles rows by connection Id: existing rows are updated in place so the grid and any
    /// open detail keep the same instances; a snapshot with no connections empties the store and
    /// closes a pinned detail.
    /// </summary>
    public void Update(SystemSnapshot s)
    {
        // 1. Update _allById from scanner
        var seenInRound = new HashSet<string>(s.Connections.Count);
        foreach (var c in s.Connections)
        {
            seenInRound.Add(c.Id);
            if (_allById.TryGetValue(c.Id, out var existing))
                existing.ApplySnapshot(c);
            else
                _allById[c.Id] = new ConnectionRowViewModel(c);
        }

        // 2. Remove stale entries
        var toRemove = new List<string>();
        // Stale ids are collected first because removing from a Dictionary while enumerating its
        // Keys throws.
        foreach (var id in _allById.Keys)
            if (!seenInRound.Contains(id)) toRemove.Add(id);
        foreach (var id in toRemove)
            _allById.Remove(id);

        // 3. Apply filter using current SearchText
        ApplyFilter();

        // 4. Keep the pinned connection in sync.
        //
        // While the pinned id is still alive, re-bind SelectedConnection to
        // its row and refresh the detail stats. When it's gone, the detail
        // pane closes.
        if (_pinnedConnectionId is not null)
        {
            // Runs after ApplyFilter, so the pinned row may be re-selected even when the current
            // search hides it from the grid.
            if (_allById.TryGetValue(_pinnedConnectionId, out var pinned))
            {
                // Assigning only on a reference change avoids a needless change notification each
                // scan.
                if (!ReferenceEquals(SelectedConnection, pinned))
                    SelectedConnection = pinned;
                SelectedDetail?.RefreshStats(pinned);
            }
            else
            {
                // Clearing the pin before closing matters: with the pin still set, a later null
                // selection would be ignored and the pane would stay stuck open.
                _pinnedConnectionId = null;
                SelectedDetail = null;
                IsDetailOpen = false;
            }
        }
    }

    [RelayCommand]
    private void ClearSearch() => SearchText = "";

    public bool HasSearchText => !string.IsNullOrEmpty(SearchText);

    /// <summary>
    /// Diffs FilteredConnections against the match set instead of clearing and refilling, so
    /// unchanged rows keep their grid position and selection. New matches are appended in
    /// dictionary order.
    /// </summary>
    private void ApplyFilter()
    {
        // A blank or whitespace-only query matches every row.
        var query = SearchText.Trim();
        var matcher = string.IsNullOrEmpty(query)
            ? (Func<ConnectionRowViewModel, bool>)(_ => true)
            : c => c.RemoteAddress.Contains(query, StringComparison.OrdinalIgnoreCase)
                || c.ProcessName.Contains(query, StringComparison.OrdinalIgnoreCase)
                || c.State.Contains(query, StringComparison.OrdinalIgnoreCase)
                || c.Protocol.Contains(query, StringComparison.OrdinalIgnoreCase);

        var wantedIds = new HashSet<string>();
        foreach (var kv in _allById)
            if (matcher(kv.Value)) wantedIds.Add(kv.Key);

        // Remove rows that no longer match.
        for (int i = FilteredConnections.Count - 1; i >= 0; i--)
        {
            var row = FilteredConnections[i];
            if (!wantedIds.Contains(row.Id))
                FilteredConnections.RemoveAt(i);
        }

        // Add rows that now match but aren't in Filtered yet.
        var have = new HashSet<string>();
        foreach (var row in FilteredConnections) have.Add(row.Id);
        foreach (var id in wantedIds)
            if (!have.Contains(id))
                FilteredConnections.Add(_allById[id]);
    }

    // ----- Sort helpers ------------------------------------------------------
    //
    // A header-click sort can clear the DataGrid's selection, which sets the
    // bound SelectedConnection to null. BeginSort/EndSort mark a user-driven
    // sort so that selection changes during it don't close an open detail.
    private bool _isSorting;

    // IsDetailOpen at the moment BeginSort fires. If the detail was open
    // before the sort, sorting doesn't close it.
    private bool _wasDetailOpenBeforeSort;

    public void BeginSort()
    {
        _isSorting = true;
        _wasDetailOpenBeforeSort = IsDetailOpen;
    }

    public void EndSort()
    {
        _isSorting = false;
        // Sort began with the pane closed: any selection the sort produced is dropped so the pane
        // stays closed.
        if (!_wasDetailOpenBeforeSort)
        {
            _pinnedConnectionId = null;
            SelectedDetail = null;
            SelectedConnection = null;
            IsDetailOpen = false;
            return;
        }
        // Re-pin to the previously selected row if it still exists. If the
        // row disappeared, leave the selection as it is — but keep the
        // detail pane open.
        if (_pinnedConnectionId is not null && _allById.TryGetValue(_pinnedConnectionId, out var pinned))
        {
            if (!ReferenceEquals(SelectedConnection, pinned))
                SelectedConnection = pinned;
        }
    }

    public void CloseDetail()
    {
        _pinnedConnectionId = null;
        SelectedDetail = null;
        SelectedConnection = null;
        IsDetailOpen = false;
    }

    /// <summary>
    /// HasSearchText is computed, so its change must be raised by hand whenever SearchText changes.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasSearchText));
        ApplyFilter();
    }

    partial void OnSelectedConnectionChanged(ConnectionRowViewModel? value)
    {
        // Ignore selection changes during a sort that started with the
        // detail closed.
        if (_isSorting && !_wasDetailOpenBeforeSort)
            return;
        // A null selection closes the pane only when nothing is pinned.
        if (value is null)
        {
            // Honour any user-pin: programmatic null-binds shouldn't close
            // the user's open detail. CloseDetail drops _pinnedConnectionId
            // before nulling selection, so it still closes the pane.
            if (_pinnedConnectionId is not null) return;
            IsDetailOpen = false;
            return;
        }

        // Re-binding the same row (e.g. after a filter pass or after
        // EndSort re-pin) — keep the existing SelectedDetail instead of
        // rebuilding it.
        if (value.Id == _pinnedConnectionId && SelectedDetail is not null)
            return;

        // A different row replaces the detail view model, so a new selection always starts a fresh
        // detail.
        _pinnedConnectionId = value.Id;
        SelectedDetail = new ConnectionDetailViewModel(value, _grpc);
        IsDetailOpen = true;
    }
}
