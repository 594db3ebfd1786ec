/*
 * Builds the main window's whole interface in code: window settings, shared converter resources,
 * keyboard shortcuts and a DockPanel holding a header, a menu, a status bar and a tab area. Every
 * dynamic value binds by property name to the window's DataContext, so the view model supplies the
 * text, flags and commands. Colours come through BindResource, which keeps following resource
 * changes rather than copying a brush once. InitializeComponent has to register the converters
 * before it calls the builder methods, because those methods index Resources directly. The header
 * button and the View menu item share one theme-toggle click handler.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Threading;
using BrariRo.Desktop.ViewModels;

namespace BrariRo.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sets up the window and then builds its content. The three converters go into Resources
    /// first, because BuildHeaderBar and BuildStatusBar look them up by key and the lookup would
    /// fail if they were missing. Children are added to the DockPanel in docking order. The header
    /// docks at the top and the menu docks under it. The status bar docks at the bottom, and the
    /// tabs go in last so they fill the space that remains.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "BrariRo";
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://BrariRo/Assets/brariro.ico")));
        Width = 1200;
        Height = 760;
        MinWidth = 900;
        MinHeight = 600;
        BindResource(this, BackgroundProperty, "AppBackgroundBrush");

        Resources.Add("BoolToColor", CreateBoolToColorConverter());
        Resources.Add("BoolToThemeIcon", CreateBoolToThemeIconConverter());
        Resources.Add("ElevatedText", CreateElevatedTextConverter());

        AddKeyBinding("Ctrl+F", "ShowFirewallRulesManagerCommand");
        AddKeyBinding("Ctrl+T", "ShowThemeManagerCommand");
        AddKeyBinding("Ctrl+Shift+D", "LaunchDoctorCommand");
        AddKeyBinding("Ctrl+Shift+S", "ShowSupportCommand");
        AddKeyBinding("Ctrl+Shift+L", "ShowLicenseCommand");
        AddKeyBinding("Ctrl+Shift+E", "ShowRecentlyExitedProcessesCommand");
        AddKeyBinding("Ctrl+Shift+X", "ShowExportEvidenceDialogCommand");
        AddKeyBinding("Ctrl+Shift+V", "ShowEvidenceVerificationDialogCommand");
        AddKeyBinding("Ctrl+Shift+B", "ShowDataBudgetsManagerCommand");
        AddKeyBinding("Ctrl+Shift+N", "ShowDnsIntelligenceCommand");
        AddKeyBinding("Ctrl+K", "ShowNlQueryBarCommand");
        AddKeyBinding("Ctrl+R", "ShowReportsCommand");

        var root = new DockPanel();
        root.Children.Add(BuildHeaderBar());
        root.Children.Add(BuildMainMenu());
        root.Children.Add(BuildStatusBar());
        root.Children.Add(BuildTabs());
        Content = root;
    }

    private Control BuildHeaderBar()
    {
        // The header is a top-docked card whose background follows the theme's card brush.
        var header = new Border { Padding = new Thickness(16, 8, 16, 8) };
        DockPanel.SetDock(header, Dock.Top);
        BindResource(header, Border.BackgroundProperty, "AppCardBackgroundBrush");

        // Column 0 holds the brand, the star column 1 holds the centred connection status, and the
        // two Auto columns hold the theme toggle and the throughput figures. Only column 1 grows
        // or shrinks when the window is resized.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        header.Child = grid;

        // Brand, version and update badge
        var brand = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(brand, 0);

        var logo = new TextBlock { Text = "⬡", FontSize = 20 };
        BindResource(logo, TextBlock.ForegroundProperty, "SystemAccentColorBrush");
        brand.Children.Add(logo);

        brand.Children.Add(new TextBlock
        {
            Text = "BrariRo",
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });

        var version = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0)
        };
        version.Bind(TextBlock.TextProperty, new Binding("AppVersion"));
        brand.Children.Add(version);

        // The colours are ARGB. 0x1A00FF9D is the green at alpha 0x1A (26/255, about 10 %) for the
        // fill, and 0x4D (77/255, about 30 %) gives the border. These fixed brushes do not change
        // with the theme.
        var updateButton = new Button
        {
            Background = new ImmutableSolidColorBrush(0x1A00FF9Du),
            BorderBrush = new ImmutableSolidColorBrush(0x4D00FF9Du),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        updateButton.Bind(Button.CommandProperty, new Binding("ShowUpdateDialogCommand"));
        // The badge is hidden unless IsUpdateAvailable is true. The same command is also reachable
        // from the BrariRo menu.
        updateButton.Bind(IsVisibleProperty, new Binding("IsUpdateAvailable"));
        ToolTip.SetTip(updateButton, "Tactical update available. Click to review, download, and install.");

        var updateContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        updateContent.Children.Add(new TextBlock
        {
            Text = "⚡",
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(0xFF00FF9Du),
            FontWeight = FontWeight.Bold
        });
        // The badge label is a separate TextBlock so UpdatePillText can change it while the glyph
        // beside it stays fixed.
        var updateText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF00FF9Du),
            LetterSpacing = 0.5
        };
        updateText.Bind(TextBlock.TextProperty, new Binding("UpdatePillText"));
        updateContent.Children.Add(updateText);
        updateButton.Content = updateContent;
        brand.Children.Add(updateButton);
        grid.Children.Add(brand);

        // Connection status
        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(status, 1);

        var indicator = new Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The converter comes from this window's Resources, which is why the converters must be
        // registered before this method runs.
        indicator.Bind(Shape.FillProperty, new Binding("IsConnected")
        {
            Converter = (IValueConverter)Resources["BoolToColor"]!
        });
        status.Children.Add(indicator);

        var statusText = new TextBlock
        {
            FontSize = 12,
            Opacity = 0.75,
            VerticalAlignment = VerticalAlignment.Center
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        status.Children.Add(statusText);
        grid.Children.Add(status);

        // Theme toggle
        var themeButton = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 0, 4, 0)
        };
        Grid.SetColumn(themeButton, 2);
        // The toggle uses a Click handler instead of a command binding. The View menu's Toggle item
        // shares the same handler, so both paths behave alike.
        themeButton.Click += OnThemeToggleClicked;
        ToolTip.SetTip(themeButton, "Toggle light / dark theme");
        var themeIcon = new TextBlock { FontSize = 16 };
        // The converter picks the glyph from IsDark.
        themeIcon.Bind(TextBlock.TextProperty, new Binding("IsDark")
        {
            Converter = (IValueConverter)Resources["BoolToThemeIcon"]!
        });
        themeButton.Content = themeIcon;
        grid.Children.Add(themeButton);

        // Throughput
        var throughput = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(throughput, 3);
        // Each rate display binds to a nested path under Dashboard, so Dashboard must be reachable
        // from the window's DataContext for a value to appear.
        throughput.Children.Add(CreateRateDisplay("↓", "Dashboard.DownloadRate", "BrandBlueBrush"));
        throughput.Children.Add(CreateRateDisplay("↑", "Dashboard.UploadRate", "BrandOrangeBrush"));

        var unitButton = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Padding = new Thickness(4, 2, 4, 2)
        };
        unitButton.Bind(Button.CommandProperty, new Binding("ToggleUnitCommand"));
        // The tooltip only describes the button. The unit switch itself happens in
        // ToggleUnitCommand, and UnitLabel shows the result.
        ToolTip.SetTip(unitButton, "Switch between MB/s and Mbps");
        var unitText = new TextBlock { FontSize = 10, Opacity = 0.5 };
        unitText.Bind(TextBlock.TextProperty, new Binding("UnitLabel"));
        unitButton.Content = unitText;
        throughput.Children.Add(unitButton);
        grid.Children.Add(throughput);

        return header;
    }

    /// <summary>
    /// Builds an arrow and a rate text that both use the same theme brush key, so a download or
    /// upload pair always shares one colour. ratePath is resolved against the DataContext the panel
    /// inherits.
    /// </summary>
    private static Control CreateRateDisplay(string arrow, string ratePath, string brushKey)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

        var arrowText = new TextBlock { Text = arrow, FontWeight = FontWeight.Bold };
        BindResource(arrowText, TextBlock.ForegroundProperty, brushKey);
        panel.Children.Add(arrowText);

        var rateText = new TextBlock { FontSize = 12 };
        rateText.Bind(TextBlock.TextProperty, new Binding(ratePath));
        BindResource(rateText, TextBlock.ForegroundProperty, brushKey);
        panel.Children.Add(rateText);

        return panel;
    }

    private Control BuildMainMenu()
    {
        // The menu is also docked at the top. Because it is added after the header, it sits
        // directly below it.
        var menu = new Menu { Padding = new Thickness(4, 2, 4, 2) };
        DockPanel.SetDock(menu, Dock.Top);
        BindResource(menu, BackgroundProperty, "AppCardAltBackgroundBrush");

        // Application menu
        var appMenu = new MenuItem { Header = "_BrariRo" };
        // InputGesture only shows the shortcut text beside the item. The window-level KeyBindings
        // do the actual key handling. Only this item and the license item also register a HotKey.
        appMenu.Items.Add(CreateCommandItem("💬 _Natural-Language DVR Query…", "ShowNlQueryBarCommand", "Ctrl+K", "Ctrl+K"));
        appMenu.Items.Add(CreateCommandItem("📊 _Data Budgets & Tethering Guardian…", "ShowDataBudgetsManagerCommand", "Ctrl+Shift+B"));
        appMenu.Items.Add(CreateCommandItem("🌐 _Per-Process DNS Intelligence…", "ShowDnsIntelligenceCommand", "Ctrl+Shift+N"));
        appMenu.Items.Add(CreateCommandItem("👻 _Ephemeral Process Forensics…", "ShowRecentlyExitedProcessesCommand", "Ctrl+Shift+E"));
        appMenu.Items.Add(CreateCommandItem("🔏 _Export Signed Forensic Evidence (.lwfx)…", "ShowExportEvidenceDialogCommand", "Ctrl+Shift+X"));
        // U+FE0F after the shield asks for the emoji form of the glyph. An underscore in a header
        // marks the access key letter.
        appMenu.Items.Add(CreateCommandItem("🛡\uFE0F _Verify Forensic Evidence (.lwfx)…", "ShowEvidenceVerificationDialogCommand", "Ctrl+Shift+V"));
        appMenu.Items.Add(CreateCommandItem("🩺 _LucidDoc Diagnostics…", "LaunchDoctorCommand", "Ctrl+Shift+D"));
        appMenu.Items.Add(CreateCommandItem("🛡\uFE0F _Support Hub…", "ShowSupportCommand", "Ctrl+Shift+S"));
        appMenu.Items.Add(CreateCommandItem("🔑 _License & Device Activation…", "ShowLicenseCommand", "Ctrl+Shift+L", "Ctrl+Shift+L"));
        appMenu.Items.Add(new Separator());
        appMenu.Items.Add(CreateCommandItem("🔄 Check for _Updates…", "ShowUpdateDialogCommand"));
        appMenu.Items.Add(new Separator());
        appMenu.Items.Add(CreateCommandItem("_About BrariRo…", "ShowAboutCommand"));
        appMenu.Items.Add(CreateCommandItem("_Help", "OpenHelpCommand"));
        menu.Items.Add(appMenu);

        // Firewall menu
        var firewallMenu = new MenuItem { Header = "_Firewall" };

        // The policy items are leaves of a submenu, so choosing one runs the command with its
        // parameter.
        var policyMenu = new MenuItem { Header = "Default Filtering Policy" };
        // Both policy items share SetDefaultBehaviorCommand. The string CommandParameter is what
        // tells the two apart.
        var permissive = CreateCommandItem("○ Permissive (Allow by Default)", "SetDefaultBehaviorCommand");
        permissive.CommandParameter = "Permissive";
        policyMenu.Items.Add(permissive);
        var interactive = CreateCommandItem("● Interactive (Block by Default & Alert…) [Pro]", "SetDefaultBehaviorCommand");
        interactive.CommandParameter = "Interactive";
        policyMenu.Items.Add(interactive);
        firewallMenu.Items.Add(policyMenu);

        firewallMenu.Items.Add(CreateCommandItem("🛡\uFE0F _Firewall Rules & Policies Manager…", "ShowFirewallRulesManagerCommand", "Ctrl+F"));
        firewallMenu.Items.Add(CreateCommandItem("📊 _Data Budgets & Tethering Guardian…", "ShowDataBudgetsManagerCommand", "Ctrl+Shift+B"));
        firewallMenu.Items.Add(BuildAlertSoundMenu());
        firewallMenu.Items.Add(new Separator());
        // Each emergency mode is sent as a string parameter to SetFirewallModeCommand. The colored
        // dot is a fixed brush, so it does not change with the theme.
        firewallMenu.Items.Add(CreatePanicModeItem("KillAll", 0xFFFF4444u, "Kill All"));
        firewallMenu.Items.Add(CreatePanicModeItem("AllowAll", 0xFFFF8C00u, "Allow All"));
        firewallMenu.Items.Add(CreatePanicModeItem("KillAllExternal", 0xFFFFD700u, "Kill All External"));
        firewallMenu.Items.Add(new Separator());
        firewallMenu.Items.Add(CreatePanicModeItem("Normal", 0xFF4CAF50u, "Normal (Restore)"));
        menu.Items.Add(firewallMenu);

        // View menu
        var viewMenu = new MenuItem { Header = "_View" };
        viewMenu.Items.Add(CreateCommandItem("🎨 _Themes & Palettes…", "ShowThemeManagerCommand", "Ctrl+T"));
        var toggleTheme = new MenuItem { Header = "🌓 _Toggle Dark / Light" };
        toggleTheme.Click += OnThemeToggleClicked;
        viewMenu.Items.Add(toggleTheme);
        viewMenu.Items.Add(new Separator());
        viewMenu.Items.Add(CreateCommandItem("⇄ _Unit: MB/s ↔ Mbps", "ToggleUnitCommand"));
        menu.Items.Add(viewMenu);

        // Reports menu
        var reportsMenu = new MenuItem { Header = "_Reports" };
        reportsMenu.Items.Add(CreateCommandItem("📊 _Generate Report…", "ShowReportsCommand", "Ctrl+R"));
        reportsMenu.Items.Add(new Separator());
        reportsMenu.Items.Add(CreateCommandItem("📁 _Open Reports Folder", "OpenReportsFolderCommand"));
        menu.Items.Add(reportsMenu);

        return menu;
    }

    /// <summary>
    /// Builds the alert-sound submenu from four parts: a disabled status line, the built-in sounds,
    /// a list of custom sounds generated from data, and folder, add and preview actions.
    /// </summary>
    private MenuItem BuildAlertSoundMenu()
    {
        var soundMenu = new MenuItem { Header = "🔔 Alert Notification Sound" };

        var activeHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var bullet = new TextBlock { Text = "●", VerticalAlignment = VerticalAlignment.Center };
        BindResource(bullet, TextBlock.ForegroundProperty, "BrandAccentBrush");
        activeHeader.Children.Add(bullet);
        var activeText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // StringFormat wraps the name. A display name of "Deep Alert Pulse" shows as "Active: Deep
        // Alert Pulse".
        activeText.Bind(TextBlock.TextProperty, new Binding("ActiveAlertSoundDisplayName") { StringFormat = "Active: {0}" });
        BindResource(activeText, TextBlock.ForegroundProperty, "AppForegroundBrush");
        activeHeader.Children.Add(activeText);
        // IsEnabled = false turns this entry into a label that cannot be clicked.
        soundMenu.Items.Add(new MenuItem { IsEnabled = false, Header = activeHeader });

        soundMenu.Items.Add(new Separator());
        soundMenu.Items.Add(CreateAlertSoundItem("PiercingAlarm", "IsPiercingAlarmActive", "⚡ Piercing Alarm (Default)"));
        soundMenu.Items.Add(CreateAlertSoundItem("StaccatoWarning", "IsStaccatoWarningActive", "⚠\uFE0F Staccato Warning"));
        soundMenu.Items.Add(CreateAlertSoundItem("HighChime", "IsHighChimeActive", "✨ High Chime (Radar Ping)"));
        soundMenu.Items.Add(CreateAlertSoundItem("DeepPulse", "IsDeepPulseActive", "📢 Deep Alert Pulse"));
        soundMenu.Items.Add(CreateAlertSoundItem("Muted", "IsMutedActive", "🔕 Mute (Silent)"));
        soundMenu.Items.Add(new Separator());

        var customSounds = new MenuItem { Header = "🎵 Custom .WAV Sounds (Up to 5)" };
        // Menu entries are generated from the CustomSounds collection. Each generated container
        // takes one collection item as its DataContext.
        customSounds.Bind(ItemsControl.ItemsSourceProperty, new Binding("CustomSounds"));
        customSounds.ItemTemplate = CreateCustomSoundItemTemplate();
        // ContainerPrepared runs for each generated MenuItem. It binds that item's Command to the
        // SelectCommand of its own data item, so clicking an entry selects that sound without any
        // parameter.
        customSounds.ContainerPrepared += (_, e) => e.Container.Bind(MenuItem.CommandProperty, new Binding("SelectCommand"));
        soundMenu.Items.Add(customSounds);

        soundMenu.Items.Add(new Separator());
        soundMenu.Items.Add(CreateCommandItem("📁 Open Sounds Folder ↗", "OpenSoundsFolderCommand"));
        soundMenu.Items.Add(CreateCommandItem("➕ Add Custom Sound (.wav)…", "AddCustomSoundCommand"));
        soundMenu.Items.Add(new Separator());
        soundMenu.Items.Add(CreateCommandItem("▶ Preview Current Sound", "TestAlertSoundCommand"));

        return soundMenu;
    }

    /// <summary>
    /// All built-in sounds share SetAlertSoundCommand, and soundKey is passed as the parameter.
    /// selectedPath names the flag that marks this sound as active.
    /// </summary>
    private static MenuItem CreateAlertSoundItem(string soundKey, string selectedPath, string label)
    {
        var item = new MenuItem { CommandParameter = soundKey };
        item.Bind(MenuItem.CommandProperty, new Binding("SetAlertSoundCommand"));

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var check = new TextBlock { Text = "✓", FontWeight = FontWeight.Bold, Width = 14 };
        BindResource(check, TextBlock.ForegroundProperty, "BrandAccentBrush");
        // The check mark and the spacer bind to the same flag. The "!" prefix negates the spacer's
        // binding, so exactly one of them is visible. If IsMutedActive is true, the check shows
        // and the spacer hides. Both are 14 wide, so the labels stay aligned either way.
        check.Bind(IsVisibleProperty, new Binding(selectedPath));
        header.Children.Add(check);

        var spacer = new TextBlock { Text = "   ", Width = 14 };
        spacer.Bind(IsVisibleProperty, new Binding("!" + selectedPath));
        header.Children.Add(spacer);

        header.Children.Add(new TextBlock { Text = label });
        item.Header = header;
        return item;
    }

    /// <summary>
    /// Builds an emergency-mode item. The mode string goes to SetFirewallModeCommand as the
    /// parameter, and the colour is an opaque ARGB value for the dot.
    /// </summary>
    private static MenuItem CreatePanicModeItem(string mode, uint color, string label)
    {
        var item = new MenuItem { CommandParameter = mode };
        item.Bind(MenuItem.CommandProperty, new Binding("SetFirewallModeCommand"));

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = new ImmutableSolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center
        });
        header.Children.Add(new TextBlock { Text = label });
        item.Header = header;
        return item;
    }

    private Control BuildStatusBar()
    {
        // The status bar docks at the bottom and uses the same card brush as the header.
        var statusBar = new Border { Padding = new Thickness(12, 4, 12, 4) };
        DockPanel.SetDock(statusBar, Dock.Bottom);
        BindResource(statusBar, Border.BackgroundProperty, "AppCardBackgroundBrush");

        // The star column gives the general status all spare width, and the firewall and elevation
        // texts keep their natural widths on the right.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        statusBar.Child = grid;

        // This shows the same StatusText that the header shows, so one view-model value updates
        // both places.
        var statusText = CreateStatusText(0);
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        grid.Children.Add(statusText);

        var firewallText = CreateStatusText(1);
        firewallText.Margin = new Thickness(16, 0, 16, 0);
        // The text reads "Firewall: {mode}". A value of Kill All, for example, shows "Firewall:
        // Kill All".
        firewallText.Bind(TextBlock.TextProperty, new Binding("Dashboard.FirewallModeStatus") { StringFormat = "Firewall: {0}" });
        grid.Children.Add(firewallText);

        var elevatedText = CreateStatusText(2);
        // The boolean elevation flag becomes display text through the ElevatedText converter
        // registered in InitializeComponent.
        elevatedText.Bind(TextBlock.TextProperty, new Binding("Dashboard.IsElevated")
        {
            Converter = (IValueConverter)Resources["ElevatedText"]!
        });
        grid.Children.Add(elevatedText);

        return statusBar;
    }

    /// <summary>
    /// Gives every status-bar text the same small, dimmed style and places it in the given grid
    /// column.
    /// </summary>
    private static TextBlock CreateStatusText(int column)
    {
        var text = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(text, column);
        return text;
    }

    private Control BuildTabs()
    {
        // SelectedIndex is bound to ActiveTabIndex, and the indices follow the order the tabs are
        // added below: 0 Dashboard, 1 Processes, 2 Connections, 3 Support. Reordering or inserting
        // tabs changes which tab a given index selects.
        var tabs = new TabControl
        {
            Padding = new Thickness(0),
            TabStripPlacement = Dock.Top
        };
        tabs.Bind(TabControl.SelectedIndexProperty, new Binding("ActiveTabIndex"));

        tabs.Items.Add(CreateTab("📊  Dashboard", new DashboardView(), "Dashboard"));
        tabs.Items.Add(CreateTab("🔀  Processes", new ProcessTreeView(), "ProcessTree"));
        tabs.Items.Add(CreateTab("🔌  Connections", new ConnectionsView(), "Connections"));
        tabs.Items.Add(CreateTab("🛡\uFE0F  Support", new SupportEscalationView(), "SupportEscalation"));

        return tabs;
    }

    /// <summary>
    /// A binding on DataContext resolves against the context the view inherits. "Dashboard", for
    /// example, picks the Dashboard property of the window's view model and makes it the view's own
    /// DataContext.
    /// </summary>
    private static TabItem CreateTab(string header, Control view, string viewModelPath)
    {
        view.Bind(DataContextProperty, new Binding(viewModelPath));
        return new TabItem { Header = header, Content = view };
    }

    /// <summary>
    /// hotKey registers a real keyboard shortcut on the item. inputGesture only sets the shortcut
    /// text shown beside it. Both are parsed with KeyGesture.Parse, so the strings must use forms
    /// like "Ctrl+Shift+B".
    /// </summary>
    private static MenuItem CreateCommandItem(string header, string commandPath, string? inputGesture = null, string? hotKey = null)
    {
        var item = new MenuItem { Header = header };
        item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
        if (hotKey != null)
            item.HotKey = KeyGesture.Parse(hotKey);
        if (inputGesture != null)
            item.InputGesture = KeyGesture.Parse(inputGesture);
        return item;
    }

    /// <summary>
    /// The binding names the window as its Source and reads "DataContext." plus the command path.
    /// So a shortcut such as Ctrl+R resolves ShowReportsCommand on whatever view model is current,
    /// including after the DataContext is replaced.
    /// </summary>
    private void AddKeyBinding(string gesture, string commandPath)
    {
        var keyBinding = new KeyBinding { Gesture = KeyGesture.Parse(gesture) };
        keyBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext." + commandPath) { Source = this });
        KeyBindings.Add(keyBinding);
    }

    /// <summary>
    /// Binds the property to an observable of the resource key instead of copying the resource
    /// once. The property therefore picks up a new value whenever that resource is replaced, for
    /// example when a theme swaps its brushes.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
