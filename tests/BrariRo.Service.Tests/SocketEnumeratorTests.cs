using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BrariRo.Service.Services;
using BrariRo.Service.State;
using BrariRo.Shared.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrariRo.Service.Tests;

/// <summary>
/// The service's SocketEnumerator over the real connection table (on Linux through the iphlpapi
/// stand-in under stubs/), with sockets the test opens itself.
/// </summary>
public class SocketEnumeratorTests
{
    private static readonly uint OwnPid = (uint)Environment.ProcessId;
    private static readonly string OwnName = Process.GetCurrentProcess().ProcessName;

    /// <summary>
    /// Polls every 100 ms for up to 10 s. On timeout it returns null, leaving the caller's
    /// Assert.NotNull to report the miss.
    /// </summary>
    private static async Task<ConnectionSnapshot> WaitForAsync(StateCache cache, Func<ConnectionSnapshot, bool> match)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            var hit = cache.GetSnapshot().Connections.FirstOrDefault(match);
            if (hit != null || DateTime.UtcNow > deadline) return hit!;
            await Task.Delay(100);
        }
    }

    /// <summary>Runs the enumerator's own polling loop on a fresh cache around the body.</summary>
    private static async Task RunAsync(Func<StateCache, Task> body)
    {
        var cache = new StateCache();
        using var enumerator = new SocketEnumerator(cache, new ProcessResolver(), NullLogger<SocketEnumerator>.Instance);
        await enumerator.StartAsync(CancellationToken.None);
        // The enumerator is stopped even when an assertion throws, so its polling loop never
        // outlives the test.
        try { await body(cache); }
        finally { await enumerator.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Own_tcp_connection_is_listed_with_process_state_and_growing_byte_counts()
    {
        // The connection is fully set up before the enumerator starts, so its first poll can
        // already list both ends.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        using var server = listener.AcceptTcpClient();
        int clientPort = ((IPEndPoint)client.Client.LocalEndPoint!).Port;
        try
        {
            await RunAsync(async cache =>
            {
                // The accepted socket shares the listener's local port. A remote port of 0 singles
                // out the listening entry.
                var listening = await WaitForAsync(cache, c => c.Protocol == "TCP" && c.LocalPort == port && c.RemotePort == 0);
                Assert.NotNull(listening);
                Assert.Equal("LISTENING", listening.State);
                Assert.Equal(OwnPid, listening.Pid);

                var conn = await WaitForAsync(cache, c => c.LocalPort == clientPort && c.RemotePort == port);
                Assert.NotNull(conn);
                Assert.Equal("ESTABLISHED", conn.State);
                Assert.Equal("127.0.0.1", conn.RemoteAddress);
                Assert.Equal(OwnPid, conn.Pid);
                Assert.Equal(OwnName, conn.ProcessName);

                // The server side reads all 20,000 bytes, since Read may return fewer per call, so
                // the counters see data actually delivered, not just queued.
                client.GetStream().Write(new byte[20_000]);
                var buffer = new byte[20_000];
                for (int read = 0; read < buffer.Length;) read += server.GetStream().Read(buffer, read, buffer.Length - read);
                // Measured against the count seen at the earlier poll, so this checks growth
                // rather than an absolute total.
                var sent = await WaitForAsync(cache, c => c.LocalPort == clientPort && c.RemotePort == port && c.BytesSent >= conn.BytesSent + 20_000);
                Assert.NotNull(sent);
                // The accepted side is found by the listener's port as its local port and the
                // client's port as its remote port.
                var received = await WaitForAsync(cache, c => c.LocalPort == port && c.RemotePort == clientPort && c.BytesReceived >= 20_000);
                Assert.NotNull(received);
                // The side the listener accepted came in; the side that connected went out.
                Assert.Equal("Inbound", received.Direction);
                Assert.Equal("Outbound", sent.Direction);
            });
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task Own_ipv6_tcp_connection_is_listed_with_its_process()
    {
        var listener = new TcpListener(IPAddress.IPv6Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var client = new TcpClient(AddressFamily.InterNetworkV6);
        client.Connect(IPAddress.IPv6Loopback, port);
        using var server = listener.AcceptTcpClient();
        int clientPort = ((IPEndPoint)client.Client.LocalEndPoint!).Port;
        try
        {
            await RunAsync(async cache =>
            {
                // IPv6 remote addresses come back in compressed text form, here "::1".
                var conn = await WaitForAsync(cache, c => c.LocalPort == clientPort && c.RemotePort == port);
                Assert.NotNull(conn);
                Assert.Equal("::1", conn.RemoteAddress);
                Assert.Equal("ESTABLISHED", conn.State);
                Assert.Equal(OwnPid, conn.Pid);
            });
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task Own_udp_sockets_are_listed_for_both_address_families()
    {
        using var udp4 = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var udp6 = new UdpClient(new IPEndPoint(IPAddress.IPv6Loopback, 0));
        int port4 = ((IPEndPoint)udp4.Client.LocalEndPoint!).Port;
        int port6 = ((IPEndPoint)udp6.Client.LocalEndPoint!).Port;
        await RunAsync(async cache =>
        {
            // Filtering on the local address keeps the IPv4 and IPv6 entries apart even if their
            // ports coincide.
            var v4 = await WaitForAsync(cache, c => c.Protocol == "UDP" && c.LocalPort == port4 && c.LocalAddress == "127.0.0.1");
            var v6 = await WaitForAsync(cache, c => c.Protocol == "UDP" && c.LocalPort == port6 && c.LocalAddress == "::1");
            Assert.NotNull(v4);
            Assert.NotNull(v6);
            Assert.Equal(OwnPid, v4.Pid);
            Assert.Equal(OwnName, v6.ProcessName);
        });
    }
}
