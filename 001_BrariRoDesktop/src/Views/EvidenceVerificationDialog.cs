/*
 * Dialog window that closes on request or passes its storage provider to the bound view model so
 * the user can browse for a file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using BrariRo.Desktop.ViewModels;

namespace BrariRo.Desktop.Views;

public partial class EvidenceVerificationDialog : Window
{
    public EvidenceVerificationDialog()
    {
        InitializeComponent();
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void OnBrowseClicked(object? sender, RoutedEventArgs e)
    {
        // Browsing does nothing unless the DataContext is that view model.
        if (DataContext is not EvidenceVerificationViewModel vm) return;

        var topLevel = TopLevel.GetTopLevel(this);
        // Skipped quietly when no top level or storage provider is available.
        if (topLevel?.StorageProvider is not null)
        {
            await vm.BrowseFile(topLevel.StorageProvider);
        }
    }
}
