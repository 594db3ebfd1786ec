using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrariRo.Desktop.Services;
using BrariRo.Desktop.ViewModels;
using BrariRo.Desktop.Views;
using BrariRo.Shared.Models;

namespace BrariRo.Desktop.Tests;

/// <summary>
/// The main window, the tray flyout, the firewall prompt and the theme manager show their view
/// models' data and their menu items, shortcuts and buttons run their commands; a binding error is
/// a failure. No service runs, so every service call fails fast.
/// </summary>
public class MainWindowBindingTests
{
    [AvaloniaFact]
    public void Main_window_menus_header_and_shortcuts_reach_the_view_model()
    {
        // The sound file goes into the shared sounds folder. The finally block deletes it and
        // restores the previous active sound.
        var wav = Path.Combine(FirewallAlertSoundService.SoundsDirectory, "desktop-test.wav");
        Directory.CreateDirectory(FirewallAlertSoundService.SoundsDirectory);
        File.WriteAllBytes(wav, FirewallAlertSoundService.GenerateHighChimeWav());
        var previousSound = FirewallAlertSoundService.Instance.ActiveSoundId;
        using var errors = BindingErrors.Capture();
        using var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        try
        {
            window.Show();
            Settle(window);

            // Every menu entry with no submenu runs a command that can run now (the caption of
            // the active sound and the theme toggle, which has a click handler, aside).
            var menu = window.GetVisualDescendants().OfType<Menu>().Single();
            // Leaves are enabled entries with neither child items nor an item source.
            var leaves = Flatten(menu.Items.OfType<MenuItem>())
                .Where(m => m.ItemCount == 0 && m.ItemsSource is null && m.IsEnabled && !Header(m).Contains("Toggle Dark"))
                .ToList();
            // The lower bound stops the next assertion passing on an empty list.
            Assert.True(leaves.Count >= 30, $"{leaves.Count} menu entries");
            Assert.All(leaves, m => Assert.True(m.Command?.CanExecute(m.CommandParameter) == true, Header(m)));

            // Header and status bar show the view model's values; the unit button switches units.
            var texts = Texts(window);
            Assert.Contains(vm.AppVersion, texts);
            Assert.Contains("Firewall: Normal", texts);
            // Read from the logical tree, because the closed submenu has no visuals yet.
            Assert.Contains("Active: " + vm.ActiveAlertSoundDisplayName, menu.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
            var unitLabel = vm.UnitLabel;
            var unitButton = window.GetVisualDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == "Switch between MB/s and Mbps");
            unitButton.Command!.Execute(null);
            Settle(window);
            Assert.NotEqual(unitLabel, vm.UnitLabel);
            Assert.Contains(vm.UnitLabel, Texts(window));
            // Toggled back, so the unit setting ends unchanged.
            unitButton.Command.Execute(null);

            // A custom sound is a plain entry of its submenu that selects that sound.
            var soundMenu = leaves.Select(m => m.Parent).OfType<MenuItem>().First(m => Header(m).Contains("Alert Notification Sound"));
            var customMenu = soundMenu.Items.OfType<MenuItem>().Single(m => m.ItemsSource is not null);
            ((MenuItem)menu.Items[1]!).Open();
            soundMenu.Open();
            customMenu.Open();
            Settle(window);
            var entry = Assert.IsType<MenuItem>(customMenu.ContainerFromIndex(0));
            Assert.Empty(entry.GetVisualDescendants().OfType<MenuItem>());
            // The four leading spaces are part of the entry's text.
            Assert.Contains("    desktop-test.wav", entry.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
            entry.Command!.Execute(entry.CommandParameter);
            Assert.Equal("Custom: desktop-test.wav", vm.ActiveAlertSoundDisplayName);
            menu.Close();

            // Ctrl+T opens the theme manager with the themes on its cards and their buttons bound.
            window.KeyPress(Key.T, RawInputModifiers.Control, PhysicalKey.T, "t");
            Settle(window);
            // Single also proves the shortcut opened nothing else.
            var themes = Assert.IsType<ThemeManagerWindow>(Assert.Single(window.OwnedWindows));
            Settle(themes);
            var themesVm = Assert.IsType<ThemeManagerViewModel>(themes.DataContext);
            Assert.Contains(themesVm.Themes[0].Name, Texts(themes));
            var clone = themes.GetVisualDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == "Clone as custom theme and customize");
            Assert.Same(themesVm.CloneAndEditCommand, clone.Command);
            var edit = themes.GetVisualDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == "Edit this custom theme");
            Assert.Same(themesVm.EditCustomThemeCommand, edit.Command);
            themes.Close();

            NoBindingErrors(errors);
        }
        finally
        {
            FirewallAlertSoundService.Instance.ActiveSoundId = previousSound;
            File.Delete(wav);
            window.Close();
        }
    }

    [AvaloniaFact]
    public void Process_tree_and_connections_fill_from_a_snapshot()
    {
        // Not in a using: capture is disposed before the check below, so the budget dialog opened
        // afterwards isn't counted. The finally block disposes a second time.
        var errors = BindingErrors.Capture();
        using var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        try
        {
            window.Show();
            var snapshot = new SystemSnapshot
            {
                ProcessSummaries = { new ProcessTrafficSummary { Pid = 4242, ProcessName = "curl", ProcessPath = "/usr/bin/curl", ConnectionCount = 1, BytesReceived = 2048, BytesSent = 512 } },
                Connections =
                {
                    new ConnectionSnapshot
                    {
                        // 2048 bytes received appears as "2.0 KB" in both the tree and the grid.
                        Id = "c1", Protocol = "TCP", LocalAddress = "10.0.0.2", LocalPort = 50000, RemoteAddress = "203.0.113.7", RemotePort = 443,
                        State = "Established", Pid = 4242, ProcessName = "curl", ProcessPath = "/usr/bin/curl", Direction = "Outbound", BytesReceived = 2048, BytesSent = 512
                    }
                }
            };
            vm.ProcessTree.Update(snapshot);
            vm.Connections.Update(snapshot);

            // Processes tab: the row, its connection and its context menu.
            vm.ActiveTabIndex = 1;
            Settle(window);
            var tree = window.GetVisualDescendants().OfType<ProcessTreeView>().Single();
            var expander = tree.GetVisualDescendants().OfType<Expander>().Single();
            // The connection row appears only inside an expanded process row.
            expander.IsExpanded = true;
            Settle(window);
            var treeTexts = Texts(tree);
            Assert.Contains("curl", treeTexts);
            Assert.Contains("4242", treeTexts);
            Assert.Contains("2.0 KB", treeTexts);
            Assert.Contains("10.0.0.2:50000", treeTexts);
            Assert.Contains("203.0.113.7:443", treeTexts);

            var contextMenu = expander.ContextMenu!;
            contextMenu.Open(expander);
            Settle(window);
            var block = contextMenu.Items.OfType<MenuItem>().Single(m => Header(m).Contains("Block All Traffic"));
            block.Command!.Execute(block.CommandParameter);
            Settle(window);
            Assert.Equal(AppFirewallMode.DisableAll, vm.ProcessTree.Items[0].FirewallMode);
            Assert.Contains("🔴 Block All", tree.GetVisualDescendants().OfType<DropDownButton>().Select(b => b.Content as string));
            var budget = contextMenu.Items.OfType<MenuItem>().Single(m => Header(m).Contains("Set Data Budget"));
            // The command is kept and run after the menu closes and capture has stopped.
            var budgetCommand = budget.Command!;
            contextMenu.Close();

            // Connections tab: the grid row, and its detail pane once selected.
            vm.ActiveTabIndex = 2;
            Settle(window);
            var connections = window.GetVisualDescendants().OfType<ConnectionsView>().Single();
            var grid = connections.GetVisualDescendants().OfType<DataGrid>().Single();
            var gridTexts = Texts(grid);
            Assert.Contains("203.0.113.7", gridTexts);
            Assert.Contains("2.0 KB", gridTexts);
            // Selecting a row opens the detail pane.
            grid.SelectedIndex = 0;
            Settle(window);
            Assert.True(vm.Connections.IsDetailOpen);
            var detail = connections.GetVisualDescendants().OfType<ConnectionDetailView>().Single();
            Assert.Contains("10.0.0.2:50000", Texts(detail));
            Assert.Contains("/usr/bin/curl", Texts(detail));
            errors.Dispose();
            NoBindingErrors(errors);

            // The context menu's data budget entry opens the budget dialog for that process.
            budgetCommand.Execute(null);
            Settle(window);
            var dialog = Assert.IsType<SetDataBudgetDialog>(Assert.Single(window.OwnedWindows));
            Assert.IsType<SetDataBudgetViewModel>(dialog.DataContext);
            dialog.Close();
        }
        finally
        {
            errors.Dispose();
            window.Close();
        }
    }

    [AvaloniaFact]
    public void Tray_flyout_shows_the_latest_snapshot_and_the_firewall_mode()
    {
        using var errors = BindingErrors.Capture();
        using var vm = new MainWindowViewModel();
        // As the tray icon's service builds it.
        var flyout = new TrayFlyoutWindow { DataContext = vm.TrayFlyout };
        try
        {
            // 12.345 shows as "12.3%" and 50 as "50.0%". The last throughput sample, 2048, becomes
            // the chart's last inbound value.
            vm.TrayFlyout.Update(new SystemSnapshot
            {
                CpuPercent = 12.345, MemoryPercent = 50, GpuPercent = 7,
                TotalInBytesPerSec = 2048,
                ProcessSummaries = { new ProcessTrafficSummary { Pid = 7, ProcessName = "firefox", BytesReceived = 4096, BytesSent = 1024 } },
                ThroughputHistory = { new ThroughputSample { InBytesPerSec = 2048, OutBytesPerSec = 10 } }
            });
            flyout.ShowNearTray();
            // Set after the flyout is shown, so the binding must update. "KillAll" shows as "Kill
            // All".
            vm.FirewallMode = "KillAll";
            Settle(flyout);

            var texts = Texts(flyout);
            Assert.Contains("12.3%", texts);
            Assert.Contains("50.0%", texts);
            Assert.Contains("firefox", texts);
            Assert.Contains(UnitFormatService.Instance.FormatRate(2048), texts);
            Assert.Contains(UnitFormatService.Instance.FormatRate(4096), texts);
            Assert.Contains("Kill All", texts);
            Assert.Equal(2048, flyout.GetVisualDescendants().OfType<Controls.ThroughputChartControl>().Single().InValues[^1]);
            NoBindingErrors(errors);
        }
        finally
        {
            flyout.Close();
        }
    }

    [AvaloniaFact]
    public async Task Firewall_prompt_shows_the_connection_and_its_buttons_choose_mode_and_scope()
    {
        using var errors = BindingErrors.Capture();
        var prompt = new PendingFirewallPrompt
        {
            PromptId = "p1", ProcessName = "wget", ProcessPath = "/usr/bin/wget", Pid = 99,
            RemoteAddress = "203.0.113.9", RemotePort = 80, Protocol = "TCP", Direction = "Outbound"
        };
        // Built without a client, the choice is taken at once, RuleSelected is raised and the
        // window closes.
        var vm = new FirewallPromptViewModel(prompt);
        ProcessFirewallRule? chosen = null;
        vm.RuleSelected += rule => chosen = rule;
        // As the main view model opens it for a new prompt.
        var window = new FirewallPromptWindow(vm);
        window.Show();
        Settle(window);

        var texts = Texts(window);
        Assert.Contains("wget", texts);
        Assert.Contains("203.0.113.9:80", texts);
        Assert.Contains("99", texts);
        Assert.Contains("/usr/bin/wget", texts);
        window.GetVisualDescendants().OfType<RadioButton>().Single(r => r.Content as string == "Until Restart").IsChecked = true;
        var inOnly = window.GetVisualDescendants().OfType<Button>().Single(b => Texts(b).Contains("⬇️ In Only"));
        inOnly.Command!.Execute(null);
        Settle(window);

        Assert.Equal(AppFirewallMode.IncomingOnly, chosen?.Mode);
        Assert.Equal(RuleScope.UntilRestart, chosen?.Scope);
        Assert.False(window.IsVisible);

        // A choice the service does not take (it refuses without a licence, or none answers) leaves the prompt open and raises nothing.
        chosen = null;
        // With a client and no service to accept the choice, the view model stays busy until the
        // call fails. Up to 10 s are given for that.
        var refusedVm = new FirewallPromptViewModel(prompt, new GrpcTelemetryClient());
        refusedVm.RuleSelected += rule => chosen = rule;
        var refused = new FirewallPromptWindow(refusedVm);
        refused.Show();
        Settle(refused);
        refused.GetVisualDescendants().OfType<Button>().Single(b => Texts(b).Contains("⬇️ In Only")).Command!.Execute(null);
        for (var deadline = DateTime.UtcNow.AddSeconds(10); refusedVm.IsBusy && DateTime.UtcNow < deadline;) { await Task.Delay(50); Settle(refused); }
        Assert.False(refusedVm.IsBusy);
        Assert.Null(chosen);
        Assert.True(refused.IsVisible);
        refused.Close();
        NoBindingErrors(errors);
    }

    /// <summary>A path through a value that is still null (a data context not yet set) is no error.</summary>
    private static void NoBindingErrors(BindingErrors errors)
    {
        var dead = errors.Messages.Where(m => !m.EndsWith("Value is null.")).ToList();
        Assert.True(dead.Count == 0, string.Join("\n", dead));
    }

    /// <summary>
    /// Jobs run again after layout, because the layout pass can post more binding work.
    /// </summary>
    private static void Settle(TopLevel topLevel)
    {
        Dispatcher.UIThread.RunJobs();
        topLevel.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Unlike the dialog tests' helper, this keeps invisible blocks and null texts.
    /// </summary>
    private static List<string?> Texts(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();

    /// <summary>
    /// A header is either a string or a control whose text blocks are joined with spaces.
    /// </summary>
    private static string Header(MenuItem item) => item.Header as string
        ?? string.Join(" ", ((Control?)item.Header)?.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text) ?? []);

    /// <summary>
    /// Depth-first, each parent before its children.
    /// </summary>
    private static IEnumerable<MenuItem> Flatten(IEnumerable<MenuItem> items) =>
        items.SelectMany(i => new[] { i }.Concat(Flatten(i.Items.OfType<MenuItem>())));
}
