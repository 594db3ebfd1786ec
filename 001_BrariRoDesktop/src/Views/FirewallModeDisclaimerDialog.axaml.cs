/*
 * Records the user's confirm or cancel choice in Confirmed and closes the window, passing the same
 * boolean as the dialog result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace BrariRo.Desktop.Views;

public partial class FirewallModeDisclaimerDialog : Window
{
    /// <summary>
    /// Stays false when the window is closed without either button.
    /// </summary>
    public bool Confirmed { get; private set; }

    public FirewallModeDisclaimerDialog()
    {
        InitializeComponent();
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        Confirmed = true;
        Close(true);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Close(false);
    }
}
