/*
 * Shows an About window that mirrors several shared singleton services: the app version, the
 * license tier, the signed-in account and the update status. The constructor fills every section
 * once. It then subscribes to each service's change notification so the matching Refresh method
 * redraws that section whenever the service state changes. Button handlers open the license
 * manager or update dialog, start the account connection, or hand fixed web addresses to the
 * operating system shell.
 */
using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;

namespace BrariRo.Desktop.Views;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        // The version text is read once here and is not updated by any event in this window.
        VersionText.Text = Services.AppVersionService.Current;
        // These initial refresh calls make the window open showing the current state instead of
        // waiting for a first event.
        RefreshLicenseState();
        RefreshAccountState();
        RefreshUpdateState();

        // The handlers ignore sender and args; any raise of an event re-runs only the matching
        // section's refresh.
        Services.LicenseService.Instance.LicenseStateChanged += (_, _) => RefreshLicenseState();
        Services.AccountService.Instance.AccountChanged += (_, _) => RefreshAccountState();
        Services.UpdateService.Instance.PropertyChanged += (_, _) => RefreshUpdateState();
    }

    /// <summary>
    /// When an update is available, the text names the latest version and the button offers to view
    /// it. Otherwise the service's status message is shown, falling back to an up-to-date line with
    /// the current version when the status is null, empty or whitespace.
    /// </summary>
    private void RefreshUpdateState()
    {
        var us = Services.UpdateService.Instance;
        if (us.IsUpdateAvailable)
        {
            UpdateStatusText.Text = $"Update {us.LatestVersion} ready";
            UpdateStatusText.Foreground = new SolidColorBrush(Color.Parse("#00FF9D"));
            CheckUpdatesButton.Content = "View Update";
        }
        else
        {
            UpdateStatusText.Text = string.IsNullOrWhiteSpace(us.UpdateStatus) ? $"BrariRo is up to date ({Services.AppVersionService.Current})" : us.UpdateStatus;
            // The muted brush is looked up from the theme resources; the null-forgiving operator
            // assumes that resource exists.
            UpdateStatusText.Foreground = (IBrush)this.FindResource("AppMutedForegroundBrush")!;
            CheckUpdatesButton.Content = "Check for Updates";
        }
    }

    /// <summary>
    /// Each branch sets every badge property and both panel visibilities, so switching tiers in
    /// either direction leaves nothing stale from the previous state.
    /// </summary>
    private void RefreshLicenseState()
    {
        var ls = Services.LicenseService.Instance;
        if (ls.IsPro)
        {
            LicenseBadge.Background = new SolidColorBrush(Color.Parse("#0D3324"));
            LicenseBadge.BorderBrush = new SolidColorBrush(Color.Parse("#10B981"));
            LicenseBadge.BorderThickness = new Avalonia.Thickness(1);
            LicenseBadgeText.Text = "PRO";
            LicenseBadgeText.Foreground = new SolidColorBrush(Color.Parse("#10B981"));
            LicenseStatusDescription.Text = "Perpetual License (3 Personal PC Activations)";

            // The placeholders cover a Pro state whose owner name or masked key is null.
            LicensedToText.Text = ls.LicensedTo ?? "Licensed User";
            MaskedKeyText.Text = ls.MaskedKey ?? "••••";

            ProDetailsPanel.IsVisible = true;
            FreeActionsPanel.IsVisible = false;
        }
        else
        {
            LicenseBadge.Background = new SolidColorBrush(Color.Parse("#1E293B"));
            LicenseBadge.BorderBrush = new SolidColorBrush(Color.Parse("#475569"));
            LicenseBadge.BorderThickness = new Avalonia.Thickness(1);
            LicenseBadgeText.Text = "FREE";
            LicenseBadgeText.Foreground = new SolidColorBrush(Color.Parse("#94A3B8"));
            LicenseStatusDescription.Text = "Free Edition (Personal Evaluation). Activate to unlock Interactive Filtering, Throughput DVR, and Custom Themes.";

            ProDetailsPanel.IsVisible = false;
            FreeActionsPanel.IsVisible = true;
        }
    }

    private void RefreshAccountState()
    {
        var acc = Services.AccountService.Instance;
        if (acc.IsAuthenticated)
        {
            SignedInPanel.IsVisible = true;
            SignedOutPanel.IsVisible = false;
            AccountUsernameText.Text = acc.Username;
        }
        else
        {
            // The username text is not cleared here; it is only hidden along with its panel.
            SignedInPanel.IsVisible = false;
            SignedOutPanel.IsVisible = true;
        }
    }

    /// <summary>
    /// Awaits the modal license manager and then refreshes explicitly, so the badge reflects
    /// changes made in the dialog even without a state-change event.
    /// </summary>
    private async void OnManageLicenseClicked(object? sender, RoutedEventArgs e)
    {
        var dlg = new LicenseManagerDialog();
        await dlg.ShowDialog(this);
        RefreshLicenseState();
    }

    private void OnBuyProClicked(object? sender, RoutedEventArgs e)
    {
        // Failures launching the browser are swallowed, so a missing shell handler does not crash
        // the dialog.
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "https://store.brightpath.example/product/brariro-network-analyzer",
                UseShellExecute = true
            };
            Process.Start(psi);
        }
        catch { }
    }

    private void OnSignInClicked(object? sender, RoutedEventArgs e)
    {
        Services.AccountService.Instance.ConnectAccount();
    }

    private void OnForumClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "https://community.brightpath.example",
                UseShellExecute = true
            };
            Process.Start(psi);
        }
        catch { }
    }

    /// <summary>
    /// The update dialog opens non-modally and is owned by this window's owner when there is one.
    /// The refresh runs before the user acts in it, so later results arrive through the
    /// PropertyChanged subscription.
    /// </summary>
    private void OnCheckUpdatesClicked(object? sender, RoutedEventArgs e)
    {
        var dlg = new Views.UpdateDialog();
        if (Owner is Window w) dlg.Show(w);
        else dlg.Show();
        RefreshUpdateState();
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
