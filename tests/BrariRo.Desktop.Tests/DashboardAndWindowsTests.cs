using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrariRo.Desktop.Controls;
using BrariRo.Desktop.ViewModels;
using BrariRo.Desktop.Views;
using BrariRo.Grpc;
using BrariRo.Shared.Models;

namespace BrariRo.Desktop.Tests;

/// <summary>The dashboard and the windows the main window's commands open; a binding error fails.</summary>
[Collection("history service")]
public class DashboardAndWindowsTests(HistoryService service)
{
    /// <summary>
    /// A TextBlock built from runs holds its text in Inlines, not in Text. Hidden blocks are
    /// skipped, so collapsed panels contribute nothing.
    /// </summary>
    private static string[] Texts(Visual root) => root.GetVisualDescendants().OfType<TextBlock>()
        .Where(t => t.IsEffectivelyVisible).Select(t => t.Inlines?.Count > 0 ? t.Inlines.Text : t.Text).OfType<string>().ToArray();

    /// <summary>
    /// This polls every 50 ms and runs UI-thread jobs so that awaited updates land. It gives up
    /// silently after 10 seconds and leaves the failure to the assert that follows.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < deadline) { await Task.Delay(50); Dispatcher.UIThread.RunJobs(); }
    }

    private static T Opened<T>(Window owner) where T : Window
    {
        // Single fails if a command opened no window of this type, or more than one.
        var window = owner.OwnedWindows.OfType<T>().Single();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    [AvaloniaFact]
    public async Task Main_window_commands_open_budgets_dns_and_query_windows_with_their_data()
    {
        using var client = await service.ConnectAsync();
        // 1UL << 30 bytes is shown as 1.0 GB. The "+5 GB" button later raises it to 6.0 GB.
        Assert.NotNull(await client.ApplyDataBudgetAsync(new DataBudgetRule { BinaryPath = "/usr/bin/rsync", ByteAllowance = 1UL << 30, Period = BudgetPeriodProto.Daily }));
        using var vm = new MainWindowViewModel();
        var owner = new Window();
        vm.SetOwnerWindow(owner);
        owner.Show();
        // Only binding errors raised from here on are counted.
        using var errors = BindingErrors.Capture();

        vm.ShowDataBudgetsManagerCommand.Execute(null);
        var budgets = Opened<DataBudgetsWindow>(owner);
        // The budget list and the profile list load separately, so the test waits for both.
        await Until(() => Texts(budgets).Contains("rsync") && budgets.GetVisualDescendants().OfType<ComboBox>().Any(c => c.SelectedItem != null));
        Assert.Contains("0 B / 1.0 GB (0%)", Texts(budgets));
        Assert.Equal("Tethering / Mobile Hotspot", ((TravelProfile)budgets.GetVisualDescendants().OfType<ComboBox>().Single().SelectedItem!).DisplayName);
        Assert.Contains("firefox.exe", Texts(budgets));
        // A budget's own button runs against the service, and the list shows the service's answer.
        budgets.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "+5 GB").Command!.Execute(null);
        await Until(() => Texts(budgets).Contains("0 B / 6.0 GB (0%)"));
        Assert.Contains("0 B / 6.0 GB (0%)", Texts(budgets));
        // A profile chosen in the list stays chosen, as the service now sends it, when the window refreshes.
        await client.SaveTravelProfileAsync(new TravelProfile { DisplayName = "Hotel Wi-Fi", AllowlistedPaths = { "mail" } });
        var budgetsVm = (DataBudgetsViewModel)budgets.DataContext!;
        // The first refresh brings in the new profile so it can be chosen. The second checks that
        // the choice survives a refresh, and Assert.Same requires that it points at the instance
        // from the latest list.
        await budgetsVm.RefreshDataAsync();
        budgets.GetVisualDescendants().OfType<ComboBox>().Single().SelectedItem = budgetsVm.Profiles.Single(p => p.DisplayName == "Hotel Wi-Fi");
        await budgetsVm.RefreshDataAsync();
        Dispatcher.UIThread.RunJobs();
        Assert.Same(budgetsVm.Profiles.Single(p => p.DisplayName == "Hotel Wi-Fi"), budgets.GetVisualDescendants().OfType<ComboBox>().Single().SelectedItem);
        Assert.Contains("mail", Texts(budgets));

        vm.ShowDnsIntelligenceCommand.Execute(null);
        var dns = Opened<DnsIntelligenceWindow>(owner);
        var dnsVm = Assert.IsType<DnsIntelligenceViewModel>(dns.DataContext);
        await Until(() => !dnsVm.IsLoading);
        // The view model's own counts are compared because the totals depend on what the service
        // has recorded.
        Assert.Contains(dnsVm.TotalQueries.ToString(), Texts(dns));
        Assert.Contains($"Showing {dnsVm.Queries.Count} lookup(s)", Texts(dns));

        vm.ShowNlQueryBarCommand.Execute(null);
        var query = Opened<NlQueryBarWindow>(owner);
        var suggestions = query.GetVisualDescendants().OfType<Button>().Where(b => b.CommandParameter is string).ToList();
        var queryVm = (NlQueryBarViewModel)query.DataContext!;
        // The suggestion buttons must appear in the same order as Suggestions.
        Assert.Equal(queryVm.Suggestions, suggestions.Select(b => (string)b.CommandParameter!));
        Assert.All(suggestions, b => Assert.Same(queryVm.SelectSuggestionCommand, b.Command));
        // Without a licence the question stays unanswered and the window says why.
        Assert.Contains("Natural-language queries are a Pro feature.", Texts(query));

        Assert.Empty(errors.Messages);
        owner.Close();
    }

    [AvaloniaFact]
    public void Dashboard_shows_chart_adapters_anomalies_and_latency_contributors_from_snapshots()
    {
        var dashboard = new DashboardViewModel();
        // Timestamps start 20 seconds back, so all ten one-second frames lie in the past.
        long start = DateTimeOffset.UtcNow.AddSeconds(-20).ToUnixTimeMilliseconds();
        long sent = 0;
        for (int i = 0; i < 10; i++)
        {
            // Frames 7 and 8: the gateway RTT inflates while the uploader sends a megabyte a second.
            bool burst = i is 7 or 8;
            // Bytes sent are cumulative: 7 × 1024 by frame 6, then a mebibyte more in each burst
            // frame.
            sent += burst ? 1 << 20 : 1024;
            dashboard.Update(new SystemSnapshot
            {
                Timestamp = start + i * 1000, TotalInBytesPerSec = 1000 * (i + 1), TotalOutBytesPerSec = 500,
                TcpConnectionCount = 12, GatewayRttMs = burst ? 300 : 10 + i % 2,
                Adapters = new()
                {
                    new AdapterSnapshot { InterfaceIndex = 2, Name = "eth0", Description = "Ethernet", OperStatus = "Up", Ipv4Address = "192.0.2.5", InBytesPerSec = 2048 },
                    new AdapterSnapshot { InterfaceIndex = 1, Name = "lo", Description = "Loopback", OperStatus = "Down" },
                },
                ProcessSummaries = new() { new ProcessTrafficSummary { Pid = 42, ProcessName = "uploader", ProcessPath = "/opt/uploader", BytesSent = sent } },
            });
        }
        dashboard.AnomalyClips.Add(AnomalyClipItemViewModel.FromProto(new AnomalyEventProto
        {
            TimestampUtcMs = start + 8000, ProcessName = "uploader", BinaryPath = "/opt/uploader", AnomalyScore = 4.26, Trigger = "VOLUME_SPIKE", Destinations = { "198.51.100.7" }
        }));
        // Both panels are opened so that their texts count as visible for Texts.
        dashboard.ToggleAnomalyClipsCommand.Execute(null);
        dashboard.ToggleLatencyPanelCommand.Execute(null);

        // Capture begins before the view is built, so errors raised while building the view count.
        using var errors = BindingErrors.Capture();
        var view = new DashboardView { DataContext = dashboard };
        var window = new Window { Content = view, Width = 1200, Height = 1400 };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var chart = view.GetVisualDescendants().OfType<ThroughputChartControl>().Single();
        Assert.Equal(dashboard.Chart.InValues, chart.InValues);
        Assert.Equal(10, chart.DisplayedFrames.Count);
        var texts = Texts(view);
        Assert.Contains(dashboard.DownloadRate, texts);
        // The list's order differs from the snapshot's order; it is set by the view model.
        Assert.Equal(new[] { "lo", "eth0" }, view.GetVisualDescendants().OfType<ListBox>().Single().Items.Cast<AdapterCardViewModel>().Select(a => a.Name));
        Assert.Contains("192.0.2.5", texts); // the selected adapter is the one that is up
        Assert.Contains("Volume Spike", texts);
        // The anomaly score 4.26 is shown with one decimal.
        Assert.Contains("z=4.3", texts);
        Assert.Contains("Dests: 198.51.100.7", texts);
        Assert.Contains("/opt/uploader", texts);
        Assert.Contains("Peak Upload: " + dashboard.LatencyContributors.Single().PeakUploadText, texts);
        Assert.Empty(errors.Messages);

        // A click on the chart scrubs back to that sample: the stats follow the frame shown.
        window.MouseDown(chart.TranslatePoint(new Point(chart.Bounds.Width * 58 / 59, 20), window)!.Value, MouseButton.Left);
        Assert.False(dashboard.Chart.IsLive);
        // 9000 is frame 8's TotalInBytesPerSec (1000 × 9), the frame before the newest.
        Assert.Equal(Services.UnitFormatService.Instance.FormatRate(9000), dashboard.DownloadRate);
        window.Close();
    }
}
