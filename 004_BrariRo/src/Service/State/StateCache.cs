using BrariRo.Service.Dns;
using BrariRo.Service.Quotas;
using BrariRo.Service.Services;
using BrariRo.Service.Telemetry;
using BrariRo.Shared.Models;

namespace BrariRo.Service.State;

/// <summary>
/// The latest live figures of every sampler: adapters, connections, hardware, throughput history.
/// GetSnapshot joins them with the firewall, anomaly, exit and latency components that Program and
/// BrariRoGrpcService hand in. Each connection table handed in also feeds the exit tracker, the
/// anomaly scorer and the firewall's interactive prompts.
/// </summary>
public sealed class StateCache
{
    /// <summary>
    /// One minute of one-second throughput samples: the desktop seeds its chart with them whole, and
    /// without a licence its chart goes back 60 seconds.
    /// </summary>
    private const int MaxHistory = 60;

    private readonly object _lock = new();
    private List<AdapterSnapshot> _adapters = new();
    private List<ConnectionSnapshot> _connections = new();
    private readonly Queue<ThroughputSample> _history = new();
    private readonly Dictionary<uint, (long Sent, long Received)> _etwTraffic = new();
    /// <summary>
    /// Bytes each connection (by id) had moved when last seen, and the poll that saw it; null before
    /// the first poll, whose counts predate the service.
    /// </summary>
    private Dictionary<string, (long Bytes, int Poll)>? _connectionBytes;
    private int _poll;
    /// <summary>Polls a connection may be missing from (a poll can skip a whole table) before it counts as closed.</summary>
    private const int MissedPollsKept = 10;
    /// <summary>ETW bytes of each PID already charged to the data budgets.</summary>
    private readonly Dictionary<uint, long> _etwCharged = new();
    private double _cpuPercent, _memoryPercent, _gpuPercent;
    private ulong _memoryUsedBytes, _memoryTotalBytes, _gpuVramUsedBytes;

    public string MachineId { get; set; } = "";
    public string MachineName { get; set; } = "";
    public bool IsElevated { get; set; } = Environment.IsPrivilegedProcess;
    /// <summary>Set by EtwTrafficMonitor while its kernel session runs; per-process bytes then come from ETW.</summary>
    public bool EtwActive { get; set; }
    /// <summary>Set by FirewallQuickModeService whenever the quick mode changes.</summary>
    public string FirewallQuickMode { get; set; } = "Normal";

    public AnomalyScorer? AnomalyScorer { get; set; }
    public AnomalyEventLog? AnomalyEventLog { get; set; }
    public ProcessExitTracker? ProcessExitTracker { get; set; }
    public DataBudgetEngine? DataBudgetEngine { get; set; }
    public DnsCorrelationEngine? DnsCorrelationEngine { get; set; }
    public HandshakeRttTracker? HandshakeTracker { get; set; }
    public IcmpLatencySampler? LatencySampler { get; set; }
    public ProcessFirewallService? ProcessFirewall { get; set; }

    /// <summary>
    /// Stores the adapters of one NIC poll and appends a throughput sample: the summed adapter
    /// rates with the current CPU, memory and GPU figures.
    /// </summary>
    public void UpdateAdapters(List<AdapterSnapshot> adapters)
    {
        lock (_lock)
        {
            _adapters = adapters;
            _history.Enqueue(new ThroughputSample
            {
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                InBytesPerSec = adapters.Sum(a => a.InBytesPerSec),
                OutBytesPerSec = adapters.Sum(a => a.OutBytesPerSec),
                CpuPercent = _cpuPercent,
                MemoryPercent = _memoryPercent,
                GpuPercent = _gpuPercent
            });
            while (_history.Count > MaxHistory) _history.Dequeue();
        }
    }

