using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using BrariRo.Grpc;
using BrariRo.Service.Services;
using BrariRo.Service.State;
using BrariRo.Service.Telemetry;
using BrariRo.Shared.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrariRo.Service.Tests;

/// <summary>The live-telemetry parts: state cache, handshake and latency figures, IP lookup, /ws.</summary>
[Collection(ServiceCollection.Name)]
public class TelemetryTests(ServiceFixture service)
{
    /// <summary>
    /// The Id embeds the sent count so two connections of one process stay distinct, e.g.
    /// "TCP:10:100" and "TCP:10:5".
    /// </summary>
    private static ConnectionSnapshot Tcp(uint pid, string name, long sent, long received, string remote = "203.0.113.9") => new()
    {
        Id = $"TCP:{pid}:{sent}", Protocol = "TCP", State = "ESTABLISHED", Pid = pid, ProcessName = name,
        ProcessPath = "/usr/bin/" + name, RemoteAddress = remote, RemotePort = 443, BytesSent = sent, BytesReceived = received
    };

    [Fact]
    public void Snapshot_SumsConnectionsPerProcess_AndTotalsTheAdapters()
    {
        var cache = new StateCache { MachineName = "box" };
        var tracker = new HandshakeRttTracker();
        cache.HandshakeTracker = tracker;
        // Gives pid 10 exactly one handshake sample and pid 20 none.
        tracker.RecordTcpConnect(10, "203.0.113.9", 443);
        tracker.RecordFirstData(10, "203.0.113.9", 443);
        cache.UpdateAdapters([
            new AdapterSnapshot { Name = "eth0", InBytesPerSec = 100, OutBytesPerSec = 50 },
            new AdapterSnapshot { Name = "wlan0", InBytesPerSec = 10, OutBytesPerSec = 5 }]);
        cache.ReplaceConnections([
            Tcp(20, "small", 1, 1),
            Tcp(10, "browser", 100, 200),
            Tcp(10, "browser", 5, 7),
            new ConnectionSnapshot { Protocol = "UDP", State = "LISTENING", Pid = 20, ProcessName = "small", RemoteAddress = "*" }]);

        var s = cache.GetSnapshot();

        // Adapter totals: 100 + 10 = 110 in, 50 + 5 = 55 out.
        Assert.Equal((110.0, 55.0), (s.TotalInBytesPerSec, s.TotalOutBytesPerSec));
        Assert.Equal((3, 1), (s.TcpConnectionCount, s.UdpEndpointCount));
        Assert.Equal("box", s.MachineName);
        var top = s.ProcessSummaries[0];
        // Pid 10 comes first, and its two connections sum to 100 + 5 = 105 sent and 200 + 7 = 207
        // received.
        Assert.Equal((10u, 2, 105L, 207L), (top.Pid, top.ConnectionCount, top.BytesSent, top.BytesReceived));
        Assert.Equal(1u, top.HandshakeSamples);
        // Pid 20 counts its TCP connection and UDP endpoint as 2, and with no handshake sample its
        // average is -1.
        Assert.Equal((2, -1.0), (s.ProcessSummaries[1].ConnectionCount, s.ProcessSummaries[1].AvgHandshakeRttMs));
        // One UpdateAdapters call yields exactly one throughput history sample.
        var sample = Assert.Single(s.ThroughputHistory);
        Assert.Equal(110.0, sample.InBytesPerSec);
    }

    [Fact]
    public void FreeDesktopChart_FedTheSnapshotAfterMinutesOfSamples_GoesBackAMinuteAtMost()
    {
        // Points the freedesktop config location at a fresh empty folder so nothing saved under
        // the real user's config can shape the chart.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        var cache = new StateCache();
        for (int i = 0; i < 300; i++) cache.UpdateAdapters([new AdapterSnapshot { Name = "eth0", InBytesPerSec = i }]);

        var chart = new Desktop.ViewModels.ThroughputChartViewModel();
        chart.IngestSnapshot(cache.GetSnapshot());
        // Even with 300 samples in the snapshot, the chart stays on a window of at most a minute.
        Assert.Equal("60 Seconds", chart.SelectedDuration);
        Assert.InRange(chart.ScrubMaxSeconds, 1, 60);
    }

