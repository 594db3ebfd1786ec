/*
 * Avalonia user control that only loads its markup layout when constructed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BrariRo.Desktop.ViewModels;

namespace BrariRo.Desktop.Views
{
    public partial class ProcessTreeView : UserControl
    {
        public ProcessTreeView()
        {
            // Named child controls exist only after this call.
            InitializeComponent();
        }
    }
}
