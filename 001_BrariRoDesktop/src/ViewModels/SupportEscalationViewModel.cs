/*
 * Backs the support tab. It runs an external diagnostics scan and turns the returned report into a
 * health score, a summary and forum-ready text. From there the user can repair, view the report as
 * JSON, copy the text, post it to a forum or send a private ticket. Account fields are read live
 * from the shared AccountService singleton, and its AccountChanged event is marshalled onto the UI
 * thread to refresh them. LatestReport gates the repair, JSON and forum commands, and busy flags
 * stop each async command from re-entering while it runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;
using BrariRo.Shared.Diagnostics;

namespace BrariRo.Desktop.ViewModels;

/// <summary>
/// View-model for the "Get Support" tab in the main window.
/// Drives the LucidDoc scan and the forum-escalation flow.
/// </summary>
public sealed partial class SupportEscalationViewModel : ObservableObject
{
    // ── Account / AAA state ──────────────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAuthenticated))]
    [NotifyPropertyChangedFor(nameof(Username))]
    [NotifyPropertyChangedFor(nameof(AvatarUrl))]
    [NotifyPropertyChangedFor(nameof(InitialLetter))]
    private bool _accountLoaded;

    /// <summary>
    /// These read through to the account service on every get and store nothing, so the view only
    /// refreshes them when a change notification is raised for them.
    /// </summary>
    public bool IsAuthenticated => AccountService.Instance.IsAuthenticated;
    public string? Username    => AccountService.Instance.Username;
    public string? AvatarUrl   => AccountService.Instance.AvatarUrl;
    /// <summary>
    /// Takes the first character of the user name, upper-cased with the invariant culture, so
    /// "alice" gives "A". A null or empty name falls back to "U".
    /// </summary>
    public string InitialLetter =>
        string.IsNullOrEmpty(Username) ? "U" : Username[..1].ToUpperInvariant();

    // ── Scan state ───────────────────────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasScanResults))]
    [NotifyPropertyChangedFor(nameof(NoScanResults))]
    private DiagnosticReport? _latestReport;

    [ObservableProperty]
    private bool _isScanRunning;

    [ObservableProperty]
    private string _scanStatusText = string.Empty;

    [ObservableProperty]
    private int _healthScore;

    [ObservableProperty]
    private string _healthScoreColor = "#4CAF50";

    [ObservableProperty]
    private string _healthSummaryText = string.Empty;

    /// <summary>
    /// Both derive from LatestReport and are notified through its NotifyPropertyChangedFor
    /// attributes, so clearing the report at scan start flips the view to the no-results state.
    /// </summary>
    public bool HasScanResults => LatestReport is not null;
    public bool NoScanResults  => LatestReport is null;

    // ── Forum escalation state ────────────────────────────────────────────────

    [ObservableProperty]
    private string _forumPostPreview = string.Empty;

    [ObservableProperty]
    private string _userDescription = string.Empty;

    [ObservableProperty]
    private string _ticketSubject = string.Empty;

    [ObservableProperty]
    private bool _isPostingToForum;

    [ObservableProperty]
    private bool _isSubmittingTicket;

    [ObservableProperty]
    private string _postResultMessage = string.Empty;

    // ── Scan cancellation ────────────────────────────────────────────────────

    private CancellationTokenSource _scanCts = new();

    // ── Constructor ──────────────────────────────────────────────────────────

    public SupportEscalationViewModel()
    {
        AccountService.Instance.AccountChanged += (_, _) =>
        {
            // Posting to the UI dispatcher keeps the property-change notifications on the thread
            // the bindings use, whatever thread raised the account event.
            Dispatcher.UIThread.Post(() =>
            {
                // Toggles AccountLoaded and triggers dependent property updates
                AccountLoaded = !AccountLoaded;
                OnPropertyChanged(nameof(IsAuthenticated));
                OnPropertyChanged(nameof(Username));
                OnPropertyChanged(nameof(AvatarUrl));
                OnPropertyChanged(nameof(InitialLetter));
            });
        };
    }

    // ── Commands ─────────────────────────────────────────────────────────────

    [RelayCommand]
    private void ConnectAccount() => AccountService.Instance.ConnectAccount();

    [RelayCommand]
    private void SignOut()
    {
        // Clears any earlier post or ticket outcome so it is not left showing after sign-out.
        AccountService.Instance.SignOut();
        PostResultMessage = string.Empty;
    }

    [RelayCommand]
    private void BrowseFaqs()
    {
        // A failure to launch the browser is swallowed so the command never throws into the UI.
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName        = "https://support.example/kb",
                UseShellExecute = true,
            });
        }
        catch { /* non-fatal */ }
    }

    [RelayCommand]
    private async Task RunDiagnosticScan()
    {
        // A second invocation while a scan is in progress returns at once instead of starting a
        // parallel scan.
        if (IsScanRunning) return;

        // Any token source from an earlier scan is cancelled and replaced, so each scan starts
        // with a fresh, uncancelled token.
        _scanCts.Cancel();
        _scanCts = new CancellationTokenSource();

        IsScanRunning    = true;
        ScanStatusText   = "Running LucidDoc diagnostics...";
        // Clearing the report here hides the previous results, since HasScanResults becomes false
        // for the length of the scan.
        LatestReport     = null;
        PostResultMessage = string.Empty;
        try
        {
            // A null report is treated as the tool being missing or failing. The early return
            // still passes through the finally block, so IsScanRunning is reset.
            var report = await DoctorLauncherService.LaunchAndCaptureAsync(_scanCts.Token);
            if (report is null)
            {
                ScanStatusText = "LucidDoc not found or scan failed. Make sure LucidDoc is installed alongside BrariRo.";
                return;
            }

            LatestReport    = report;
            HealthScore     = report.HealthScore;
            // A score of 80 and above picks the first colour, 50 to 79 the second, and anything
            // below 50 the third; for example, 65 gets the second.
            HealthScoreColor = report.HealthScore >= 80 ? "#4CAF50"
                             : report.HealthScore >= 50 ? "#FF9800"
                             : "#f44336";

            var warnings  = report.WarningFindings.Count;
            var criticals = report.CriticalFindings.Count;
            // Counts are appended only when non-zero. A score of 72 with 1 critical and 3 warnings
            // gives "72/100 | 1 Critical | 3 Warning", and with no findings it stays "72/100".
            HealthSummaryText = $"{report.HealthScore}/100";
            if (criticals > 0) HealthSummaryText += $" | {criticals} Critical";
            if (warnings > 0)  HealthSummaryText += $" | {warnings} Warning";

            ScanStatusText = $"Scan complete - {report.Results.Count} subsystems checked";

            // The preview and subject are built from the report and the description typed so far.
            // Later edits to UserDescription do not rebuild the preview until the next scan.
            ForumPostPreview = BbCodeFormatter.FormatReport(report, UserDescription);
            TicketSubject    = BbCodeFormatter.BuildForumTitle(report);
        }
        catch (OperationCanceledException)
        {
            ScanStatusText = "Scan cancelled.";
        }
        finally
        {
            IsScanRunning = false;
        }
    }

    [RelayCommand]
    private void RunAutoRepair()
    {
        // Needs a finished report. The repair runs in the external tool started with the repair
        // switch, and nothing is awaited here.
        if (LatestReport is null) return;
        DoctorLauncherService.Launch("--repair");
    }

    [RelayCommand]
    private void ViewSanitizedJson()
    {
        if (LatestReport is null) return;
        try
        {
            // The file name embeds the report token, so a report with a different token writes a
            // separate temp file, while the same token overwrites the earlier one.
            var tempPath = Path.Combine(Path.GetTempPath(), $"LucidDoc_Report_{LatestReport.ReportToken}.json");
            // Indented output keeps the file readable in whatever application the shell opens for
            // .json files.
            var json = JsonSerializer.Serialize(LatestReport, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(tempPath, json);
            Process.Start(new ProcessStartInfo { FileName = tempPath, UseShellExecute = true });
        }
        catch { /* non-fatal */ }
    }

    /// <summary>Text awaiting platform clipboard write — set before raising <see cref="ClipboardCopyRequested"/>.</summary>
    public string? PendingClipboardText { get; private set; }

    [RelayCommand]
    private void CopyBbCode()
    {
        // Nothing is copied when no scan has produced a preview yet.
        if (string.IsNullOrWhiteSpace(ForumPostPreview)) return;
        PendingClipboardText = ForumPostPreview;
        // Raise event — the view performs the actual copy on the UI thread.
        ClipboardCopyRequested?.Invoke(this, ForumPostPreview);
    }

    /// <summary>Fires with the text to copy; the subscriber must use <c>TopLevel.Clipboard</c> to write it.</summary>
    public event EventHandler<string>? ClipboardCopyRequested;

    [RelayCommand]
    private async Task PostToForum()
    {
        // Posting needs a report and is blocked while an earlier post is still running.
        if (LatestReport is null || IsPostingToForum) return;
        IsPostingToForum  = true;
        PostResultMessage = "Posting to forum...";

        try
        {
            // Without a signed-in account, the bearer token falls back to an empty string and the
            // user id to 0, and the call is still attempted.
            var bearerToken = AccountService.Instance.Account?.BearerToken ?? string.Empty;
            var userId      = AccountService.Instance.Account?.ForumUserId ?? 0;

            // A null URL is taken to mean the API post did not succeed, which switches to the
            // browser fallback below.
            var threadUrl = await ForumPostService.PostThreadAsync(LatestReport, UserDescription, bearerToken, userId);

            if (threadUrl is not null)
            {
                PostResultMessage = "Thread posted! Opening in browser...";
            }
            else
            {
                // Fallback: open a pre-filled browser form
                PostResultMessage = "Could not post via API - opening pre-filled form instead.";
                // The fallback link is built from the report and description and opened through
                // the shell. If that launch throws, the catch below replaces the message with the
                // error text.
                threadUrl = ForumPostService.BuildDeepLinkUrl(LatestReport, UserDescription);
                Process.Start(new ProcessStartInfo { FileName = threadUrl, UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            PostResultMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsPostingToForum = false;
        }
    }

    [RelayCommand]
    private async Task SubmitPrivateTicket()
    {
        if (IsSubmittingTicket) return;
        // An empty subject is filled from the report's forum title when a report exists, otherwise
        // with a generic request subject. Unlike posting, a ticket can be sent without any scan.
        if (string.IsNullOrWhiteSpace(TicketSubject))
            TicketSubject = LatestReport is not null
                ? BbCodeFormatter.BuildForumTitle(LatestReport)
                : "BrariRo Support Request";

        IsSubmittingTicket = true;
        PostResultMessage  = "Submitting private ticket...";

        try
        {
            // LatestReport and Username may both be null here and are passed on as they are.
            var result = await TicketSubmissionService.SubmitAsync(
                LatestReport,
                TicketSubject,
                UserDescription,
                Username);

            // On failure, the service's own error message is shown when it provides one; otherwise
            // a fixed message asks the user to email support.
            PostResultMessage = result.Success
                ? "Ticket submitted! Opening in browser..."
                : result.ErrorMessage ?? "Could not submit ticket - please email support@helpdesk.example directly.";
        }
        catch (Exception ex)
        {
            PostResultMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsSubmittingTicket = false;
        }
    }

    // ── Troubleshoot deep-link ────────────────────────────────────────────────

    /// <summary>
    /// Called when the user clicks a "Troubleshoot in BrariRo"
    /// button on the FAQ page. Receives the FAQ slug so we can optionally target the scan.
    /// </summary>
    public async Task HandleTroubleshootDeepLink(string? faqSlug)
    {
        // This text is replaced at once by the scan command's own running status, unless a scan is
        // already in progress, in which case the command returns early and this text stays.
        ScanStatusText = faqSlug is not null
            ? $"Auto-starting scan (from FAQ: {faqSlug})..."
            : "Auto-starting diagnostic scan...";
        // Going through the generated command rather than calling the method directly keeps the
        // command's running state in step, just as a button click would.
        await RunDiagnosticScanCommand.ExecuteAsync(null);
    }
}
