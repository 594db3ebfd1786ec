using Avalonia.Controls;
using Avalonia.Interactivity;
using BrariRo.Desktop.ViewModels;

namespace BrariRo.Desktop.Views;

/// <summary>
/// Natural-language query bar window.
/// </summary>
public partial class NlQueryBarWindow : Window
{
    // The markup loader needs a parameterless constructor; the main window passes the view model.
    public NlQueryBarWindow()
    {
        InitializeComponent();
    }

    public NlQueryBarWindow(NlQueryBarViewModel vm) : this()
    {
        DataContext = vm;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