    [Fact]
    public void HandshakeTracker_AveragesConnectToEstablishedTimes_OncePerHandshake()
    {
        var tracker = new HandshakeRttTracker();
        tracker.RecordFirstData(7, "198.51.100.1", 80); // established without a seen connect: no sample
        tracker.RecordTcpConnect(7, "198.51.100.1", 443);
        // The sleep makes the first handshake take at least 40 ms, while the second is near 0 ms,
        // so their average is at least 20.
        Thread.Sleep(40);
        tracker.RecordTcpConnect(7, "198.51.100.1", 443); // a later poll of the same handshake
        tracker.RecordFirstData(7, "198.51.100.1", 443);
        tracker.RecordFirstData(7, "198.51.100.1", 443); // still established next poll: no new sample
        tracker.RecordTcpConnect(7, "198.51.100.2", 443);
        tracker.RecordFirstData(7, "198.51.100.2", 443);

        var (avg, samples) = tracker.GetProcessAverage(7);
        Assert.Equal(2u, samples);
        Assert.InRange(avg, 20, 1000); // (>= 40 + >= 0) / 2
        // A process with no samples reports -1 and a count of 0.
        Assert.Equal((-1.0, 0u), tracker.GetProcessAverage(8));
    }

    [Fact]
    public void LatencySeries_SelectsTheRange_AndFallsBackToHandshakeTimes()
    {
        var tracker = new HandshakeRttTracker();
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Latency:TargetRttMs"] = "30" }).Build();
        var sampler = new IcmpLatencySampler(tracker, config, NullLogger<IcmpLatencySampler>.Instance);
        long t0 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Gateway round trips of 10 to 14 ms, one second apart.
        for (int i = 0; i < 5; i++) sampler.AddSample(10 + i, t0 + i * 1000);

        // Both range ends are inclusive: t0+1000 to t0+3000 gives 11, 12 and 13.
        var middle = sampler.GetLatencySeries(t0 + 1000, t0 + 3000);
        Assert.Equal([11.0, 12.0, 13.0], middle.Samples.Select(s => s.GatewayRttMs));
        Assert.All(middle.Samples, s => Assert.Equal(30, s.TargetRttMs));
        // A range of (0, 0) returns every sample.
        Assert.Equal(5, sampler.GetLatencySeries(0, 0).Samples.Count);
        // The current value is the newest sample overall (14), not the last one inside the range.
        Assert.Equal((LatencyModeProto.LatencyFull, 14.0), (middle.Mode, middle.CurrentGatewayRttMs));

        // A value of -1 stands for an ICMP probe with no answer.
        sampler.AddSample(-1, t0 + 5000); // no ICMP answer, no handshakes either
        Assert.Equal((LatencyModeProto.LatencyUnavailable, -1.0), (sampler.Mode, sampler.CurrentGatewayRttMs));
        tracker.RecordTcpConnect(1, "198.51.100.1", 443);
        tracker.RecordFirstData(1, "198.51.100.1", 443);
        // With a handshake sample available the mode falls back to handshake-only, and the
        // unanswered probe is still stored, making 6 samples.
        sampler.AddSample(-1, t0 + 6000);
        Assert.Equal(LatencyModeProto.LatencyHandshakeOnly, sampler.Mode);
        Assert.Equal(6, sampler.GetLatencySeries(0, 0).Samples.Count);
    }

    [Fact]
    public async Task IpLookup_MarksPrivateAddresses_AndLeavesGeoEmptyWhenTheProviderIsDown()
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["IpLookup:Url"] = $"http://127.0.0.1:{ServiceFixture.FreePort()}/ip/{{ip}}"
        }).Build();
        var lookup = new IpLookupService(config, NullLogger<IpLookupService>.Instance);

        var loopback = await lookup.LookupAsync("127.0.0.1");
        Assert.True(loopback.IsPrivate);
        Assert.Equal("localhost", loopback.Hostname);
        Assert.All(["10.1.2.3", "172.20.0.1", "192.168.1.1", "fd00::1", "fe80::1"],
            ip => Assert.True(IpLookupService.IsPrivate(System.Net.IPAddress.Parse(ip)), ip));
        Assert.All(["172.32.0.1", "8.8.8.8", "2001:db8::1"],
            ip => Assert.False(IpLookupService.IsPrivate(System.Net.IPAddress.Parse(ip)), ip));

        var unreachable = await lookup.LookupAsync("198.51.100.77");
        Assert.False(unreachable.IsPrivate);
        // An unreachable provider leaves the geo fields as empty strings, not null.
        Assert.Equal(("198.51.100.77", "", ""), (unreachable.Ip, unreachable.Country, unreachable.City));
    }

    [Fact]
    public async Task WebSocket_DeliversTheSnapshotAsJson()
    {
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://localhost:{service.AgentPort}/ws"), CancellationToken.None);
        // Frames are appended at the running offset until EndOfMessage, so the whole message has
        // to fit in this 1 MiB buffer.
        var buffer = new byte[1 << 20];
        int count = 0;
        ValueWebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer.AsMemory(count), CancellationToken.None);
            count += result.Count;
        } while (!result.EndOfMessage);

        using var json = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, count));
        // Property names in the JSON are camelCase.
        Assert.Equal(Environment.MachineName, json.RootElement.GetProperty("machineName").GetString());
        Assert.True(json.RootElement.GetProperty("timestamp").GetInt64() > 0);
        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
    }
}
