using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrariRo.Desktop.ViewModels;
using BrariRo.Desktop.Views;

namespace BrariRo.Desktop.Tests;

/// <summary>
/// The evidence, firewall rules, recently exited, report, data budget and support screens, opened
/// by the main window's commands with the service running: they show their view models' data and
/// their buttons run their commands; a binding error is a failure.
/// </summary>
[Collection("history service")]
public class DialogBindingTests(HistoryService service)
{
    /// <summary>The main window joined to its view model as App does, once the service answers.</summary>
    private async Task<(MainWindowViewModel Vm, MainWindow Window)> OpenMainAsync()
    {
        (await service.ConnectAsync()).Dispose();
        // ConnectAsync has written the settings with this service's port and waited for it to
        // answer, so the view model built next talks to the running service.
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        // Dialogs opened by the view model's commands are owned by this window, which is how
        // Opened finds them in OwnedWindows.
        vm.SetOwnerWindow(window);
        window.Show();
        return (vm, window);
    }

    private static T Opened<T>(Window owner) where T : Window
    {
        // Single throws unless exactly one visible dialog of this type is owned. Layout is run so
        // the dialog's visual tree exists before tests search it.
        var window = owner.OwnedWindows.OfType<T>().Single(w => w.IsVisible);
        window.UpdateLayout();
        return window;
    }

