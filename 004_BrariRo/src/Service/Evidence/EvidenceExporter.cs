/*
 * Builds a signed evidence bundle for a time window. It gathers anomaly events, recent process
 * exits, current connections and throughput samples, and can pass paths, command lines and
 * addresses through PII sanitizing. A canonical JSON form of that payload is signed with
 * EvidenceKeyManager. The returned UTF-8 bytes hold a manifest naming the key and options, the
 * payload as an object, and the base64url signature. The signature covers the canonical string,
 * not the indented text written into the bundle.
 */
using System.Text.Json;
using BrariRo.Service.Storage;
using BrariRo.Service.State;
using BrariRo.Service.Telemetry;
using BrariRo.Shared.Sanitization;

namespace BrariRo.Service.Evidence;

public sealed class EvidenceExporter
{
    private readonly EvidenceKeyManager _keyManager;
    private readonly AnomalyEventLog _anomalyLog;
    private readonly ProcessExitRepository _exitRepo;
    private readonly BrariRo.Service.Services.TelemetryHistoryService _historyService;
    private readonly StateCache _stateCache;

    public EvidenceExporter(
        EvidenceKeyManager keyManager,
        AnomalyEventLog anomalyLog,
        ProcessExitRepository exitRepo,
        BrariRo.Service.Services.TelemetryHistoryService historyService,
        StateCache stateCache)
    {
        _keyManager = keyManager;
        _anomalyLog = anomalyLog;
        _exitRepo = exitRepo;
        _historyService = historyService;
        _stateCache = stateCache;
    }

    /// <summary>
    /// A zero or negative end means now, and a zero or negative start means one hour before the
    /// end. Example: endUtcMs 0 at time T gives the window [T-3,600,000, T].
    /// </summary>
    public byte[] ExportBundleBytes(long startUtcMs, long endUtcMs, string exportLabel, bool sanitizePii, bool includeMachineHash)
    {
        if (endUtcMs <= 0) endUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (startUtcMs <= 0) startUtcMs = endUtcMs - (3600 * 1000); // Default to last 1h incident window

        // 1. Fetch incident history window
        var anomalies = _anomalyLog.GetEvents(startUtcMs, endUtcMs, limit: 500);
        // Only the start of the window is passed for exits, while anomalies get both bounds; each
        // is capped at 500.
        var exits = _exitRepo.GetRecentExits(startUtcMs, limit: 500);
        // Connections come from the current snapshot, not the window, and only the first 100 are
        // kept. Throughput samples are filtered to the window, inclusive at both ends.
        var snapshot = _stateCache.GetSnapshot();
        
        // Build JSON Report structure
        var dataReport = new Dictionary<string, object>
        {
            ["startTimestampMs"] = startUtcMs,
            ["endTimestampMs"] = endUtcMs,
            ["anomalyEvents"] = anomalies.Select(a => SanitizeAnomaly(a, sanitizePii)).ToList(),
            ["recentExits"] = exits.Select(e => SanitizeExit(e, sanitizePii)).ToList(),
            ["activeConnections"] = snapshot.Connections.Take(100).Select(c => SanitizeConnection(c, sanitizePii)).ToList(),
            ["throughputSamples"] = snapshot.ThroughputHistory
                .Where(t => t.Timestamp >= startUtcMs && t.Timestamp <= endUtcMs)
                .ToList()
        };

        // 2. Canonicalize JSON
        string rawJson = JsonSerializer.Serialize(dataReport);
        // The signed bytes are the UTF-8 form of this canonical string. The bundle below embeds
        // dataReport as an object, so a check has to apply the same canonicalization to the
        // payload.
        string canonicalJson = Failsafe.Licensing.Verify.Ed25519Core.CanonicalJsonStringify(rawJson);
        byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(canonicalJson);

        // 3. Sign with Ed25519 local key
        string signatureB64 = _keyManager.SignMessage(messageBytes);

        // 4. Create Bundle
        var bundle = new Dictionary<string, object>
        {
            ["manifest"] = new Dictionary<string, object>
            {
                ["version"] = "1.0",
                ["createdUtc"] = DateTime.UtcNow.ToString("o"),
                ["keyId"] = _keyManager.KeyId,
                ["publicKeyHex"] = _keyManager.PublicKeyHex,
                ["algorithm"] = "ED25519",
                ["sanitized"] = sanitizePii,
                ["machineHash"] = includeMachineHash ? _keyManager.MachineHash : "",
                ["exportLabel"] = exportLabel ?? ""
            },
            ["payload"] = dataReport,
            ["signature"] = signatureB64
        };

        // The indented form is what the caller receives; the signature is not computed over it.
        var bundleJson = JsonSerializer.Serialize(bundle, new JsonSerializerOptions { WriteIndented = true });
        return System.Text.Encoding.UTF8.GetBytes(bundleJson);
    }

