using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using BrariRo.Desktop.Services;

namespace BrariRo.Desktop.Views;

/// <summary>
/// DashboardView backend logic.
/// </summary>
public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        // Loads the markup; its bindings resolve against whatever DataContext this control is
        // given.
        InitializeComponent();
    }
}
