/*
 * Turns telemetry snapshots into the dashboard's display strings, firewall-mode visuals, adapter
 * cards and anomaly and latency lists. Update is the per-snapshot entry point. It feeds the chart
 * and updates the anomaly count, and it reloads anomaly clips over gRPC when a newer anomaly
 * timestamp arrives. While the chart is live it also writes the headline stats. When the user
 * picks a chart frame, OnFrameSelected writes the same stats from that frame instead. Adapter
 * cards are reconciled in place by interface index, and the selected card is remembered by index
 * across these rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;
using BrariRo.Grpc;
using BrariRo.Shared.Models;

namespace BrariRo.Desktop.ViewModels;

public sealed partial class DashboardViewModel : ObservableObject
{
    [ObservableProperty] private string _downloadRate        = "0 B/s";
    [ObservableProperty] private string _uploadRate          = "0 B/s";
    [ObservableProperty] private string _tcpConnections      = "0";
    [ObservableProperty] private string _udpEndpoints        = "0";
    [ObservableProperty] private string _activeAdapters      = "0";
    [ObservableProperty] private string _topProcess          = "—";
    [ObservableProperty] private string _firewallModeStatus  = "Normal";
    [ObservableProperty] private string _firewallModeColor   = "#4CAF50";
    [ObservableProperty] private string _firewallModeIcon    = "🛡️";
    [ObservableProperty] private bool _isElevated;

    [ObservableProperty] private int _totalFirewallRules = 42;
    [ObservableProperty] private int _inboundRulesCount = 28;
    [ObservableProperty] private int _outboundRulesCount = 14;
    
    [ObservableProperty] private int _blockedAttemptsCount;
    [ObservableProperty] private string _firewallPostureSummary = "Active Filtering";
    [ObservableProperty] private string _firewallScopeStatus = "Private + Domain Profile";

    public ThroughputChartViewModel Chart { get; } = new();
    private readonly GrpcTelemetryClient? _grpc;
    /// <summary>
    /// Newest anomaly timestamp seen so far. It starts at 0, so the first snapshot with a positive
    /// timestamp triggers a load.
    /// </summary>
    private long _lastAnomalyTimestampUtcMs;
    /// <summary>
    /// Guards against overlapping loads from the toggle, the refresh command and Update. A request
    /// made during a load is dropped, not queued.
    /// </summary>
    private bool _isLoadingAnomalies;

    [ObservableProperty] private bool _isAnomalyClipsOpen;
    [ObservableProperty] private int  _anomalyCount24H;
    [ObservableProperty] private string _anomalyButtonText = "⚡ Anomalies (0)";
    public ObservableCollection<AnomalyClipItemViewModel> AnomalyClips { get; } = new();

    [ObservableProperty] private bool _isLatencyPanelOpen;
    [ObservableProperty] private string _latencyPanelNotice = "";
    [ObservableProperty] private bool _hasLatencyContributors;
    public ObservableCollection<LatencyContributorItemViewModel> LatencyContributors { get; } = new();

    public ObservableCollection<AdapterCardViewModel> AdapterCards { get; } = new();
    [ObservableProperty] private AdapterCardViewModel? _selectedAdapter;
    /// <summary>
    /// Remembers the selection by interface index, so it survives cards being removed and re-added.
    /// It stays null until a non-null card is first selected.
    /// </summary>
    private uint? _selectedAdapterIndex;

    public DashboardViewModel(GrpcTelemetryClient? grpc = null)
    {
        _grpc = grpc;
        // Picking a chart frame redirects the headline stats to that frame's values.
        Chart.FrameSelected += OnFrameSelected;
    }

    [RelayCommand]
    private void ToggleAnomalyClips()
    {
        IsAnomalyClipsOpen = !IsAnomalyClipsOpen;
        // Loads only when the list is empty. Reopening with clips already present keeps them until
        // a refresh or a newer anomaly arrives.
        if (IsAnomalyClipsOpen && AnomalyClips.Count == 0)
        {
            // Fire-and-forget, because LoadAnomaliesAsync catches its own exceptions.
            _ = LoadAnomaliesAsync();
        }
    }

    [RelayCommand]
    private async Task RefreshAnomalies()
    {
        await LoadAnomaliesAsync();
    }

    [RelayCommand]
    private void ToggleLatencyPanel()
    {
        IsLatencyPanelOpen = !IsLatencyPanelOpen;
        if (IsLatencyPanelOpen)
        {
            RefreshLatencyContributors();
        }
    }

    [RelayCommand]
    public void RefreshLatencyContributors()
    {
        // Only the frames the chart currently displays are analyzed.
        var contributors = BufferbloatAttributor.AnalyzeWindow(Chart.DisplayedFrames);
        LatencyContributors.Clear();

        foreach (var result in contributors)
        {
            // Each item's action sets DisableAll for that process until it quits. Without a gRPC
            // client the action does nothing.
            var item = LatencyContributorItemViewModel.FromResult(result, async (it) =>
            {
                if (_grpc != null)
                {
                    await _grpc.SetAppFirewallModeAsync(it.ProcessName, it.ProcessPath, BrariRo.Shared.Models.AppFirewallMode.DisableAll,
                        BrariRo.Shared.Models.RuleScope.UntilAppQuits, it.Pid, "Emergency Latency Bufferbloat Quarantine");
                }
            });
            LatencyContributors.Add(item);
        }
        HasLatencyContributors = LatencyContributors.Count > 0;

        // The notice follows the chart's latency mode string. Any value other than the two named
        // ones gets the default correlation text.
        LatencyPanelNotice = Chart.LatencyMode == "LATENCY_HANDSHAKE_ONLY"
            ? "⚠️ ICMP blocked by firewall — correlation based on TCP setup latency only (reduced confidence)."
            : Chart.LatencyMode == "LATENCY_UNAVAILABLE"
            ? "ℹ️ Latency telemetry currently unavailable."
            : "Correlation metric: identifies upload bursts coinciding with gateway RTT inflation.";
    }

    public async Task LoadAnomaliesAsync()
    {
        // No client means no anomaly list at all.
        if (_grpc == null || _isLoadingAnomalies) return;
        _isLoadingAnomalies = true;

        try
        {
            var toMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The window is the last 86,400,000 ms (24 hours), capped at 100 events.
            var fromMs = toMs - 24L * 3600L * 1000L;

            var response = await _grpc.GetAnomalyEventsAsync(fromMs, toMs, 100);

            // AnomalyClips is bound to the view, so it is rebuilt on the Avalonia UI thread after
            // the awaited call.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                AnomalyClips.Clear();
                foreach (var ev in response)
                {
                    // Each clip can seek the chart to its timestamp and routes export through
                    // OnExportAnomaly.
                    var item = AnomalyClipItemViewModel.FromProto(ev, ts => Chart.SeekToTimestamp(ts), (item) => OnExportAnomaly(item));
                    AnomalyClips.Add(item);
                }
                // The chart receives a separate list copy rather than the observable collection
                // itself.
                Chart.AnomalyClips = AnomalyClips.ToList();
            });
        }
        catch (Exception)
        {
        }
        finally
        {
            // Cleared even when the call fails, so later loads are not blocked. A failed call
            // leaves the previous clips in place.
            _isLoadingAnomalies = false;
        }
    }

    /// <summary>
    /// Set by the host. It receives a one-line summary such as "Anomaly: name (score=3.2)".
    /// </summary>
    public Action<string>? OnExportRequested { get; set; }

    private void OnExportAnomaly(AnomalyClipItemViewModel item)
    {
        OnExportRequested?.Invoke($"Anomaly: {item.ProcessName} (score={item.AnomalyScore:F1})");
    }

    public void Update(SystemSnapshot s)
    {
        Chart.IngestSnapshot(s);
        AnomalyCount24H = s.AnomalyCount24H;
        AnomalyButtonText = $"⚡ Anomalies ({s.AnomalyCount24H})";

        // Strictly greater, so repeated snapshots carrying the same timestamp do not reload the
        // list.
        if (s.LastAnomalyTimestampUtcMs > _lastAnomalyTimestampUtcMs)
        {
            _lastAnomalyTimestampUtcMs = s.LastAnomalyTimestampUtcMs;
            _ = LoadAnomaliesAsync();
        }

        if (IsLatencyPanelOpen)
        {
            RefreshLatencyContributors();
        }

        // While a past frame is selected, live snapshots leave the stats alone so they keep
        // matching that frame.
        if (Chart.IsLive)
        {
            ApplySnapshotToStats(s);
        }
    }

    private void ApplySnapshotToStats(SystemSnapshot s)
    {
        DownloadRate        = UnitFormatService.Instance.FormatRate(s.TotalInBytesPerSec);
        UploadRate          = UnitFormatService.Instance.FormatRate(s.TotalOutBytesPerSec);
        TcpConnections      = s.TcpConnectionCount.ToString("N0");
        UdpEndpoints        = s.UdpEndpointCount.ToString("N0");
        // Counts only adapters whose OperStatus is exactly "Up".
        ActiveAdapters      = s.Adapters.Count(a => a.OperStatus == "Up").ToString();
        IsElevated          = s.IsElevated;

        // Ranks by bytes sent plus received. On a tie the earlier process in the sequence wins,
        // and no processes gives "—".
        var top = s.ProcessSummaries.OrderByDescending(p => p.BytesSent + p.BytesReceived).FirstOrDefault();
        TopProcess = top != null ? $"{top.ProcessName} ({FormatBytes(top.BytesSent + top.BytesReceived)} total)" : "—";

        // Firewall mode from daemon quick mode
        UpdateFirewallMetrics(s.FirewallQuickMode);

        // Adapter cards
        UpdateAdapterCards(s.Adapters);
    }

    private void UpdateFirewallMetrics(string mode)
    {
        // Any unrecognised or empty mode falls back to Normal, with the green color and the
        // default posture text.
        FirewallModeStatus = mode switch
        {
            "KillAll"         => "Kill All",
            "AllowAll"        => "Allow All",
            "KillAllExternal" => "Kill All External",
            _                 => "Normal"
        };

        FirewallModeColor = mode switch
        {
            "KillAll"         => "#FF4444",
            "AllowAll"        => "#FF8C00",
            "KillAllExternal" => "#FFD700",
            _                 => "#4CAF50"
        };

        FirewallPostureSummary = mode switch
        {
            "KillAll"         => "Traffic Blocked (Emergency Kill-Switch)",
            "AllowAll"        => "Open Mode (Unrestricted Bypass)",
            "KillAllExternal" => "LAN Only (External WAN Shielded)",
            _                 => "Active Protection (Stateful Guard)"
        };
    }

    private void OnFrameSelected(TelemetryFrame f)
    {
        DownloadRate = UnitFormatService.Instance.FormatRate(f.TotalInBytesPerSec);
        UploadRate = UnitFormatService.Instance.FormatRate(f.TotalOutBytesPerSec);
        TcpConnections = f.TcpConnectionCount.ToString("N0");
        UdpEndpoints = f.UdpEndpointCount.ToString("N0");
        ActiveAdapters = f.Adapters.Count(a => a.OperStatus == "Up").ToString();
        IsElevated = f.IsElevated;
        // Frames carry ready-made top-process text. This path leaves the firewall fields at their
        // last live values.
        TopProcess = f.TopProcessText;
        UpdateAdapterCards(f.Adapters);
    }

    private void UpdateAdapterCards(IEnumerable<AdapterSnapshot> adapters)
    {
        // Sorting by interface index gives the cards a stable order between updates.
        var ordered = adapters.OrderBy(a => a.InterfaceIndex).ToList();
        var existingByIndex = new Dictionary<uint, AdapterCardViewModel>();
        foreach (var card in AdapterCards)
            existingByIndex[card.Index] = card;

        var newIndexes = new HashSet<uint>(ordered.Select(a => a.InterfaceIndex));

        // Walks backwards so each RemoveAt does not shift entries still to be checked.
        for (int i = AdapterCards.Count - 1; i >= 0; i--)
        {
            if (!newIndexes.Contains(AdapterCards[i].Index))
                AdapterCards.RemoveAt(i);
        }

        var units = UnitFormatService.Instance;
        for (int i = 0; i < ordered.Count; i++)
        {
            var a = ordered[i];
            // Existing cards are updated in place, keeping the same objects for bindings and
            // selection. For cards [3,7] and adapters [3,5,7]: 3 is updated, 5 is inserted at
            // position 1, and 7 is updated, giving [3,5,7].
            if (existingByIndex.TryGetValue(a.InterfaceIndex, out var card))
            {
                card.ApplySnapshot(a, FormatLinkSpeed, FormatBytes, units);
                continue;
            }

            var newCard = new AdapterCardViewModel
            {
                Index = a.InterfaceIndex,
                Name = string.IsNullOrWhiteSpace(a.Name) ? a.Description : a.Name,
                Description = a.Description,
            };
            newCard.ApplySnapshot(a, FormatLinkSpeed, FormatBytes, units);
            if (i < AdapterCards.Count)
                AdapterCards.Insert(i, newCard);
            else
                AdapterCards.Add(newCard);
        }

        // Restores the remembered card by index. If it disappeared, the first card is chosen, or
        // null when no cards remain.
        if (_selectedAdapterIndex.HasValue)
        {
            var selected = AdapterCards.FirstOrDefault(c => c.Index == _selectedAdapterIndex.Value);
            if (selected != null && !ReferenceEquals(SelectedAdapter, selected))
                SelectedAdapter = selected;
            else if (selected == null)
                SelectedAdapter = AdapterCards.FirstOrDefault();
        }
        else
        {
            // With nothing remembered yet, the first card whose Status is "Up" is preferred, then
            // any first card.
            SelectedAdapter = AdapterCards.FirstOrDefault(c => c.Status == "Up") ?? AdapterCards.FirstOrDefault();
        }
    }

    partial void OnSelectedAdapterChanged(AdapterCardViewModel? value)
    {
        // Null is ignored, so the remembered index survives the list emptying and can be restored
        // later.
        if (value != null)
            _selectedAdapterIndex = value.Index;
    }

    public static string FormatLinkSpeed(long bitsPerSec)
    {
        // Uses decimal units rounded to whole numbers, so 100_000_000 gives "100 Mbps" and 1_000
        // gives "1 Kbps". Zero or negative speeds show "—".
        return bitsPerSec switch
        {
            >= 1_000_000_000 => $"{bitsPerSec / 1_000_000_000.0:F0} Gbps",
            >= 1_000_000     => $"{bitsPerSec / 1_000_000.0:F0} Mbps",
            >= 1_000         => $"{bitsPerSec / 1_000.0:F0} Kbps",
            > 0              => $"{bitsPerSec} bps",
            _                => "—"
        };
    }

    /// <summary>
    /// Uses binary units with one decimal, so 1536 gives "1.5 KB". Values below 1024, including
    /// negatives, print as whole bytes.
    /// </summary>
    public static string FormatBytes(double bytes) => bytes switch
    {
        >= 1024.0 * 1024 * 1024 => $"{bytes / (1024.0*1024*1024):F1} GB",
        >= 1024.0 * 1024        => $"{bytes / (1024.0*1024):F1} MB",
        >= 1024.0               => $"{bytes / 1024.0:F1} KB",
        _                       => $"{bytes:F0} B",
    };
}
