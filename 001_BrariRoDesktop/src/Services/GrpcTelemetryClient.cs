/*
 * Gives the desktop UI async calls to a background service over one gRPC channel that is created
 * lazily, turning generated requests and responses into shared model types or into fallback
 * values. Every public call runs EnsureConnected first, so all calls create and share the channel
 * and client fields on demand, and ResetChannel drops both so the next call rebuilds them. The two
 * streaming methods each run a producer loop that resubscribes two seconds after a pass ends or
 * fails, pushing items into an in-memory channel that the caller drains through an async
 * enumerator. Unary calls catch RPC failures, and some catch every exception, returning null,
 * false, an empty collection or a default instead of throwing.
 */
using Grpc.Core;
using Grpc.Net.Client;
using BrariRo.Grpc;
using BrariRo.Shared.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrariRo.Desktop.Services;

/// <summary>
/// Wraps the generated gRPC client for use in the Desktop UI shell.
/// Handles channel lifecycle, retries, and connection state.
/// </summary>
public sealed class GrpcTelemetryClient : IDisposable
{
    /// <summary>
    /// Null means no connection yet. EnsureConnected checks only this field, and ResetChannel sets
    /// it back to null.
    /// </summary>
    private GrpcChannel? _channel;
    /// <summary>
    /// Set and cleared together with _channel, so after EnsureConnected returns it is non-null,
    /// which is why callers use the null-forgiving operator on it.
    /// </summary>
    private BrariRoService.BrariRoServiceClient? _client;
    /// <summary>
    /// Only Dispose reads this flag, so ResetChannel runs once through Dispose. EnsureConnected
    /// does not check it, and a later call builds a new channel.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Builds the channel from the "service_grpc_url" setting with the fallback address passed
    /// here. Setting MaxReceiveMessageSize to null lifts the client's receive-size limit, so large
    /// snapshots or history responses are not rejected on size.
    /// </summary>
    private void EnsureConnected()
    {
        // Keeps one channel for every call until ResetChannel clears it, so a connection is only
        // rebuilt after a failure or Dispose.
        if (_channel is not null) return;
        // settings.json "service_grpc_url" follows a service started with another Agent:GrpcPort.
        _channel = GrpcChannel.ForAddress(DesktopSettings.GetString("service_grpc_url", "http://localhost:9401"), new GrpcChannelOptions
        {
            MaxReceiveMessageSize = null
        });
        // The generated client holds no state of its own beyond the channel it wraps, so it is
        // replaced whenever the channel is.
        _client = new BrariRoService.BrariRoServiceClient(_channel);
    }

    // ── Telemetry stream ──

    /// <summary>
    /// Subscribes to the telemetry stream and yields SystemSnapshot models.
    /// Resilient automatically retries on transient gRPC errors.
    /// </summary>
    public async IAsyncEnumerable<SystemSnapshot> StreamTelemetryAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Unbounded, so the producer never waits for space. If the consumer reads slowly,
        // snapshots queue in memory. The single-reader and single-writer options match the one
        // producer task and the one reader loop below.
        var channel = System.Threading.Channels.Channel.CreateUnbounded<SystemSnapshot>(
            new System.Threading.Channels.UnboundedChannelOptions { SingleReader = true, SingleWriter = true });

        // The producer is started without awaiting it; it owns the writer and always completes it
        // in its finally block, which ends the ReadAllAsync loop below. Faults inside it never
        // reach the caller, which only sees the stream stop. A consumer that leaves the loop
        // early stops it too.
        using var producerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token fires when either the caller's token or the finally below cancels, so
        // the producer stops in both cases.
        _ = ProduceTelemetryAsync(channel.Writer, producerCts.Token);

