/*
 * Loads the window icon, gives the window to any MainWindowViewModel set as its data context, and
 * applies the active theme after loading.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BrariRo.Desktop.ViewModels;
using BrariRo.Desktop.Services;

namespace BrariRo.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // A failed icon load is swallowed, so the window still opens.
        try
        {
            using var stream = Avalonia.Platform.AssetLoader.Open(
                new Uri("avares://BrariRo/Assets/brariro.ico"));
            Icon = new Avalonia.Controls.WindowIcon(stream);
        }
        catch { /* icon fallback — non-fatal */ }
        // Runs on each DataContext change, so a replacement view model also gets this window.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
                vm.SetOwnerWindow(this);
        };
        Loaded += (_, _) =>
        {
            // Re-applies the current theme rather than changing it.
            ThemeService.Instance.ApplyTheme(ThemeService.Instance.ActiveTheme);
        };
    }
    // Toggle dark/light manually.
    private void OnThemeToggleClicked(object? sender, RoutedEventArgs e)
    {
        ThemeService.Instance.Toggle();
    }
}
