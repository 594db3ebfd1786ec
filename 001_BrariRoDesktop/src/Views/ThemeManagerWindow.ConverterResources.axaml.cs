#pragma warning disable 414

#pragma warning disable 649

#pragma warning disable 1591

#pragma warning disable 8618

#pragma warning disable CS8305

#pragma warning disable CS1701  // ignore warnings about assembly mismatches

#pragma warning disable CS0105 // ignore warnings about redundant using directives in case of using them in the XAML file


#nullable disable annotations

namespace BrariRo.Desktop.Views;

public partial class ThemeManagerWindow: global::Avalonia.Controls.Window
{
    private void AddConverterResources()
    {
        Resources["ActiveToBorderThicknessConverter"] = new global::BrariRo.Desktop.Converters.ActiveToBorderThicknessConverter();
        Resources["ActiveToButtonTextConverter"] = new global::BrariRo.Desktop.Converters.ActiveToButtonTextConverter();
    }
}
