using System;
using System.Collections.Generic;
using System.Linq;
using BrariRo.Shared.Models;

namespace BrariRo.Desktop.ViewModels;

/// <summary>
/// One second of the chart's history: the totals, counts and hardware figures of a snapshot, the
/// adapters and per-process summaries at that moment, and the latency readings.
/// </summary>
public sealed class TelemetryFrame
{
    public DateTime Timestamp { get; set; }
    public double TotalInBytesPerSec { get; set; }
    public double TotalOutBytesPerSec { get; set; }
    public double CpuPercent { get; set; }
    public double MemoryPercent { get; set; }
    public ulong MemoryUsedBytes { get; set; }
    public ulong MemoryTotalBytes { get; set; }
    public double GpuPercent { get; set; }
    public ulong GpuVramUsedBytes { get; set; }
    public int TcpConnectionCount { get; set; }
    public int UdpEndpointCount { get; set; }
    public bool IsElevated { get; set; }
    public string TopProcessText { get; set; } = "—";
    public List<AdapterSnapshot> Adapters { get; set; } = new();
    public List<ProcessTrafficSummary> ProcessSummaries { get; set; } = new();
    public string TopRemoteAddress { get; set; } = "";
    public ushort TopRemotePort { get; set; }
    public double GatewayRttMs { get; set; } = -1.0;
    public double TargetRttMs { get; set; }
    public string LatencyMode { get; set; } = "UNKNOWN";

    /// <summary>
    /// The top process and the top remote endpoint are the ones with the most bytes in both
    /// directions; the top process reads as the dashboard's live line does.
    /// </summary>
    public static TelemetryFrame FromSnapshot(SystemSnapshot s)
    {
        var top = s.ProcessSummaries.OrderByDescending(p => p.BytesSent + p.BytesReceived).FirstOrDefault();
        var remote = s.Connections
            .Where(c => !string.IsNullOrWhiteSpace(c.RemoteAddress) && c.RemotePort != 0)
            .OrderByDescending(c => c.BytesSent + c.BytesReceived)
            .FirstOrDefault();
        return new TelemetryFrame
        {
            Timestamp = s.Timestamp > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(s.Timestamp).LocalDateTime : DateTime.Now,
            TotalInBytesPerSec = s.TotalInBytesPerSec,
            TotalOutBytesPerSec = s.TotalOutBytesPerSec,
            CpuPercent = s.CpuPercent,
            MemoryPercent = s.MemoryPercent,
            MemoryUsedBytes = s.MemoryUsedBytes,
            MemoryTotalBytes = s.MemoryTotalBytes,
            GpuPercent = s.GpuPercent,
            GpuVramUsedBytes = s.GpuVramUsedBytes,
            TcpConnectionCount = s.TcpConnectionCount,
            UdpEndpointCount = s.UdpEndpointCount,
            IsElevated = s.IsElevated,
            TopProcessText = top != null ? $"{top.ProcessName} ({DashboardViewModel.FormatBytes(top.BytesSent + top.BytesReceived)} total)" : "—",
            Adapters = s.Adapters.ToList(),
            ProcessSummaries = s.ProcessSummaries.ToList(),
            TopRemoteAddress = remote?.RemoteAddress ?? "",
            TopRemotePort = remote?.RemotePort ?? 0,
            GatewayRttMs = s.GatewayRttMs,
            TargetRttMs = s.TargetRttMs,
            LatencyMode = s.LatencyMode
        };
    }
}
