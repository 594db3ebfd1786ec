using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using BrariRo.Desktop.Queries;
using BrariRo.Desktop.Services;
using BrariRo.Desktop.ViewModels;
using BrariRo.Desktop.Views;
using BrariRo.Shared.Licensing;
using BrariRo.Shared.Models;

namespace BrariRo.Desktop.Tests;

/// <summary>Runs alone, as these tests rewrite the shared settings file.</summary>
[CollectionDefinition("history service", DisableParallelization = true)]
public sealed class HistoryServiceCollection : ICollectionFixture<HistoryService>;

/// <summary>
/// The service as built beside the tests, on its own ports, with one minute of history on disk
/// inside the five minutes it serves without a licence.
/// </summary>
public sealed class HistoryService : IDisposable
{
    /// <summary>
    /// A free loopback port for each fixture, so the service never collides with one already
    /// running.
    /// </summary>
    public readonly int GrpcPort = TestApp.FreeLoopbackPort();
    private readonly Process _process;

    public HistoryService()
    {
        // A temporary DataRoot, passed to the service below. History and rules go under BrariRo in
        // it.
        var data = Directory.CreateTempSubdirectory("brariro-history-data").FullName;
        var history = Directory.CreateDirectory(Path.Combine(data, "BrariRo", "history")).FullName;
        // Two minutes old, so it falls inside the unlicensed five minutes. curl receives 3 << 20 =
        // 3 MiB, which is the "3.0 MB" asserted later. backup-agent sends 5 MiB against curl's 2
        // MiB, so it leads the upload ranking.
        var rollup = new
        {
            TimestampMs = DateTimeOffset.UtcNow.AddMinutes(-2).ToUnixTimeMilliseconds(),
            AvgInBytesPerSec = 1000.0, AvgOutBytesPerSec = 500.0, PeakInBytesPerSec = 4000.0, PeakOutBytesPerSec = 2000.0,
            TopProcesses = new List<ProcessTrafficSummary>
            {
                new() { ProcessName = "curl", BytesReceived = 3 << 20, BytesSent = 2 << 20 },
                new() { ProcessName = "backup-agent", BytesReceived = 1 << 20, BytesSent = 5 << 20 },
            },
            ConnectionsSample = new List<ConnectionSnapshot>()
        };
        // The file name carries the current UTC hour as yyyyMMdd_HH.
        File.WriteAllText(Path.Combine(history, $"rollup_{DateTime.UtcNow:yyyyMMdd_HH}.json"), JsonSerializer.Serialize(new[] { rollup }));
        // A firewall rule kept from an earlier licensed run: listed, but changed only under a licence.
        File.WriteAllText(Path.Combine(data, "BrariRo", "firewall_rules.json"), JsonSerializer.Serialize(new
        {
            Rules = new[] { new ProcessFirewallRule { Id = "kept", ProcessName = "backup-agent", ProcessPath = "/opt/backup/backup-agent", Mode = AppFirewallMode.DisableAll, CreatedUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() } }
        }));

        // Walks up from the test output folder to the solution file. The newest build of
        // BrariRo.Service.dll under 004_BrariRo/bin wins over any stale configuration.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "BrariRo.sln"))) root = Path.GetDirectoryName(root)!;
        var dll = Directory.GetFiles(Path.Combine(root, "004_BrariRo", "bin"), "BrariRo.Service.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { dll, $"--Agent:GrpcPort={GrpcPort}", $"--Agent:Port={TestApp.FreeLoopbackPort()}", $"--Agent:DataRoot={data}" })
            psi.ArgumentList.Add(arg);
        _process = Process.Start(psi)!;
        // Both streams are redirected and drained, so a full pipe never blocks the service; the
        // output is discarded.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>A desktop client of this service, once the service answers.</summary>
    public async Task<GrpcTelemetryClient> ConnectAsync()
    {
        // Written on every connect, because these tests rewrite the shared settings file.
        TestApp.WriteSettings(GrpcPort);
        var client = new GrpcTelemetryClient();
        var deadline = DateTime.UtcNow.AddSeconds(40);
        // Up to 40 s, stopping early if the service process has exited. The client is returned
        // either way, so a dead service shows up as failures of the calls that follow.
        while (await client.GetServiceStatusAsync() is null && DateTime.UtcNow < deadline && !_process.HasExited)
            await Task.Delay(200);
        return client;
    }

    public void Dispose()
    {
        // Kills the whole tree, so nothing the service started outlives the tests.
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.WaitForExit(5000);
        _process.Dispose();
    }
}

[Collection("history service")]
public class HistoryServiceTests(HistoryService service)
{
    private static QueryTranslator Translator(ProcessFuzzyMatcher matcher) =>
        new(new PhiSilicaClient(), new TemplateQueryParser(matcher));

    [AvaloniaFact]
    public async Task Query_bar_answers_top_talkers_and_per_process_from_the_history()
    {
        using var client = await service.ConnectAsync();
        var executor = new QueryExecutor(client);
        var translator = Translator(new ProcessFuzzyMatcher());

        var top = await executor.ExecuteAsync(await translator.TranslateAsync("Which app uploaded the most in the last hour?"));
        // Uploads rank by bytes sent: backup-agent's 5 MiB comes before curl's 2 MiB.
        Assert.Equal(new[] { "backup-agent", "curl" }, top.ProcessResults.Select(p => p.ProcessName).Take(2));

        // "curl" resolves to curl.exe, the history holds the name as the service sees it.
        var curl = await executor.ExecuteAsync(await translator.TranslateAsync("How much did curl download in the last hour?"));
        Assert.Equal("**curl** downloaded **3.0 MB** last hour.", curl.AnswerText);

        // A span that holds a shorter preset's words ("5 minutes") keeps its own length.
        var quarter = (await translator.TranslateAsync("Which app uploaded the most in the last 15 minutes?")).TimeRange;
        // 15 × 60 000 = 900 000 ms. The "5 minutes" preset would give 300 000.
        Assert.Equal(15 * 60_000, quarter.EndUtcMs - quarter.StartUtcMs);
    }

    [AvaloniaFact]
    public void Unit_toggle_keeps_the_buffer_length_and_overlay_toggles()
    {
        var buffer = TelemetryBufferService.Instance;
        buffer.DurationMinutes = 37;
        buffer.ShowGpu = true;
        // Toggled twice so the unit ends as it began. Each toggle writes settings, and those
        // writes must keep the buffer values above.
        UnitFormatService.Instance.Toggle();
        UnitFormatService.Instance.Toggle();

        // The next start reads what the two services wrote.
        var reloaded = (TelemetryBufferService)Activator.CreateInstance(typeof(TelemetryBufferService), nonPublic: true)!;
        Assert.Equal(37, reloaded.DurationMinutes);
        Assert.True(reloaded.ShowGpu);
        // The buffer service and the settings file are shared with later tests, so these end at 15
        // minutes with no GPU overlay.
        buffer.ShowGpu = false;
        buffer.DurationMinutes = 15;
    }

    [AvaloniaFact]
    public async Task Address_asked_before_Initialize_is_looked_up_once_initialized()
    {
        using var client = await service.ConnectAsync();
        // A new instance, so the singleton's cache plays no part.
        var lookup = (DesktopIpLookupService)Activator.CreateInstance(typeof(DesktopIpLookupService), nonPublic: true)!;
        var resolved = new TaskCompletionSource<IpInfo>();
        lookup.IpResolved += (_, info) => resolved.TrySetResult(info);

        Assert.Null(lookup.GetCached("192.168.77.1"));
        lookup.Initialize(client);
        // Still null straight after Initialize. The address asked earlier is looked up in the
        // background and reported through IpResolved.
        Assert.Null(lookup.GetCached("192.168.77.1"));

        var info = await resolved.Task.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.True(info.IsPrivate);
        Assert.Same(info, lookup.GetCached("192.168.77.1"));
    }

    [AvaloniaFact]
    public async Task Query_bar_knows_the_processes_the_telemetry_shows()
    {
        (await service.ConnectAsync()).Dispose();
        using var vm = new MainWindowViewModel();
        var deadline = DateTime.UtcNow.AddSeconds(40);
        string? observed = null;
        while (observed is null && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
            // A name the built-in aliases don't know.
            observed = vm.Dashboard.Chart.DisplayedFrames.SelectMany(f => f.ProcessSummaries).Select(p => p.ProcessName)
                .FirstOrDefault(n => System.Text.RegularExpressions.Regex.IsMatch(n, "^[A-Za-z0-9_.-]{3,}$") && !new ProcessFuzzyMatcher().Match(n).IsMatched);
        }
        Assert.NotNull(observed);

        var owner = new Window();
        owner.Show();
        vm.SetOwnerWindow(owner);
        vm.ShowNlQueryBar();
        var bar = (NlQueryBarViewModel)owner.OwnedWindows.OfType<NlQueryBarWindow>().Single().DataContext!;
        // Read through reflection, so renaming the private field breaks this test.
        var translator = (QueryTranslator)typeof(NlQueryBarViewModel).GetField("_translator", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(bar)!;
        var query = await translator.TranslateAsync($"How much did {observed} download in the last hour?");
        Assert.Equal(observed + ".exe", query.ProcessFilter?.Resolved, ignoreCase: true);
        owner.Close();
    }

    [AvaloniaFact]
    public async Task Revocation_check_fetches_the_shared_revocation_list()
    {
        TestApp.WriteSettings(service.GrpcPort);
        var license = LicenseService.Instance;
        var http = typeof(LicenseService).GetField("_http", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var record = typeof(LicenseService).GetField("_currentRecord", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // LicenseService is a shared singleton, so its client and record are put back in the
        // finally block.
        var original = http.GetValue(license);
        var requested = new List<Uri>();
        // A stored record (unsigned here; nothing is applied) and a network that answers 404 to everything.
        http.SetValue(license, new HttpClient(new Recorder(requested)));
        record.SetValue(license, new LicenseRecord { LicenseKey = "a.b", LicenseToken = "a.b", LicenseId = "lic-1" });
        try
        {
            await license.ValidateLicenseAsync();
        }
        finally
        {
            record.SetValue(license, null);
            http.SetValue(license, original);
        }
        // Exactly one request is made, and it goes to the revocation list endpoint.
        Assert.Equal(FailsafeLicensingConfig.CrlEndpoint, Assert.Single(requested).ToString());
    }

    private sealed class Recorder(List<Uri> requested) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            requested.Add(request.RequestUri!);
            // Every request gets a 404 without touching the network.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
