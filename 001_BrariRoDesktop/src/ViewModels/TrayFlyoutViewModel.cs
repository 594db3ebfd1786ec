/*
 * Feeds a tray flyout with a reduced view of system snapshots. Update always caches the latest
 * snapshot, but it only turns it into bindable text, a mini throughput chart and up to five
 * busiest-process rows while IsFlyoutOpen is true. Opening the flyout replays the cached snapshot,
 * so the view shows data without waiting for the next update. Firewall indicator text, colour and
 * icon are copied from the root view model at construction and then kept in step through its
 * PropertyChanged events, and the firewall mode command is the root's own.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;
using BrariRo.Shared.Models;
namespace BrariRo.Desktop.ViewModels;
public sealed partial class TrayProcessRow : ObservableObject
{
    [ObservableProperty]
    private string _name = "";
    [ObservableProperty]
    private string _downRate = "";
    [ObservableProperty]
    private string _upRate = "";
    [ObservableProperty]
    private string _totalRate = "";
    [ObservableProperty]
    private double _totalBytes;
    public TrayProcessRow() { }
    public TrayProcessRow(string name, string downRate, string upRate, string totalRate, double totalBytes)
    {
        _name = name;
        _downRate = downRate;
        _upRate = upRate;
        _totalRate = totalRate;
        _totalBytes = totalBytes;
    }
    /// <summary>
    /// Apply sets the generated properties rather than the fields so each change raises
    /// PropertyChanged, letting a reused row refresh its bound view in place; the constructor
    /// writes fields directly because nothing can be bound yet.
    /// </summary>
    public void Apply(string name, string downRate, string upRate, string totalRate, double totalBytes)
    {
        Name = name;
        DownRate = downRate;
        UpRate = upRate;
        TotalRate = totalRate;
        TotalBytes = totalBytes;
    }
}
public sealed partial class TrayFlyoutViewModel : ObservableObject
{
    private readonly MainWindowViewModel _root;
    private SystemSnapshot? _lastSnapshot;
    [ObservableProperty]
    private bool _isFlyoutOpen;
    public ObservableCollection<TrayProcessRow> TopProcesses { get; } = new();
    public ThroughputChartViewModel MiniChart { get; } = new();
    [ObservableProperty]
    private int _anomalyCount24H;
    [ObservableProperty]
    private bool _hasAnomalies;
    [ObservableProperty]
    private string _downloadRate = "0 B/s";
    [ObservableProperty]
    private string _uploadRate = "0 B/s";
    [ObservableProperty]
    private string _cpuUsageText = "0.0%";
    [ObservableProperty]
    private string _memoryUsageText = "0.0%";
    [ObservableProperty]
    private string _gpuUsageText = "0.0%";
    [ObservableProperty]
    private string _firewallIndicatorText = "Normal";
    [ObservableProperty]
    private string _firewallIndicatorColor = "#4CAF50";
    [ObservableProperty]
    private string _firewallIndicatorIcon = "🛡️";
    public TrayFlyoutViewModel(MainWindowViewModel root)
    {
        _root = root;
        // Only the three firewall indicator properties are mirrored; every other property change
        // on the root is ignored.
        _root.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainWindowViewModel.FirewallIndicatorText))
                FirewallIndicatorText = _root.FirewallIndicatorText;
            else if (e.PropertyName == nameof(MainWindowViewModel.FirewallIndicatorColor))
                FirewallIndicatorColor = _root.FirewallIndicatorColor;
            else if (e.PropertyName == nameof(MainWindowViewModel.FirewallIndicatorIcon))
                FirewallIndicatorIcon = _root.FirewallIndicatorIcon;
        };
        // The initial copy is needed because the handler above reacts only to changes made after
        // subscription.
        FirewallIndicatorText = _root.FirewallIndicatorText;
        FirewallIndicatorColor = _root.FirewallIndicatorColor;
        FirewallIndicatorIcon = _root.FirewallIndicatorIcon;
    }
    /// <summary>
    /// Stores the latest <see cref="SystemSnapshot"/>. UI work only while the flyout is open.
    /// </summary>
    public void Update(SystemSnapshot snapshot)
    {
        _lastSnapshot = snapshot;
        // While closed, the snapshot is still kept so OnIsFlyoutOpenChanged can render it later,
        // but no formatting or collection work is done.
        if (!IsFlyoutOpen) return;
        RenderSnapshot(snapshot);
    }
    private void RenderSnapshot(SystemSnapshot snapshot)
    {
        DownloadRate = UnitFormatService.Instance.FormatRate(snapshot.TotalInBytesPerSec);
        UploadRate = UnitFormatService.Instance.FormatRate(snapshot.TotalOutBytesPerSec);
        AnomalyCount24H = snapshot.AnomalyCount24H;
        HasAnomalies = snapshot.AnomalyCount24H > 0;
        CpuUsageText = $"{snapshot.CpuPercent:F1}%";
        MemoryUsageText = $"{snapshot.MemoryPercent:F1}%";
        GpuUsageText = $"{snapshot.GpuPercent:F1}%";
        MiniChart.UpdateMini(snapshot.ThroughputHistory);
        // Ranks by sent plus received, so a process with 3000 sent and 2000 received (5000)
        // outranks one with only 4000 received; fewer than five summaries yields that many rows.
        var topProcs = snapshot.ProcessSummaries
            .OrderByDescending(p => p.BytesSent + p.BytesReceived)
            .Take(5)
            .ToList();
        for (var i = 0; i < topProcs.Count; i++)
        {
            var p = topProcs[i];
            var name = p.ProcessName;
            var down = UnitFormatService.Instance.FormatRate(p.BytesReceived);
            var up = UnitFormatService.Instance.FormatRate(p.BytesSent);
            var total = UnitFormatService.Instance.FormatRate(p.BytesSent + p.BytesReceived);
            double bytes = p.BytesSent + p.BytesReceived;
            // Existing rows are updated in place and missing ones appended, then surplus rows are
            // trimmed from the end, so the bound collection is edited rather than replaced. For
            // example, with 5 rows shown and 3 processes now, rows 0 to 2 are updated, then rows 4
            // and 3 are removed.
            if (i < TopProcesses.Count)
            {
                TopProcesses[i].Apply(name, down, up, total, bytes);
            }
            else
            {
                TopProcesses.Add(new TrayProcessRow(name, down, up, total, bytes));
            }
        }
        while (TopProcesses.Count > topProcs.Count)
            TopProcesses.RemoveAt(TopProcesses.Count - 1);
    }
    public ICommand SetFirewallModeCommand => _root.SetFirewallModeCommand;
    partial void OnIsFlyoutOpenChanged(bool value)
    {
        // Closing does nothing; opening before any Update has arrived leaves the defaults such as
        // "0 B/s" and "0.0%".
        if (!value) return;
        if (_lastSnapshot != null) RenderSnapshot(_lastSnapshot);
    }
}
