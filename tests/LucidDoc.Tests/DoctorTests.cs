using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BrariRo.Shared.Diagnostics;
using LucidDoc.Probes;

namespace LucidDoc.Tests;

// One class, so the program's run and the listener on 9401 never overlap.
public class DoctorTests
{
    [Fact]
    public void JsonOutput_ParsesAsTheDesktopReadsIt_WithOneResultPerProbe()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            // The program runs in-process with --json, and its console output is captured. The
            // finally block restores the console even if the run throws.
            typeof(ISystemProbe).Assembly.EntryPoint!.Invoke(null, [new[] { "--json" }]);
        }
        finally
        {
            Console.SetOut(console);
        }

        // The same options as DoctorLauncherService.LaunchAndCaptureAsync.
        var report = JsonSerializer.Deserialize<DiagnosticReport>(output.ToString(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        // Six distinct categories means one result per probe.
        Assert.Equal(6, report.Results.Select(r => r.Category).Distinct().Count());
        Assert.All(report.Results, r => Assert.NotEmpty(r.Findings));
        Assert.StartsWith("LUCID-", report.ReportToken);
        Assert.Equal(Environment.ProcessorCount, report.SystemInfo.ProcessorCount);
    }

    [Fact]
    public async Task IpcProbe_FindsAListenerOnTheGrpcPort_AndWarnsWhenNoneListens()
    {
        // The port is held open only for the first probe run and stopped before the second, so the
        // same probe sees both states.
        var listener = new TcpListener(IPAddress.Loopback, 9401);
        listener.Start();
        DiagnosticResult open;
        try
        {
            open = await new IpcLoopbackProbe().ExecuteAsync();
        }
        finally
        {
            listener.Stop();
        }
        var closed = await new IpcLoopbackProbe().ExecuteAsync();

        Assert.Contains(open.Findings, f => f.Title == "gRPC Port 9401 Active & Responding" && f.Severity == ProbeSeverity.Pass);
        // When nothing listens, exactly one port finding appears, and its Warning raises the
        // overall severity.
        var grpc = Assert.Single(closed.Findings, f => f.Title.StartsWith("gRPC Port 9401"));
        Assert.Equal(ProbeSeverity.Warning, grpc.Severity);
        Assert.Equal(ProbeSeverity.Warning, closed.OverallSeverity);
    }
}
