/*
 * Avalonia window code-behind that loads its markup and closes itself when its close handler runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace BrariRo.Desktop.Views;

public partial class RecentlyExitedProcessesWindow : Window
{
    public RecentlyExitedProcessesWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
