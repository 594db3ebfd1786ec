using System.Net;
using System.Net.Sockets;
using BrariRo.Grpc;
using BrariRo.Service.Grpc;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Mvc.Testing;

namespace BrariRo.Service.Tests;

/// <summary>
/// One running service for the whole test assembly: the service's own Program on Kestrel, with
/// its gRPC and dashboard ports on free loopback ports, its data folder and the netsh stand-in's
/// state in a temporary folder, and stubs/netsh first on the PATH.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    private readonly WebApplicationFactory<BrariRoGrpcService> _factory;

    public string TempDir { get; } = Directory.CreateTempSubdirectory("brariro-service-tests-").FullName;
    public int GrpcPort { get; } = FreePort();
    public int AgentPort { get; } = FreePort();
    public GrpcChannel Channel { get; }
    public BrariRoService.BrariRoServiceClient Client { get; }
    public IServiceProvider Services => _factory.Services;
    public string NetshStateFile => Path.Combine(TempDir, "netsh.state");

    public ServiceFixture()
    {
        var netshDir = Path.Combine(RepoRoot(), "stubs", "netsh");
        Environment.SetEnvironmentVariable("PATH", netshDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("NETSH_STATE_FILE", NetshStateFile);
        // These must be set before the factory is built, because the host reads configuration when
        // it starts. "__" is the environment-variable form of the ":" section separator.
        Environment.SetEnvironmentVariable("Agent__Port", AgentPort.ToString());
        Environment.SetEnvironmentVariable("Agent__GrpcPort", GrpcPort.ToString());
        Environment.SetEnvironmentVariable("Agent__DataRoot", TempDir);
        Environment.SetEnvironmentVariable("Latency__Target", "127.0.0.1");
        Environment.SetEnvironmentVariable("IpLookup__Url", $"http://127.0.0.1:{FreePort()}/ip/{{ip}}");

        _factory = new WebApplicationFactory<BrariRoGrpcService>();
        // Real Kestrel ports are needed because the gRPC channel and the WebSocket test connect
        // over the network, not through the in-memory test server.
        _factory.UseKestrel();
        _factory.StartServer();

        Channel = GrpcChannel.ForAddress($"http://localhost:{GrpcPort}");
        Client = new BrariRoService.BrariRoServiceClient(Channel);
    }

    /// <summary>Runs the netsh stand-in with these arguments: its exit code and output.</summary>
    public (int ExitCode, string Output) Netsh(params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("netsh") { RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    /// <summary>
    /// The port is released before returning, so it is only likely to be free, not reserved.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "BrariRo.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("BrariRo.sln not found above the test folder");
    }

    public void Dispose()
    {
        Channel.Dispose();
        _factory.Dispose();
        // A failed cleanup of the temporary folder must not fail the test run.
        try { Directory.Delete(TempDir, true); } catch { }
    }
}

/// <summary>
/// Every test class in this collection shares one ServiceFixture instance, and xUnit runs them one
/// after another rather than in parallel.
/// </summary>
[CollectionDefinition(Name)]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>
{
    public const string Name = "service";
}
