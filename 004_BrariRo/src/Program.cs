/*
 * Runs the agent as a web host that can also run as a Windows service. It reads its ports and data
 * root from configuration and opens loopback endpoints: HTTP/2-only ones for gRPC (a named pipe on
 * Windows plus a TCP port) and a plain HTTP port for the dashboard, WebSocket and an IP lookup
 * API. After registering singletons and background monitors, it links several of them into the
 * shared StateCache. It then starts a once-per-second loop that records snapshots into history and
 * periodically persists baselines and exit records. Finally it prints a banner and blocks in
 * app.Run.
 */
using BrariRo.Service;
using BrariRo.Service.Dns;
using BrariRo.Service.Grpc;
using BrariRo.Service.Quotas;
using BrariRo.Service.Services;
using BrariRo.Service.State;
using BrariRo.Service.Storage;
using BrariRo.Service.Telemetry;
using BrariRo.Service.Web;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Transport.NamedPipes;
using Microsoft.AspNetCore.WebSockets;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseWindowsService(options =>
{
    options.ServiceName = "BrariRo";
});

int port = builder.Configuration.GetValue("Agent:Port", 9400);
int grpcPort = builder.Configuration.GetValue("Agent:GrpcPort", 9401);
var autoOpenBrowser = builder.Configuration.GetValue("Agent:OpenBrowser", false);
// Assigned before Build, so services constructed afterwards see the configured root; the current
// value is the fallback.
ServicePaths.CommonDataRoot = builder.Configuration.GetValue("Agent:DataRoot", ServicePaths.CommonDataRoot);

// The named pipe and its access rules exist on Windows only; elsewhere gRPC is on the TCP port alone.
if (OperatingSystem.IsWindows()) builder.WebHost.UseNamedPipes(options =>
{
    // LocalSystem gets full control, while local users get only data, attribute and new-instance
    // rights, so ordinary accounts can connect to the pipe without owning it.
    PipeSecurity pipeSecurity = new();
    pipeSecurity.AddAccessRule(new PipeAccessRule(
        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
        PipeAccessRights.FullControl, AccessControlType.Allow));
    pipeSecurity.AddAccessRule(new PipeAccessRule(
        new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
        PipeAccessRights.ReadData | PipeAccessRights.WriteData
        | PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadExtendedAttributes
        | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes
        | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions,
        AccessControlType.Allow));
    options.PipeSecurity = pipeSecurity;
    // With this false, the access rules above decide who may connect, rather than limiting the
    // pipe to the account the service runs as.
    options.CurrentUserOnly = false;
});

builder.WebHost.ConfigureKestrel(options =>
{
    if (OperatingSystem.IsWindows()) options.ListenNamedPipe("brariro-ipc", listenOptions =>
    {
        // gRPC needs HTTP/2, so both gRPC endpoints accept only that protocol.
        listenOptions.Protocols = HttpProtocols.Http2;
    });
    options.ListenLocalhost(grpcPort, listenOptions =>
    {
        listenOptions.Protocols = HttpProtocols.Http2;
    });
    // No protocol is set here, so this port keeps Kestrel's default for browsers and WebSocket
    // clients; ListenLocalhost binds loopback only.
    options.ListenLocalhost(port);
});

builder.Services.AddGrpc(opts =>
{
    // Null removes the per-message receive size limit.
    opts.MaxReceiveMessageSize = null;
    opts.EnableDetailedErrors = true;
});
builder.Services.AddSingleton<StateCache>();
builder.Services.AddSingleton<ProcessResolver>();
builder.Services.AddSingleton<IpLookupService>();
builder.Services.AddSingleton<FirewallQuickModeService>();
builder.Services.AddSingleton<ProcessFirewallService>();
builder.Services.AddSingleton<TelemetryHistoryService>();
builder.Services.AddSingleton<ServiceLicenseManager>();
builder.Services.AddSingleton<AnomalyRepository>();
builder.Services.AddSingleton<ProcessBaselineStore>();
builder.Services.AddSingleton<AnomalyEventLog>();
builder.Services.AddSingleton<AnomalyScorer>();
builder.Services.AddSingleton<ProcessExitRepository>();
builder.Services.AddSingleton<ProcessExitTracker>();
builder.Services.AddSingleton<BrariRo.Service.Evidence.EvidenceKeyManager>();
builder.Services.AddSingleton<BrariRo.Service.Evidence.EvidenceExporter>();
builder.Services.AddSingleton<BrariRo.Service.Quotas.BudgetStore>();
builder.Services.AddSingleton<BrariRo.Service.Quotas.DataBudgetEngine>();
builder.Services.AddSingleton<BrariRo.Service.Quotas.MeteredConnectionMonitor>();
builder.Services.AddSingleton<SeenDomainStore>();
builder.Services.AddSingleton<DnsHeuristics>();
builder.Services.AddSingleton<DnsRingBuffer>();
builder.Services.AddSingleton<DnsCorrelationEngine>();
builder.Services.AddSingleton<DnsMonitor>();
builder.Services.AddSingleton<HandshakeRttTracker>();
builder.Services.AddSingleton<IcmpLatencySampler>();
builder.Services.AddHostedService<NicMonitorService>();
builder.Services.AddHostedService<SocketEnumerator>();
builder.Services.AddHostedService<EtwTrafficMonitor>();
builder.Services.AddHostedService<HardwareTelemetrySampler>();
// Resolving the singleton makes the hosted instance the same object injected elsewhere;
// AddHostedService<T> would construct a second, separate instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<MeteredConnectionMonitor>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<DnsCorrelationEngine>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<DnsMonitor>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<IcmpLatencySampler>());