    public void UpdateHardware(double cpuPercent, double memoryPercent, ulong memoryUsedBytes,
        ulong memoryTotalBytes, double gpuPercent, ulong gpuVramUsedBytes)
    {
        lock (_lock)
        {
            _cpuPercent = cpuPercent;
            _memoryPercent = memoryPercent;
            _memoryUsedBytes = memoryUsedBytes;
            _memoryTotalBytes = memoryTotalBytes;
            _gpuPercent = gpuPercent;
            _gpuVramUsedBytes = gpuVramUsedBytes;
        }
    }

    /// <summary>Adds bytes that ETW attributed to a process since the service started.</summary>
    public void AddProcessTraffic(uint pid, long sent, long received)
    {
        lock (_lock)
        {
            _etwTraffic.TryGetValue(pid, out var t);
            _etwTraffic[pid] = (t.Sent + sent, t.Received + received);
        }
    }

    /// <summary>
    /// Replaces the connection table with one poll's list, then hands it to the exit tracker, the
    /// anomaly scorer, the firewall's prompt check and the DNS correlation, and charges each
    /// process's transfer since the last poll to the data budgets.
    /// </summary>
    public void ReplaceConnections(List<ConnectionSnapshot> connections)
    {
        List<ProcessTrafficSummary> summaries;
        List<(ConnectionSnapshot Connection, long Bytes)> transfers;
        lock (_lock)
        {
            _connections = connections;
            summaries = BuildSummaries(connections);
            transfers = MeasureTransfers(connections);
        }

        var now = DateTime.UtcNow;
        ProcessExitTracker?.Observe(connections, now);
        AnomalyScorer?.Observe(summaries, connections, now);
        ProcessFirewall?.ObserveConnections(connections);
        foreach (var c in connections)
            DnsCorrelationEngine?.OnSocketConnectionObserved(c.ProcessName, c.Pid, c.RemoteAddress);
        foreach (var (c, bytes) in transfers)
            DataBudgetEngine?.TrackProcessTransfer(c.ProcessName, c.ProcessPath, (ulong)bytes);
    }

    /// <summary>
    /// Called under _lock: the bytes each process moved since the last poll, from ETW's totals while
    /// ETW runs, else from its connections' counters. A connection seen for the first time counts
    /// in full, and a counter below its last value is a new connection on the same addresses. One
    /// that a poll misses keeps its last counter, so only what it moved since counts when it is back;
    /// after MissedPollsKept polls without it, it is closed and forgotten.
    /// </summary>
    private List<(ConnectionSnapshot, long)> MeasureTransfers(List<ConnectionSnapshot> connections)
    {
        var previous = _connectionBytes;
        _poll++;
        _connectionBytes = previous?.Where(p => _poll - p.Value.Poll <= MissedPollsKept).ToDictionary() ?? new();
        var transfers = new List<(ConnectionSnapshot, long)>();
        foreach (var group in connections.GroupBy(c => c.Pid))
        {
            long bytes = 0;
            foreach (var c in group)
            {
                long total = c.BytesSent + c.BytesReceived;
                _connectionBytes[c.Id] = (total, _poll);
                if (previous != null)
                    bytes += previous.TryGetValue(c.Id, out var before) && before.Bytes <= total ? total - before.Bytes : total;
            }
            if (EtwActive && _etwTraffic.TryGetValue(group.Key, out var etw))
            {
                _etwCharged.TryGetValue(group.Key, out var charged);
                bytes = etw.Sent + etw.Received - charged;
                _etwCharged[group.Key] = etw.Sent + etw.Received;
            }
            if (bytes > 0) transfers.Add((group.First(), bytes));
        }
        return transfers;
    }

