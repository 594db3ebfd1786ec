/*
 * Builds in code the card shown for each theme in the theme manager's list. The card is a bordered
 * grid: the left column shows the theme's name, badge, author, description and a row of color
 * swatches, and the right column holds action buttons. ThemeItemTemplate gets a fresh card from
 * BuildThemeItem for each item. Texts, brushes and visibility bind to the item's DataContext,
 * while each button reaches a command on the window's DataContext through WindowCommand and passes
 * the item itself as its parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using BrariRo.Desktop.ViewModels;

namespace BrariRo.Desktop.Views;

public partial class ThemeManagerWindow : Window
{
    /// <summary>
    /// Both template arguments are ignored and each call builds a new control tree; the item only
    /// arrives later as the card's inherited DataContext, which is what the relative bindings below
    /// resolve against.
    /// </summary>
    public IDataTemplate ThemeItemTemplate => new FuncDataTemplate<object>((_, _) => BuildThemeItem());

    /// <summary>
    /// Gives null when the key isn't found or the resource isn't an IValueConverter, in which case
    /// the binding it is put on has no converter.
    /// </summary>
    private IValueConverter? FindConverter(string key) => this.FindResource(key) as IValueConverter;

    /// <summary>
    /// Finds the nearest Window ancestor and reads a path under its DataContext, so a card whose
    /// own DataContext is a theme item can still reach window-level commands; for example
    /// "ApplyThemeCommand" becomes "DataContext.ApplyThemeCommand".
    /// </summary>
    private static Binding WindowCommand(string path) => new Binding("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
    };

    private Control BuildThemeItem()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(6)
        };
        // Resource observables follow the key rather than copying the brush once, so background
        // and border pick up a new value when the resource changes.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("AppCardAltBackgroundBrush"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("BrandAccentBrush"));
        // Border thickness depends on the item's IsActive flag through the converter, which is how
        // the active theme's card is marked.
        card.Bind(Border.BorderThicknessProperty, new Binding("IsActive") { Converter = FindConverter("ActiveToBorderThicknessConverter") });

        // The star column takes the remaining width so the description can wrap, while the Auto
        // column keeps the buttons at their natural size.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        card.Child = grid;

        // Theme details
        var details = new StackPanel { Spacing = 6 };
        Grid.SetColumn(details, 0);
        grid.Children.Add(details);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        details.Children.Add(header);

        var name = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(name);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("AppBackgroundBrush"));
        var badgeText = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            Opacity = 0.7
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        badge.Child = badgeText;
        header.Children.Add(badge);

        var author = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        // StringFormat wraps the author value, so an Author of "X" renders as "by X".
        author.Bind(TextBlock.TextProperty, new Binding("Author") { StringFormat = "by {0}" });
        header.Children.Add(author);

        var description = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        details.Children.Add(description);

        // Palette preview
        var palette = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 2, 0, 0)
        };
        details.Children.Add(palette);

        palette.Children.Add(new TextBlock
        {
            Text = "Palette:",
            FontSize = 10,
            Opacity = 0.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        });

        // The local function adds to the captured palette panel; each swatch's background binds to
        // the item property named by path, while its tooltip is fixed text.
        void AddSwatch(string path, string tip)
        {
            var swatch = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(3)
            };
            swatch.Bind(Border.BackgroundProperty, new Binding(path));
            ToolTip.SetTip(swatch, tip);
            palette.Children.Add(swatch);
        }

        AddSwatch("BackgroundBrush", "Canvas Background");
        AddSwatch("CardBrush", "Card Surface");
        AddSwatch("SurfaceBrush", "Sub-Surface / Hover");
        AddSwatch("AccentBrush", "Accent Color");
        AddSwatch("DownloadBrush", "Download Telemetry");
        AddSwatch("UploadBrush", "Upload Telemetry");
        AddSwatch("CpuBrush", "CPU Telemetry");
        AddSwatch("MemoryBrush", "Memory Telemetry");
        AddSwatch("GpuBrush", "GPU Telemetry");

        // Actions
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        var applyButton = new Button
        {
            Padding = new Thickness(12, 6, 12, 6),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        // The empty Binding on CommandParameter yields the card's own DataContext, so the command
        // receives the theme item the button belongs to; the other buttons repeat this pattern.
        applyButton.Bind(Button.CommandProperty, WindowCommand("ApplyThemeCommand"));
        applyButton.Bind(Button.CommandParameterProperty, new Binding());
        var applyText = new TextBlock();
        // Button text is chosen from IsActive by the converter, so the same button reads
        // differently for the active theme.
        applyText.Bind(TextBlock.TextProperty, new Binding("IsActive") { Converter = FindConverter("ActiveToButtonTextConverter") });
        applyButton.Content = applyText;
        actions.Children.Add(applyButton);

        var editButton = new Button
        {
            Padding = new Thickness(8, 6, 8, 6),
            FontSize = 11
        };
        editButton.Bind(Button.CommandProperty, WindowCommand("EditCustomThemeCommand"));
        editButton.Bind(Button.CommandParameterProperty, new Binding());
        // The "!" prefix negates IsBuiltIn, so Edit shows only for themes that aren't built in;
        // the Clone button below has no such binding and shows for every theme.
        editButton.Bind(Visual.IsVisibleProperty, new Binding("!IsBuiltIn"));
        ToolTip.SetTip(editButton, "Edit this custom theme");
        var editContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        editContent.Children.Add(new TextBlock { Text = "✏\uFE0F" });
        editContent.Children.Add(new TextBlock { Text = "Edit [Pro]" });
        editButton.Content = editContent;
        actions.Children.Add(editButton);

        var cloneButton = new Button
        {
            Padding = new Thickness(8, 6, 8, 6),
            FontSize = 11
        };
        cloneButton.Bind(Button.CommandProperty, WindowCommand("CloneAndEditCommand"));
        cloneButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(cloneButton, "Clone as custom theme and customize");
        var cloneContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        cloneContent.Children.Add(new TextBlock { Text = "📋" });
        cloneContent.Children.Add(new TextBlock { Text = "Clone & Edit [Pro]" });
        cloneButton.Content = cloneContent;
        actions.Children.Add(cloneButton);

        var deleteButton = new Button
        {
            Padding = new Thickness(8, 6, 8, 6),
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFFEF4444))
        };
        deleteButton.Bind(Button.CommandProperty, WindowCommand("DeleteThemeCommand"));
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());
        // Delete uses the same negated binding as Edit, so built-in themes never show a delete
        // button.
        deleteButton.Bind(Visual.IsVisibleProperty, new Binding("!IsBuiltIn"));
        ToolTip.SetTip(deleteButton, "Delete custom theme");
        deleteButton.Content = new TextBlock { Text = "🗑\uFE0F" };
        actions.Children.Add(deleteButton);

        // Only the outer Border is returned; everything else hangs beneath it through Child and
        // Children.
        return card;
    }
}
