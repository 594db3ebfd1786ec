/*
 * Exposes the service's monitoring, firewall, history, budget and DNS features to a desktop client
 * over gRPC, translating between protobuf messages and the service's own models and engines. The
 * constructor stores injected services and also attaches several of them to the shared StateCache,
 * so snapshot code that reads the cache can reach them. Telemetry reaches the client by polling
 * StateCache snapshots and converting each one through MapToProto, while budget alerts are pushed
 * from a subscription the budget engine hands out. Firewall changes are gated on the license
 * manager's Pro flag, with some modes still open to free users, and most other RPCs forward the
 * request fields to one engine and wrap the result.
 */
using Grpc.Core;
using BrariRo.Grpc;
using BrariRo.Service.Services;
using BrariRo.Service.State;
using Microsoft.Extensions.Logging;

namespace BrariRo.Service.Grpc;

public sealed class BrariRoGrpcService : BrariRoService.BrariRoServiceBase
{
    /// <summary>
    /// Shared state that every telemetry frame and status reply is read from; the constructor also
    /// stores several services on it.
    /// </summary>
    private readonly StateCache    _stateCache;
    private readonly IpLookupService     _ipLookup;
    private readonly FirewallQuickModeService _firewallQuickMode;
    private readonly BrariRo.Service.Services.ProcessFirewallService _processFirewall;
    private readonly BrariRo.Service.Services.TelemetryHistoryService _historyService;
    private readonly BrariRo.Service.Services.ServiceLicenseManager _licenseManager;
    private readonly BrariRo.Service.Telemetry.AnomalyEventLog _anomalyEventLog;
    private readonly BrariRo.Service.Storage.ProcessExitRepository _processExitRepo;
    private readonly BrariRo.Service.Evidence.EvidenceExporter _evidenceExporter;
    private readonly BrariRo.Service.Quotas.DataBudgetEngine _budgetEngine;
    private readonly BrariRo.Service.Quotas.MeteredConnectionMonitor _meteredMonitor;
    private readonly BrariRo.Service.Dns.DnsRingBuffer _dnsRingBuffer;
    private readonly BrariRo.Service.Dns.DnsCorrelationEngine _dnsCorrelation;
    /// <summary>
    /// Null when no sampler was supplied to the constructor; GetLatencySeries checks for this
    /// before using it.
    /// </summary>
    private readonly BrariRo.Service.Telemetry.IcmpLatencySampler  _latencySampler;
    /// <summary>
    /// Null when no tracker was supplied; it is only kept here and handed to the cache, never
    /// called in this class.
    /// </summary>
    private readonly BrariRo.Service.Telemetry.HandshakeRttTracker _handshakeTracker;
    private readonly ILogger<BrariRoGrpcService> _logger;

    /// <summary>
    /// The last two parameters default to null so the service can be constructed without latency
    /// and handshake tracking.
    /// </summary>
    public BrariRoGrpcService(
        StateCache     stateCache,
        IpLookupService      ipLookup,
        FirewallQuickModeService firewallQuickMode,
        BrariRo.Service.Services.ProcessFirewallService processFirewall,
        BrariRo.Service.Services.TelemetryHistoryService historyService,
        BrariRo.Service.Services.ServiceLicenseManager licenseManager,
        BrariRo.Service.Telemetry.AnomalyEventLog anomalyEventLog,
        BrariRo.Service.Storage.ProcessExitRepository processExitRepo,
        BrariRo.Service.Evidence.EvidenceExporter evidenceExporter,
        BrariRo.Service.Quotas.DataBudgetEngine budgetEngine,
        BrariRo.Service.Quotas.MeteredConnectionMonitor meteredMonitor,
        BrariRo.Service.Dns.DnsRingBuffer dnsRingBuffer,
        BrariRo.Service.Dns.DnsCorrelationEngine dnsCorrelation,
        ILogger<BrariRoGrpcService> logger,
        BrariRo.Service.Telemetry.IcmpLatencySampler latencySampler  = null,
        BrariRo.Service.Telemetry.HandshakeRttTracker handshakeTracker = null)
    {
        _stateCache            = stateCache;
        _ipLookup              = ipLookup;
        _firewallQuickMode     = firewallQuickMode;
        _processFirewall       = processFirewall;
        _historyService        = historyService;
        _licenseManager        = licenseManager;
        _anomalyEventLog       = anomalyEventLog;
        _processExitRepo       = processExitRepo;
        _evidenceExporter      = evidenceExporter;
        _budgetEngine          = budgetEngine;
        _meteredMonitor        = meteredMonitor;
        _dnsRingBuffer         = dnsRingBuffer;
        _dnsCorrelation        = dnsCorrelation;
        _latencySampler        = latencySampler;
        _handshakeTracker      = handshakeTracker;
        _logger                = logger;

        // Wires the engines into the cache, so code that builds snapshots from the cache can read
        // firewall, anomaly, budget and DNS data without its own references.
        _stateCache.ProcessFirewall = processFirewall;
        _stateCache.AnomalyEventLog = anomalyEventLog;
        _stateCache.DataBudgetEngine = budgetEngine;
        _stateCache.DnsCorrelationEngine = dnsCorrelation;
        // The optional services are only assigned when present, so a null argument leaves whatever
        // the cache already holds instead of clearing it.
        if (latencySampler != null) _stateCache.LatencySampler = latencySampler;
        if (handshakeTracker != null) _stateCache.HandshakeTracker = handshakeTracker;
    }

