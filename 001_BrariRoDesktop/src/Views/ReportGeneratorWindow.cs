/*
 * Code-behind for a window that sets the bound ReportGeneratorViewModel's output directory from a
 * single folder chosen in the platform folder picker, and closes the window on request.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Primitives;
using BrariRo.Desktop.ViewModels;

namespace BrariRo.Desktop.Views
{
    public partial class ReportGeneratorWindow : Window
    {
        public ReportGeneratorWindow()
        {
            InitializeComponent();
        }

        private async void OnBrowseFolderClicked(object? sender, RoutedEventArgs e)
        {
            // Without a ReportGeneratorViewModel as DataContext the click does nothing and no
            // picker opens.
            if (DataContext is ReportGeneratorViewModel vm)
            {
                var folderPicker = new FolderPickerOpenOptions
                {
                    Title = "Select Reports Output Folder",
                    AllowMultiple = false
                };

                var result = await StorageProvider.OpenFolderPickerAsync(folderPicker);
                // If no folder was chosen the list is empty and the current directory is kept.
                if (result.Count > 0)
                {
                    // LocalPath turns the picker's URI into a file-system path string.
                    vm.OutputDirectory = result[0].Path.LocalPath;
                }
            }
        }

        private void OnCloseClicked(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
