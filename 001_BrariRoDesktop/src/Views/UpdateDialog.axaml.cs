/*
 * Shows the state of an application update in a window and lets the user check for, download and
 * install it, while the download state itself lives in a shared update service. The dialog
 * subscribes to the service's property changes when loaded and redraws from the service's flags
 * (ready, downloading or idle). A download runs inside the Update Now handler, with progress
 * posted back to the UI thread. While a download is running, closing the window only hides it, so
 * the subscription and the download continue. Every way out of a download (failure, success, or a
 * ready notification from the service) sets the buttons to a matching state.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BrariRo.Desktop.Models;
using BrariRo.Desktop.Services;

namespace BrariRo.Desktop.Views
{
    public partial class UpdateDialog : Window
    {
        /// <summary>
        /// Shared singleton, so a download started from another window is seen here through
        /// IsDownloading, IsInstallerReady and the property-change events.
        /// </summary>
        private readonly UpdateService _updateService = UpdateService.Instance;
        /// <summary>
        /// Set only while this dialog's own download is in flight, and cleared on success, on
        /// failure, or when the service reports the installer ready; together with IsDownloading it
        /// decides between hiding and closing.
        /// </summary>
        private bool _isUpdating = false;

        public UpdateDialog()
        {
            InitializeComponent();

            // The service subscription is made on load rather than in the constructor, and it is
            // removed only by a close that is allowed to go through.
            Loaded += OnDialogLoaded;
            Closing += OnDialogClosing;
        }

        /// <summary>
        /// These details are drawn first, then drawn again on load from the service's
        /// AvailableUpdate; if the service holds no update, a fresh check starts anyway.
        /// </summary>
        public UpdateDialog(UpdateInfo updateInfo) : this()
        {
            PopulateUpdateDetails(updateInfo);
        }

        private void OnDialogLoaded(object? sender, RoutedEventArgs e)
        {
            _updateService.PropertyChanged += OnUpdateServicePropertyChanged;

            if (_updateService.AvailableUpdate != null)
            {
                PopulateUpdateDetails(_updateService.AvailableUpdate);
            }
            else
            {
                // The task is discarded so the load handler returns at once; the check sets the
                // controls itself after its await.
                _ = CheckForUpdatesInternalAsync();
            }
        }

        private void OnDialogClosing(object? sender, WindowClosingEventArgs e)
        {
            // If download is in progress, hide instead of closing so it continues downloading in background
            if (_isUpdating || _updateService.IsDownloading)
            {
                // Cancelling and hiding keeps this instance and its event subscription alive, so
                // progress and readiness still reach it if it is shown again.
                e.Cancel = true;
                this.Hide();
                return;
            }

            // Clean up subscription
            _updateService.PropertyChanged -= OnUpdateServicePropertyChanged;
        }

        /// <summary>
        /// Posted to the UI thread so it may be called from any thread; the controls change only
        /// when the dispatcher runs the posted work.
        /// </summary>
        public void PopulateUpdateDetails(UpdateInfo info)
        {
            Dispatcher.UIThread.Post(() =>
            {
                CurrentVersionText.Text = info.CurrentVersion;
                NewVersionText.Text = info.NewVersion;
                ReleaseNotesText.Text = string.IsNullOrWhiteSpace(info.ReleaseNotes)
                    ? "Tactical stability, performance, and security enhancements."
                    : info.ReleaseNotes;

                // File size formatting
                FileSizeText.Text = info.FileSizeBytes > 0
                    ? UpdateService.FormatBytes(info.FileSizeBytes)
                    : "~4.5 MB";

                // Differential patch badge visibility
                if (info.IsDifferentialPatch)
                {
                    PatchTypeBadge.IsVisible = true;
                    PatchTypeText.Text = "DIFFERENTIAL PATCH";
                    StatusMessageText.Text = $"Differential update ready: {info.NewVersion} (~{UpdateService.FormatBytes(info.FileSizeBytes)})";
                }
                else
                {
                    PatchTypeBadge.IsVisible = false;
                    StatusMessageText.Text = $"Full update ready: {info.NewVersion} (~{UpdateService.FormatBytes(info.FileSizeBytes)})";
                }

                // Toggle UI states
                if (_updateService.IsInstallerReady)
                {
                    DownloadProgressBar.IsVisible = true;
                    DownloadProgressBar.Value = 100;
                    UpdateNowButton.IsVisible = false;
                    RestartNowButton.IsVisible = true;
                    RestartNowButton.IsEnabled = true;
                    DismissButton.Content = "Install Later";
                    DismissButton.IsVisible = true;
                    BackgroundButton.IsVisible = false;
                    CheckAgainButton.IsEnabled = true;
                    StatusMessageText.Text = "Integrity verified (SHA-256 passed). Ready to install.";
                }
                else if (_updateService.IsDownloading)
                {
                    DownloadProgressBar.IsVisible = true;
                    DownloadProgressBar.Value = _updateService.DownloadProgress;
                    UpdateNowButton.IsVisible = true;
                    UpdateNowButton.IsEnabled = false;
                    RestartNowButton.IsVisible = false;
                    DismissButton.IsVisible = false;
                    BackgroundButton.IsVisible = true;
                    CheckAgainButton.IsEnabled = false;
                    StatusMessageText.Text = _updateService.UpdateStatus;
                    SpeedText.Text = _updateService.DownloadSpeedText;
                }
                else
                {
                    UpdateNowButton.IsVisible = true;
                    UpdateNowButton.IsEnabled = true;
                    RestartNowButton.IsVisible = false;
                    DismissButton.Content = "Remind Me Later";
                    DismissButton.IsVisible = true;
                    BackgroundButton.IsVisible = false;
                    DownloadProgressBar.IsVisible = false;
                }

                ErrorBanner.IsVisible = false;
            });
        }

        /// <summary>
        /// Called from the load handler and the Check Again click, so it runs on the UI thread and
        /// can set controls directly, before and after the await.
        /// </summary>
        private async Task CheckForUpdatesInternalAsync()
        {
            StatusMessageText.Text = "Checking Corvane Labs for updates…";
            CheckAgainButton.IsEnabled = false;
            UpdateNowButton.IsEnabled = false;
            ErrorBanner.IsVisible = false;

            UpdateInfo? info = await _updateService.CheckForUpdatesAsync(true);

            CheckAgainButton.IsEnabled = true;
            // A null result means either a failure, when ErrorMessage is set and the banner shows
            // it, or no newer build, when both version fields show the running version.
            if (info != null)
            {
                PopulateUpdateDetails(info);
            }
            else
            {
                StatusMessageText.Text = string.IsNullOrWhiteSpace(_updateService.ErrorMessage)
                    ? _updateService.UpdateStatus
                    : _updateService.ErrorMessage;
                
                if (!string.IsNullOrWhiteSpace(_updateService.ErrorMessage))
                {
                    ErrorBanner.IsVisible = true;
                    ErrorBannerText.Text = _updateService.ErrorMessage;
                }
                else
                {
                    ReleaseNotesText.Text = "You are already running the latest build of BrariRo (" + AppVersionService.Current + ").";
                    CurrentVersionText.Text = AppVersionService.Current;
                    NewVersionText.Text = AppVersionService.Current;
                }
            }
        }

        /// <summary>
        /// An async void click handler; the guard stops a second download if this dialog or another
        /// caller has already started one.
        /// </summary>
        private async void OnUpdateNowClicked(object? sender, RoutedEventArgs e)
        {
            if (_isUpdating || _updateService.IsDownloading)
                return;

            _isUpdating = true;
            UpdateNowButton.IsVisible = true;
            UpdateNowButton.IsEnabled = false;
            RestartNowButton.IsVisible = false;
            DismissButton.IsVisible = false;
            BackgroundButton.IsVisible = true;
            CheckAgainButton.IsEnabled = false;
            ErrorBanner.IsVisible = false;

            DownloadProgressBar.IsVisible = true;
            DownloadProgressBar.Value = 0;
            StatusMessageText.Text = "Connecting to Corvane Labs repository…";

            bool success = await _updateService.DownloadAndVerifyUpdateAsync((downloaded, total) =>
            {
                // The callback may run off the UI thread, so each report is posted to the
                // dispatcher.
                Dispatcher.UIThread.Post(() =>
                {
                    if (total > 0)
                    {
                        // The byte count is multiplied as a long before dividing, to avoid
                        // overflow. For example, 2,500,000 of 5,000,000 bytes gives 250,000,000 /
                        // 5,000,000 = 50%. Math.Min holds the bar at 100 if more bytes arrive than
                        // were announced.
                        int percent = (int)Math.Min(100, (downloaded * 100L) / total);
                        DownloadProgressBar.Value = percent;
                        StatusMessageText.Text = $"Downloading update: {percent}% ({UpdateService.FormatBytes(downloaded)} / {UpdateService.FormatBytes(total)})";
                    }
                    else
                    {
                        // A total of zero or less means the size is unknown, so only the byte
                        // count is shown.
                        StatusMessageText.Text = $"Downloading update: {UpdateService.FormatBytes(downloaded)}…";
                    }
                });
            });

            // On failure the controls return to the idle state and the banner shows the service's
            // error, or a fixed message if the service gave none.
            if (!success)
            {
                _isUpdating = false;
                UpdateNowButton.IsEnabled = true;
                UpdateNowButton.IsVisible = true;
                RestartNowButton.IsVisible = false;
                DismissButton.IsVisible = true;
                DismissButton.Content = "Remind Me Later";
                BackgroundButton.IsVisible = false;
                CheckAgainButton.IsEnabled = true;
                DownloadProgressBar.IsVisible = false;

                ErrorBanner.IsVisible = true;
                ErrorBannerText.Text = string.IsNullOrWhiteSpace(_updateService.ErrorMessage)
                    ? "Failed to download and verify update installer from Corvane Labs."
                    : _updateService.ErrorMessage;
            }
            else
            {
                // Download verified, ready to install
                _isUpdating = false;
                DownloadProgressBar.Value = 100;
                StatusMessageText.Text = "Integrity verified (SHA-256 passed). Ready to install.";
                UpdateNowButton.IsVisible = false;
                RestartNowButton.IsVisible = true;
                RestartNowButton.IsEnabled = true;
                DismissButton.Content = "Install Later";
                DismissButton.IsVisible = true;
                BackgroundButton.IsVisible = false;
                CheckAgainButton.IsEnabled = true;
            }
        }

        private void OnBackgroundClicked(object? sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void OnRestartNowClicked(object? sender, RoutedEventArgs e)
        {
            // Both buttons are disabled first so the installer cannot be launched twice while the
            // service call runs.
            StatusMessageText.Text = "Launching installer and restarting BrariRo…";
            RestartNowButton.IsEnabled = false;
            DismissButton.IsEnabled = false;
            _updateService.ApplyUpdateAndRestart();
        }

        private async void OnCheckAgainClicked(object? sender, RoutedEventArgs e)
        {
            // Awaited so that any exception from the check is raised in this handler.
            await CheckForUpdatesInternalAsync();
        }

        private void OnDismissClicked(object? sender, RoutedEventArgs e)
        {
            // Close raises OnDialogClosing, which drops the subscription; during a download the
            // window is only hidden, the same test the closing handler uses.
            if (!_isUpdating && !_updateService.IsDownloading)
            {
                Close();
            }
            else
            {
                Hide();
            }
        }

        /// <summary>
        /// The service may raise changes from any thread, so each update is posted to the
        /// dispatcher; other property names are ignored.
        /// </summary>
        private void OnUpdateServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(UpdateService.DownloadSpeedText))
            {
                Dispatcher.UIThread.Post(() => SpeedText.Text = _updateService.DownloadSpeedText);
            }
            else if (e.PropertyName == nameof(UpdateService.IsInstallerReady) && _updateService.IsInstallerReady)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    _isUpdating = false;
                    DownloadProgressBar.Value = 100;
                    StatusMessageText.Text = "Integrity verified (SHA-256 passed). Ready to install.";
                    UpdateNowButton.IsVisible = false;
                    RestartNowButton.IsVisible = true;
                    RestartNowButton.IsEnabled = true;
                    DismissButton.Content = "Install Later";
                    DismissButton.IsVisible = true;
                    BackgroundButton.IsVisible = false;
                    CheckAgainButton.IsEnabled = true;
                });
            }
            else if (e.PropertyName == nameof(UpdateService.DownloadProgress))
            {
                Dispatcher.UIThread.Post(() => DownloadProgressBar.Value = _updateService.DownloadProgress);
            }
        }
    }
}
