using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace BrariRo.Desktop;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var lifetime = new ClassicDesktopStyleApplicationLifetime { Args = args };
        BuildAvaloniaApp().SetupWithLifetime(lifetime);
        // The App shuts down before opening any window when the launch went to a running copy.
        return lifetime.MainWindow is null ? 0 : lifetime.Start(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