    public SystemSnapshot GetSnapshot()
    {
        var snapshot = new SystemSnapshot();
        lock (_lock)
        {
            snapshot.Adapters = _adapters.ToList();
            snapshot.Connections = _connections.ToList();
            snapshot.ThroughputHistory = _history.ToList();
            snapshot.ProcessSummaries = BuildSummaries(_connections);
            snapshot.CpuPercent = _cpuPercent;
            snapshot.MemoryPercent = _memoryPercent;
            snapshot.MemoryUsedBytes = _memoryUsedBytes;
            snapshot.MemoryTotalBytes = _memoryTotalBytes;
            snapshot.GpuPercent = _gpuPercent;
            snapshot.GpuVramUsedBytes = _gpuVramUsedBytes;
        }

        snapshot.Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        snapshot.TotalInBytesPerSec = snapshot.Adapters.Sum(a => a.InBytesPerSec);
        snapshot.TotalOutBytesPerSec = snapshot.Adapters.Sum(a => a.OutBytesPerSec);
        snapshot.TcpConnectionCount = snapshot.Connections.Count(c => c.Protocol == "TCP");
        snapshot.UdpEndpointCount = snapshot.Connections.Count(c => c.Protocol == "UDP");
        snapshot.IsElevated = IsElevated;
        snapshot.EtwActive = EtwActive;
        snapshot.MachineId = MachineId;
        snapshot.MachineName = MachineName;
        snapshot.FirewallQuickMode = FirewallQuickMode;

        if (ProcessFirewall != null)
        {
            snapshot.DefaultFirewallBehavior = ProcessFirewall.DefaultBehavior;
            snapshot.PendingPrompts = ProcessFirewall.GetPendingPrompts();
        }
        if (LatencySampler != null)
        {
            snapshot.GatewayRttMs = LatencySampler.CurrentGatewayRttMs;
            snapshot.TargetRttMs = LatencySampler.TargetRttMs;
            snapshot.LatencyMode = LatencySampler.Mode.ToString();
        }
        if (AnomalyEventLog != null)
        {
            snapshot.AnomalyCount24h = AnomalyEventLog.Get24HourCount();
            snapshot.LastAnomalyTimestampUtcMs = AnomalyEventLog.LastEventUtcMs;
        }
        if (ProcessExitTracker != null)
            snapshot.LastProcessExitUtcMs = ProcessExitTracker.LastExitUtcMs;

        return snapshot;
    }

    /// <summary>
    /// One summary per PID, busiest first: connection count and bytes summed over its connections
    /// (or ETW's totals while ETW runs), its firewall rule and its handshake average.
    /// </summary>
    private List<ProcessTrafficSummary> BuildSummaries(List<ConnectionSnapshot> connections)
    {
        var rules = ProcessFirewall?.GetRules() ?? new List<ProcessFirewallRule>();
        var summaries = new List<ProcessTrafficSummary>();
        foreach (var group in connections.GroupBy(c => c.Pid))
        {
            var first = group.First();
            var summary = new ProcessTrafficSummary
            {
                Pid = group.Key,
                ProcessName = first.ProcessName,
                ProcessPath = first.ProcessPath,
                ConnectionCount = group.Count(),
                BytesSent = group.Sum(c => c.BytesSent),
                BytesReceived = group.Sum(c => c.BytesReceived)
            };
            if (EtwActive && _etwTraffic.TryGetValue(group.Key, out var etw))
            {
                summary.BytesSent = etw.Sent;
                summary.BytesReceived = etw.Received;
            }

            var rule = ProcessFirewallService.FindRule(rules, summary.ProcessName, summary.ProcessPath);
            if (rule != null)
            {
                summary.FirewallMode = rule.Mode;
                summary.RuleScope = rule.Scope;
            }

            if (HandshakeTracker != null)
            {
                var (avg, samples) = HandshakeTracker.GetProcessAverage(group.Key);
                summary.AvgHandshakeRttMs = avg;
                summary.HandshakeSamples = samples;
            }
            summaries.Add(summary);
        }
        return summaries.OrderByDescending(s => s.BytesSent + s.BytesReceived)
            .ThenByDescending(s => s.ConnectionCount).ToList();
    }
}