        try
        {
            // Ends normally once the producer completes the writer. If ct is cancelled,
            // ReadAllAsync throws OperationCanceledException into the caller's await foreach.
            await foreach (var item in channel.Reader.ReadAllAsync(ct))
                yield return item;
        }
        finally { producerCts.Cancel(); }
    }

    /// <summary>
    /// Each loop pass opens one subscription and forwards mapped snapshots. When the server ends
    /// the stream cleanly, no exception is raised and the channel is kept, so the pass falls
    /// through to the two-second delay and then subscribes again on the same connection.
    /// </summary>
    private async Task ProduceTelemetryAsync(System.Threading.Channels.ChannelWriter<SystemSnapshot> writer, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    EnsureConnected();
                    // The call is disposed at the end of each pass, before the retry delay, so at
                    // most one subscription per producer is open at a time.
                    using var call = _client!.SubscribeTelemetry(new TelemetryRequest(), cancellationToken: ct);

                    // Each proto is mapped before it is queued, so consumers only ever see
                    // SystemSnapshot models. A mapping exception lands in the generic catch below
                    // and triggers a reconnect.
                    await foreach (var proto in call.ResponseStream.ReadAllAsync(ct))
                        await writer.WriteAsync(MapFromProto(proto), ct);
                }
                catch (global::Grpc.Core.RpcException) when (ct.IsCancellationRequested)
                {
                    // Any RpcException raised after the token fired is treated as shutdown rather
                    // than as a fault to retry. A Cancelled status without it (the shared channel
                    // disposed under the call) is retried below.
                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation from the linked token lands here. The finally block still
                    // completes the writer.
                    return;
                }
                catch (Exception)
                {
                    // Disposes the channel that every other method shares, so unary calls and the
                    // budget-alert stream in flight on it fail as well. The next EnsureConnected
                    // builds a fresh channel.
                    ResetChannel();
                }

                // Skips the delay when the token has already fired, so shutdown is not held up by
                // up to two seconds.
                if (!ct.IsCancellationRequested)
                {
                    // Sets the fixed two-second retry interval. Cancellation during the wait
                    // returns at once, and the writer is still completed.
                    try { await Task.Delay(TimeSpan.FromSeconds(2), ct); }
                    catch (OperationCanceledException) { return; }
                }
            }
        }
        finally
        {
            // Completes without an exception, so the reader loop sees a normal end even after
            // repeated faults. This runs exactly once per producer.
            writer.Complete();
        }
    }

    // ── IP info ──

    public async Task<IpInfo?> GetIpInfoAsync(string ip, CancellationToken ct = default)
    {
        // Catches only RpcException, so other exceptions from the call or from mapping reach the
        // caller.
        try
        {
            EnsureConnected();
            var r = await _client!.GetIpInfoAsync(new IpInfoRequest { Ip = ip }, cancellationToken: ct);
            // Copies the response field by field into the shared IpInfo model.
            return MapIpInfo(r);
        }
        catch (global::Grpc.Core.RpcException) { return null; }
    }

    // ── Service status ──

    public async Task<ServiceStatus?> GetServiceStatusAsync(CancellationToken ct = default)
    {
        try
        {
            EnsureConnected();
            var r = await _client!.GetServiceStatusAsync(new Empty(), cancellationToken: ct);
            // The status is rebuilt as a shared model, so callers never handle the proto type.
            // Null from this method means the RPC failed.
            return new ServiceStatus
            {
                Version = r.Version,
                UptimeSecs = r.UptimeSecs,
                IsElevated = r.IsElevated,
                EtwActive = r.EtwActive,
                MachineId = r.MachineId,
                MachineName = r.MachineName
            };
        }
        catch (global::Grpc.Core.RpcException) { return null; }
    }

    // ── Per-App Internet Firewall ──

    public async Task<(bool Success, string Error)> SetAppFirewallModeAsync(
        string processName, string processPath, Shared.Models.AppFirewallMode mode,
        Shared.Models.RuleScope scope = Shared.Models.RuleScope.Permanent,
        uint pid = 0, string notes = "", CancellationToken ct = default)
    {
        // An RPC failure returns false with the gRPC status detail as the error text, in the same
        // shape as a refusal reported by the server.
        try
        {
            EnsureConnected();
            // The enums are cast by numeric value, so the model and proto enums must keep the same
            // numbers. Null strings are replaced with "" because generated protobuf string setters
            // reject null.
            var r = await _client!.SetAppFirewallModeAsync(new SetFirewallModeRequest
            {
                ProcessName = processName ?? "",
                ProcessPath = processPath ?? "",
                Mode = (Grpc.AppFirewallModeProto)mode,
                Scope = (Grpc.RuleScopeProto)scope,
                Pid = pid,
                Notes = notes ?? ""
            }, cancellationToken: ct);
            // Passes the server's own success flag and error through unchanged.
            return (r.Success, r.Error);
        }
        catch (global::Grpc.Core.RpcException ex) { return (false, ex.Status.Detail); }
    }

    /// <summary>
    /// An RPC failure returns an empty list, which callers cannot tell apart from having no rules.
    /// </summary>
    public async Task<List<ProcessFirewallRule>> GetFirewallRulesAsync(CancellationToken ct = default)
    {
        try
        {
            EnsureConnected();
            var response = await _client!.GetFirewallRulesAsync(new Empty(), cancellationToken: ct);
            // Mode and scope are cast back by number, mirroring the casts in
            // SetAppFirewallModeAsync.
            return response.Rules.Select(r => new ProcessFirewallRule
            {
                Id = r.Id,
                ProcessName = r.ProcessName,
                ProcessPath = r.ProcessPath,
                Mode = (Shared.Models.AppFirewallMode)r.Mode,
                Scope = (Shared.Models.RuleScope)r.Scope,
                CreatedUtcMs = r.CreatedUtcMs,
                Notes = r.Notes,
                Pid = r.Pid
            }).ToList();
        }
        catch (global::Grpc.Core.RpcException) { return new List<ProcessFirewallRule>(); }
    }

    /// <summary>
    /// The rule can be named by id, process name or path. Which combination the service matches on
    /// is up to the service, and null strings are sent as "".
    /// </summary>
    public async Task<bool> DeleteFirewallRuleAsync(string ruleId, string processName, string processPath, CancellationToken ct = default)
    {
        try
        {
            EnsureConnected();
            await _client!.DeleteFirewallRuleAsync(new DeleteFirewallRuleRequest
            {
                RuleId = ruleId ?? "",
                ProcessName = processName ?? "",
                ProcessPath = processPath ?? ""
            }, cancellationToken: ct);
            // Returns true once the call completes without an RPC error, whatever the response
            // holds.
            return true;
        }
        catch (global::Grpc.Core.RpcException) { return false; }
    }

    public async Task<bool> SetDefaultFirewallBehaviorAsync(Shared.Models.DefaultFirewallBehavior behavior, CancellationToken ct = default)
    {
        try
        {
            EnsureConnected();
            // Only two behaviours exist on the wire. Any value other than
            // Interactive is sent as PermissiveAllowByDefault.
            var proto = behavior == Shared.Models.DefaultFirewallBehavior.Interactive
                ? Grpc.DefaultFirewallBehaviorProto.InteractiveBlockByDefault
                : Grpc.DefaultFirewallBehaviorProto.PermissiveAllowByDefault;
            // The request carries only the mapped behavior. The server's success flag is returned
            // as is.
            var r = await _client!.SetDefaultFirewallBehaviorAsync(
                new SetDefaultBehaviorRequest { Behavior = proto }, cancellationToken: ct);
            return r.Success;
        }
        catch (global::Grpc.Core.RpcException) { return false; }
    }

    /// <summary>
    /// An RPC failure returns Permissive, so an unreachable service reads the same as one set to
    /// permissive.
    /// </summary>
    public async Task<Shared.Models.DefaultFirewallBehavior> GetDefaultFirewallBehaviorAsync(CancellationToken ct = default)
    {
        try
        {
            EnsureConnected();
            var r = await _client!.GetDefaultFirewallBehaviorAsync(new Empty(), cancellationToken: ct);
            // Any proto value other than InteractiveBlockByDefault maps to Permissive, mirroring
            // the mapping in SetDefaultFirewallBehaviorAsync.
            return r.Behavior == Grpc.DefaultFirewallBehaviorProto.InteractiveBlockByDefault
                ? Shared.Models.DefaultFirewallBehavior.Interactive
                : Shared.Models.DefaultFirewallBehavior.Permissive;
        }
        catch (global::Grpc.Core.RpcException) { return Shared.Models.DefaultFirewallBehavior.Permissive; }
    }

    // Quick-toggle of the global firewall mode.
    public async Task<FirewallQuickModeResult?> SetFirewallQuickModeAsync(string mode, CancellationToken ct = default)
    {
        try
        {
            EnsureConnected();
            // Matching is exact and case-sensitive. Any other string, including "Normal" or
            // "killall", becomes FwNormal. These strings are the same ones MapFromProto writes
            // into FirewallQuickMode, so a value read from a snapshot can be sent back unchanged.
            var protoMode = mode switch
            {
                "KillAll" => FirewallQuickModeProto.FwKillAll,
                "AllowAll" => FirewallQuickModeProto.FwAllowAll,
                "KillAllExternal" => FirewallQuickModeProto.FwKillAllExternal,
                _ => FirewallQuickModeProto.FwNormal
            };
            var r = await _client!.SetFirewallQuickModeAsync(
                new SetFirewallQuickModeRequest { Mode = protoMode }, cancellationToken: ct);
            // A result with Success false carries the server's reason, while null means the RPC
            // itself failed.
            return new FirewallQuickModeResult { Success = r.Success, Error = r.Error };
        }
        catch (global::Grpc.Core.RpcException) { return null; }
    }

    // ── Forensics: time-travel + anomalies + crash forensics ──

    public async Task<HistoricalTelemetryResponse?> GetHistoricalTelemetryAsync(int timeframeMinutes, bool includeProcesses = true, bool includeConnections = true, CancellationToken ct = default)
    {
        try
        {
            EnsureConnected();
            // Returns the generated response as is, without mapping. Null means the RPC failed.
            return await _client!.GetHistoricalTelemetryAsync(new HistoricalTelemetryRequest
            {
                TimeframeMinutes = timeframeMinutes,
                IncludeProcesses = includeProcesses,
                IncludeConnections = includeConnections
            }, cancellationToken: ct);
        }
        catch (global::Grpc.Core.RpcException) { return null; }
    }

    /// <summary>
    /// The zero defaults for the time range are sent unchanged, and the service decides what they
    /// select. This method catches every exception, cancellation included, so a cancelled call
    /// returns an empty list instead of throwing.
    /// </summary>
    public async Task<List<AnomalyEventProto>> GetAnomalyEventsAsync(long startUtcMs = 0, long endUtcMs = 0, int maxEvents = 100, CancellationToken ct = default)
    {
        try
        {
            EnsureConnected();
            var response = await _client!.GetAnomalyEventsAsync(new AnomalyRangeRequest
            {
                StartUtcMs = startUtcMs,
                EndUtcMs = endUtcMs,
                MaxEvents = maxEvents
            }, cancellationToken: ct);
            // Copies the repeated field into a plain list that the caller owns.
            return response.Events.ToList();
        }
        catch (Exception) { return new List<AnomalyEventProto>(); }
    }

    /// <summary>
    /// As with anomalies, every exception, including cancellation, turns into an empty list. A null
    /// filter is sent as "".
    /// </summary>
    public async Task<List<ProcessExitSummaryProto>> GetRecentExitsAsync(long sinceUtcMs = 0, int limit = 50, string filter = "", CancellationToken ct = default)
    {
        try
        {
            EnsureConnected();
            var response = await _client!.GetRecentExitsAsync(new RecentExitsRequest
            {
                SinceUtcMs = sinceUtcMs,
                Limit = limit,
                FilterSearch = filter ?? ""
            }, cancellationToken: ct);
            return response.Exits.ToList();
        }
        catch (Exception) { return new List<ProcessExitSummaryProto>(); }
    }

    /// <summary>
    /// Returns the raw bundle bytes from BundleJson. Any failure returns an empty array, so callers
    /// should test Length before saving or parsing.
    /// </summary>
    public async Task<byte[]> ExportSignedEvidenceAsync(long startTimestampMs, long endTimestampMs, string exportLabel, bool sanitizePii = true, bool includeMachineHash = true, CancellationToken ct = default)
    {
        try
        {
            EnsureConnected();
            var response = await _client!.ExportSignedEvidenceAsync(new ForensicExportRequest
            {
                StartTimestampMs = startTimestampMs,
                EndTimestampMs = endTimestampMs,
                ExportLabel = exportLabel ?? "",
                SanitizePii = sanitizePii,
                IncludeMachineHash = includeMachineHash
            }, cancellationToken: ct);
            // ToByteArray copies the protobuf ByteString into a new array.
            return response.BundleJson.ToByteArray();
        }
        catch (Exception) { return Array.Empty<byte>(); }
    }

    // ── Data Budgets ──

    public async Task<DataBudgetRule?> ApplyDataBudgetAsync(DataBudgetRule rule, CancellationToken ct = default)
    {
        // The rule proto goes out as is, and the service's version of it is returned. Any
        // exception yields null.
        try
        {
            EnsureConnected();
            return await _client!.ApplyDataBudgetAsync(rule, cancellationToken: ct);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Null id or path is sent as "". Any failure, including cancellation, returns false.
    /// </summary>
    public async Task<bool> RemoveDataBudgetAsync(string ruleId, string binaryPath, CancellationToken ct = default)
    {
        try
        {
            EnsureConnected();
            var response = await _client!.RemoveDataBudgetAsync(new RemoveBudgetRequest
            {
                RuleId = ruleId ?? "",
                BinaryPath = binaryPath ?? ""
            }, cancellationToken: ct);
            return response.Success;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Budgets come back as generated protos without mapping. Any failure gives an empty list.
    /// </summary>
    public async Task<List<DataBudgetRule>> GetDataBudgetsAsync(CancellationToken ct = default)
    {
        try
        {
            EnsureConnected();
            var response = await _client!.GetDataBudgetsAsync(new Empty(), cancellationToken: ct);
            return response.Budgets.ToList();
        }
        catch (Exception) { return new List<DataBudgetRule>(); }
    }

    // ── Travel / Network-context profiles ──

    public async Task<List<TravelProfile>> GetTravelProfilesAsync(CancellationToken ct = default)
    {
        // Any failure gives an empty list, the same as having no profiles.
        try
        {
            EnsureConnected();
            var response = await _client!.GetTravelProfilesAsync(new Empty(), cancellationToken: ct);
            return response.Profiles.ToList();
        }
        catch (Exception) { return new List<TravelProfile>(); }
    }

    /// <summary>
    /// Returns the service's copy of the saved profile, or null on any exception.
    /// </summary>
    public async Task<TravelProfile?> SaveTravelProfileAsync(TravelProfile profile, CancellationToken ct = default)
    {
        try
        {
            EnsureConnected();
            return await _client!.SaveTravelProfileAsync(profile, cancellationToken: ct);
        }
        catch (Exception) { return null; }
    }

    public async Task<bool> SetTravelProfileActiveAsync(string profileId, bool isActive, CancellationToken ct = default)
    {
        try
        {
            EnsureConnected();
            // The profile id is not null-coalesced. A null id makes the protobuf setter throw, and
            // that exception is caught below, so the method returns false.
            var response = await _client!.SetTravelProfileActiveAsync(
                new SetTravelProfileActiveRequest { ProfileId = profileId, IsActive = isActive },
                cancellationToken: ct);
            return response.Success;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Streams budget alerts with the same two-second reconnect loop as the telemetry stream.
    /// Alerts are passed through as generated protos without mapping.
    /// </summary>
    public async IAsyncEnumerable<BudgetAlert> StreamBudgetAlertsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Same single-reader, single-writer unbounded buffer as the telemetry stream, so alerts
        // queue in memory if the consumer falls behind.
        var channel = System.Threading.Channels.Channel.CreateUnbounded<BudgetAlert>(
            new System.Threading.Channels.UnboundedChannelOptions { SingleReader = true, SingleWriter = true });

        // Same reconnect pattern as the telemetry stream, run through Task.Run. Breaking out of
        // the loop, rather than returning, still reaches TryComplete, which ends the reader loop
        // below. A consumer that leaves the reader loop early cancels the pass.
        using var producerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var producerCt = producerCts.Token;
        // Passing producerCt to Task.Run as well means the delegate never starts if the token has
        // already fired.
        _ = Task.Run(async () =>
        {
            // Each pass subscribes once and forwards alerts until the server ends the stream or an
            // error occurs.
            while (!producerCt.IsCancellationRequested)
            {
                try
                {
                    EnsureConnected();
                    // The call is disposed at the end of each pass.
                    using var call = _client!.StreamBudgetAlerts(new Empty(), cancellationToken: producerCt);
                    await foreach (var alert in call.ResponseStream.ReadAllAsync(producerCt))
                        await channel.Writer.WriteAsync(alert, producerCt);
                }
                catch (global::Grpc.Core.RpcException) when (producerCt.IsCancellationRequested) { break; }
                catch (OperationCanceledException) when (producerCt.IsCancellationRequested) { break; }
                catch (Exception) { ResetChannel(); }
                // Unlike the telemetry producer, this delay runs without checking the token first.
                // A token that has already fired makes Task.Delay throw at once, which also leads
                // to the break.
                try { await Task.Delay(TimeSpan.FromSeconds(2), producerCt); }
                catch (OperationCanceledException) { break; }
            }
            // TryComplete does not throw if the writer is already complete. It ends the reader
            // loop below with no error.
            channel.Writer.TryComplete();
        }, producerCt);

        try
        {
            // Cancelling ct throws OperationCanceledException into the caller's loop. The finally
            // then stops the producer.
            await foreach (var alert in channel.Reader.ReadAllAsync(ct))
                yield return alert;
        }
        finally { producerCts.Cancel(); }
    }

    // ── Process DNS Log ──

    public async Task<DnsLogResponse?> GetProcessDnsLogAsync(int pid = 0, string processName = "", uint limit = 100, bool flaggedOnly = false, CancellationToken ct = default)
    {
        // Any exception, cancellation included, returns null. A null process name is sent as "".
        try
        {
            EnsureConnected();
            return await _client!.GetProcessDnsLogAsync(new DnsLogRequest
            {
                Pid = pid,
                ProcessName = processName ?? "",
                Limit = limit,
                FlaggedOnly = flaggedOnly
            }, cancellationToken: ct);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Returns the generated range response without mapping, or null on any exception.
    /// </summary>
    public async Task<LatencyRangeResponse?> GetLatencySeriesAsync(long startUtcMs, long endUtcMs, CancellationToken ct = default)
    {
        try
        {
            EnsureConnected();
            return await _client!.GetLatencySeriesAsync(new LatencyRangeRequest { StartUtcMs = startUtcMs, EndUtcMs = endUtcMs }, cancellationToken: ct);
        }
        catch (Exception) { return null; }
    }

    // ── Lifecycle ──

    private void ResetChannel()
    {
        // Disposing the channel ends the calls still running on it. Clearing both fields makes the
        // next EnsureConnected build a new channel and client.
        _channel?.Dispose();
        _channel = null;
        _client  = null;
    }

    /// <summary>
    /// The disposed flag makes a second call do nothing.
    /// </summary>
    public void Dispose()
    {
        // Returns early so a second Dispose does not reset the channel again.
        if (_disposed) return;
        _disposed = true;
        ResetChannel();
    }

    // ── Proto mapping helpers ──

    private static SystemSnapshot MapFromProto(SystemSnapshotProto p)
        => new()
        {
            Timestamp = p.Timestamp,
            TotalInBytesPerSec = p.TotalInBytesPerSec,
            TotalOutBytesPerSec = p.TotalOutBytesPerSec,
            TcpConnectionCount = p.TcpConnectionCount,
            UdpEndpointCount = p.UdpEndpointCount,
            IsElevated = p.IsElevated,
            EtwActive = p.EtwActive,
            MachineId = p.MachineId,
            MachineName = p.MachineName,
            FirewallQuickMode = p.FirewallQuickMode switch
            {
                FirewallQuickModeProto.FwKillAll => "KillAll",
                FirewallQuickModeProto.FwAllowAll => "AllowAll",
                FirewallQuickModeProto.FwKillAllExternal => "KillAllExternal",
                _ => "Normal"
            },
            DefaultFirewallBehavior = p.DefaultFirewallBehavior == DefaultFirewallBehaviorProto.InteractiveBlockByDefault
                ? Shared.Models.DefaultFirewallBehavior.Interactive
                : Shared.Models.DefaultFirewallBehavior.Permissive,
            PendingPrompts = p.PendingPrompts.Select(MapPrompt).ToList(),
            Adapters = p.Adapters.Select(MapAdapter).ToList(),
            Connections = p.Connections.Select(MapConnection).ToList(),
            ThroughputHistory = p.ThroughputHistory.Select(MapThroughput).ToList(),
            ProcessSummaries = p.ProcessSummaries.Select(MapProcess).ToList(),

            // ── Forensics health ──
            CpuPercent = p.CpuPercent,
            MemoryPercent = p.MemoryPercent,
            MemoryUsedBytes = p.MemoryUsedBytes,
            MemoryTotalBytes = p.MemoryTotalBytes,
            GpuPercent = p.GpuPercent,
            GpuVramUsedBytes = p.GpuVramUsedBytes,
            LastAnomalyTimestampUtcMs = p.LastAnomalyTimestampUtcMs,
            AnomalyCount24h = p.AnomalyCount24H,
            LastProcessExitUtcMs = p.LastProcessExitUtcMs,
            GatewayRttMs = p.GatewayRttMs,
            TargetRttMs = p.TargetRttMs,
            // The views compare the schema's value names (LATENCY_FULL, …), not the C# enum names.
            LatencyMode = BrariroReflection.Descriptor.FindTypeByName<Google.Protobuf.Reflection.EnumDescriptor>(nameof(LatencyModeProto)).FindValueByNumber((int)p.LatencyMode).Name
        };

    /// <summary>
    /// Copies each pending prompt field by field into the shared model used by
    /// SystemSnapshot.PendingPrompts.
    /// </summary>
    private static Shared.Models.PendingFirewallPrompt MapPrompt(PendingPromptProto pr)
        => new()
        {
            PromptId = pr.PromptId,
            ProcessName = pr.ProcessName,
            ProcessPath = pr.ProcessPath,
            Pid = pr.Pid,
            RemoteAddress = pr.RemoteAddress,
            RemotePort = pr.RemotePort,
            Protocol = pr.Protocol,
            Direction = pr.Direction,
            TimestampMs = pr.TimestampMs,
            IsSigned = pr.IsSigned,
            SignerName = pr.SignerName
        };

    /// <summary>
    /// Copies all adapter counters, rates, link speeds and address fields one to one, with no unit
    /// conversion.
    /// </summary>
    private static AdapterSnapshot MapAdapter(AdapterSnapshotProto a)
        => new()
        {
            InterfaceIndex = a.InterfaceIndex,
            Name = a.Name,
            Description = a.Description,
            OperStatus = a.OperStatus,
            InOctets = a.InOctets,
            OutOctets = a.OutOctets,
            InBytesPerSec = a.InBytesPerSec,
            OutBytesPerSec = a.OutBytesPerSec,
            TransmitLinkSpeed = a.TransmitLinkSpeed,
            ReceiveLinkSpeed = a.ReceiveLinkSpeed,
            TransmitUtilization = a.TransmitUtilization,
            ReceiveUtilization = a.ReceiveUtilization,
            MacAddress = a.MacAddress,
            Ipv4Address = a.Ipv4Address,
            Ipv6Address = a.Ipv6Address,
            Gateway = a.Gateway,
            DnsServers = a.DnsServers,
            MediaType = a.MediaType,
            Mtu = a.Mtu,
            InErrors = a.InErrors,
            OutErrors = a.OutErrors,
            InDiscards = a.InDiscards,
            OutDiscards = a.OutDiscards,
            InUcastPkts = a.InUcastPkts,
            OutUcastPkts = a.OutUcastPkts
        };

    /// <summary>
    /// Port values are narrowed to ushort. In the default unchecked context only the low 16 bits
    /// are kept, so a wire value of 65536 would become 0.
    /// </summary>
    private static ConnectionSnapshot MapConnection(ConnectionSnapshotProto c)
        => new()
        {
            Id = c.Id,
            Protocol = c.Protocol,
            LocalAddress = c.LocalAddress,
            LocalPort = (ushort)c.LocalPort,
            RemoteAddress = c.RemoteAddress,
            RemotePort = (ushort)c.RemotePort,
            State = c.State,
            Pid = c.Pid,
            ProcessName = c.ProcessName,
            ProcessPath = c.ProcessPath,
            Direction = c.Direction,
            BytesSent = c.BytesSent,
            BytesReceived = c.BytesReceived
        };

    /// <summary>
    /// Each throughput history point keeps its own timestamp along with network and CPU, memory and
    /// GPU figures, copied unchanged.
    /// </summary>
    private static ThroughputSample MapThroughput(ThroughputSampleProto t)
        => new()
        {
            Timestamp = t.Timestamp,
            InBytesPerSec = t.InBytesPerSec,
            OutBytesPerSec = t.OutBytesPerSec,
            CpuPercent = t.CpuPercent,
            MemoryPercent = t.MemoryPercent,
            GpuPercent = t.GpuPercent
        };

    /// <summary>
    /// FirewallMode and RuleScope are cast by number into the shared enums, the same way as in
    /// GetFirewallRulesAsync.
    /// </summary>
    private static ProcessTrafficSummary MapProcess(ProcessTrafficSummaryProto p)
        => new()
        {
            ProcessName = p.ProcessName,
            Pid = p.Pid,
            ProcessPath = p.ProcessPath,
            FirewallMode = (Shared.Models.AppFirewallMode)p.FirewallMode,
            RuleScope = (Shared.Models.RuleScope)p.RuleScope,
            ConnectionCount = p.ConnectionCount,
            BytesSent = p.BytesSent,
            BytesReceived = p.BytesReceived,
            AvgHandshakeRttMs = p.AvgHandshakeRttMs,
            HandshakeSamples = p.HandshakeSamples
        };

    /// <summary>
    /// Copies the lookup result one to one. GetIpInfoAsync is its only caller.
    /// </summary>
    private static IpInfo MapIpInfo(IpInfoResponse r)
        => new()
        {
            Ip = r.Ip,
            Hostname = r.Hostname,
            Country = r.Country,
            CountryCode = r.CountryCode,
            City = r.City,
            Region = r.Region,
            Isp = r.Isp,
            Org = r.Org,
            AsNumber = r.AsNumber,
            Lat = r.Lat,
            Lon = r.Lon,
            Timezone = r.Timezone,
            IsPrivate = r.IsPrivate
        };
}
