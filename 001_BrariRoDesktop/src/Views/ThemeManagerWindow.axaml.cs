/*
 * Lets the user pick one JSON theme file and hands its local path to the shared ThemeService for
 * import, reporting the outcome through the view model's StatusMessage. The import handler does
 * anything only when DataContext is a ThemeManagerViewModel, and it reloads that view model's
 * theme list after a successful import.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System;
using System.Linq;
using System.IO;
using BrariRo.Desktop.ViewModels;
using BrariRo.Desktop.Services;

namespace BrariRo.Desktop.Views;

public partial class ThemeManagerWindow : Window
{
    public ThemeManagerWindow()
    {
        InitializeComponent();
        AddConverterResources();
    }

    private async void OnImportThemeClicked(object? sender, RoutedEventArgs e)
    {
        // Without this view model there is nowhere to show status, so the click is ignored.
        if (DataContext is not ThemeManagerViewModel vm) return;

        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select BrariRo Theme JSON",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Theme JSON (*.json)")
                    {
                        Patterns = new[] { "*.json" }
                    }
                }
            });

            // Cancelling the picker gives no file, so nothing changes and the status message stays
            // as it was.
            var file = files.FirstOrDefault();
            if (file != null)
            {
                var path = file.Path.LocalPath;
                // Failure comes back as false plus an error text, while exceptions from the picker
                // or import fall to the catch below.
                if (ThemeService.Instance.ImportTheme(path, out var error))
                {
                    // Reloading before setting the status lets the list include the new theme.
                    vm.LoadThemes();
                    vm.StatusMessage = $"Imported and applied theme: {Path.GetFileName(path)}";
                }
                else
                {
                    vm.StatusMessage = $"Import failed: {error}";
                }
            }
        }
        catch (Exception ex)
        {
            vm.StatusMessage = $"Import error: {ex.Message}";
        }
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
