/*
 * Starts the desktop app. A protocol-handler check on the startup arguments can end the process
 * before any window exists. Otherwise it builds the view model and main window, passes that window
 * to the protocol, notification and tray services, queues an evidence-verification dialog from the
 * command line, applies the theme and starts a background update loop. A shared isExiting flag
 * decides whether closing the window hides it to the tray or lets it close, and shutdown cancels
 * the loop and disposes services.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using BrariRo.Desktop.Services;
using BrariRo.Desktop.ViewModels;
using BrariRo.Desktop.Views;

namespace BrariRo.Desktop;

public sealed class App : Application
{
    private MainWindowViewModel? _vm;
    private TrayIconService? _trayService;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }

        // When the protocol handler reports the startup arguments as handled, the app exits with
        // code 0 before creating any window or service.
        if (ProtocolHandlerService.InitializeAndHandleStartupArgs(Environment.GetCommandLineArgs()))
        {
            desktop.Shutdown(0);
            return;
        }

        _ = NotificationService.Initialize();
        _vm = new MainWindowViewModel();

        var window = new MainWindow
        {
            DataContext = _vm
        };
        _vm.SetOwnerWindow(window);

        ProtocolHandlerService.SetMainWindow(window);
        NotificationService.SetMainWindow(window);

        string[] cmdArgs = Environment.GetCommandLineArgs();
        // Index 0 of GetCommandLineArgs is the executable path, so scanning starts at 1. Only the
        // first match counts: "--verify-evidence" followed by a path, or any argument ending in
        // .lwfx.
        for (int i = 1; i < cmdArgs.Length; i++)
        {
            if (cmdArgs[i].Equals("--verify-evidence", StringComparison.OrdinalIgnoreCase) && i + 1 < cmdArgs.Length)
            {
                string lwfxPath = cmdArgs[i + 1];
                // Posting to the UI thread defers the dialog until startup has finished and the
                // main window is assigned.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => _vm.ShowEvidenceVerificationDialog(lwfxPath));
                break;
            }
            else if (cmdArgs[i].EndsWith(".lwfx", StringComparison.OrdinalIgnoreCase))
            {
                string lwfxPath = cmdArgs[i];
                Avalonia.Threading.Dispatcher.UIThread.Post(() => _vm.ShowEvidenceVerificationDialog(lwfxPath));
                break;
            }
        }

        ThemeService.Instance.ApplyTheme(ThemeService.Instance.ActiveTheme);

        var trayIcon = BuildTrayIcon(desktop, window);
        TrayIcon.SetIcons(this, new TrayIcons { trayIcon });
        _trayService = new TrayIconService(_vm, trayIcon);
        _trayService.SetMainWindow(window);

        // Only ShutdownRequested sets this flag to true. Until then, every close is cancelled and
        // the window is hidden, keeping the app alive in the tray.
        bool isExiting = false;
        window.Closing += (_, e) =>
        {
            if (!isExiting)
            {
                e.Cancel = true;
                window.Hide();
            }
        };

        desktop.MainWindow = window;

        var cts = new System.Threading.CancellationTokenSource();
        _ = UpdateService.Instance.RunUpdateLoopAsync(cts.Token);

        // A notification is shown only when IsUpdateAvailable changes and is now true.
        UpdateService.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(UpdateService.IsUpdateAvailable) && UpdateService.Instance.IsUpdateAvailable)
            {
                _ = NotificationService.ShowUpdateAvailable(UpdateService.Instance.LatestVersion!);
            }
        };

        // Setting isExiting first lets the window close during shutdown. The cancellation then
        // stops the update loop.
        desktop.ShutdownRequested += (_, _) =>
        {
            isExiting = true;
            cts.Cancel();
            NotificationService.Shutdown();
            _trayService?.Dispose();
            _vm?.Dispose();
        };

        base.OnFrameworkInitializationCompleted();
    }

    private TrayIcon BuildTrayIcon(
        IClassicDesktopStyleApplicationLifetime desktop,
        MainWindow window)
    {
        var showItem = new NativeMenuItem("Show BrariRo");
        showItem.Click += (_, _) => _trayService?.ShowMainWindow();

        var exitItem = new NativeMenuItem("Exit");
        exitItem.Click += (_, _) => desktop.Shutdown();

        var menu = new NativeMenu();
        menu.Add(showItem);
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(exitItem);

        WindowIcon? icon = null;
        try
        {
            // If the icon fails to load, icon stays null and the tray icon is still created
            // without an image.
            using var iconStream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://BrariRo/Assets/brariro.ico"));
            icon = new WindowIcon(iconStream);
        }
        catch
        {
            // Silently fallback if icon is missing
        }

        return new TrayIcon
        {
            Icon = icon,
            ToolTipText = "BrariRo",
            Menu = menu
        };
    }
}
