/*
 * Forwards UI events from the connections control to its ConnectionsViewModel, ignoring them when
 * another DataContext is set, and brackets each grid sort with BeginSort and EndSort.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace BrariRo.Desktop.Views;

public partial class ConnectionsView : UserControl
{
    public ConnectionsView()
    {
        InitializeComponent();
    }

    private void OnCloseDetailClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is ViewModels.ConnectionsViewModel vm)
            vm.CloseDetail();
    }

    private void OnDataGridSorting(object? sender, Avalonia.Controls.DataGridColumnEventArgs e)
    {
        if (DataContext is not ViewModels.ConnectionsViewModel vm) return;
        vm.BeginSort();
        // EndSort is queued at Background priority, so it runs after this handler returns and the
        // grid has applied its sort.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => vm.EndSort(),
            Avalonia.Threading.DispatcherPriority.Background);
    }
}
