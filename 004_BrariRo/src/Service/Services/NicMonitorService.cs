using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using BrariRo.Service.State;
using BrariRo.Shared.Models;

namespace BrariRo.Service.Services;

/// <summary>
/// Once a second reads every adapter's counters and addresses (.NET's NetworkInterface, the same
/// figures on every platform), works out the byte rates against the previous read and the link
/// utilisation, and hands the adapters to the state cache. Loopback adapters are left out.
/// </summary>
public sealed class NicMonitorService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    private readonly StateCache _cache;
    private readonly ILogger<NicMonitorService> _logger;
    /// <summary>
    /// Last byte counters and Stopwatch timestamp of each adapter, keyed by nic.Id. An entry stays
    /// after its adapter disappears.
    /// </summary>
    private readonly Dictionary<string, (ulong In, ulong Out, long At)> _previous = new();

    public NicMonitorService(StateCache cache, ILogger<NicMonitorService> logger)
    {
        _cache = cache;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                _cache.UpdateAdapters(Sample());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error reading network adapters");
            }

            // Cancellation during the wait ends the loop. A failed read is logged and still waits
            // the full second, so errors repeat at most once a second.
            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private List<AdapterSnapshot> Sample()
    {
        var adapters = new List<AdapterSnapshot>();
        // One timestamp serves every adapter of this read, so each rate is measured up to the same
        // moment.
        long now = Stopwatch.GetTimestamp();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

            var props = nic.GetIPProperties();
            var stats = nic.GetIPStatistics();
            // Speed can be reported below zero; it is stored as 0, which leaves both utilisations
            // at their defaults.
            var adapter = new AdapterSnapshot
            {
                Name = nic.Name,
                Description = nic.Description,
                OperStatus = nic.OperationalStatus.ToString(),
                MediaType = nic.NetworkInterfaceType.ToString(),
                MacAddress = string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))),
                Ipv4Address = props.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString() ?? "",
                Ipv6Address = props.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetworkV6)?.Address.ToString() ?? "",
                Gateway = string.Join(", ", props.GatewayAddresses.Select(g => g.Address.ToString())),
                DnsServers = string.Join(", ", props.DnsAddresses.Select(d => d.ToString())),
                InOctets = (ulong)stats.BytesReceived,
                OutOctets = (ulong)stats.BytesSent,
                TransmitLinkSpeed = Math.Max(0, nic.Speed),
                ReceiveLinkSpeed = Math.Max(0, nic.Speed)
            };
            // The IPv6 fallback is an argument, so it is read before the IPv4 value is tried. A
            // throwing IPv4 read gives the IPv6 value, and 0 when that throws too.
            adapter.InterfaceIndex = Try(() => (uint)props.GetIPv4Properties().Index, Try(() => (uint)props.GetIPv6Properties().Index, 0u));
            adapter.Mtu = Try(() => (uint)props.GetIPv4Properties().Mtu, Try(() => (uint)props.GetIPv6Properties().Mtu, 0u));
            adapter.InErrors = Try(() => (ulong)stats.IncomingPacketsWithErrors, 0ul);
            adapter.OutErrors = Try(() => (ulong)stats.OutgoingPacketsWithErrors, 0ul);
            adapter.InDiscards = Try(() => (ulong)stats.IncomingPacketsDiscarded, 0ul);
            adapter.OutDiscards = Try(() => (ulong)stats.OutgoingPacketsDiscarded, 0ul);
            adapter.InUcastPkts = Try(() => (ulong)stats.UnicastPacketsReceived, 0ul);
            adapter.OutUcastPkts = Try(() => (ulong)stats.UnicastPacketsSent, 0ul);

            // Counters that went backwards (an adapter reset) give no rate for this read.
            if (_previous.TryGetValue(nic.Id, out var prev) && adapter.InOctets >= prev.In && adapter.OutOctets >= prev.Out)
            {
                // For example, 3,000,000 more bytes received over 1.5 s gives 2,000,000 bytes per
                // second.
                double seconds = Stopwatch.GetElapsedTime(prev.At, now).TotalSeconds;
                if (seconds > 0)
                {
                    adapter.InBytesPerSec = (adapter.InOctets - prev.In) / seconds;
                    adapter.OutBytesPerSec = (adapter.OutOctets - prev.Out) / seconds;
                }
            }
            // Stored even when no rate was given, so an adapter whose counters went backwards gets
            // a rate again on the next read.
            _previous[nic.Id] = (adapter.InOctets, adapter.OutOctets, now);

            // Link speed is in bits per second; utilisation is the percentage of it in use.
            if (adapter.ReceiveLinkSpeed > 0) adapter.ReceiveUtilization = adapter.InBytesPerSec * 8 * 100 / adapter.ReceiveLinkSpeed;
            // For example, 12,500,000 bytes per second on a 1,000,000,000 bit/s link is 12,500,000
            // * 8 * 100 / 1,000,000,000 = 10 percent.
            if (adapter.TransmitLinkSpeed > 0) adapter.TransmitUtilization = adapter.OutBytesPerSec * 8 * 100 / adapter.TransmitLinkSpeed;
            adapters.Add(adapter);
        }
        return adapters;
    }

    /// <summary>Some counters are not reported on every platform; those read as the fallback.</summary>
    private static T Try<T>(Func<T> read, T fallback)
    {
        try { return read(); }
        catch { return fallback; }
    }
}