    // ── SubscribeTelemetry ──────────────────────────────────────────────────

    public override async Task SubscribeTelemetry(
        TelemetryRequest request,
        IServerStreamWriter<SystemSnapshotProto> responseStream,
        ServerCallContext context)
    {
        _logger.LogInformation("gRPC: Desktop client connected — streaming telemetry");

        try
        {
            // Pushes one full snapshot about every 100 ms, roughly ten frames per second, until
            // the client cancels; each frame is a fresh GetSnapshot result, not a delta.
            while (!context.CancellationToken.IsCancellationRequested)
            {
                var snapshot = _stateCache.GetSnapshot();
                await responseStream.WriteAsync(MapToProto(snapshot), context.CancellationToken);
                // Passing the call's token makes the delay throw as soon as the client goes away,
                // so disconnects are noticed within one interval instead of after the next write.
                await Task.Delay(TimeSpan.FromMilliseconds(100), context.CancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("gRPC: Telemetry stream cancelled by client");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "gRPC: Telemetry stream error");
        }
    }

    // ── GetIpInfo ───────────────────────────────────────────────────────────

    public override async Task<IpInfoResponse> GetIpInfo(
        IpInfoRequest request, ServerCallContext context)
    {
        var info = await _ipLookup.LookupAsync(request.Ip);
        // Protobuf string fields cannot hold null, so each optional lookup field is replaced by an
        // empty string; Ip is copied as is.
        return new IpInfoResponse
        {
            Ip          = info.Ip,
            Hostname    = info.Hostname    ?? "",
            Country     = info.Country     ?? "",
            CountryCode = info.CountryCode ?? "",
            City        = info.City        ?? "",
            Region      = info.Region      ?? "",
            Isp         = info.Isp         ?? "",
            Org         = info.Org         ?? "",
            AsNumber    = info.AsNumber    ?? "",
            Lat         = info.Lat,
            Lon         = info.Lon,
            Timezone    = info.Timezone    ?? "",
            IsPrivate   = info.IsPrivate
        };
    }

    // ── GetServiceStatus ────────────────────────────────────────────────────

    private static readonly DateTime _startTime = DateTime.UtcNow;

    public override Task<ServiceStatusResponse> GetServiceStatus(
        Empty request, ServerCallContext context)
    {
        var snap   = _stateCache.GetSnapshot();
        // Whole seconds, truncated by the cast; for example 90.7 seconds of uptime is reported as
        // 90.
        var uptime = (long)(DateTime.UtcNow - _startTime).TotalSeconds;

        return Task.FromResult(new ServiceStatusResponse
        {
            Version       = "2.0.1",
            UptimeSecs    = uptime,
            IsElevated    = snap.IsElevated,
            EtwActive     = snap.EtwActive,
            MachineId     = snap.MachineId,
            MachineName   = snap.MachineName,
            IsProLicensed = _licenseManager.IsProLicensed
        });
    }

    // ── Firewall RPCs ───────────────────────────────────────────────────────

    public override Task<FirewallRulesResponse> GetFirewallRules(
        Empty request, ServerCallContext context)
    {
        var rules = _processFirewall.GetRules();
        var resp = new FirewallRulesResponse();
        foreach (var rule in rules)
        {
            // The mode and scope casts convert by numeric value, so the proto enums and the model
            // enums must keep the same numbers for each member.
            resp.Rules.Add(new BrariRo.Grpc.FirewallRuleProto
            {
                Id            = rule.Id,
                ProcessName   = rule.ProcessName,
                ProcessPath   = rule.ProcessPath,
                Mode          = (AppFirewallModeProto)rule.Mode,
                Scope         = (RuleScopeProto)rule.Scope,
                CreatedUtcMs  = rule.CreatedUtcMs,
                Notes         = rule.Notes,
                Pid           = rule.Pid
            });
        }
        return Task.FromResult(resp);
    }

    public override async Task<SetFirewallModeResponse> SetAppFirewallMode(
        SetFirewallModeRequest request, ServerCallContext context)
    {
        // Without Pro no rule is created; the client gets Success false with a readable reason
        // instead of an RPC error.
        if (!_licenseManager.IsProLicensed)
        {
            _logger.LogWarning("gRPC: SetAppFirewallMode rejected — Pro license required");
            return new SetFirewallModeResponse { Success = false, Error = "Interactive Firewall is a BrariRo Pro feature. Please activate a valid license." };
        }

        // Only the caller-supplied fields are set; Id and CreatedUtcMs are left for SetRuleAsync
        // to fill or ignore.
        var rule = new BrariRo.Shared.Models.ProcessFirewallRule
        {
            ProcessName  = request.ProcessName,
            ProcessPath  = request.ProcessPath,
            Mode         = (BrariRo.Shared.Models.AppFirewallMode)request.Mode,
            Scope        = (BrariRo.Shared.Models.RuleScope)request.Scope,
            Pid          = request.Pid,
            Notes        = request.Notes
        };
        var (success, error) = await _processFirewall.SetRuleAsync(rule);
        // A null error from the firewall service becomes an empty string because the proto field
        // cannot hold null.
        return new SetFirewallModeResponse { Success = success, Error = error ?? "" };
    }

    public override async Task<Empty> DeleteFirewallRule(
        DeleteFirewallRuleRequest request, ServerCallContext context)
    {
        // Without Pro the delete is skipped and the same Empty reply is returned as on success, so
        // the reply alone does not show whether anything was removed.
        if (!_licenseManager.IsProLicensed)
        {
            _logger.LogWarning("gRPC: DeleteFirewallRule rejected — Pro license required");
            return new Empty();
        }

        // Id, name and path are all passed on, leaving DeleteRuleAsync to decide which of them
        // identifies the rule.
        await _processFirewall.DeleteRuleAsync(request.RuleId, request.ProcessName, request.ProcessPath);
        return new Empty();
    }

    public override Task<SetDefaultBehaviorResponse> SetDefaultFirewallBehavior(
        SetDefaultBehaviorRequest request, ServerCallContext context)
    {
        // Only switching to interactive mode needs Pro; free users can always go back to
        // permissive.
        if (!_licenseManager.IsProLicensed && request.Behavior == DefaultFirewallBehaviorProto.InteractiveBlockByDefault)
        {
            _logger.LogWarning("gRPC: SetDefaultFirewallBehavior rejected — Interactive mode requires a Pro license");
            return Task.FromResult(new SetDefaultBehaviorResponse { Success = false, Error = "Interactive Firewall behavior is a BrariRo Pro feature. Please activate a valid license." });
        }

        // Any behavior value other than InteractiveBlockByDefault, including unknown numbers, maps
        // to Permissive.
        _processFirewall.DefaultBehavior = request.Behavior == DefaultFirewallBehaviorProto.InteractiveBlockByDefault
            ? BrariRo.Shared.Models.DefaultFirewallBehavior.Interactive
            : BrariRo.Shared.Models.DefaultFirewallBehavior.Permissive;

        return Task.FromResult(new SetDefaultBehaviorResponse { Success = true, Error = "" });
    }

    public override Task<GetDefaultBehaviorResponse> GetDefaultFirewallBehavior(
        Empty request, ServerCallContext context)
    {
        // The reverse mapping has the same two-way split, so the reply is always one of the two
        // defined proto values.
        var proto = _processFirewall.DefaultBehavior == BrariRo.Shared.Models.DefaultFirewallBehavior.Interactive
            ? DefaultFirewallBehaviorProto.InteractiveBlockByDefault
            : DefaultFirewallBehaviorProto.PermissiveAllowByDefault;

        return Task.FromResult(new GetDefaultBehaviorResponse { Behavior = proto });
    }

    public override async Task<SetFirewallQuickModeResponse> SetFirewallQuickMode(
        SetFirewallQuickModeRequest request, ServerCallContext context)
    {
        // Free users may still request FwNormal, which lets them leave a quick mode without a
        // license.
        if (!_licenseManager.IsProLicensed && request.Mode != FirewallQuickModeProto.FwNormal)
        {
            _logger.LogWarning("gRPC: SetFirewallQuickMode rejected — Pro license required");
            return new SetFirewallQuickModeResponse { Success = false, Error = "Firewall Quick Modes are a BrariRo Pro feature. Please activate a valid license." };
        }

        // The mode strings here must match the ones GetFirewallQuickMode and MapToProto compare
        // against; any unrecognized proto value is sent as Normal.
        var mode = request.Mode switch
        {
            FirewallQuickModeProto.FwKillAll      => "KillAll",
            FirewallQuickModeProto.FwAllowAll     => "AllowAll",
            FirewallQuickModeProto.FwKillAllExternal => "KillAllExternal",
            _                                      => "Normal"
        };
            
        var (success, error) = await _firewallQuickMode.SetModeAsync(mode);
        return new SetFirewallQuickModeResponse { Success = success, Error = error ?? "" };
    }

    public override Task<GetFirewallQuickModeResponse> GetFirewallQuickMode(
        Empty request, ServerCallContext context)
    {
        var modeStr = _firewallQuickMode.GetCurrentMode();
        // Unknown or null mode strings fall through to FwNormal, so the client never sees a value
        // outside the four defined modes.
        var modeProto = modeStr switch
        {
            "KillAll"        => FirewallQuickModeProto.FwKillAll,
            "AllowAll"       => FirewallQuickModeProto.FwAllowAll,
            "KillAllExternal"=> FirewallQuickModeProto.FwKillAllExternal,
            _                 => FirewallQuickModeProto.FwNormal
        };
        return Task.FromResult(new GetFirewallQuickModeResponse { Mode = modeProto });
    }

    public override Task<HistoricalTelemetryResponse> GetHistoricalTelemetry(
        HistoricalTelemetryRequest request, ServerCallContext context)
    {
        if (!_licenseManager.IsProLicensed)
        {
            // Clamps the caller's request in place before querying; a request of 60 minutes
            // becomes 5, as does 0 or less (which the query reads as 60), while a request from 1 to 5
            // is left unchanged.
            request.TimeframeMinutes = request.TimeframeMinutes is > 0 and < 5 ? request.TimeframeMinutes : 5; // Max 5 minutes for Free users
        }

        // The possibly clamped request object itself is handed to the history service, so the
        // limit applies to the query that runs.
        var res = _historyService.QueryHistory(request);
        return Task.FromResult(res);
    }

    public override Task<AnomalyRangeResponse> GetAnomalyEvents(
        AnomalyRangeRequest request, ServerCallContext context)
    {
        var response = new AnomalyRangeResponse();
        // Start, end and maximum count are forwarded unchanged; any limiting or validation is up
        // to the anomaly log.
        var events = _anomalyEventLog.GetEvents(request.StartUtcMs, request.EndUtcMs, request.MaxEvents);
        response.Events.AddRange(events);
        return Task.FromResult(response);
    }

    public override Task<RecentExitsResponse> GetRecentExits(
        RecentExitsRequest request, ServerCallContext context)
    {
        var response = new RecentExitsResponse();
        // The since-time, limit and search text are passed through as received, including empty
        // search text.
        var exits = _processExitRepo.GetRecentExits(request.SinceUtcMs, request.Limit, request.FilterSearch);
        response.Exits.AddRange(exits);
        return Task.FromResult(response);
    }

    public override Task<SignedEvidenceBundle> ExportSignedEvidence(
        ForensicExportRequest request, ServerCallContext context)
    {
        // The exporter builds the whole bundle in memory and returns it as bytes; the two flags
        // control PII sanitizing and whether a machine hash is included.
        var jsonBytes = _evidenceExporter.ExportBundleBytes(
            request.StartTimestampMs,
            request.EndTimestampMs,
            request.ExportLabel,
            request.SanitizePii,
            request.IncludeMachineHash);

        var response = new SignedEvidenceBundle
        {
            BundleJson = Google.Protobuf.ByteString.CopyFrom(jsonBytes)
        };
        return Task.FromResult(response);
    }

    // ── Data Budget & Metered Safeguard RPCs ───────────────────────────────

    public override Task<DataBudgetRule> ApplyDataBudget(
        DataBudgetRule request, ServerCallContext context)
    {
        // The engine reports success, an error text and the rule as it actually stored it, which
        // may differ from what the client sent.
        var (success, error, actual) = _budgetEngine.ApplyBudget(request);
        if (!success)
        {
            // Unlike the firewall RPCs, a rejected budget becomes a gRPC InvalidArgument status
            // carrying the engine's message, so clients see an exception rather than a flag.
            throw new RpcException(new Status(StatusCode.InvalidArgument, error));
        }
        // When the engine returns no adjusted rule, the incoming request is echoed back as the
        // result.
        return Task.FromResult(actual ?? request);
    }

    public override Task<BudgetOperationResponse> RemoveDataBudget(
        RemoveBudgetRequest request, ServerCallContext context)
    {
        // Either rule id or binary path may identify the budget; a false result is reported as
        // Budget not found instead of an RPC error.
        var removed = _budgetEngine.RemoveBudget(request.RuleId, request.BinaryPath);
        return Task.FromResult(new BudgetOperationResponse
        {
            Success = removed,
            Error = removed ? "" : "Budget not found"
        });
    }

    public override Task<DataBudgetList> GetDataBudgets(Empty request, ServerCallContext context)
    {
        var resp = new DataBudgetList();
        resp.Budgets.AddRange(_budgetEngine.GetAllBudgets());
        return Task.FromResult(resp);
    }

    public override Task<TravelProfileList> GetTravelProfiles(Empty request, ServerCallContext context)
    {
        var resp = new TravelProfileList();
        resp.Profiles.AddRange(_meteredMonitor.GetProfiles());
        return Task.FromResult(resp);
    }

    public override Task<TravelProfile> SaveTravelProfile(
        TravelProfile request, ServerCallContext context)
    {
        // The client receives the profile as the monitor saved it, which may carry values the
        // request did not, such as an assigned id.
        var saved = _meteredMonitor.SaveProfile(request);
        return Task.FromResult(saved);
    }

    public override async Task<BudgetOperationResponse> SetTravelProfileActive(
        SetTravelProfileActiveRequest request, ServerCallContext context)
    {
        // A false result is only ever reported as profile not found; no other failure reason is
        // distinguished.
        var success = await _meteredMonitor.SetProfileActiveAsync(request.ProfileId, request.IsActive);
        return new BudgetOperationResponse
        {
            Success = success,
            Error = success ? "" : "Travel profile not found"
        };
    }

    public override async Task StreamBudgetAlerts(
        Empty request, IServerStreamWriter<BudgetAlert> responseStream, ServerCallContext context)
    {
        // The subscription is tied to the call's token, so the engine can drop it when the client
        // disconnects.
        var reader = _budgetEngine.SubscribeAlerts(context.CancellationToken);
        try
        {
            // The outer wait returns false once the alert source is completed, which ends the
            // stream normally; the inner loop drains every buffered alert before waiting again.
            while (await reader.WaitToReadAsync(context.CancellationToken))
            {
                while (reader.TryRead(out var alert))
                {
                    // Alerts are written in the order the reader yields them, one message per
                    // alert.
                    await responseStream.WriteAsync(alert);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Client disconnected or cancelled
        }
    }

    // ── DNS Query Log RPC ───────────────────────────────────────────────────

    public override Task<DnsLogResponse> GetProcessDnsLog(
        DnsLogRequest request, ServerCallContext context)
    {
        // The ring buffer filters by pid, process name and the flagged-only switch, and returns
        // the matching queries together with summary statistics.
        var (queries, stats) = _dnsRingBuffer.GetQueries(
            request.Pid,
            request.ProcessName,
            (int)request.Limit,
            request.FlaggedOnly);

        // Stats is set as a whole message, while the queries are appended to the repeated field.
        var response = new DnsLogResponse { Stats = stats };
        response.Queries.AddRange(queries);
        return Task.FromResult(response);
    }

    public override Task<LatencyRangeResponse> GetLatencySeries(
        LatencyRangeRequest request, ServerCallContext context)
    {
        // With no sampler supplied, the reply says latency is unavailable and uses -1 for the
        // gateway RTT rather than a zero that could be read as a real measurement.
        if (_latencySampler is null)
            return Task.FromResult(new LatencyRangeResponse
            {
                Mode              = LatencyModeProto.LatencyUnavailable,
                CurrentGatewayRttMs = -1,
            });

        // Only the time range is passed; the sampler builds the full response, including its mode.
        var response = _latencySampler.GetLatencySeries(
            request.StartUtcMs,
            request.EndUtcMs);
        return Task.FromResult(response);
    }

    // ── Mapping ─────────────────────────────────────────────────────────────

    private static SystemSnapshotProto MapToProto(
        BrariRo.Shared.Models.SystemSnapshot s)
    {
        // Scalar fields are copied directly; string-coded modes are converted to proto enums and
        // repeated sections are appended in the loops below.
        var proto = new SystemSnapshotProto
        {
            Timestamp             = s.Timestamp,
            TotalInBytesPerSec    = s.TotalInBytesPerSec,
            TotalOutBytesPerSec   = s.TotalOutBytesPerSec,
            TcpConnectionCount    = s.TcpConnectionCount,
            UdpEndpointCount      = s.UdpEndpointCount,
            IsElevated            = s.IsElevated,
            EtwActive             = s.EtwActive,
            MachineId             = s.MachineId,
            MachineName           = s.MachineName,
            FirewallQuickMode     = s.FirewallQuickMode switch
            {
                "KillAll"         => FirewallQuickModeProto.FwKillAll,
                "AllowAll"        => FirewallQuickModeProto.FwAllowAll,
                "KillAllExternal" => FirewallQuickModeProto.FwKillAllExternal,
                _                 => FirewallQuickModeProto.FwNormal
            },
            DefaultFirewallBehavior = s.DefaultFirewallBehavior == BrariRo.Shared.Models.DefaultFirewallBehavior.Interactive
                ? DefaultFirewallBehaviorProto.InteractiveBlockByDefault
                : DefaultFirewallBehaviorProto.PermissiveAllowByDefault,
            CpuPercent            = s.CpuPercent,
            MemoryPercent         = s.MemoryPercent,
            MemoryUsedBytes       = s.MemoryUsedBytes,
            MemoryTotalBytes      = s.MemoryTotalBytes,
            GpuPercent            = s.GpuPercent,
            GpuVramUsedBytes      = s.GpuVramUsedBytes,
            LastAnomalyTimestampUtcMs = s.LastAnomalyTimestampUtcMs,
            AnomalyCount24H       = s.AnomalyCount24h,
            LastProcessExitUtcMs  = s.LastProcessExitUtcMs,
            GatewayRttMs          = s.GatewayRttMs,
            TargetRttMs           = s.TargetRttMs,
            LatencyMode           = Enum.TryParse<LatencyModeProto>(s.LatencyMode, ignoreCase: true, out var lm) ? lm : LatencyModeProto.LatencyUnavailable,
        };

        // Pending firewall prompts go out with every frame, so the client sees each prompt again
        // until it leaves the snapshot.
        foreach (var prompt in s.PendingPrompts)
        {
            proto.PendingPrompts.Add(new PendingPromptProto
            {
                PromptId        = prompt.PromptId,
                ProcessName     = prompt.ProcessName      ?? "",
                ProcessPath     = prompt.ProcessPath      ?? "",
                Pid             = prompt.Pid,
                RemoteAddress   = prompt.RemoteAddress    ?? "",
                RemotePort      = prompt.RemotePort,
                Protocol        = prompt.Protocol         ?? "TCP",
                Direction       = prompt.Direction        ?? "Outbound",
                TimestampMs     = prompt.TimestampMs,
                IsSigned        = prompt.IsSigned,
                SignerName      = prompt.SignerName       ?? ""
            });
        }

        // Adapter strings that are null become empty text; counters, speeds and utilization values
        // are copied as they are.
        foreach (var a in s.Adapters)
        {
            proto.Adapters.Add(new AdapterSnapshotProto
            {
                InterfaceIndex        = a.InterfaceIndex,
                Name                  = a.Name               ?? "",
                Description           = a.Description        ?? "",
                OperStatus            = a.OperStatus         ?? "",
                InOctets              = a.InOctets,
                OutOctets             = a.OutOctets,
                InBytesPerSec         = a.InBytesPerSec,
                OutBytesPerSec        = a.OutBytesPerSec,
                TransmitLinkSpeed     = a.TransmitLinkSpeed,
                ReceiveLinkSpeed      = a.ReceiveLinkSpeed,
                TransmitUtilization   = a.TransmitUtilization,
                ReceiveUtilization    = a.ReceiveUtilization,
                MacAddress            = a.MacAddress         ?? "",
                Ipv4Address           = a.Ipv4Address        ?? "",
                Ipv6Address           = a.Ipv6Address        ?? "",
                Gateway               = a.Gateway            ?? "",
                DnsServers            = a.DnsServers         ?? "",
                MediaType             = a.MediaType          ?? "",
                Mtu                   = a.Mtu,
                InErrors              = a.InErrors,
                OutErrors             = a.OutErrors,
                InDiscards            = a.InDiscards,
                OutDiscards           = a.OutDiscards,
                InUcastPkts           = a.InUcastPkts,
                OutUcastPkts          = a.OutUcastPkts
            });
        }

        // Connections keep their snapshot order, and every nullable string becomes empty text
        // because protobuf string fields reject null.
        foreach (var c in s.Connections)
        {
            proto.Connections.Add(new ConnectionSnapshotProto
            {
                Id            = c.Id            ?? "",
                Protocol      = c.Protocol      ?? "",
                LocalAddress  = c.LocalAddress  ?? "",
                LocalPort     = c.LocalPort,
                RemoteAddress = c.RemoteAddress ?? "",
                RemotePort    = c.RemotePort,
                State         = c.State         ?? "",
                Pid           = c.Pid,
                ProcessName   = c.ProcessName   ?? "",
                ProcessPath   = c.ProcessPath   ?? "",
                Direction     = c.Direction     ?? "",
                BytesSent     = c.BytesSent,
                BytesReceived = c.BytesReceived
            });
        }

        // Throughput history is copied in full on every frame, so its size in the snapshot
        // directly sets the size of each streamed message.
        foreach (var hist in s.ThroughputHistory)
        {
            proto.ThroughputHistory.Add(new ThroughputSampleProto
            {
                Timestamp     = hist.Timestamp,
                InBytesPerSec = hist.InBytesPerSec,
                OutBytesPerSec= hist.OutBytesPerSec,
                CpuPercent    = hist.CpuPercent,
                MemoryPercent = hist.MemoryPercent,
                GpuPercent    = hist.GpuPercent
            });
        }

        // Firewall mode and rule scope are cast by numeric value, so the per-process enums must
        // stay numerically aligned with the proto enums, as with GetFirewallRules.
        foreach (var summary in s.ProcessSummaries)
        {
            proto.ProcessSummaries.Add(new ProcessTrafficSummaryProto
            {
                ProcessName      = summary.ProcessName ?? "",
                Pid              = summary.Pid,
                ConnectionCount  = summary.ConnectionCount,
                BytesSent        = summary.BytesSent,
                BytesReceived    = summary.BytesReceived,
                ProcessPath      = summary.ProcessPath ?? "",
                FirewallMode     = (AppFirewallModeProto)summary.FirewallMode,
                RuleScope        = (RuleScopeProto)summary.RuleScope,
                AvgHandshakeRttMs = summary.AvgHandshakeRttMs,
                HandshakeSamples  = summary.HandshakeSamples
            });
        }

        return proto;
    }
}
