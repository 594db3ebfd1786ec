/*
 * Defines the JSON shapes for network monitoring snapshots: per-adapter counters and rates, IP
 * lookup details, per-process traffic with firewall state, and throughput samples. SystemSnapshot
 * gathers all of these into lists alongside system totals, firewall settings, latency and resource
 * readings. Every serialized property maps to a short camelCase key through JsonPropertyName, so
 * the key strings, not the C# names, are what producers and readers of the JSON must agree on.
 * AppIdentity and FirewallRule tie firewall decisions to a signer thumbprint plus executable base
 * name, keeping the path only as a note.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrariRo.Shared.Models
{
    /// <summary>
    /// Describes one network adapter's state. String fields default to empty and OperStatus to
    /// Unknown, so an adapter with missing data still serializes with every key present.
    /// </summary>
    public sealed class AdapterSnapshot
    {
        [JsonPropertyName("index")] public uint InterfaceIndex { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("description")] public string Description { get; set; } = "";
        [JsonPropertyName("operStatus")] public string OperStatus { get; set; } = "Unknown";
        [JsonPropertyName("mac")] public string MacAddress { get; set; } = "";
        [JsonPropertyName("ipv4")] public string Ipv4Address { get; set; } = "";
        [JsonPropertyName("ipv6")] public string Ipv6Address { get; set; } = "";
        [JsonPropertyName("gateway")] public string Gateway { get; set; } = "";
        [JsonPropertyName("dns")] public string DnsServers { get; set; } = "";
        /// <summary>
        /// Key names differ from property names here: InOctets and OutOctets serialize as inBytes
        /// and outBytes, and the rates as inRate and outRate. Match on these keys when consuming
        /// the JSON.
        /// </summary>
        [JsonPropertyName("inBytes")] public ulong InOctets { get; set; }
        [JsonPropertyName("outBytes")] public ulong OutOctets { get; set; }
        [JsonPropertyName("inRate")] public double InBytesPerSec { get; set; }
        [JsonPropertyName("outRate")] public double OutBytesPerSec { get; set; }
        /// <summary>
        /// Link speeds are signed long, while the octet and packet counters are unsigned ulong.
        /// TransmitLinkSpeed maps to txSpeed and ReceiveLinkSpeed to rxSpeed.
        /// </summary>
        [JsonPropertyName("txSpeed")] public long TransmitLinkSpeed { get; set; }
        [JsonPropertyName("rxSpeed")] public long ReceiveLinkSpeed { get; set; }
        /// <summary>
        /// Utilization values are plain doubles with no range enforced here, so whatever scale the
        /// producer uses passes through unchanged.
        /// </summary>
        [JsonPropertyName("txUtil")] public double TransmitUtilization { get; set; }
        [JsonPropertyName("rxUtil")] public double ReceiveUtilization { get; set; }
        [JsonPropertyName("mediaType")] public string MediaType { get; set; } = "";
        [JsonPropertyName("mtu")] public uint Mtu { get; set; }
        /// <summary>
        /// Error, discard and unicast packet counters are unsigned 64-bit values stored exactly as
        /// the producer assigns them, with no setter logic.
        /// </summary>
        [JsonPropertyName("inErrors")] public ulong InErrors { get; set; }
        [JsonPropertyName("outErrors")] public ulong OutErrors { get; set; }
        [JsonPropertyName("inDiscards")] public ulong InDiscards { get; set; }
        [JsonPropertyName("outDiscards")] public ulong OutDiscards { get; set; }
        [JsonPropertyName("inUcastPkts")] public ulong InUcastPkts { get; set; }
        [JsonPropertyName("outUcastPkts")] public ulong OutUcastPkts { get; set; }
    }

    /// <summary>
    /// Verifiable binary identity for application firewall rules.
    /// Files are identified by their Authenticode signature.
    /// </summary>
    public sealed class AppIdentity
    {
        /// <summary>True if the executable has a valid, trusted Authenticode signature.</summary>
        [JsonPropertyName("isSigned")] public bool IsSigned { get; init; }

        /// <summary>Unique composite key: thumbprint + lower-case exe base name (e.g. "1a4b...9c2:browser"), or "unsigned:" + base name.</summary>
        [JsonPropertyName("identityKey")]
        public string IdentityKey => IsSigned ? $"{CertThumbprint}:{ExeBaseName.ToLowerInvariant()}" : $"unsigned:{ExeBaseName.ToLowerInvariant()}";

        /// <summary>File stem without extension (e.g. "browser").</summary>
        [JsonPropertyName("exeBaseName")] public string ExeBaseName { get; init; } = "";

        /// <summary>Authenticode signer common name (if signed).</summary>
        [JsonPropertyName("signerName")] public string SignerName { get; init; } = "";

        /// <summary>Certificate thumbprint string (empty if unsigned).</summary>
        [JsonPropertyName("certThumbprint")] public string CertThumbprint { get; init; } = "";

        /// <summary>Human-readable display name for UI.</summary>
        [JsonPropertyName("displayName")] public string DisplayName { get; init; } = "";
    }

    /// <summary>
    /// Firewall rule bound to verifiable app identity (Authenticode signature + base name).
    /// </summary>
    public sealed class FirewallRule
    {
        /// <summary>Unique rule identifier.</summary>
        [JsonPropertyName("id")] public string Id { get; init; } = Guid.NewGuid().ToString();

        /// <summary>Verifiable binary identity (Authenticode signature + base filename stem).</summary>
        [JsonPropertyName("appIdentity")] public AppIdentity AppIdentity { get; init; } = new AppIdentity();

        /// <summary>Firewall decision for this app.</summary>
        [JsonPropertyName("mode")] public AppFirewallMode Mode { get; set; }

        /// <summary>When this rule was created (UTC).</summary>
        [JsonPropertyName("createdUtc")] public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;

        /// <summary>User-provided reason or note for this rule.</summary>
        [JsonPropertyName("notes")] public string Notes { get; set; }

        /// <summary>Last known file path at rule creation time.</summary>
        [JsonPropertyName("lastKnownPath")] public string LastKnownPath { get; set; } = "";
    }

    /// <summary>
    /// Holds lookup details for one IP address. Text fields default to empty and Lat and Lon to 0,
    /// so an unset coordinate cannot be told apart from a real 0 by its value alone.
    /// </summary>
    public sealed class IpInfo
    {
        [JsonPropertyName("ip")] public string Ip { get; set; } = "";
        [JsonPropertyName("hostname")] public string Hostname { get; set; } = "";
        [JsonPropertyName("country")] public string Country { get; set; } = "";
        [JsonPropertyName("countryCode")] public string CountryCode { get; set; } = "";
        [JsonPropertyName("city")] public string City { get; set; } = "";
        [JsonPropertyName("region")] public string Region { get; set; } = "";
        [JsonPropertyName("lat")] public double Lat { get; set; }
        [JsonPropertyName("lon")] public double Lon { get; set; }
        [JsonPropertyName("isp")] public string Isp { get; set; } = "";
        [JsonPropertyName("org")] public string Org { get; set; } = "";
        /// <summary>
        /// AsNumber is held as a string, so any prefix or formatting from the source is kept as is.
        /// </summary>
        [JsonPropertyName("asNumber")] public string AsNumber { get; set; } = "";
        [JsonPropertyName("timezone")] public string Timezone { get; set; } = "";
        [JsonPropertyName("isPrivate")] public bool IsPrivate { get; set; }
    }

    /// <summary>
    /// Aggregates traffic for one process: connection count, byte totals, its rule scope and
    /// firewall mode, and handshake timing. BytesReceived serializes under the key bytesRecv.
    /// </summary>
    public sealed class ProcessTrafficSummary
    {
        [JsonPropertyName("pid")] public uint Pid { get; set; }
        [JsonPropertyName("processName")] public string ProcessName { get; set; } = "";
        [JsonPropertyName("processPath")] public string ProcessPath { get; set; } = "";
        [JsonPropertyName("connectionCount")] public int ConnectionCount { get; set; }
        [JsonPropertyName("bytesSent")] public long BytesSent { get; set; }
        [JsonPropertyName("bytesRecv")] public long BytesReceived { get; set; }
        [JsonPropertyName("ruleScope")] public RuleScope RuleScope { get; set; }
        /// <summary>
        /// FirewallMode starts at AppFirewallMode.None, while RuleScope takes its enum's default
        /// value.
        /// </summary>
        [JsonPropertyName("firewallMode")] public AppFirewallMode FirewallMode { get; set; } = AppFirewallMode.None;
        /// <summary>
        /// Starts at -1.0 rather than 0, so a negative value shows that no average was filled in by
        /// the producer.
        /// </summary>
        [JsonPropertyName("avgHandshakeRttMs")] public double AvgHandshakeRttMs { get; set; } = -1.0;
        [JsonPropertyName("handshakeSamples")] public uint HandshakeSamples { get; set; }
    }

    /// <summary>
    /// Top-level payload for one capture. Each list starts empty rather than null, so consumers can
    /// iterate without null checks even when a section was not filled.
    /// </summary>
    public sealed class SystemSnapshot
    {
        [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
        [JsonPropertyName("adapters")] public List<AdapterSnapshot> Adapters { get; set; } = new();
        [JsonPropertyName("connections")] public List<ConnectionSnapshot> Connections { get; set; } = new();
        [JsonPropertyName("throughputHistory")] public List<ThroughputSample> ThroughputHistory { get; set; } = new();
        [JsonPropertyName("processSummaries")] public List<ProcessTrafficSummary> ProcessSummaries { get; set; } = new();
        /// <summary>
        /// Totals are stored separately from the adapter list and are not recomputed from Adapters
        /// when that list changes.
        /// </summary>
        [JsonPropertyName("totalInRate")] public double TotalInBytesPerSec { get; set; }
        [JsonPropertyName("totalOutRate")] public double TotalOutBytesPerSec { get; set; }
        [JsonPropertyName("tcpCount")] public int TcpConnectionCount { get; set; }
        [JsonPropertyName("udpCount")] public int UdpEndpointCount { get; set; }
        [JsonPropertyName("isElevated")] public bool IsElevated { get; set; }
        [JsonPropertyName("etwActive")] public bool EtwActive { get; set; }
        [JsonPropertyName("machineId")] public string MachineId { get; set; } = "";
        [JsonPropertyName("machineName")] public string MachineName { get; set; } = "";
        /// <summary>
        /// DefaultFirewallBehavior takes its enum's default value, while FirewallQuickMode is free
        /// text starting at Normal with no validation here.
        /// </summary>
        [JsonPropertyName("defaultFirewallBehavior")] public DefaultFirewallBehavior DefaultFirewallBehavior { get; set; }
        [JsonPropertyName("firewallQuickMode")] public string FirewallQuickMode { get; set; } = "Normal";
        [JsonPropertyName("pendingPrompts")] public List<PendingFirewallPrompt> PendingPrompts { get; set; } = new();
        /// <summary>
        /// GatewayRttMs starts at -1.0 rather than 0 until set, TargetRttMs starts at 25.0, and
        /// LatencyMode is free text starting at UNKNOWN.
        /// </summary>
        [JsonPropertyName("gatewayRttMs")] public double GatewayRttMs { get; set; } = -1.0;
        [JsonPropertyName("targetRttMs")] public double TargetRttMs { get; set; } = 25.0;
        [JsonPropertyName("latencyMode")] public string LatencyMode { get; set; } = "UNKNOWN";
        [JsonPropertyName("cpuPercent")] public double CpuPercent { get; set; }
        [JsonPropertyName("memoryPercent")] public double MemoryPercent { get; set; }
        /// <summary>
        /// Memory and VRAM figures are unsigned counts, while the percent fields are doubles with
        /// no range enforced here.
        /// </summary>
        [JsonPropertyName("memoryUsedBytes")] public ulong MemoryUsedBytes { get; set; }
        [JsonPropertyName("memoryTotalBytes")] public ulong MemoryTotalBytes { get; set; }
        [JsonPropertyName("gpuPercent")] public double GpuPercent { get; set; }
        [JsonPropertyName("gpuVramUsedBytes")] public ulong GpuVramUsedBytes { get; set; }
        /// <summary>
        /// LastAnomalyTimestampUtcMs and LastProcessExitUtcMs are long values that stay 0 when
        /// unset.
        /// </summary>
        [JsonPropertyName("lastAnomalyTimestampUtcMs")] public long LastAnomalyTimestampUtcMs { get; set; }
        [JsonPropertyName("anomalyCount24h")] public int AnomalyCount24h { get; set; }
        /// <summary>
        /// AnomalyCount24H is a second name that reads and writes the same backing value as
        /// AnomalyCount24h. JsonIgnore keeps it out of the JSON, so the count appears once, under
        /// anomalyCount24h.
        /// </summary>
        [JsonIgnore] public int AnomalyCount24H { get => AnomalyCount24h; set => AnomalyCount24h = value; }
        [JsonPropertyName("lastProcessExitUtcMs")] public long LastProcessExitUtcMs { get; set; }
    }

    /// <summary>
    /// One point of the throughput history, serialized with the very short keys t, cpu, mem and
    /// gpu. Readers of the history must use these keys, not the SystemSnapshot key names for the
    /// same readings.
    /// </summary>
    public sealed class ThroughputSample
    {
        /// <summary>
        /// Timestamp is a long under key t, while SystemSnapshot.Timestamp uses the same type under
        /// key timestamp.
        /// </summary>
        [JsonPropertyName("t")] public long Timestamp { get; set; }
        [JsonPropertyName("inRate")] public double InBytesPerSec { get; set; }
        [JsonPropertyName("outRate")] public double OutBytesPerSec { get; set; }
        [JsonPropertyName("cpu")] public double CpuPercent { get; set; }
        [JsonPropertyName("mem")] public double MemoryPercent { get; set; }
        [JsonPropertyName("gpu")] public double GpuPercent { get; set; }
    }
}
