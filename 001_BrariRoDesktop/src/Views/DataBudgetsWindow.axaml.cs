using Avalonia.Controls;

namespace BrariRo.Desktop.Views;

/// <summary>
/// Data budgets window, opened with a DataBudgetsViewModel as its DataContext. Its markup is not
/// written yet.
/// </summary>
public partial class DataBudgetsWindow : Window
{
}
