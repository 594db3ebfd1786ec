/*
 * Builds a compact indicator row for a dashboard item: a 6-pixel coloured dot beside a small
 * label, both bound to the Color and Label properties of the data context the row inherits.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace BrariRo.Desktop.Views;

public partial class DashboardView : UserControl
{
    private class DashboardBuilder
    {
        public static object BuildContent(IServiceProvider services)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6d
            };

            var dot = new Ellipse
            {
                Width = 6d,
                Height = 6d,
                VerticalAlignment = VerticalAlignment.Center
            };
            var brush = new SolidColorBrush();
            // The brush is not a control and has no data context of its own, so the dot is passed
            // as the anchor for resolving Color.
            brush.Bind(SolidColorBrush.ColorProperty, new Binding("Color") { DefaultAnchor = new WeakReference(dot) });
            dot.Fill = brush;
            panel.Children.Add(dot);

            // Long labels are cut off with an ellipsis rather than wrapping onto more lines.
            var label = new TextBlock
            {
                FontSize = 11d,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            panel.Children.Add(label);

            return panel;
        }
    }
}
