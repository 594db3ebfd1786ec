using Avalonia;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace BrariRo.Desktop.Converters;

/// <summary>Connection indicator: green while connected to the service, red otherwise.</summary>
public sealed class BoolToColorConverter() : FuncValueConverter<bool, IBrush>(connected =>
    new SolidColorBrush(Color.Parse(connected ? "#10B981" : "#EF4444")));

/// <summary>Theme toggle glyph: a sun while dark (click for light), a moon while light.</summary>
public sealed class BoolToThemeIconConverter() : FuncValueConverter<bool, string>(isDark => isDark ? "☀️" : "🌙");

/// <summary>Status-bar text for whether the service runs with administrator rights.</summary>
public sealed class ElevatedTextConverter() : FuncValueConverter<bool, string>(elevated =>
    elevated ? "🛡️ Elevated" : "⚠️ Not elevated (limited telemetry)");

/// <summary>Only the active theme's card shows its accent border.</summary>
public sealed class ActiveToBorderThicknessConverter() : FuncValueConverter<bool, Thickness>(active =>
    new Thickness(active ? 2 : 0));

/// <summary>The apply button of the active theme reads as its state.</summary>
public sealed class ActiveToButtonTextConverter() : FuncValueConverter<bool, string>(active => active ? "✓ Active" : "Apply");

/// <summary>A colour given as hex text, for a brush's Color.</summary>
public sealed class HexToColorConverter() : FuncValueConverter<string, Color>(hex => Color.Parse(hex));

/// <summary>
/// A radio button of a group bound to one value: checked while the value equals its parameter;
/// checking it sets the value to its parameter.
/// </summary>
public sealed class EqualsParameterConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => Equals(value, parameter);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? parameter : BindingOperations.DoNothing;
}
