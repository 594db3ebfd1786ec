using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using BrariRo.Desktop;
using BrariRo.Desktop.Services;
using BrariRo.Desktop.ViewModels;
using BrariRo.Desktop.Views;

[assembly: AvaloniaTestApplication(typeof(BrariRo.Desktop.Tests.TestApp))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace BrariRo.Desktop.Tests;

/// <summary>
/// The real App on Avalonia's headless platform. Settings, themes and the licence live in a
/// temporary config folder; the service address and the update manifest point at this machine.
/// </summary>
public static class TestApp
{
    public static readonly string ConfigHome = Directory.CreateTempSubdirectory("brariro-desktop-tests").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        WriteSettings(FreeLoopbackPort());
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>Points the desktop at a service on the given loopback port; nothing answers updates.</summary>
    public static void WriteSettings(int grpcPort)
    {
        var dir = Path.Combine(ConfigHome, "BrariRo");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "settings.json"), JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["service_grpc_url"] = $"http://localhost:{grpcPort}",
            ["update_manifest_url"] = $"http://localhost:{FreeLoopbackPort()}/manifest.json"
        }));
    }

    public static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

public class DesktopStartTests
{
    [AvaloniaFact]
    public void App_opens_the_main_window_with_its_four_tabs()
    {
        // The headless session's own App has no lifetime, and none can be given to it once set up;
        // a second App can, and its start then runs as on a desktop.
        var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();

        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        var vm = Assert.IsType<MainWindowViewModel>(window.DataContext);
        window.Show();

        var tabs = window.GetVisualDescendants().OfType<TabControl>().Single();
        Assert.Equal(new[] { "Dashboard", "Processes", "Connections", "Support" },
            tabs.Items.Cast<TabItem>().Select(t => t.Header!.ToString()!.Split("  ")[1]));
        Assert.IsType<DashboardView>(((TabItem)tabs.Items[0]!).Content);
        Assert.Same(vm.Dashboard, ((TabItem)tabs.Items[0]!).Content is Control c ? c.DataContext : null);
        Assert.Equal("Connecting to service…", vm.StatusText);
        window.Close();
    }

    [AvaloniaFact]
    public async Task With_the_service_running_the_dashboard_shows_the_telemetry_stream()
    {
        int grpcPort = TestApp.FreeLoopbackPort();
        using var service = StartService(grpcPort);
        TestApp.WriteSettings(grpcPort);
        using var vm = new MainWindowViewModel();
        Assert.Equal("Connecting to service…", vm.StatusText);

        var deadline = DateTime.UtcNow.AddSeconds(40);
        while (!(vm.IsConnected && vm.Dashboard.Chart.DisplayedFrames.Count > 0) && DateTime.UtcNow < deadline && !service.HasExited)
            await Task.Delay(100);

        Assert.True(vm.IsConnected, "no snapshot came from the service:\n" + service.Output);
        Assert.StartsWith("Connected · ", vm.StatusText);
        // The dashboard's rates are those of the newest frame the stream delivered.
        var latest = vm.Dashboard.Chart.DisplayedFrames[^1];
        Assert.Equal(UnitFormatService.Instance.FormatRate(latest.TotalInBytesPerSec), vm.Dashboard.DownloadRate);
        Assert.Equal(UnitFormatService.Instance.FormatRate(latest.TotalOutBytesPerSec), vm.Dashboard.UploadRate);
        Assert.Equal(latest.TcpConnectionCount.ToString("N0"), vm.Dashboard.TcpConnections);
        // The latency mode arrives under the schema's value names, which the dashboard compares.
        Assert.StartsWith("LATENCY_", latest.LatencyMode);
    }

    /// <summary>The service as built beside the tests, on loopback ports of its own with its own data folder.</summary>
    private static ServiceProcess StartService(int grpcPort)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "BrariRo.sln"))) root = Path.GetDirectoryName(root)!;
#if DEBUG
        const string configuration = "Debug";
#else
        const string configuration = "Release";
#endif
        var dll = Path.Combine(root, "004_BrariRo", "bin", configuration, "net10.0-windows10.0.19041.0", "BrariRo.Service.dll");
        var data = Directory.CreateTempSubdirectory("brariro-service-data").FullName;
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { dll, $"--Agent:GrpcPort={grpcPort}", $"--Agent:Port={TestApp.FreeLoopbackPort()}", $"--Agent:DataRoot={data}" })
            psi.ArgumentList.Add(arg);
        return new ServiceProcess(Process.Start(psi)!);
    }

    private sealed class ServiceProcess : IDisposable
    {
        private readonly Process process;
        private readonly System.Text.StringBuilder output = new();

        public ServiceProcess(Process process)
        {
            this.process = process;
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public bool HasExited => process.HasExited;
        public string Output { get { lock (output) return output.ToString(); } }
        public void Dispose()
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            process.WaitForExit(5000);
            process.Dispose();
        }
    }
}
