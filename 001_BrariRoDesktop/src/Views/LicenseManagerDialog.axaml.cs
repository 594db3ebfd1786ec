/*
 * Shows and changes the application's license state in a dialog, reading everything from the
 * shared LicenseService instance. RefreshState switches between the licensed card and the free
 * card and restyles the header badge. It runs on construction and again after every activation or
 * deactivation. A key can be typed, pasted from the clipboard or loaded from a file, and loading a
 * file starts activation straight away. Deactivation is two-step: the first button only reveals a
 * confirmation box, and the service is called only from that box's confirm button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using BrariRo.Desktop.Services;
using System;
using System.Linq;

namespace BrariRo.Desktop.Views;

public partial class LicenseManagerDialog : Window
{
    public LicenseManagerDialog()
    {
        InitializeComponent();
        RefreshState();
    }

    /// <summary>
    /// Rebuilds the visible state entirely from LicenseService, so it can be called any number of
    /// times. Both branches also collapse the deactivate confirmation box, which means a refresh
    /// always cancels a half-finished deactivation.
    /// </summary>
    private void RefreshState()
    {
        var lic = BrariRo.Desktop.Services.LicenseService.Instance;

        if (lic.IsPro)
        {
            ActiveCard.IsVisible = true;
            FreeCard.IsVisible = false;

            // Null fields from the service fall back to placeholder text so the card never shows
            // empty labels.
            LicensedToText.Text = lic.LicensedTo ?? "Licensed User";
            MaskedKeyText.Text = lic.MaskedKey ?? "••••";
            InstanceNameText.Text = BrariRo.Desktop.Services.LicenseService.GetInstanceName();

            // This control is looked up by name at run time rather than through a generated field,
            // so a missing control skips the label instead of throwing.
            var licenseTypeText = this.FindControl<TextBlock>("LicenseTypeText");
            if (licenseTypeText != null)
            {
                // Maps the service's license type to display text. Null or blank and
                // "commercial_perpetual" both show "Perpetual Commercial License", and any other
                // value is shown as-is, so "subscription" appears literally as "subscription".
                string displayType = "Perpetual Commercial License";
                if (!string.IsNullOrWhiteSpace(lic.LicenseType))
                {
                    displayType = lic.LicenseType == "commercial_perpetual" ? "Perpetual Commercial License" : lic.LicenseType;
                }
                licenseTypeText.Text = displayType;
            }

            // Apply Pro Badge Styling
            HeaderBadge.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#0D3324"));
            HeaderBadge.BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#10B981"));
            HeaderBadge.BorderThickness = new Thickness(1);
            HeaderBadgeText.Text = "PRO";
            HeaderBadgeText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#10B981"));

            DeactivateConfirmationBox.IsVisible = false;
            DeactivateActionPanel.IsVisible = true;
        }
        else
        {
            ActiveCard.IsVisible = false;
            FreeCard.IsVisible = true;

            // Apply Free/Community Badge Styling
            HeaderBadge.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1E293B"));
            HeaderBadge.BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#475569"));
            HeaderBadge.BorderThickness = new Thickness(1);
            HeaderBadgeText.Text = "FREE";
            HeaderBadgeText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#94A3B8"));

            DeactivateConfirmationBox.IsVisible = false;
            DeactivateActionPanel.IsVisible = true;
        }
    }

    /// <summary>
    /// Activates the entered key through the service and reports the returned message, using the
    /// success color when the call succeeds and the error color when it fails.
    /// </summary>
    private async void OnActivateClicked(object? sender, RoutedEventArgs e)
    {
        // The null-conditional Trim leaves key null when the box is empty, and the whitespace
        // check below catches both cases before any service call.
        string key = KeyInputBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            StatusMessageText.Text = "Please enter your license token or load a .license file.";
            StatusMessageText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#EF4444"));
            StatusMessageText.IsVisible = true;
            return;
        }

        // Disabling the button stops a second activation from starting while this one is awaited;
        // the finally block re-enables it whether the call returns or throws.
        ActivateButton.IsEnabled = false;
        // The sandbox check only changes the progress wording; the same service call handles both
        // kinds of key.
        bool isSandbox = BrariRo.Shared.Licensing.FailsafeLicensingConfig.IsSandboxKey(key);
        StatusMessageText.Text = isSandbox ? "Activating license (Sandbox Evaluation)..." : "Verifying Ed25519 cryptographic license token...";
        StatusMessageText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#94A3B8"));
        StatusMessageText.IsVisible = true;

        try
        {
            var (success, message) = await BrariRo.Desktop.Services.LicenseService.Instance.ActivateLicenseAsync(key);
            if (success)
            {
                StatusMessageText.Text = message;
                StatusMessageText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#10B981"));
                // Refreshing only on success switches the dialog to the licensed card; on failure
                // the free card and the entered key stay as they were.
                RefreshState();
            }
            else
            {
                StatusMessageText.Text = message;
                StatusMessageText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#EF4444"));
            }
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Fills the key box from clipboard text, trimmed. It does nothing when no clipboard is
    /// available and reports an error when the clipboard is empty or reading it throws.
    /// </summary>
    private async void OnPasteTokenClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Prefers the clipboard of the window's top level and falls back to the window's own
            // Clipboard property when that is null.
            var clipboard = GetTopLevel(this)?.Clipboard ?? Clipboard;
            if (clipboard != null)
            {
                string? text = await clipboard.TryGetTextAsync();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    KeyInputBox.Text = text.Trim();
                    StatusMessageText.Text = "License token pasted from clipboard.";
                    StatusMessageText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#10B981"));
                    StatusMessageText.IsVisible = true;
                }
                else
                {
                    StatusMessageText.Text = "Clipboard does not contain any text.";
                    StatusMessageText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#EF4444"));
                    StatusMessageText.IsVisible = true;
                }
            }
        }
        catch (Exception ex)
        {
            StatusMessageText.Text = "Failed to paste from clipboard: " + ex.Message;
            StatusMessageText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#EF4444"));
            StatusMessageText.IsVisible = true;
        }
    }

    /// <summary>
    /// Lets the user pick one license file, puts its trimmed text into the key box and then
    /// activates it.
    /// </summary>
    private async void OnLoadFileClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            var storageProvider = StorageProvider;
            // Without a storage provider the click is silently ignored.
            if (storageProvider == null) return;

            var result = await storageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select Failsafe License File",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Failsafe License (*.license, *.json, *.txt)")
                    {
                        Patterns = new[] { "*.license", "*.json", "*.txt" }
                    },
                    new Avalonia.Platform.Storage.FilePickerFileType("All Files (*.*)")
                    {
                        Patterns = new[] { "*.*" }
                    }
                }
            });

            // FirstOrDefault yields null when the picker is cancelled, which ends the handler
            // without any message.
            var file = result.FirstOrDefault();
            if (file != null)
            {
                await using var stream = await file.OpenReadAsync();
                using var reader = new System.IO.StreamReader(stream);
                string content = await reader.ReadToEndAsync();

                // A blank file leaves the key box and status unchanged, so no activation is
                // attempted.
                if (!string.IsNullOrWhiteSpace(content))
                {
                    KeyInputBox.Text = content.Trim();
                    StatusMessageText.Text = $"Loaded license file: {file.Name}";
                    StatusMessageText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#10B981"));
                    StatusMessageText.IsVisible = true;

                    // Automatically trigger activation
                    OnActivateClicked(sender, e);
                }
            }
        }
        catch (Exception ex)
        {
            StatusMessageText.Text = "Failed to load license file: " + ex.Message;
            StatusMessageText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#EF4444"));
            StatusMessageText.IsVisible = true;
        }
    }

    /// <summary>
    /// Only swaps the panels; nothing is deactivated until the confirm button is pressed.
    /// </summary>
    private void OnDeactivateClicked(object? sender, RoutedEventArgs e)
    {
        DeactivateActionPanel.IsVisible = false;
        DeactivateConfirmationBox.IsVisible = true;
    }

    private void OnCancelDeactivateClicked(object? sender, RoutedEventArgs e)
    {
        DeactivateConfirmationBox.IsVisible = false;
        DeactivateActionPanel.IsVisible = true;
    }

    /// <summary>
    /// Calls the service to deactivate, returns the panels to their resting state and then reports
    /// the result.
    /// </summary>
    private async void OnConfirmDeactivateClicked(object? sender, RoutedEventArgs e)
    {
        ConfirmDeactivateButton.IsEnabled = false;
        try
        {
            var (success, message) = await BrariRo.Desktop.Services.LicenseService.Instance.DeactivateLicenseAsync();

            DeactivateConfirmationBox.IsVisible = false;
            DeactivateActionPanel.IsVisible = true;
            // RefreshState runs before the message is set because it does not touch the status
            // text, so the message stays visible after the cards switch.
            RefreshState();

            if (success)
            {
                StatusMessageText.Text = message;
                StatusMessageText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#10B981"));
                StatusMessageText.IsVisible = true;
            }
            else
            {
                StatusMessageText.Text = message;
                StatusMessageText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#EF4444"));
                StatusMessageText.IsVisible = true;
            }
        }
        finally
        {
            ConfirmDeactivateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens the purchase page with the system's default handler through shell execution; any
    /// failure to start it is swallowed, so the click then has no visible effect.
    /// </summary>
    private void OnPurchaseClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://store.example/product/brariro-network-analyzer",
                UseShellExecute = true
            });
        }
        catch { }
    }

    /// <summary>
    /// Opens the account portal page in the same way as the purchase link, also ignoring launch
    /// failures.
    /// </summary>
    private void OnPortalClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://store.example/index.html?tab=tab-vault",
                UseShellExecute = true
            });
        }
        catch { }
    }

    /// <summary>
    /// Closes the dialog without changing the license state; changes made through the service have
    /// already taken effect.
    /// </summary>
    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
