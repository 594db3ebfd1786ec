using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using BrariRo.Grpc;

namespace BrariRo.Service.Telemetry;

/// <summary>
/// Pings the default gateway (or the host named by the setting Latency:Target) every two seconds
/// and keeps a day of samples. Where ICMP gets no answer, the average TCP handshake time stands
/// in (handshake-only mode); with neither, latency is unavailable.
/// </summary>
public sealed class IcmpLatencySampler : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan Retention = TimeSpan.FromHours(24);
    private const int PingTimeoutMs = 1000;

    private readonly HandshakeRttTracker _handshakeTracker;
    private readonly ILogger<IcmpLatencySampler> _logger;
    private readonly string _configuredTarget;
    private readonly object _lock = new();
    private readonly LinkedList<LatencySampleProto> _samples = new();

    public double TargetRttMs { get; }
    public double CurrentGatewayRttMs { get; private set; } = -1;
    public LatencyModeProto Mode { get; private set; } = LatencyModeProto.LatencyUnknown;

    public IcmpLatencySampler(HandshakeRttTracker handshakeTracker, IConfiguration configuration,
        ILogger<IcmpLatencySampler> logger)
    {
        _handshakeTracker = handshakeTracker;
        _logger = logger;
        _configuredTarget = configuration.GetValue("Latency:Target", "");
        TargetRttMs = configuration.GetValue("Latency:TargetRttMs", 25.0);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var ping = new Ping();
        while (!stoppingToken.IsCancellationRequested)
        {
            double rtt = -1;
            try
            {
                var target = ResolveTarget();
                if (target != null)
                {
                    var reply = await ping.SendPingAsync(target, TimeSpan.FromMilliseconds(PingTimeoutMs),
                        cancellationToken: stoppingToken);
                    if (reply.Status == IPStatus.Success) rtt = reply.RoundtripTime;
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "ICMP latency probe failed");
            }

            AddSample(rtt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Records one probe result: an ICMP time (full mode), or -1 for no answer, when the handshake
    /// average stands in if there is one.
    /// </summary>
    internal void AddSample(double icmpRttMs, long timestampUtcMs)
    {
        double rtt = icmpRttMs;
        var mode = LatencyModeProto.LatencyFull;
        if (rtt < 0)
        {
            rtt = _handshakeTracker.GetOverallAverage().AvgRttMs;
            mode = rtt >= 0 ? LatencyModeProto.LatencyHandshakeOnly : LatencyModeProto.LatencyUnavailable;
        }

        lock (_lock)
        {
            CurrentGatewayRttMs = rtt;
            Mode = mode;
            if (rtt >= 0)
                _samples.AddLast(new LatencySampleProto { TimestampUtcMs = timestampUtcMs, GatewayRttMs = rtt, TargetRttMs = TargetRttMs });
            long cutoff = timestampUtcMs - (long)Retention.TotalMilliseconds;
            while (_samples.First != null && _samples.First.Value.TimestampUtcMs < cutoff) _samples.RemoveFirst();
        }
    }

    /// <summary>
    /// The kept samples between the two times (inclusive; zero or less leaves that end open), the
    /// current mode and the latest gateway time.
    /// </summary>
    public LatencyRangeResponse GetLatencySeries(long startUtcMs, long endUtcMs)
    {
        lock (_lock)
        {
            var response = new LatencyRangeResponse { Mode = Mode, CurrentGatewayRttMs = CurrentGatewayRttMs };
            response.Samples.AddRange(_samples.Where(s =>
                (startUtcMs <= 0 || s.TimestampUtcMs >= startUtcMs) &&
                (endUtcMs <= 0 || s.TimestampUtcMs <= endUtcMs)));
            return response;
        }
    }

    private IPAddress? ResolveTarget()
    {
        if (!string.IsNullOrWhiteSpace(_configuredTarget))
        {
            return IPAddress.TryParse(_configuredTarget, out var ip)
                ? ip
                : System.Net.Dns.GetHostAddresses(_configuredTarget).FirstOrDefault();
        }

        // The first IPv4 gateway of an adapter that is up.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().GatewayAddresses)
            .Select(g => g.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
    }
}