var app = builder.Build();

var historyService = app.Services.GetRequiredService<TelemetryHistoryService>();
var stateCache = app.Services.GetRequiredService<StateCache>();
var baselineStore = app.Services.GetRequiredService<ProcessBaselineStore>();
var anomalyScorer = app.Services.GetRequiredService<AnomalyScorer>();
var anomalyEventLog = app.Services.GetRequiredService<AnomalyEventLog>();
var exitRepo = app.Services.GetRequiredService<ProcessExitRepository>();
var exitTracker = app.Services.GetRequiredService<ProcessExitTracker>();
var dataBudgetEngine = app.Services.GetRequiredService<DataBudgetEngine>();
var dnsEngine = app.Services.GetRequiredService<DnsCorrelationEngine>();
var handshakeTracker = app.Services.GetRequiredService<HandshakeRttTracker>();
var latencySampler = app.Services.GetRequiredService<IcmpLatencySampler>();
// These links are set after Build but before app.Run starts the hosted services.
stateCache.AnomalyScorer = anomalyScorer;
stateCache.AnomalyEventLog = anomalyEventLog;
stateCache.ProcessExitTracker = exitTracker;
stateCache.DataBudgetEngine = dataBudgetEngine;
stateCache.DnsCorrelationEngine = dnsEngine;
stateCache.HandshakeTracker = handshakeTracker;
stateCache.LatencySampler = latencySampler;

// Periodic tasks (snapshot recording + disk persistence)
int loopTick = 0;
_ = Task.Run(async () =>
{
    while (true)
    {
        try
        {
            // The delay is inside the try, so an exception only ends the current pass. A pass that
            // throws before the increment does not advance loopTick. The empty catch keeps the
            // loop running forever.
            await Task.Delay(1000);
            var snapshot = stateCache.GetSnapshot();
            historyService.RecordSample(snapshot);

            loopTick++;
            if (loopTick % 300 == 0)
            {
                baselineStore.SaveToDisk();
                exitRepo.Flush();
            }
        }
        catch { }
    }
});

// Both fields take the same value from Environment.MachineName.
stateCache.MachineId = Environment.MachineName;
stateCache.MachineName = Environment.MachineName;

app.UseWebSockets(new WebSocketOptions
{
    KeepAliveInterval = TimeSpan.FromSeconds(30)
});

// This must come before UseStaticFiles: it rewrites a directory request such as "/" to its default
// file, which static files then serves.
app.UseDefaultFiles();
app.UseStaticFiles();
app.MapGrpcService<BrariRoGrpcService>();
app.MapWebSocketEndpoint();

// The route value is passed to the lookup as-is, and its result is returned with status 200.
app.MapGet("/api/ip-info/{ip}", async (string ip, IpLookupService lookup) =>
{
    var info = await lookup.LookupAsync(ip);
    return Results.Ok(info);
});

// Any request that no endpoint above matches receives index.html.
app.MapFallbackToFile("index.html");

// The browser opens only when configuration enables it, "--no-browser" is absent and the process
// is interactive, so it never opens when running as a service.
if (autoOpenBrowser && !args.Contains("--no-browser") && Environment.UserInteractive)
{
    _ = Task.Run(async () =>
    {
        // The 1.5 s wait gives Kestrel time to start listening before the browser requests the
        // page. Launch errors are ignored.
        await Task.Delay(1500);
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                Process.Start(new ProcessStartInfo { FileName = $"http://localhost:{port}", UseShellExecute = true });
        }
        catch { }
    });
}

// On other platforms the && short-circuits to false, so no Windows identity calls are made.
bool isElevated = OperatingSystem.IsWindows() && new WindowsPrincipal(WindowsIdentity.GetCurrent())
    .IsInRole(WindowsBuiltInRole.Administrator);

Console.WriteLine();
Console.WriteLine("  BrariRo Service v0.1.0");
Console.WriteLine($"  Dashboard:  http://localhost:{port}");
Console.WriteLine($"  WebSocket:  ws://localhost:{port}/ws");
// On Windows the banner names only the pipe, although the gRPC TCP port is opened there too.
Console.WriteLine(OperatingSystem.IsWindows()
    ? $"  gRPC IPC:   \\\\.\\pipe\\brariro-ipc  (Named Pipe, HTTP/2)"
    : $"  gRPC:       http://localhost:{grpcPort}  (HTTP/2)");
Console.WriteLine($"  Elevated:   {(isElevated ? "Yes (ETW active)" : "No (run as Admin for traffic attribution)")}");
Console.WriteLine($"  Mode:       {(Environment.UserInteractive ? "Console" : "Windows Service")}");
Console.WriteLine($"  Press Ctrl+C to stop.");
Console.WriteLine();

// Blocks until shutdown; the hosted services start here.
app.Run();
