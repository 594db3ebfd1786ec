/*
 * The main window's view model. It owns one gRPC telemetry client, which it shares with the
 * dashboard, process tree and connections view models and with most dialogs it opens. A background
 * loop streams telemetry snapshots, hands each one to the child view models on the UI thread, and
 * mirrors the firewall quick mode and default behavior from it. Events from singleton services
 * (deep links, theme, updates, license, alert sound) are subscribed in the constructor and posted
 * to the UI thread before they touch bound properties. Dialog commands need an owner window
 * registered through SetOwnerWindow, and Dispose stops the loop and releases the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;
using BrariRo.Shared.Models;
using System.Diagnostics;
using System.IO;
using Avalonia.Controls;

using Avalonia.Platform.Storage;
using System.Collections.ObjectModel;

namespace BrariRo.Desktop.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Single client instance used by every service call and stream in this class, and released in
    /// Dispose.
    /// </summary>
    private readonly GrpcTelemetryClient _grpc = new();
    /// <summary>
    /// Fed with every process name seen in telemetry snapshots and handed to the template parser in
    /// ShowNlQueryBar, so typed queries can match names observed while the app runs.
    /// </summary>
    private readonly BrariRo.Desktop.Queries.ProcessFuzzyMatcher _processMatcher = new();
    /// <summary>
    /// Its token drives RunTelemetryLoopAsync; it is cancelled and disposed only in Dispose.
    /// </summary>
    private CancellationTokenSource _cts = new();

    /// <summary>
    /// Tab 3 is the support tab (deep links, ShowSupport) and tab 0 the dashboard (seek callbacks).
    /// </summary>
    [ObservableProperty] private int _activeTabIndex;
    [ObservableProperty] private bool _isConnected;
    /// <summary>
    /// Overwritten by the telemetry loop on every snapshot and on disconnect, and by
    /// AddCustomSound, so a custom sound message is replaced at the next snapshot.
    /// </summary>
    [ObservableProperty] private string _statusText = "Connecting to service…";
    [ObservableProperty] private bool _isDark = true;
    [ObservableProperty] private double _inBytesPerSec;
    [ObservableProperty] private double _outBytesPerSec;

    /// <summary>
    /// Held weakly so this view model does not keep the window alive; every dialog command calls
    /// TryGetTarget and does nothing if no window was set or it has been collected.
    /// </summary>
    private WeakReference<Window>? _ownerWindow;
    public void SetOwnerWindow(Window window) => _ownerWindow = new WeakReference<Window>(window);

    public DashboardViewModel Dashboard { get; }
    public ProcessTreeViewModel ProcessTree { get; }
    public ConnectionsViewModel Connections { get; }
    public TrayFlyoutViewModel TrayFlyout { get; }
    public SupportEscalationViewModel SupportEscalation { get; }
    public string AppVersion { get; } = AppVersionService.Current;

    /// <summary>
    /// Assigning it through the generated setter runs OnFirewallModeChanged, which derives the
    /// three indicator fields below; their initial values match that method's fallback branch.
    /// </summary>
    [ObservableProperty] private string _firewallMode = "Normal";
    [ObservableProperty] private string _firewallIndicatorText = "Normal";
    [ObservableProperty] private string _firewallIndicatorColor = "#4CAF50";
    [ObservableProperty] private string _firewallIndicatorIcon = "🛡️";
    /// <summary>
    /// IsInteractiveMode and IsPermissiveMode are computed from this, so each place that assigns it
    /// raises their change notifications by hand.
    /// </summary>
    [ObservableProperty] private DefaultFirewallBehavior _defaultFirewallBehavior;

    public bool IsInteractiveMode => DefaultFirewallBehavior == DefaultFirewallBehavior.Interactive;
    public bool IsPermissiveMode => DefaultFirewallBehavior == DefaultFirewallBehavior.Permissive;

    /// <summary>
    /// Ids of interactive prompts already shown, so a prompt that stays pending across snapshots
    /// opens only once; cleared once the behavior leaves Interactive.
    /// </summary>
    private readonly HashSet<string> _handledPrompts = new();
    /// <summary>
    /// The one update dialog currently alive; reset to null by its Closed handler.
    /// </summary>
    private Views.UpdateDialog? _activeUpdateDialog;
    /// <summary>
    /// True while a prompt window is open, which holds further prompts back until it closes.
    /// </summary>
    private bool _isShowingPromptWindow = false;

    /// <summary>
    /// Pass-through reads of the update singleton; their change notifications come from the
    /// PropertyChanged forwarder in the constructor.
    /// </summary>
    public bool IsUpdateAvailable => UpdateService.Instance.IsUpdateAvailable;
    public string LatestVersionText => UpdateService.Instance.LatestVersion;
    public bool IsDownloadingUpdate => UpdateService.Instance.IsDownloading;
    public bool IsUpdateReadyToInstall => UpdateService.Instance.IsInstallerReady;
    public string UpdatePillText
    {
        get
        {
            // Checks run in priority order: a ready installer wins over a running download, then a
            // patch or full build is reported. For example, while downloading at progress 42 with
            // speed text "1.2 MB/s" the pill reads "DOWNLOADING 42% (1.2 MB/s)".
            var u = UpdateService.Instance;
            if (u.IsInstallerReady) return $"RESTART TO APPLY {u.LatestVersion}";
            if (u.IsDownloading)
            {
                if (!string.IsNullOrWhiteSpace(u.DownloadSpeedText))
                    return $"DOWNLOADING {u.DownloadProgress}% ({u.DownloadSpeedText})";
                return $"DOWNLOADING {u.DownloadProgress}%";
            }
            if (u.IsDifferentialPatch) return $"{u.LatestVersion} PATCH READY";
            return $"{u.LatestVersion} READY";
        }
    }

    public MainWindowViewModel()
    {
        // The IP lookup singleton is given this same client instance.
        DesktopIpLookupService.Instance.Initialize(_grpc);
        Dashboard = new DashboardViewModel(_grpc);
        // The returned task is discarded; a dashboard export request opens the export dialog with
        // the label filled in.
        Dashboard.OnExportRequested = (label) => _ = ShowExportEvidenceDialog(label);
        ProcessTree = new ProcessTreeViewModel(_grpc);
        // A static callback on the item type, so it applies to every process tree item and is
        // replaced each time a MainWindowViewModel is built.
        ProcessTreeItemViewModel.OnSetDataBudgetRequested = (name, path) => _ = ShowSetDataBudgetDialog(name, path);
        Connections = new ConnectionsViewModel(_grpc);
        TrayFlyout = new TrayFlyoutViewModel(this);
        SupportEscalation = new SupportEscalationViewModel();

        // Both deep-link handlers post to the UI thread before they change ActiveTabIndex or the
        // support view model.
        ProtocolHandlerService.AuthReceived += (token, username, userId, avatarUrl) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                AccountService.Instance.ProcessAuthCallback(token, username, userId, avatarUrl);
                ActiveTabIndex = 3; // switch to support tab on successful login
            });
        };

        // Troubleshoot deep-links switch to the Support tab and hand the slug
        // to the support view model.
        ProtocolHandlerService.TroubleshootReceived += slug =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                ActiveTabIndex = 3;
                SupportEscalation.HandleTroubleshootDeepLink(slug);
            });
        };

        // sync dark flag with theme service
        IsDark = ThemeService.Instance.IsDark;
        // A theme with a null BaseVariant counts as dark; any other value that is not "Dark"
        // counts as light.
        ThemeService.Instance.ThemeChanged += (_, theme) =>
            IsDark = theme.BaseVariant?.Equals("Dark", StringComparison.OrdinalIgnoreCase) ?? true;

        // Changes to IsUpdateAvailable refresh the flag and the pill text; changes to the download
        // and version fields refresh the other four derived properties. Other property names are
        // ignored.
        UpdateService.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(UpdateService.IsUpdateAvailable))
            {
                Dispatcher.UIThread.Post(() =>
                {
                    OnPropertyChanged(nameof(IsUpdateAvailable));
                    OnPropertyChanged(nameof(UpdatePillText));
                });
            }
            else if (e.PropertyName == nameof(UpdateService.LatestVersion) ||
                     e.PropertyName == nameof(UpdateService.IsDownloading) ||
                     e.PropertyName == nameof(UpdateService.IsInstallerReady) ||
                     e.PropertyName == nameof(UpdateService.DownloadProgress) ||
                     e.PropertyName == nameof(UpdateService.DownloadSpeedText) ||
                     e.PropertyName == nameof(UpdateService.IsDifferentialPatch))
            {
                Dispatcher.UIThread.Post(() =>
                {
                    OnPropertyChanged(nameof(LatestVersionText));
                    OnPropertyChanged(nameof(IsDownloadingUpdate));
                    OnPropertyChanged(nameof(IsUpdateReadyToInstall));
                    OnPropertyChanged(nameof(UpdatePillText));
                });
            }
        };

        // Automatically resets any Interactive preferences back to 'Permissive' mode when user's license expires
        // and deletes all firewall rules to stop enforcement.
        LicenseService.Instance.LicenseStateChanged += async (_, isPro) =>
        {
            // When the license stops being pro: Interactive falls back to Permissive, then every
            // rule the service returns is deleted with one call per rule. An exception at any step
            // ends the handler silently, so later rules are left in place.
            if (!isPro)
            {
                try
                {
                    if (DefaultFirewallBehavior == DefaultFirewallBehavior.Interactive)
                    {
                        // The service is switched first; the local property is then set through an
                        // awaited UI-thread invoke, so rule deletion starts only after the UI
                        // state is updated.
                        await _grpc.SetDefaultFirewallBehaviorAsync(DefaultFirewallBehavior.Permissive);
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            DefaultFirewallBehavior = DefaultFirewallBehavior.Permissive;
                            OnPropertyChanged(nameof(IsInteractiveMode));
                            OnPropertyChanged(nameof(IsPermissiveMode));
                        });
                    }

                    var rules = await _grpc.GetFirewallRulesAsync();
                    foreach (var rule in rules)
                    {
                        await _grpc.DeleteFirewallRuleAsync(rule.Id, rule.ProcessName, rule.ProcessPath);
                    }
                }
                catch { }
            }
        };

        // Refresh alert sound status banner when the alert sound changes
        FirewallAlertSoundService.Instance.SoundChanged += (_, _) =>
        {
            // The display name, the five built-in radio flags and the custom list are all
            // refreshed together, so the checked states stay consistent after any sound change.
            Dispatcher.UIThread.Post(() =>
            {
                ActiveAlertSoundDisplayName = FirewallAlertSoundService.Instance.ActiveSoundDisplayName;
                
                // Notify explicit property changes for alert sound radio button bindings
                OnPropertyChanged(nameof(IsPiercingAlarmActive));
                OnPropertyChanged(nameof(IsStaccatoWarningActive));
                OnPropertyChanged(nameof(IsHighChimeActive));
                OnPropertyChanged(nameof(IsDeepPulseActive));
                OnPropertyChanged(nameof(IsMutedActive));
                
                // Re-query custom sounds to synchronize checked states
                RefreshCustomSounds();
            });
        };

        // Seed Custom Audio File collection
        RefreshCustomSounds();

        // Started last so that every child view model a snapshot is handed to already exists; the
        // task is not awaited.
        _ = RunTelemetryLoopAsync(_cts.Token);
    }

    /// <summary>
    /// The outer loop reconnects: when a stream ends without cancellation, it marks the view
    /// disconnected, waits 3 seconds and opens a new stream. Cancellation during the wait ends the
    /// loop.
    /// </summary>
    private async Task RunTelemetryLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await foreach (var snapshot in _grpc.StreamTelemetryAsync(ct))
            {
                IsConnected = true;
                StatusText = $"Connected · {snapshot.MachineName}";
                InBytesPerSec = snapshot.TotalInBytesPerSec;
                OutBytesPerSec = snapshot.TotalOutBytesPerSec;
                // Registered before the UI dispatch, so the query parser can match these names
                // from now on.
                foreach (var p in snapshot.ProcessSummaries) _processMatcher.RegisterObservedProcess(p.ProcessName);
                // Awaited, so the loop does not read the next snapshot until this UI update has
                // been dispatched.
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    Dashboard.Update(snapshot);
                    ProcessTree.Update(snapshot);
                    Connections.Update(snapshot);
                    TrayFlyout.Update(snapshot);
                    
                    // Assigning a new mode runs OnFirewallModeChanged, which also pushes the
                    // indicator to the dashboard.
                    if (snapshot.FirewallQuickMode != FirewallMode)
                    {
                        FirewallMode = snapshot.FirewallQuickMode;
                    }
                    if (snapshot.DefaultFirewallBehavior != DefaultFirewallBehavior)
                    {
                        DefaultFirewallBehavior = snapshot.DefaultFirewallBehavior;
                        OnPropertyChanged(nameof(IsInteractiveMode));
                        OnPropertyChanged(nameof(IsPermissiveMode));
                    }
                    
                    // Raise and show interactive firewall prompt window overlay if pending
                    if (IsInteractiveMode && snapshot.PendingPrompts.Count > 0 && !_isShowingPromptWindow)
                    {
                        // Takes the first pending prompt not yet shown. For example, with pending
                        // [A, B] and A already handled, B is shown.
                        var newPrompt = snapshot.PendingPrompts.FirstOrDefault(p => !_handledPrompts.Contains(p.PromptId));
                        if (newPrompt != null)
                        {
                            // Marked as handled before the window opens, so later snapshots that
                            // still list it do not open it again.
                            _handledPrompts.Add(newPrompt.PromptId);
                            await ShowInteractivePromptAsync(newPrompt);
                        }
                    }
                    else if (!IsInteractiveMode && _handledPrompts.Count > 0)
                    {
                        // After leaving Interactive the handled set is emptied, so prompts still
                        // pending can be shown again if Interactive returns.
                        _handledPrompts.Clear();
                    }
                });
            }

            if (!ct.IsCancellationRequested)
            {
                IsConnected = false;
                StatusText = "Service disconnected — retrying…";
                try { await Task.Delay(TimeSpan.FromSeconds(3), ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Completes when the prompt window closes; the flag stays set for that whole time, and the
    /// finally block clears it even if creating or showing the window throws.
    /// </summary>
    private async Task ShowInteractivePromptAsync(PendingFirewallPrompt prompt)
    {
        _isShowingPromptWindow = true;
        try
        {
            var closedTcs = new TaskCompletionSource<bool>();
            var promptWindow = new Views.FirewallPromptWindow(new FirewallPromptViewModel(prompt, _grpc));
            // TrySetResult means a second Closed event cannot throw on the completed source.
            promptWindow.Closed += (_, _) => closedTcs.TrySetResult(true);
            promptWindow.Show();
            await closedTcs.Task;
        }
        catch
        {
        }
        finally
        {
            _isShowingPromptWindow = false;
        }
    }

    public void ToggleTheme() => ThemeService.Instance.Toggle();

    // ── Tray flyout commands ────────────────────────────────────────────────
    [RelayCommand]
    private void ShowThemeManager()
    {
        if (_ownerWindow?.TryGetTarget(out var window) == true && window != null)
        {
            try
            {
                var themeManagerVm = new ThemeManagerViewModel();
                var themeManagerWindow = new Views.ThemeManagerWindow { DataContext = themeManagerVm };
                // ShowDialog is not awaited, so the command returns while the theme manager is
                // still open.
                themeManagerWindow.ShowDialog(window);
            }
            catch (Exception) { }
        }
    }

    [RelayCommand]
    private async Task ShowRecentlyExitedProcesses()
    {
        if (_ownerWindow?.TryGetTarget(out var window) == true && window != null)
        {
            try
            {
                // The dialog is given the dashboard's chart instance.
                var vm = new RecentlyExitedProcessesViewModel(_grpc, Dashboard.Chart);
                // The seek callback only switches to the dashboard tab; the timestamp is not used
                // here.
                vm.OnSeekRequested = (ts) =>
                {
                    ActiveTabIndex = 0;
                };
                vm.OnExportRequested = (exitItem) =>
                {
                    // The label names the exited process, e.g. "Incident: app.exe (PID 1234)".
                    _ = ShowExportEvidenceDialog($"Incident: {exitItem.ProcessName} (PID {exitItem.ProcessId})");
                };
                var dlg = new Views.RecentlyExitedProcessesWindow { DataContext = vm };
                // Loading starts without being awaited, so the dialog opens while the data
                // arrives.
                _ = vm.LoadRecentExitsAsync();
                await dlg.ShowDialog(window);
            }
            catch (Exception) { }
        }
    }

    [RelayCommand]
    public async Task ShowExportEvidenceDialog(string? initialLabel = null)
    {
        if (_ownerWindow?.TryGetTarget(out var window) == true && window != null)
        {
            try
            {
                var vm = new ExportEvidenceViewModel(_grpc);
                if (!string.IsNullOrWhiteSpace(initialLabel))
                {
                    vm.ExportLabel = initialLabel;
                }
                var dlg = new Views.ExportEvidenceDialog { DataContext = vm };
                await dlg.ShowDialog(window);
            }
            catch (Exception) { }
        }
    }

    [RelayCommand]
    public async Task ShowEvidenceVerificationDialog(string? initialFilePath = null)
    {
        if (_ownerWindow?.TryGetTarget(out var window) == true && window != null)
        {
            try
            {
                var vm = new EvidenceVerificationViewModel();
                if (!string.IsNullOrWhiteSpace(initialFilePath))
                {
                    vm.SelectedFilePath = initialFilePath;
                    // Verification starts before the dialog is shown and is not awaited, so
                    // results can arrive while it is open.
                    _ = vm.VerifyFileAsync(initialFilePath);
                }
                var dlg = new Views.EvidenceVerificationDialog { DataContext = vm };
                await dlg.ShowDialog(window);
            }
            catch (Exception) { }
        }
    }

    [RelayCommand]
    private async Task SetDefaultBehavior(string behaviorStr)
    {
        if (behaviorStr.Equals("Interactive", StringComparison.OrdinalIgnoreCase))
        {
            if (!LicenseService.Instance.IsPro)
            {
                if (_ownerWindow?.TryGetTarget(out var owner) == true && owner != null)
                {
                    await new Views.LicenseManagerDialog().ShowDialog(owner);
                }
                return;
            }

            if (_ownerWindow?.TryGetTarget(out var window) == true && window != null)
            {
                var confirmed = await new Views.FirewallModeDisclaimerDialog().ShowDialog<bool>(window);
                if (confirmed)
                {
                    await _grpc.SetDefaultFirewallBehaviorAsync(DefaultFirewallBehavior.Interactive);
                    DefaultFirewallBehavior = DefaultFirewallBehavior.Interactive;
                }
            }
        }
        else
        {
            await _grpc.SetDefaultFirewallBehaviorAsync(DefaultFirewallBehavior.Permissive);
            DefaultFirewallBehavior = DefaultFirewallBehavior.Permissive;
        }
        // Raised on every path that reaches here, including a declined disclaimer or a missing
        // owner window.
        OnPropertyChanged(nameof(IsInteractiveMode));
        OnPropertyChanged(nameof(IsPermissiveMode));
    }

    [RelayCommand]
    private void ShowFirewallRulesManager()
    {
        if (_ownerWindow?.TryGetTarget(out var window) == true && window != null)
        {
            var rulesWindow = new Views.FirewallRulesManagerWindow { DataContext = new FirewallRulesManagerViewModel(_grpc) };
            rulesWindow.ShowDialog(window);
        }
    }

    [RelayCommand]
    public void ShowDataBudgetsManager()
    {
        if (_ownerWindow?.TryGetTarget(out var window) == true && window != null)
        {
            var budgetsWindow = new Views.DataBudgetsWindow { DataContext = new DataBudgetsViewModel(_grpc) };
            // Opened without a modal wait, unlike the rules manager.
            budgetsWindow.Show(window);
        }
    }

    public async Task ShowSetDataBudgetDialog(string processName, string binaryPath)
    {
        if (_ownerWindow?.TryGetTarget(out var window) == true && window != null)
        {
            Views.SetDataBudgetDialog? dialog = null;
            // The close callback reads dialog when it is called, not when it is made, so it sees
            // the dialog assigned on the next line.
            var vm = new SetDataBudgetViewModel(processName, binaryPath, _grpc, () => dialog?.Close());
            dialog = new Views.SetDataBudgetDialog { DataContext = vm };
            await dialog.ShowDialog(window);
        }
    }

    [RelayCommand]
    public void ShowDnsIntelligence()
    {
        if (_ownerWindow?.TryGetTarget(out var window) == true && window != null)
        {
            var vm = new DnsIntelligenceViewModel(_grpc);
            var dlg = new Views.DnsIntelligenceWindow { DataContext = vm };
            dlg.Show(window);
        }
    }

    [RelayCommand]
    public void ShowNlQueryBar()
    {
        if (_ownerWindow?.TryGetTarget(out var window) == true && window != null)
        {
            // The whole query pipeline is built afresh each time the bar opens; the template
            // parser shares the long-lived process matcher.
            var templateParser  = new BrariRo.Desktop.Queries.TemplateQueryParser(_processMatcher);
            var phiSilicaClient = new BrariRo.Desktop.Queries.PhiSilicaClient();
            var translator      = new BrariRo.Desktop.Queries.QueryTranslator(phiSilicaClient, templateParser);
            var executor        = new BrariRo.Desktop.Queries.QueryExecutor(_grpc);
            // Picking a result seeks the dashboard chart to that timestamp and switches to the
            // dashboard tab.
            var vm              = new NlQueryBarViewModel(translator, executor, (targetTs) =>
            {
                Dashboard.Chart.SeekToTimestamp(targetTs);
                ActiveTabIndex = 0;
            });
            var dlg = new Views.NlQueryBarWindow(vm);
            dlg.Show(window);
        }
    }

    [RelayCommand]
    private void ToggleUnit()
    {
        UnitFormatService.Instance.Toggle();
        // The label is copied from the service after the toggle so the bound UnitLabel changes.
        UnitLabel = UnitFormatService.Instance.UnitLabel;
    }

    [RelayCommand]
    private async Task SetFirewallMode(string mode)
    {
        // FirewallMode changes only when the service reports success; a null or failed result
        // leaves it as it was.
        var result = await _grpc.SetFirewallQuickModeAsync(mode);
        if (result?.Success == true)
        {
            FirewallMode = mode;
        }
    }

    partial void OnFirewallModeChanged(string value)
    {
        // Unknown mode strings fall back to the Normal shield. For example, "KillAllExternal"
        // gives the yellow "Kill All External" indicator.
        var (icon, text, color) = value switch
        {
            "KillAll" => ("🛑", "Kill All", "#FF4444"),
            "AllowAll" => ("⚠️", "Allow All", "#FF8C00"),
            "KillAllExternal" => ("🚧", "Kill All External", "#FFD700"),
            _ => ("🛡️", "Normal", "#4CAF50")
        };
        FirewallIndicatorIcon = icon;
        FirewallIndicatorText = text;
        FirewallIndicatorColor = color;

        // The dashboard receives the same text, and the color and icon just chosen above.
        Dashboard.FirewallModeStatus = value switch
        {
            "KillAll" => "Kill All",
            "AllowAll" => "Allow All",
            "KillAllExternal" => "Kill All External",
            _ => "Normal"
        };
        Dashboard.FirewallModeColor = FirewallIndicatorColor;
        Dashboard.FirewallModeIcon = FirewallIndicatorIcon;
    }

    /// <summary>
    /// Read from the service when the view model is built and updated by ToggleUnit.
    /// </summary>
    [ObservableProperty] private string _unitLabel = UnitFormatService.Instance.UnitLabel;

    [RelayCommand]
    private void ShowAbout()
    {
        if (_ownerWindow?.TryGetTarget(out var window) == true && window != null)
        {
            new Views.AboutDialog().ShowDialog(window);
        }
    }

    [RelayCommand]
    private void ShowUpdateDialog()
    {
        if (_ownerWindow?.TryGetTarget(out var window) == true && window != null)
        {
            // Only one update dialog exists at a time: a visible one is restored and focused, and
            // a hidden one is shown again.
            if (_activeUpdateDialog != null)
            {
                if (_activeUpdateDialog.IsVisible)
                {
                    _activeUpdateDialog.WindowState = WindowState.Normal;
                    _activeUpdateDialog.Activate();
                }
                else
                {
                    _activeUpdateDialog.Show(window);
                    _activeUpdateDialog.Activate();
                }
                return;
            }

            _activeUpdateDialog = new Views.UpdateDialog();
            // Clearing the field on close makes the next command create a fresh dialog.
            _activeUpdateDialog.Closed += (s, e) => _activeUpdateDialog = null;
            _activeUpdateDialog.Show(window);
        }
    }

    [RelayCommand]
    private void ShowLicense()
    {
        if (_ownerWindow?.TryGetTarget(out var window) == true && window != null)
        {
            new Views.LicenseManagerDialog().ShowDialog(window);
        }
    }

    [RelayCommand]
    private void OpenHelp()
    {
        try
        {
            // The help page is opened through the shell; any failure to start it is ignored.
            Process.Start(new ProcessStartInfo { FileName = "https://helpdesk.example/kb", UseShellExecute = true });
        }
        catch { /* ignore */ }
    }

    [RelayCommand]
    private void LaunchDoctor()
    {
        DoctorLauncherService.Launch("");
    }

    [RelayCommand]
    private void ShowSupport()
    {
        ActiveTabIndex = 3; // switch to support tab
    }

    [RelayCommand]
    private void ShowReports()
    {
        if (_ownerWindow?.TryGetTarget(out var window) == true && window != null)
        {
            // The report generator receives this view model itself.
            var reportWindow = new Views.ReportGeneratorWindow { DataContext = new ReportGeneratorViewModel(this) };
            reportWindow.ShowDialog(window);
        }
    }

    [RelayCommand]
    private void OpenReportsFolder()
    {
        try
        {
            var directory = ReportExporterService.DefaultReportsDirectory;
            // Creates the folder if it does not exist yet, so the shell has a folder to open.
            Directory.CreateDirectory(directory);
            Process.Start(new ProcessStartInfo
            {
                FileName = directory,
                UseShellExecute = true,
                Verb = "open"
            });
        }
        catch { /* ignore */ }
    }

    // ── Notification Alert Sound Preferences ───────────────────────────────
    
    public bool IsPiercingAlarmActive => FirewallAlertSoundService.Instance.ActiveSoundId == "PiercingAlarm";
    /// <summary>
    /// Each radio flag also accepts a second id as the same choice, so "SystemExclamation" checks
    /// the staccato option.
    /// </summary>
    public bool IsStaccatoWarningActive => FirewallAlertSoundService.Instance.ActiveSoundId == "StaccatoWarning" || FirewallAlertSoundService.Instance.ActiveSoundId == "SystemExclamation";
    public bool IsHighChimeActive => FirewallAlertSoundService.Instance.ActiveSoundId == "HighChime" || FirewallAlertSoundService.Instance.ActiveSoundId == "SystemChime";
    public bool IsDeepPulseActive => FirewallAlertSoundService.Instance.ActiveSoundId == "DeepPulse" || FirewallAlertSoundService.Instance.ActiveSoundId == "SystemBeep";
    public bool IsMutedActive => FirewallAlertSoundService.Instance.IsMuted;

    /// <summary>
    /// Kept in sync by SetAlertSound, AddCustomSound and the SoundChanged handler.
    /// </summary>
    [ObservableProperty] private string _activeAlertSoundDisplayName = FirewallAlertSoundService.Instance.ActiveSoundDisplayName;
    public ObservableCollection<CustomSoundItemViewModel> CustomSounds { get; } = new();

    /// <summary>
    /// Rebuilds the list from the service's files. Each id is "custom:" plus the file name, so
    /// "ping.wav" becomes "custom:ping.wav" and is checked when the active id matches it, ignoring
    /// case.
    /// </summary>
    public void RefreshCustomSounds()
    {
        CustomSounds.Clear();
        var files = FirewallAlertSoundService.Instance.GetCustomSoundFiles();
        foreach (var file in files)
        {
            var soundId = "custom:" + file;
            var isActive = FirewallAlertSoundService.Instance.ActiveSoundId.Equals(soundId, StringComparison.OrdinalIgnoreCase);
            CustomSounds.Add(new CustomSoundItemViewModel(file, soundId, isActive, this));
        }
    }

    [RelayCommand]
    private void SetAlertSound(string soundId)
    {
        // The display name is read back from the service after the id is set, and the sound plays
        // as a preview.
        FirewallAlertSoundService.Instance.ActiveSoundId = soundId;
        ActiveAlertSoundDisplayName = FirewallAlertSoundService.Instance.ActiveSoundDisplayName;
        FirewallAlertSoundService.Instance.PlayAlertSound(); // Preview the sound instantly
    }

    [RelayCommand]
    private void TestAlertSound()
    {
        FirewallAlertSoundService.Instance.PlayAlertSound();
    }

    [RelayCommand]
    private void OpenSoundsFolder()
    {
        FirewallAlertSoundService.Instance.OpenSoundsFolder();
    }

    [RelayCommand]
    private async Task AddCustomSound()
    {
        if (_ownerWindow?.TryGetTarget(out var owner) == true && owner != null)
        {
            try
            {
                // The picker starts in the Music folder when the platform provides one and accepts
                // only .wav files.
                var musicFolder = await owner.StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Music);
                var options = new FilePickerOpenOptions
                {
                    Title = "Select Custom Audio File (.WAV)",
                    AllowMultiple = false,
                    SuggestedStartLocation = musicFolder,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("Audio WAV (*.wav)") { Patterns = new[] { "*.wav" } }
                    }
                };
                var result = await owner.StorageProvider.OpenFilePickerAsync(options);
                var file = result.FirstOrDefault();
                if (file != null)
                {
                    var sourcePath = file.Path.LocalPath;
                    // On a successful import, the display name is re-read and the list is rebuilt
                    // so the new file appears; on failure the service's message goes to the status
                    // bar.
                    if (FirewallAlertSoundService.Instance.ImportCustomSound(sourcePath, out var errorMessage))
                    {
                        StatusText = "Loaded custom sound: " + Path.GetFileName(sourcePath);
                        ActiveAlertSoundDisplayName = FirewallAlertSoundService.Instance.ActiveSoundDisplayName;
                        RefreshCustomSounds();
                    }
                    else
                    {
                        StatusText = $"Custom sound error: {errorMessage}";
                    }
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Cancelling first lets the telemetry loop and its stream see the token before the token
    /// source and the client are disposed.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
        _grpc.Dispose();
    }
}
