/*
 * Avalonia window code-behind that builds its layout from markup and closes itself in a click
 * handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BrariRo.Desktop.ViewModels;

namespace BrariRo.Desktop.Views;

public partial class FirewallRulesManagerWindow : Window
{
    public FirewallRulesManagerWindow()
    {
        // Loads the markup-defined controls, so named controls are unavailable before this call.
        InitializeComponent();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
