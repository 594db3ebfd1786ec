using Avalonia.Controls;
using BrariRo.Desktop.ViewModels;

namespace BrariRo.Desktop.Views;

/// <summary>
/// Natural-language query bar window. Its markup is not written yet.
/// </summary>
public partial class NlQueryBarWindow : Window
{
    public NlQueryBarWindow(NlQueryBarViewModel vm)
    {
        DataContext = vm;
    }
}
