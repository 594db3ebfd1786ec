/*
 * Dialog window whose Cancel button closes it and whose Export button passes the hosting top
 * level's storage provider to the bound ExportEvidenceViewModel's ExportToFile method.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BrariRo.Desktop.ViewModels;

namespace BrariRo.Desktop.Views;

public partial class ExportEvidenceDialog : Window
{
    public ExportEvidenceDialog() => InitializeComponent();

    private void OnCancelClicked(object? sender, RoutedEventArgs e) => Close();

    private async void OnExportClicked(object? sender, RoutedEventArgs e)
    {
        // With no matching data context or no storage provider, the click does nothing.
        if (DataContext is not ExportEvidenceViewModel vm) return;
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is not null)
        {
            await vm.ExportToFile(topLevel.StorageProvider);
        }
    }
}
