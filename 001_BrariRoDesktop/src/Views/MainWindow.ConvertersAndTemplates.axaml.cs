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
    /// Each custom sound entry is a menu item whose header and command come from the item: the
    /// template draws the header inside the submenu's own item, which gets the command when it
    /// is prepared (see BuildAlertSoundMenu).
    /// </summary>
    private static IDataTemplate CreateCustomSoundItemTemplate() =>
        new FuncDataTemplate<object>((_, _) => new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayText") });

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
    }
}