    /// <summary>
    /// Polls every 50 ms up to the given seconds. Running dispatcher jobs lets async continuations
    /// posted to the UI thread finish, and the layout pass shows their new text. On timeout the
    /// message lists every visible text.
    /// </summary>
    private static async Task Until(Layoutable root, Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
            root.UpdateLayout();
        }
        Assert.True(condition(), "timed out:\n" + string.Join("\n", Texts(root)));
    }

    /// <summary>
    /// Only effectively visible text blocks count; blocks with null text are dropped.
    /// </summary>
    private static string[] Texts(Visual root) => root.GetVisualDescendants().OfType<TextBlock>()
        .Where(t => t.IsEffectivelyVisible).Select(t => t.Text).OfType<string>().ToArray();

    /// <summary>
    /// Matches by exact text inside the button's content. The first visible match in tree order
    /// wins, and First throws if there is none.
    /// </summary>
    private static Button ButtonOf(Visual root, string label) => root.GetVisualDescendants().OfType<Button>()
        .First(b => b.IsEffectivelyVisible && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == label));

    /// <summary>A path through a value that is still null (no report yet) is no error.</summary>
    private static void NoBindingErrors(BindingErrors errors)
    {
        // Messages ending in "Value is null." are skipped; every other binding message fails the
        // test.
        var dead = errors.Messages.Where(m => !m.EndsWith("Value is null.")).ToList();
        Assert.True(dead.Count == 0, string.Join("\n", dead));
    }

    /// <summary>
    /// Raises the routed Click event directly, without pointer input, so the view's Click handlers
    /// run.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task Evidence_is_exported_signed_and_then_verified()
    {
        var (vm, main) = await OpenMainAsync();
        using var _ = vm;
        using var errors = BindingErrors.Capture();
        // A fresh temporary folder, so case.lwfx never meets a file from an earlier run.
        var path = Path.Combine(Directory.CreateTempSubdirectory("brariro-evidence").FullName, "case.lwfx");

        // The argument becomes the export label. It is checked in the dialog's text box here and
        // again inside the verified evidence.
        vm.ShowExportEvidenceDialogCommand.Execute("Incident: curl (PID 7)");
        var export = Opened<ExportEvidenceDialog>(main);
        var exportVm = (ExportEvidenceViewModel)export.DataContext!;
        Assert.Equal("Incident: curl (PID 7)", export.GetVisualDescendants().OfType<TextBox>().Where(t => t.IsEffectivelyVisible).Single().Text);
        var options = export.GetVisualDescendants().OfType<CheckBox>().ToList();
        Assert.All(options, o => Assert.True(o.IsChecked));
        // The first check box is SanitizePii. Unchecked, it makes verification show "No (Raw
        // Telemetry)" further down.
        options[0].IsChecked = false;
        Assert.False(exportVm.SanitizePii);
        // The headless platform's save picker chooses nothing, and the export stops there.
        Click(ButtonOf(export, "Sign & Export Evidence…"));
        await Until(export, () => Texts(export).Contains("Export cancelled."));
        // The proxy stands in for the picker and writes to path. The status shows only "case.lwfx"
        // because the proxy's Name getter returns the file name.
        await exportVm.ExportToFileCommand.ExecuteAsync(PickedFile.Of<IStorageProvider>(path));
        await Until(export, () => Texts(export).Contains("✓ Evidence sealed successfully to: case.lwfx"));
        Click(ButtonOf(export, "Cancel"));
        Assert.False(export.IsVisible);

        // Verification runs asynchronously after the dialog opens, so the authentic mark is
        // awaited before anything else is read.
        vm.ShowEvidenceVerificationDialogCommand.Execute(path);
        var verify = Opened<EvidenceVerificationDialog>(main);
        await Until(verify, () => Texts(verify).Contains("✓ CRYPTOGRAPHICALLY AUTHENTIC"));
        var verifyVm = (EvidenceVerificationViewModel)verify.DataContext!;
        var texts = Texts(verify);
        Assert.Equal(path, verify.GetVisualDescendants().OfType<TextBox>().Where(t => t.IsEffectivelyVisible).Single().Text);
        Assert.Contains("Incident: curl (PID 7)", texts);
        Assert.Contains("No (Raw Telemetry)", texts);
        // Key and summary are compared with the view model's own strings, so their formatting
        // isn't fixed here.
        Assert.Contains(verifyVm.PublicKeyHex, texts);
        Assert.Contains(verifyVm.ConnectionsSummary, texts);
        main.Close();
        NoBindingErrors(errors);
    }

    [AvaloniaFact]
    public async Task Firewall_rules_manager_lists_and_searches_the_services_rules()
    {
        var (vm, main) = await OpenMainAsync();
        using var _ = vm;
        using var errors = BindingErrors.Capture();

        vm.ShowFirewallRulesManagerCommand.Execute(null);
        var rules = Opened<FirewallRulesManagerWindow>(main);
        var rulesVm = (FirewallRulesManagerViewModel)rules.DataContext!;
        // The single rule is the one the fixture wrote to firewall_rules.json. DisableAll shows as
        // "🔴 Block All".
        await Until(rules, () => Texts(rules).Contains("Showing 1 rule(s)"));
        var texts = Texts(rules);
        Assert.Contains("backup-agent", texts);
        Assert.Contains("/opt/backup/backup-agent", texts);
        Assert.Contains("🔴 Block All", texts);
        Assert.Contains("🔒 Permanent", texts);
        Assert.Contains(rulesVm.FilteredRules.Single().CreatedAtFormatted, texts);
        // The mode menu of a row runs that rule's command.
        var modeButton = rules.GetVisualDescendants().OfType<DropDownButton>().First();
        modeButton.Flyout!.ShowAt(modeButton);
        Dispatcher.UIThread.RunJobs();
        var allowAll = ((MenuFlyout)modeButton.Flyout).Items.OfType<MenuItem>().First();
        // Compared by reference: the first menu entry must be bound to this row's own command.
        Assert.Same(rulesVm.FilteredRules.Single().SetModeCommand, allowAll.Command);
        modeButton.Flyout.Hide();

        // The search box filters the list, and its ✕ clears it again.
        rules.GetVisualDescendants().OfType<TextBox>().Where(t => t.IsEffectivelyVisible).Single().Text = "no-such-app";
        rules.UpdateLayout();
        Assert.Contains("Showing 0 rule(s)", Texts(rules));
        ButtonOf(rules, "✕").Command!.Execute(null);
        Assert.Equal("", rulesVm.SearchText);
        ButtonOf(rules, "🔄 Refresh").Command!.Execute(null);
        // Waiting for IsLoading to clear keeps the window from closing while the reload still
        // runs.
        await Until(rules, () => Texts(rules).Contains("Showing 1 rule(s)") && !rulesVm.IsLoading);
        main.Close();
        NoBindingErrors(errors);
    }

    [AvaloniaFact]
    public async Task Recently_exited_shows_a_process_that_used_the_network_and_hands_it_on()
    {
        var (vm, main) = await OpenMainAsync();
        using var _ = vm;
        // A bash that holds one connection to the service for two seconds, then ends.
        var psi = new ProcessStartInfo("bash") { ArgumentList = { "-c", $"exec 3<>/dev/tcp/127.0.0.1/{service.GrpcPort}; sleep 2 3<&-; exit 0" } };
        using var bash = Process.Start(psi)!;
        // The window lists terminated processes, so bash has to have exited first.
        await bash.WaitForExitAsync();
        // Capture starts here, so only bindings of the window opened next count.
        using var errors = BindingErrors.Capture();

        vm.ShowRecentlyExitedProcessesCommand.Execute(null);
        var exits = Opened<RecentlyExitedProcessesWindow>(main);
        var exitsVm = (RecentlyExitedProcessesViewModel)exits.DataContext!;
        exits.GetVisualDescendants().OfType<TextBox>().Where(t => t.IsEffectivelyVisible).Single().Text = "bash";
        Assert.Equal("bash", exitsVm.FilterText);
        var refresh = ButtonOf(exits, "Refresh").Command!;
        // The exit can reach the list only after a delay, and the list changes only on refresh. So
        // Refresh runs every 300 ms for up to 20 s.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!exitsVm.ExitedProcesses.Any(e => e.ProcessId == bash.Id) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(300);
            refresh.Execute(null);
        }
        await Until(exits, () => Texts(exits).Contains($"PID: {bash.Id}") && !exitsVm.IsLoading);
        var exit = exitsVm.ExitedProcesses.Single(e => e.ProcessId == bash.Id);
        var texts = Texts(exits);
        Assert.Contains(exit.BinaryPath, texts);
        Assert.Contains($"Exited: {exit.FormattedExitTime}", texts);
        Assert.Contains($"Duration: {exit.LifetimeText}", texts);
        Assert.Contains(exit.VolumeSummary, texts);
        Assert.Contains("Peak Sockets: 1", texts);
        Assert.Contains("Destinations: 127.0.0.1", texts);
        Assert.Contains(exit.VerdictDisplayName, texts);
        Assert.Contains("🛡️ Block App", texts);
        Assert.Contains($"Showing {exitsVm.TotalCount} terminated processes.", texts);
        // A filter typed while the one before it still loads is loaded next.
        exitsVm.FilterText = "no-such-process";
        exitsVm.FilterText = "bash";
        await Until(exits, () => !exitsVm.IsLoading);
        Assert.Contains(exitsVm.ExitedProcesses, e => e.ProcessId == bash.Id);

        // Jump to Timeline shows the dashboard; Export opens the export dialog for this incident.
        vm.ActiveTabIndex = 2;
        ButtonOf(exits, "Jump to Timeline").Command!.Execute(null);
        Assert.Equal(0, vm.ActiveTabIndex);
        ButtonOf(exits, "Export .lwfx").Command!.Execute(null);
        var export = Opened<ExportEvidenceDialog>(main);
        // Same "Incident: name (PID n)" form as the label passed at the top of the evidence test.
        Assert.Equal($"Incident: bash (PID {bash.Id})", ((ExportEvidenceViewModel)export.DataContext!).ExportLabel);
        export.Close();
        ButtonOf(exits, "Clear").Command!.Execute(null);
        Assert.Equal("", exitsVm.FilterText);
        main.Close();
        NoBindingErrors(errors);
    }

    [AvaloniaFact]
    public async Task Report_generator_saves_the_report_in_the_chosen_folder()
    {
        var (vm, main) = await OpenMainAsync();
        using var _ = vm;
        using var errors = BindingErrors.Capture();
        var folder = Directory.CreateTempSubdirectory("brariro-reports").FullName;

        vm.ShowReportsCommand.Execute(null);
        var report = Opened<ReportGeneratorWindow>(main);
        var reportVm = (ReportGeneratorViewModel)report.DataContext!;
        Assert.Contains("Ready to generate report.", Texts(report));
        Assert.All(report.GetVisualDescendants().OfType<CheckBox>(), c => Assert.True(c.IsChecked));
        // The output folder box is picked by its current text, because other visible text boxes
        // exist.
        report.GetVisualDescendants().OfType<TextBox>().Where(t => t.IsEffectivelyVisible).Single(t => t.Text == reportVm.OutputDirectory).Text = folder;
        // Open stays disabled until a report file exists.
        Assert.False(ButtonOf(report, "Open Generated Report").IsEnabled);

        ButtonOf(report, "Generate & Save Report").Command!.Execute(null);
        await Until(report, () => reportVm.HasGeneratedFile);
        // The folder is new and empty, so exactly one file means the report went there.
        var file = Assert.Single(Directory.GetFiles(folder));
        Assert.Contains($"✓ Report saved successfully to:\n{file}", Texts(report));
        Assert.True(ButtonOf(report, "Open Generated Report").IsEnabled);
        main.Close();
        NoBindingErrors(errors);
    }

    [AvaloniaFact]
    public async Task Process_tree_sets_shows_and_removes_a_data_budget()
    {
        var (vm, main) = await OpenMainAsync();
        using var _ = vm;
        // The process tree fills from the service's live telemetry, given up to 40 s. Whichever
        // process comes first is used.
        await Until(main, () => vm.ProcessTree.Items.Count > 0, 40);
        var process = vm.ProcessTree.Items[0];
        using var errors = BindingErrors.Capture();

        process.SetDataBudgetCommand.Execute(null);
        var dialog = Opened<SetDataBudgetDialog>(main);
        Assert.Contains(process.ProcessName, Texts(dialog));
        Assert.Contains(process.ProcessPath, Texts(dialog));
        // Keyed by label; ToDictionary throws if two radio buttons share one.
        var choices = dialog.GetVisualDescendants().OfType<RadioButton>().ToDictionary(r => (string)r.Content!);
        Assert.True(choices["10 GB"].IsChecked);
        Assert.True(choices["Monthly (Calendar)"].IsChecked);
        choices["100 MB"].IsChecked = true;
        choices["Daily (24h)"].IsChecked = true;
        ButtonOf(dialog, "Save Budget").Command!.Execute(null);
        // The dialog closes only after the save completes, so its visibility is polled.
        await Until(main, () => !dialog.IsVisible);

        // Opened again, the dialog shows the budget the service now holds, and removes it.
        process.SetDataBudgetCommand.Execute(null);
        dialog = Opened<SetDataBudgetDialog>(main);
        // "Current Period" appears once the dialog has loaded the stored budget. The 100 MB choice
        // shows as "100.0 MB".
        await Until(dialog, () => Texts(dialog).Any(t => t.StartsWith("Current Period: ")));
        Assert.EndsWith(" of 100.0 MB consumed", Texts(dialog).Single(t => t.StartsWith("Current Period: ")));
        // Read again from the new dialog instance; the old buttons belong to the closed one.
        choices = dialog.GetVisualDescendants().OfType<RadioButton>().ToDictionary(r => (string)r.Content!);
        Assert.Equal(new[] { "100 MB", "Daily (24h)" }, choices.Where(c => c.Value.IsChecked == true).Select(c => c.Key));
        ButtonOf(dialog, "Remove Budget").Command!.Execute(null);
        await Until(main, () => !dialog.IsVisible);
        // Checked against the service with a fresh client, not through the view model.
        using var client = await service.ConnectAsync();
        Assert.DoesNotContain(await client.GetDataBudgetsAsync(), b => b.BinaryPath == process.ProcessPath);
        main.Close();
        NoBindingErrors(errors);
    }

    [AvaloniaFact]
    public async Task Support_tab_runs_the_doctor_and_shows_its_checks()
    {
        var (vm, main) = await OpenMainAsync();
        using var _ = vm;
        using var errors = BindingErrors.Capture();
        var support = vm.SupportEscalation;

        // The support view lives inside the main window, not in an owned dialog, so it is searched
        // in main's tree.
        vm.ShowSupportCommand.Execute(null);
        main.UpdateLayout();
        var view = main.GetVisualDescendants().OfType<SupportEscalationView>().Single();
        ButtonOf(view, "Run Diagnostic Scan").Command!.Execute(null);
        await Until(main, () => support.HasScanResults && !support.IsScanRunning, 30);
        var report = support.LatestReport!;
        var texts = Texts(view);
        Assert.Contains(report.HealthScore.ToString(), texts);
        Assert.Contains(support.HealthSummaryText, texts);
        Assert.All(report.Results, r =>
        {
            Assert.Contains(r.ProbeName, texts);
            Assert.Contains(r.Summary, texts);
            Assert.Contains(r.OverallSeverity.ToString(), texts);
        });
        // The ticket subject is held in a text box, not a text block, so Texts would miss it.
        Assert.Contains(support.TicketSubject, view.GetVisualDescendants().OfType<TextBox>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text));

        // 📋 copies the forum post to the clipboard.
        ButtonOf(view, "📋").Command!.Execute(null);
        var clipboard = TopLevel.GetTopLevel(view)!.Clipboard!;
        string? copied = null;
        // The clipboard is written asynchronously; polling 100 × 20 ms gives it up to 2 s.
        for (int i = 0; i < 100 && copied != support.ForumPostPreview; i++) { await Task.Delay(20); copied = await clipboard.GetTextAsync(); }
        Assert.Equal(support.ForumPostPreview, copied);
        Assert.Contains(report.ReportToken, copied);
        main.Close();
        NoBindingErrors(errors);
    }

    /// <summary>A save picker, and the file it picks, that always pick the one given path.</summary>
    public class PickedFile : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// Set by Of right after creation, because DispatchProxy builds the instance through a
        /// parameterless constructor.
        /// </summary>
        private string _path = "";

        public static T Of<T>(string path)
        {
            // Create requires T to be an interface; the proxy implements it at runtime.
            var picked = Create<T, PickedFile>();
            ((PickedFile)(object)picked!)._path = path;
            return picked;
        }

        /// <summary>
        /// Only these three members are answered. The picker returns a second proxy as the file,
        /// with the same path. OpenWriteAsync creates or truncates that file. Name is reached
        /// through its getter, "get_Name". Any other member throws with its name, so a new call
        /// made by the export shows up at once.
        /// </summary>
        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(IStorageProvider.SaveFilePickerAsync) => Task.FromResult<IStorageFile?>(Of<IStorageFile>(_path)),
            nameof(IStorageFile.OpenWriteAsync) => Task.FromResult<Stream>(File.Create(_path)),
            "get_" + nameof(IStorageFile.Name) => Path.GetFileName(_path),
            _ => throw new NotSupportedException(method.Name)
        };
    }
}
