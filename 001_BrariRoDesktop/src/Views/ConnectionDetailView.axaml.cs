/*
 * Avalonia control code-behind that loads its markup and forwards a map click to its view model.
 */
using Avalonia.Controls;

namespace BrariRo.Desktop.Views;

public partial class ConnectionDetailView : UserControl
{
    public ConnectionDetailView()
    {
        InitializeComponent();
    }

    private void OnViewMapClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The click does nothing unless DataContext holds this view model type.
        if (DataContext is ViewModels.ConnectionDetailViewModel vm)
            vm.OpenMap();
    }
}
