using Avalonia.Controls;
using Avalonia.Interactivity;

namespace BrariRo.Desktop.Views;

/// <summary>
/// Data budgets window, opened with a DataBudgetsViewModel as its DataContext.
/// </summary>
public partial class DataBudgetsWindow : Window
{
    public DataBudgetsWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
