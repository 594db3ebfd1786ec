namespace BrariRo.Desktop.Views;

using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using BrariRo.Desktop.Converters;

public partial class MainWindow : Window
{
    private static object CreateBoolToColorConverter() => XamlBuilders.BuildBoolToColorConverter(null!);
    private static object CreateBoolToThemeIconConverter() => XamlBuilders.BuildBoolToThemeIconConverter(null!);
    private static object CreateElevatedTextConverter() => XamlBuilders.BuildElevatedTextConverter(null!);

    /// <summary>
    /// Each custom sound entry is a menu item whose header and command come from the item.
    /// </summary>
    private static IDataTemplate CreateCustomSoundItemTemplate() =>
        new FuncDataTemplate<object>((_, _) => (MenuItem)XamlBuilders.BuildMenuItemWithBindings(null!));

    private static class XamlBuilders
    {
        public static object BuildBoolToColorConverter(IServiceProvider serviceProvider)
        {
            return new BoolToColorConverter();
        }

        public static object BuildBoolToThemeIconConverter(IServiceProvider serviceProvider)
        {
            return new BoolToThemeIconConverter();
        }

        public static object BuildElevatedTextConverter(IServiceProvider serviceProvider)
        {
            return new ElevatedTextConverter();
        }

        public static object BuildMenuItemWithBindings(IServiceProvider serviceProvider)
        {
            var menuItem = new MenuItem();
            // Both bindings are attached between BeginInit and EndInit, so the item completes
            // initialization with them in place.
            menuItem.BeginInit();
            // Relative paths resolve against the item's DataContext, so each entry takes its
            // caption and action from its own data object.
            menuItem.Bind(MenuItem.HeaderProperty, new Binding("Header"));
            menuItem.Bind(MenuItem.CommandProperty, new Binding("Command"));
            menuItem.EndInit();
            return menuItem;
        }
    }
}