    /// <summary>
    /// With sanitize set, the binary path goes through text sanitizing with "brariro-evidence" and
    /// each destination through IP sanitizing. The process name, rates, score and trigger pass
    /// through unchanged.
    /// </summary>
    private static object SanitizeAnomaly(BrariRo.Grpc.AnomalyEventProto a, bool sanitize)
    {
        return new Dictionary<string, object>
        {
            ["timestampUtcMs"] = a.TimestampUtcMs,
            ["processName"] = a.ProcessName,
            ["binaryPath"] = sanitize ? PiiSanitizer.SanitizeText(a.BinaryPath, "brariro-evidence") : a.BinaryPath,
            ["inboundBytesPerSec"] = a.InboundBytesPerSec,
            ["outboundBytesPerSec"] = a.OutboundBytesPerSec,
            ["anomalyScore"] = a.AnomalyScore,
            ["trigger"] = a.Trigger,
            ["destinations"] = a.Destinations.Select(d => sanitize ? PiiSanitizer.SanitizeIpAddress(d) : d).ToList()
        };
    }

    /// <summary>
    /// For exits, the path and command line are text-sanitized and the last destinations
    /// IP-sanitized. The process name, signer name and the remaining fields pass through unchanged.
    /// </summary>
    private static object SanitizeExit(BrariRo.Grpc.ProcessExitSummaryProto e, bool sanitize)
    {
        return new Dictionary<string, object>
        {
            ["processId"] = e.ProcessId,
            ["processName"] = e.ProcessName,
            ["binaryPath"] = sanitize ? PiiSanitizer.SanitizeText(e.BinaryPath, "brariro-evidence") : e.BinaryPath,
            ["commandLine"] = sanitize ? PiiSanitizer.SanitizeText(e.CommandLine, "brariro-evidence") : e.CommandLine,
            ["exitCode"] = e.ExitCode,
            ["startTimeUtcMs"] = e.StartTimeUtcMs,
            ["exitTimestampUtcMs"] = e.ExitTimestampUtcMs,
            ["lifetimeMs"] = e.LifetimeMs,
            ["bytesIn"] = e.BytesIn,
            ["bytesOut"] = e.BytesOut,
            ["peakSocketCount"] = e.PeakSocketCount,
            ["lastDestinations"] = e.LastDestinations.Select(d => sanitize ? PiiSanitizer.SanitizeIpAddress(d) : d).ToList(),
            ["verdict"] = e.Verdict,
            ["signerName"] = e.SignerName,
            ["isSystem32Masquerading"] = e.IsSystem32Masquerading
        };
    }

    /// <summary>
    /// Both the local and remote addresses are IP-sanitized and the process path is text-sanitized.
    /// Ports, state, process name and byte counts are kept.
    /// </summary>
    private static object SanitizeConnection(BrariRo.Shared.Models.ConnectionSnapshot c, bool sanitize)
    {
        return new Dictionary<string, object>
        {
            ["protocol"] = c.Protocol,
            ["localAddress"] = sanitize ? PiiSanitizer.SanitizeIpAddress(c.LocalAddress) : c.LocalAddress,
            ["localPort"] = c.LocalPort,
            ["remoteAddress"] = sanitize ? PiiSanitizer.SanitizeIpAddress(c.RemoteAddress) : c.RemoteAddress,
            ["remotePort"] = c.RemotePort,
            ["state"] = c.State,
            ["processName"] = c.ProcessName,
            ["processPath"] = sanitize ? PiiSanitizer.SanitizeText(c.ProcessPath, "brariro-evidence") : c.ProcessPath,
            ["bytesSent"] = c.BytesSent,
            ["bytesReceived"] = c.BytesReceived
        };
    }
}
