using Avalonia.Controls;
using Avalonia.Interactivity;

namespace BrariRo.Desktop.Views;

/// <summary>
/// Per-process DNS window, opened with a DnsIntelligenceViewModel as its DataContext.
/// </summary>
public partial class DnsIntelligenceWindow : Window
{
    public DnsIntelligenceWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
