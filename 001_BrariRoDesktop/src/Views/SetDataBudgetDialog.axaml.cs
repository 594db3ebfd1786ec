using Avalonia.Controls;
using Avalonia.Interactivity;
using BrariRo.Desktop.ViewModels;

namespace BrariRo.Desktop.Views
{
    /// <summary>
    /// Set Data Budget dialog with proper DataContext binding (v3.0)
    /// </summary>
    public partial class SetDataBudgetDialog : Window
    {
        /// <summary>
        /// DataContext is not set here; the caller must supply a SetDataBudgetViewModel, since
        /// compiled bindings expect that type.
        /// </summary>
        public SetDataBudgetDialog()
        {
            // Must run first: it loads the XAML, so no named control exists before this call.
            InitializeComponent();
        }
    }
}
