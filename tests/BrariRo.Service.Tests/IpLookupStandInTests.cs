using System.Diagnostics;
using BrariRo.Grpc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BrariRo.Service.Tests;

/// <summary>The running service's IP lookup against the geolocation stand-in (stubs/servers).</summary>
[Collection(ServiceCollection.Name)]
public class IpLookupStandInTests(ServiceFixture service)
{
    [Fact]
    public async Task GetIpInfo_FillsCountryAndCity_FromTheGeolocationService()
    {
        // The stand-in listens where the service's IpLookup:Url points (a free loopback port).
        var url = new Uri(service.Services.GetRequiredService<IConfiguration>()["IpLookup:Url"]!.Replace("{ip}", "x"));
        using var standIn = new StandIn($"http://127.0.0.1:{url.Port}");

        var info = await service.Client.GetIpInfoAsync(new IpInfoRequest { Ip = "8.8.4.4" });

        Assert.False(info.IsPrivate);
        Assert.Equal(("United States", "US", "Mountain View", "AS15169"), (info.Country, info.CountryCode, info.City, info.AsNumber));
        Assert.Equal(37.4056, info.Lat, 4);
    }

    /// <summary>The stand-in as built with the solution, ended when disposed.</summary>
    private sealed class StandIn : IDisposable
    {
        private readonly Process _process;

        public StandIn(string url)
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "BrariRo.sln"))) root = Path.GetDirectoryName(root)!;
            var configuration = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)))!;
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (var arg in new[] { Path.Combine(root, "stubs", "servers", "bin", configuration, "net10.0", "BrariRo.StandIns.dll"), "--urls", url })
                psi.ArgumentList.Add(arg);
            _process = Process.Start(psi)!;
            string? line;
            while ((line = _process.StandardOutput.ReadLine()) != null && !line.Contains("Now listening on: ")) { }
            // Keeps draining stdout in the background so a full pipe never stalls the child.
            _ = _process.StandardOutput.ReadToEndAsync();
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit(5000);
            _process.Dispose();
        }
    }
}
