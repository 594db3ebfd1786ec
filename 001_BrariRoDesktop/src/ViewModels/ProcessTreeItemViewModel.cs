/*
 * Keeps one process group of the tree in step with successive telemetry snapshots and sends the
 * user's firewall choices to the telemetry service. ApplySnapshot replaces the aggregate counters
 * and mode, then reconciles the child connection rows by Id: it removes stale rows, updates
 * matching ones in place, and appends new ones. The firewall commands update the shown mode or
 * scope first, then call SetAppFirewallModeAsync with the process identity. A later snapshot
 * overwrites that optimistic value with whatever the service reports.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;
using BrariRo.Shared.Models;

namespace BrariRo.Desktop.ViewModels;

/// <summary>
/// Represents a single process group in the process tree.
/// Contains aggregate traffic stats and a collection of all live connections
/// belonging to this process.
/// </summary>
public sealed partial class ProcessTreeItemViewModel : ObservableObject
{
    /// <summary>
    /// Optional; when null, the two firewall commands do nothing.
    /// </summary>
    private readonly GrpcTelemetryClient? _grpc;

    [ObservableProperty] private int _connectionCount;
    [ObservableProperty] private string _bytesIn = "";
    [ObservableProperty] private string _bytesOut = "";
    [ObservableProperty] private long _rawBytesIn;
    [ObservableProperty] private long _rawBytesOut;
    [ObservableProperty] private AppFirewallMode _firewallMode = AppFirewallMode.None;
    [ObservableProperty] private RuleScope _ruleScope;

    public uint Pid { get; }
    public string ProcessName { get; }
    public string ProcessPath { get; }

    public ObservableCollection<ConnectionRowViewModel> Connections { get; } = new();

    /// <summary>
    /// Derived from FirewallMode, so code that changes the mode must raise notifications for this
    /// property and for FirewallModeColor by hand.
    /// </summary>
    public string FirewallModeDisplay => FirewallMode switch
    {
        AppFirewallMode.EnableAll        => "🟢 Allow All",
        AppFirewallMode.DisableAll       => "🔴 Block All",
        AppFirewallMode.LanOnly          => "🏠 LAN Only",
        AppFirewallMode.IncomingOnly     => "⬇️ In Only",
        AppFirewallMode.OutgoingOnly     => "⬆️ Out Only",
        _                                => "⚪ Normal"
    };

    public string FirewallModeColor => FirewallMode switch
    {
        AppFirewallMode.EnableAll        => "#2ECC71",
        AppFirewallMode.DisableAll       => "#E74C3C",
        AppFirewallMode.LanOnly          => "#3498DB",
        AppFirewallMode.IncomingOnly     => "#F39C12",
        AppFirewallMode.OutgoingOnly     => "#9B59B6",
        _                                => "#7F8C8D"
    };

    public ProcessTreeItemViewModel(ProcessTrafficSummary p, IEnumerable<ConnectionSnapshot> conns, GrpcTelemetryClient? grpc = null)
    {
        _grpc = grpc;
        Pid = p.Pid;
        ProcessName = p.ProcessName;
        ProcessPath = p.ProcessPath;
        ApplySnapshot(p, conns);
    }

    /// <summary>
    /// Reconciles rows in place rather than rebuilding the collection, so existing row objects keep
    /// their identity in the view.
    /// </summary>
    public void ApplySnapshot(ProcessTrafficSummary p, IEnumerable<ConnectionSnapshot> conns)
    {
        ConnectionCount = p.ConnectionCount;
        RawBytesIn = p.BytesReceived;
        RawBytesOut = p.BytesSent;
        BytesIn = DashboardViewModel.FormatBytes(p.BytesReceived);
        BytesOut = DashboardViewModel.FormatBytes(p.BytesSent);
        FirewallMode = p.FirewallMode;
        RuleScope = p.RuleScope;

        OnPropertyChanged(nameof(FirewallModeDisplay));
        OnPropertyChanged(nameof(FirewallModeColor));

        // Materialized once because the sequence is enumerated twice below.
        var connsList = conns.ToList();
        // Built before any removal, so it also holds rows removed just after. Those rows are never
        // looked up, because their Ids are absent from the snapshot. Duplicate Ids already in
        // Connections would make ToDictionary throw.
        var existingConns = Connections.ToDictionary(c => c.Id);
        var currentIds = new System.Collections.Generic.HashSet<string>(connsList.Select(c => c.Id));

        // Walks backwards so RemoveAt does not shift the rows still to be checked. For example,
        // with rows A, B, C and a snapshot of A and C, only B is removed.
        for (int i = Connections.Count - 1; i >= 0; i--)
        {
            if (!currentIds.Contains(Connections[i].Id))
            {
                Connections.RemoveAt(i);
            }
        }

        // New connections are appended in snapshot order. Existing rows keep their current
        // position.
        foreach (var cSnap in connsList)
        {
            if (existingConns.TryGetValue(cSnap.Id, out var existing))
            {
                existing.ApplySnapshot(cSnap);
            }
            else
            {
                Connections.Add(new ConnectionRowViewModel(cSnap));
            }
        }
    }

    [RelayCommand]
    public async Task SetFirewallMode(string modeStr)
    {
        // The parse ignores case, so "lanonly" selects LanOnly. An unknown string or a missing
        // client leaves everything unchanged.
        if (Enum.TryParse<AppFirewallMode>(modeStr, true, out var mode) && _grpc is not null)
        {
            // Display and color are notified before the call is awaited, so the UI shows the new
            // mode without waiting for the service.
            FirewallMode = mode; // Optimistic update
            OnPropertyChanged(nameof(FirewallModeDisplay));
            OnPropertyChanged(nameof(FirewallModeColor));
            await _grpc.SetAppFirewallModeAsync(ProcessName, ProcessPath, mode, RuleScope, Pid);
        }
    }

    [RelayCommand]
    public async Task SetRuleScope(string scopeStr)
    {
        if (Enum.TryParse<RuleScope>(scopeStr, true, out var scope) && _grpc is not null)
        {
            RuleScope = scope; // Optimistic update
            // Sends the current FirewallMode together with the new scope, because the service call
            // always takes both.
            await _grpc.SetAppFirewallModeAsync(ProcessName, ProcessPath, FirewallMode, scope, Pid);
        }
    }

    /// <summary>Invoked when the user requests a data budget for this process.</summary>
    public static Action<string, string>? OnSetDataBudgetRequested { get; set; }

    [RelayCommand]
    public void SetDataBudget()
    {
        // Static hook shared by all items, so a single handler receives requests from every
        // process row. Nothing happens while it is unset.
        OnSetDataBudgetRequested?.Invoke(ProcessName, ProcessPath);
    }
}
