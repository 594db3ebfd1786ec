using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using BrariRo.Desktop.ViewModels;

namespace BrariRo.Desktop.Services;

/// <summary>
/// In-app notices, shown in the corner of the main window. A click on the update notice opens the
/// update dialog.
/// </summary>
public static class NotificationService
{
    private static bool _enabled;
    private static WindowNotificationManager? _manager;

    public static Task Initialize()
    {
        _enabled = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Makes the notice area as the main window opens: a manager made just before its first notice
    /// is not in place yet and drops it.
    /// </summary>
    public static void SetMainWindow(Window window) => window.Opened += (_, _) => CreateManager(window);

    private static WindowNotificationManager CreateManager(Window window) =>
        _manager ??= new WindowNotificationManager(window) { Position = NotificationPosition.BottomRight, MaxItems = 3 };

    public static Task ShowUpdateAvailable(string version) => Dispatcher.UIThread.InvokeAsync(() =>
    {
        if (!_enabled) return;
        if ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow is not Window window)
            return;
        CreateManager(window).Show(new Notification(
            "Update available",
            $"BrariRo {version} is ready to download. Click to review.",
            NotificationType.Information,
            TimeSpan.FromSeconds(15),
            onClick: () => (window.DataContext as MainWindowViewModel)?.ShowUpdateDialogCommand.Execute(null)));
    }).GetTask();

    public static void Shutdown()
    {
        _enabled = false;
        _manager = null;
    }
}
