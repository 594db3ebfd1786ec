/*
 * Copies text to the system clipboard whenever the view model bound as DataContext requests it,
 * reaching the clipboard through the hosting top-level.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BrariRo.Desktop.ViewModels;

namespace BrariRo.Desktop.Views;

public partial class SupportEscalationView : UserControl
{
    private SupportEscalationViewModel? _vm;

    public SupportEscalationView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unhook the previous view model first, so a replaced one no longer drives this view.
        if (_vm != null)
            _vm.ClipboardCopyRequested -= OnClipboardCopyRequested;
        _vm = DataContext as SupportEscalationViewModel;
        if (_vm != null)
            _vm.ClipboardCopyRequested += OnClipboardCopyRequested;
    }

    private async void OnClipboardCopyRequested(object? sender, string text)
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            // With no top-level or clipboard available, the request is silently dropped.
            if (topLevel?.Clipboard is { } clipboard)
                await clipboard.SetTextAsync(text);
        }
        catch { }
    }
}
