/*
 * Builds, in code, the card that shows one anomaly entry: a bordered panel with a header row
 * (trigger badge, timestamp, z-score badge), then process name, binary path, rate and destination
 * lines, and two action buttons. Every data field and both button commands come from relative
 * bindings, so the card shows nothing until it receives or inherits a DataContext exposing those
 * property names. Card brushes come from theme resources, while the badges and buttons use fixed
 * colors. Each call returns a new, independent control tree.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BrariRo.Desktop.Models;
using BrariRo.Desktop.Services;
using BrariRo.Desktop.ViewModels;

namespace BrariRo.Desktop.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Static because it uses no instance members, so any number of cards can be created, one per
    /// anomaly item.
    /// </summary>
    private static Control BuildAnomalyCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 10),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10, 12, 10),
            BorderThickness = new Thickness(1)
        };
        // GetResourceObservable resolves the key again whenever the control's resource lookup
        // changes, such as when it is attached to the tree or the theme switches. This lets the
        // card follow light and dark themes instead of keeping the brush found at build time.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("SystemControlBackgroundAltMediumLowBrush"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("SystemControlForegroundBaseLowBrush"));

        var content = new StackPanel { Spacing = 6 };
        card.Child = content;

        // Auto,*,Auto keeps both badges at their natural width on the outer edges and gives the
        // timestamp the space between them.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        content.Children.Add(header);

        // Badge text is fixed black because the badge background comes from the bound
        // TriggerColor, which varies per item.
        var triggerText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF000000),
            FontSize = 10,
            FontWeight = FontWeight.Bold
        };
        triggerText.Bind(TextBlock.TextProperty, new Binding("TriggerDisplayName"));
        var triggerBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Child = triggerText
        };
        // TriggerColor must supply something Background accepts, such as a brush; if the binding
        // does not resolve, the badge has no background behind its text.
        triggerBadge.Bind(Border.BackgroundProperty, new Binding("TriggerColor"));
        Grid.SetColumn(triggerBadge, 0);
        header.Children.Add(triggerBadge);

        var timeText = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.7,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        timeText.Bind(TextBlock.TextProperty, new Binding("FormattedTime"));
        Grid.SetColumn(timeText, 1);
        header.Children.Add(timeText);

        var zScoreText = new TextBlock
        {
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(0xFFF59E0B),
            FontWeight = FontWeight.Bold
        };
        // F1 rounds to one decimal place, so an AnomalyScore of 3.46 shows as z=3.5. This badge's
        // colors are fixed and do not follow the theme.
        zScoreText.Bind(TextBlock.TextProperty, new Binding("AnomalyScore") { StringFormat = "z={0:F1}" });
        var zScoreBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF261A00),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Child = zScoreText
        };
        Grid.SetColumn(zScoreBadge, 2);
        header.Children.Add(zScoreBadge);

        var titleStack = new StackPanel { Spacing = 2 };
        content.Children.Add(titleStack);

        var titleText = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("ProcessName"));
        titleStack.Children.Add(titleText);

        var pathText = new TextBlock
        {
            FontSize = 10,
            Opacity = 0.5,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        pathText.Bind(TextBlock.TextProperty, new Binding("BinaryPath"));
        // The tooltip is bound to the same path so that the full value cut off by the ellipsis can
        // still be read.
        pathText.Bind(ToolTip.TipProperty, new Binding("BinaryPath"));
        titleStack.Children.Add(pathText);

        var detailText = new TextBlock
        {
            FontSize = 10.5,
            Opacity = 0.85
        };
        detailText.Bind(TextBlock.TextProperty, new Binding("RateSummary"));
        content.Children.Add(detailText);

        var destinationsText = new TextBlock
        {
            FontSize = 10,
            Opacity = 0.6,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // StringFormat adds the prefix only to the visible line; the tooltip below shows the raw
        // summary.
        destinationsText.Bind(TextBlock.TextProperty, new Binding("DestinationsSummary") { StringFormat = "Dests: {0}" });
        destinationsText.Bind(ToolTip.TipProperty, new Binding("DestinationsSummary"));
        content.Children.Add(destinationsText);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 0, 0)
        };
        content.Children.Add(actions);

        var jumpContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        jumpContent.Children.Add(new TextBlock
        {
            Text = "▶",
            FontSize = 9,
            VerticalAlignment = VerticalAlignment.Center
        });
        jumpContent.Children.Add(new TextBlock
        {
            Text = "Jump to Clip",
            VerticalAlignment = VerticalAlignment.Center
        });

        var jumpButton = new Button
        {
            Padding = new Thickness(8, 4, 8, 4),
            FontSize = 11,
            Background = new ImmutableSolidColorBrush(0xFF2563EB),
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            CornerRadius = new CornerRadius(4),
            Content = jumpContent
        };
        // The seek happens inside the bound command, not in this method; the button takes its
        // enabled state from the command's CanExecute.
        jumpButton.Bind(Button.CommandProperty, new Binding("JumpToClipCommand"));
        ToolTip.SetTip(jumpButton, "Seek timeline directly to this anomaly frame");
        actions.Children.Add(jumpButton);

        var exportButton = new Button
        {
            Padding = new Thickness(8, 4, 8, 4),
            FontSize = 11,
            Background = new ImmutableSolidColorBrush(0xFF374151),
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            CornerRadius = new CornerRadius(4),
            Content = new TextBlock { Text = "Export .lwfx" }
        };
        // Export likewise relies only on the bound ExportClipCommand; the card itself writes
        // no file.
        exportButton.Bind(Button.CommandProperty, new Binding("ExportClipCommand"));
        ToolTip.SetTip(exportButton, "Export signed forensic evidence (.lwfx)");
        actions.Children.Add(exportButton);

        // DataContext is left unset on the returned Border, so the caller supplies it or it is
        // inherited from the container.
        return card;
    }
}
