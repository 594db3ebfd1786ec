/*
 * Runs each group of the service's gRPC calls against one running service shared through the test
 * collection, mostly through the fixture's generated client. Where a test has to force an event,
 * it resolves engines from that service's container and calls them directly. Firewall effects are
 * checked in the fixture's netsh output and netsh state file. Steps the service finishes in the
 * background are awaited with Eventually. Because every test sees the same service, tests use
 * their own process paths and pids, and several put back the behaviour, rules or budgets they
 * change.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using BrariRo.Grpc;
using BrariRo.Service.Dns;
using BrariRo.Service.Evidence;
using BrariRo.Service.Quotas;
using BrariRo.Service.Services;
using BrariRo.Service.State;
using BrariRo.Service.Telemetry;
using BrariRo.Shared.Evidence;
using BrariRo.Shared.Models;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;

namespace BrariRo.Service.Tests;

/// <summary>Each call group of BrariRoService against the running service, as the desktop makes them.</summary>
[Collection(ServiceCollection.Name)]
public class GrpcCallTests(ServiceFixture service)
{
    private BrariRoService.BrariRoServiceClient Client => service.Client;
    /// <summary>
    /// Resolves from the running service's container, so state changed here is what the following
    /// gRPC calls report, as the tests below rely on.
    /// </summary>
    private T Get<T>() where T : notnull => service.Services.GetRequiredService<T>();

    /// <summary>Waits up to five seconds for a condition that a fire-and-forget step makes true.</summary>
    private static async Task Eventually(Func<bool> condition)
    {
        // Checks every 50 ms. The assertion afterwards evaluates the condition once more, so a
        // condition still false at five seconds fails the test rather than hanging it.
        var watch = Stopwatch.StartNew();
        while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(5)) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// Lists every firewall rule. The tests search this text for program paths, so an absent path
    /// means no rule names that program.
    /// </summary>
    private string NetshRules() => service.Netsh("advfirewall", "firewall", "show", "rule", "name=all").Output;

    [Fact]
    public async Task Status_ReportsTheMachine_AndNoProLicence()
    {
        // The fixture runs without a Pro licence and without ETW. Only the version is checked, and
        // only for being non-empty.
        var status = await Client.GetServiceStatusAsync(new Empty());
        Assert.Equal(Environment.MachineName, status.MachineName);
        Assert.False(status.IsProLicensed);
        Assert.False(status.EtwActive);
        Assert.False(string.IsNullOrEmpty(status.Version));
    }

    [Fact]
    public async Task TelemetryStream_SendsSnapshots()
    {
        // The ten-second token bounds both reads, so a stalled stream fails the test instead of
        // blocking it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var call = Client.SubscribeTelemetry(new TelemetryRequest(), cancellationToken: cts.Token);
        Assert.True(await call.ResponseStream.MoveNext(cts.Token));
        // A second snapshot shows the stream keeps sending after the first one.
        Assert.True(await call.ResponseStream.MoveNext(cts.Token));
        var snapshot = call.ResponseStream.Current;
        Assert.Equal(Environment.MachineName, snapshot.MachineName);
        Assert.True(snapshot.Timestamp > 0);
        Assert.Equal(FirewallQuickModeProto.FwNormal, snapshot.FirewallQuickMode);
        cts.Cancel();
    }

    [Fact]
    public async Task DesktopClientStreams_EndTheirServerCallsWhenLeftEarly_AndReconnectTheirDisposedChannel()
    {
        // The desktop client reads settings.json under XDG_CONFIG_HOME/BrariRo. Writing the
        // fixture's port here points it at this service, and GetDirectoryName gives the config
        // folder the variable must name.
        var config = Directory.CreateDirectory(Path.Combine(service.TempDir, "config", "BrariRo")).FullName;
        File.WriteAllText(Path.Combine(config, "settings.json"), $$"""{"service_grpc_url":"http://localhost:{{service.GrpcPort}}"}""");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.GetDirectoryName(config));
        // The server's request activities, open until each call ends.
        var open = new ConcurrentDictionary<Activity, bool>();
        // Records the server's ASP.NET Core request activities, which start with a call and stop
        // when it ends, so an open activity means a live server call.
        using var listener = new ActivityListener
        {
            ShouldListenTo = source => source.Name == "Microsoft.AspNetCore",
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData,
            ActivityStarted = a => open[a] = true,
            ActivityStopped = a => open.TryRemove(a, out _)
        };
        ActivitySource.AddActivityListener(listener);
        // The method may appear in the activity's display name or in one of its tag values, so
        // both are searched.
        bool Open(string method) => open.Keys.Any(a => a.DisplayName.Contains(method) || a.TagObjects.Any(t => $"{t.Value}".Contains(method)));

        using var client = new Desktop.Services.GrpcTelemetryClient();
        // The break disposes the enumerator. The later wait shows that leaving early also stopped
        // the server's call.
        await foreach (var _ in client.StreamTelemetryAsync())
        {
            Assert.True(Open("SubscribeTelemetry"));
            break;
        }
        await Eventually(() => !Open("SubscribeTelemetry"));

        var alerts = client.StreamBudgetAlertsAsync().GetAsyncEnumerator();
        // Started before any alert exists, so the pending read is what the broadcasts must
        // complete.
        var first = alerts.MoveNextAsync().AsTask();
        // Sent until the server's subscription passes one on.
        await Eventually(() => { Get<DataBudgetEngine>().BroadcastAlert(new BudgetAlert { BinaryPath = "/opt/tools/any" }); return first.IsCompleted; });
        Assert.True(await first);
        Assert.True(Open("StreamBudgetAlerts"));
        // Disposing the enumerator, not cancelling a token, must be enough to end the server call.
        await alerts.DisposeAsync();
        await Eventually(() => !Open("StreamBudgetAlerts"));

        // The shared channel disposed under a running stream, as a failing stream loop does: the
        // stream reconnects after its pause instead of ending.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var telemetry = client.StreamTelemetryAsync(cts.Token).GetAsyncEnumerator();
        Assert.True(await telemetry.MoveNextAsync());
        // Disposes the shared channel while the stream is open.
        client.Dispose();
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromSeconds(4)) Assert.True(await telemetry.MoveNextAsync());
        await telemetry.DisposeAsync();
    }

    [Fact]
    public async Task IpInfo_DescribesALoopbackAddress()
    {
        // Loopback is reported as private, named localhost, and given an empty country.
        var info = await Client.GetIpInfoAsync(new IpInfoRequest { Ip = "127.0.0.1" });
        Assert.True(info.IsPrivate);
        Assert.Equal("localhost", info.Hostname);
        Assert.Equal("", info.Country);
    }

    [Fact]
    public async Task FirewallCalls_AreRefusedWithoutAProLicence()
    {
        // Without a licence each setter answers with Success false rather than throwing, and this
        // one names Pro in its error.
        var set = await Client.SetAppFirewallModeAsync(new SetFirewallModeRequest
        {
            ProcessName = "curl", ProcessPath = "/usr/bin/curl", Mode = AppFirewallModeProto.DisableAll
        });
        Assert.False(set.Success);
        Assert.Contains("Pro", set.Error);

        var interactive = await Client.SetDefaultFirewallBehaviorAsync(new SetDefaultBehaviorRequest { Behavior = DefaultFirewallBehaviorProto.InteractiveBlockByDefault });
        Assert.False(interactive.Success);
        var quick = await Client.SetFirewallQuickModeAsync(new SetFirewallQuickModeRequest { Mode = FirewallQuickModeProto.FwKillAll });
        Assert.False(quick.Success);

        // The reads confirm the refused calls changed nothing: the behaviour stays permissive,
        // quick mode stays normal, and no curl rule exists in the service's list or in netsh.
        Assert.Equal(DefaultFirewallBehaviorProto.PermissiveAllowByDefault, (await Client.GetDefaultFirewallBehaviorAsync(new Empty())).Behavior);
        Assert.Equal(FirewallQuickModeProto.FwNormal, (await Client.GetFirewallQuickModeAsync(new Empty())).Mode);
        Assert.DoesNotContain((await Client.GetFirewallRulesAsync(new Empty())).Rules, r => r.ProcessPath == "/usr/bin/curl");
        Assert.DoesNotContain("/usr/bin/curl", NetshRules());
    }

    [Fact]
    public async Task ProcessFirewall_EnforcesARuleThroughNetsh_AndDeletesIt()
    {
        var firewall = Get<ProcessFirewallService>();
        // Called on the service object rather than over gRPC, where the unlicensed fixture refuses
        // it.
        var (ok, error) = await firewall.SetRuleAsync(new ProcessFirewallRule
        {
            ProcessName = "wget", ProcessPath = "/usr/bin/wget", Mode = AppFirewallMode.OutgoingOnly, Scope = RuleScope.UntilRestart, Notes = "test"
        });
        Assert.True(ok, error);
        var rule = Assert.Single(firewall.GetRules(), r => r.ProcessPath == "/usr/bin/wget");

        // Rules are named BrariRo- followed by the rule id. OutgoingOnly shows as an allow rule
        // for outbound traffic and a block rule for inbound.
        var shown = service.Netsh("advfirewall", "firewall", "show", "rule", $"name=BrariRo-{rule.Id}").Output;
        Assert.Matches(@"dir:\s+out\s+action:\s+allow\s+program:\s+/usr/bin/wget", shown);
        Assert.Matches(@"dir:\s+in\s+action:\s+block", shown);

        // The gRPC view and the snapshot carry the mode and scope across the shared/proto enums.
        var listed = Assert.Single((await Client.GetFirewallRulesAsync(new Empty())).Rules, r => r.Id == rule.Id);
        // Compared as a tuple, so mode and scope are checked in one assertion.
        Assert.Equal((AppFirewallModeProto.OutgoingOnly, RuleScopeProto.UntilRestart), (listed.Mode, listed.Scope));

        // A protected system process is refused and nothing reaches the firewall. A program named
        // like one outside the Windows folder is not protected.
        var (protectedOk, reason) = await firewall.SetRuleAsync(new ProcessFirewallRule { ProcessName = "svchost.exe", Mode = AppFirewallMode.DisableAll });
        Assert.False(protectedOk);
        Assert.Contains("svchost", reason);
        Assert.DoesNotContain("svchost", NetshRules());
        // The same name with a path outside the Windows folder is accepted and reaches netsh.
        Assert.True((await firewall.SetRuleAsync(new ProcessFirewallRule { ProcessName = "svchost.exe", ProcessPath = "/x/svchost.exe", Mode = AppFirewallMode.DisableAll })).Success);
        Assert.Contains("/x/svchost.exe", NetshRules());
        // Deletion here uses an empty id together with the name and path.
        await firewall.DeleteRuleAsync("", "svchost.exe", "/x/svchost.exe");

        await firewall.DeleteRuleAsync("", "wget", "/usr/bin/wget");
        Assert.DoesNotContain(firewall.GetRules(), r => r.Id == rule.Id);
        // Exit code 1 from show rule means no rule with that name is left.
        Assert.Equal(1, service.Netsh("advfirewall", "firewall", "show", "rule", $"name=BrariRo-{rule.Id}").ExitCode);
    }

    [Fact]
    public async Task InteractiveDefault_PromptsForAnApplicationWithoutARule_UntilOneIsSet()
    {
        var firewall = Get<ProcessFirewallService>();
        // The pid is far above typical live pids, and the remote address comes from a
        // documentation range.
        var connection = new ConnectionSnapshot { Pid = 999_002, Protocol = "TCP", State = "ESTABLISHED", ProcessName = "fetchmail", ProcessPath = "/usr/bin/fetchmail", RemoteAddress = "203.0.113.9", RemotePort = 993 };
        try
        {
            firewall.DefaultBehavior = DefaultFirewallBehavior.Interactive;
            // The same connection seen twice must still give a single prompt, which Assert.Single
            // checks.
            firewall.ObserveConnections([connection, connection]);
            var prompt = Assert.Single(Get<StateCache>().GetSnapshot().PendingPrompts, p => p.ProcessPath == "/usr/bin/fetchmail");
            Assert.Equal(("203.0.113.9", 993u), (prompt.RemoteAddress, prompt.RemotePort));
            // Interactive mode blocks outbound by default, and the policy reaches the state file
            // in the background.
            await Eventually(() => File.ReadAllText(service.NetshStateFile).Contains("firewallpolicy=blockinbound,blockoutbound"));

            var (ok, error) = await firewall.SetRuleAsync(new ProcessFirewallRule { ProcessName = "fetchmail", ProcessPath = "/usr/bin/fetchmail", Mode = AppFirewallMode.EnableAll });
            Assert.True(ok, error);
            // After a rule exists, observing the connection again clears its prompt.
            firewall.ObserveConnections([connection]);
            Assert.DoesNotContain(firewall.GetPendingPrompts(), p => p.ProcessPath == "/usr/bin/fetchmail");
        }
        finally
        {
            // Put back even when an assertion fails, because the shared service would otherwise
            // stay interactive for later tests.
            firewall.DefaultBehavior = DefaultFirewallBehavior.Permissive;
            await firewall.DeleteRuleAsync("", "fetchmail", "/usr/bin/fetchmail");
        }
        // Back in permissive mode, the policy allows outbound again.
        await Eventually(() => File.ReadAllText(service.NetshStateFile).Contains("firewallpolicy=blockinbound,allowoutbound"));
    }

    [Fact]
    public async Task QuickModeNormal_IsAllowedWithoutALicence_AndTurnsTheFirewallOn()
    {
        // Normal is the one quick mode the unlicensed service accepts.
        var reply = await Client.SetFirewallQuickModeAsync(new SetFirewallQuickModeRequest { Mode = FirewallQuickModeProto.FwNormal });
        Assert.True(reply.Success, reply.Error);
        Assert.Equal(FirewallQuickModeProto.FwNormal, (await Client.GetFirewallQuickModeAsync(new Empty())).Mode);
        // Setting normal switches the firewall state on and leaves no quick-mode rule behind.
        Assert.Contains("setting:state=on", File.ReadAllText(service.NetshStateFile));
        Assert.DoesNotContain("BrariRo-QuickMode", NetshRules());
    }

    [Fact]
    public async Task History_IsClampedToFiveMinutesWithoutALicence()
    {
        // 0 is read as 60 minutes by the query.
        foreach (var minutes in new[] { 60, 0 })
        {
            // Both 60 minutes and 0, read as 60, must come back as a five-minute window. That is
            // 300,000 ms, with one second allowed either way.
            var reply = await Client.GetHistoricalTelemetryAsync(new HistoricalTelemetryRequest { TimeframeMinutes = minutes, IncludeProcesses = true });
            Assert.InRange(reply.EndTimestampMs - reply.StartTimestampMs, 299_000, 301_000);
        }
    }

    [Fact]
    public async Task AnomalyEvents_FlagASpikeAgainstTheBaseline()
    {
        var scorer = Get<AnomalyScorer>();
        // 42 one-second polls ending now, all in the current hour's baseline bucket.
        var now = DateTime.UtcNow;
        // Polls 0 to 41 must fall in one hour. When now is 10:00:20, now minus 45 s is 09:59:35,
        // so the start moves to 10:00:00 and the polls end at 10:00:41.
        var first = now.AddSeconds(-45).Hour == now.Hour ? now.AddSeconds(-45) : new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
        var connection = new ConnectionSnapshot { Pid = 999_001, Protocol = "TCP", State = "ESTABLISHED", RemoteAddress = "203.0.113.50", ProcessName = "exfil-test" };
        long sent = 0;
        // BytesSent is a running total, and the closure reads sent at each call, so each poll
        // reports the bytes up to that second.
        void Poll(int second) => scorer.Observe(
            [new ProcessTrafficSummary { Pid = 999_001, ProcessName = "exfil-test", ProcessPath = "/opt/exfil-test", ConnectionCount = 1, BytesSent = sent }],
            [connection], first.AddSeconds(second));

        // The total grows by 2000 bytes per poll, which sets a steady baseline that no event
        // should be reported for.
        for (int second = 0; second <= 40; second++, sent += 2000) Poll(second); // a steady 2 KB/s
        // The 60-second range covers every poll timestamp.
        long start = new DateTimeOffset(first).ToUnixTimeMilliseconds(), end = start + 60_000;
        var quiet = await Client.GetAnomalyEventsAsync(new AnomalyRangeRequest { StartUtcMs = start, EndUtcMs = end, MaxEvents = 50 });
        Assert.DoesNotContain(quiet.Events, e => e.ProcessName == "exfil-test");

        // A 50,000,000-byte jump within one second gives about 50 MB/s, and the range assertion
        // below expects that.
        sent += 50_000_000;
        Poll(41);
        var events = await Client.GetAnomalyEventsAsync(new AnomalyRangeRequest { StartUtcMs = start, EndUtcMs = end, MaxEvents = 50 });
        var spike = Assert.Single(events.Events, e => e.ProcessName == "exfil-test");
        Assert.Equal("VOLUME_SPIKE", spike.Trigger);
        Assert.InRange(spike.OutboundBytesPerSec, 49_000_000, 51_000_000);
        // The only destination is the remote address of the single connection passed in.
        Assert.Equal("203.0.113.50", spike.Destinations.Single());

        var snapshot = Get<StateCache>().GetSnapshot();
        // The state snapshot counts the event and moves its last-anomaly time to at least the
        // event's time.
        Assert.True(snapshot.AnomalyCount24h >= 1);
        Assert.True(snapshot.LastAnomalyTimestampUtcMs >= spike.TimestampUtcMs);
    }

    [Fact]
    public async Task RecentExits_RecordAProcessThatHadConnectionsAndExited()
    {
        var cache = Get<StateCache>();
        using var child = Process.Start("sleep", "30");
        // Reported below as lsass.exe with no path, to check the flag for a system name.
        using var system = Process.Start("sleep", "30"); // seen as a system process whose path could not be read
        cache.ReplaceConnections([new ConnectionSnapshot
        {
            Protocol = "TCP", State = "ESTABLISHED", Pid = (uint)child.Id, ProcessName = "sleep", ProcessPath = "/usr/bin/sleep",
            RemoteAddress = "203.0.113.7", RemotePort = 443, BytesSent = 10, BytesReceived = 20
        }, new ConnectionSnapshot { Protocol = "TCP", State = "ESTABLISHED", Pid = (uint)system.Id, ProcessName = "lsass.exe", RemoteAddress = "203.0.113.8" }]);
        // Both processes are still alive, so losing their connections is not recorded as an exit.
        cache.ReplaceConnections([]); // still running without connections: not an exit
        Assert.DoesNotContain((await Client.GetRecentExitsAsync(new RecentExitsRequest { Limit = 50 })).Exits, e => e.ProcessId == child.Id);

        child.Kill();
        child.WaitForExit();
        system.Kill();
        system.WaitForExit();
        // After both are killed and reaped, the next connection update finds them gone and records
        // their exits.
        cache.ReplaceConnections([]);

        var exits = await Client.GetRecentExitsAsync(new RecentExitsRequest { Limit = 50, FilterSearch = "sleep" });
        var exit = Assert.Single(exits.Exits, e => e.ProcessId == child.Id);
        // Bytes and destination come from the last connection seen for the pid. A peak of 1
        // matches the single socket it had.
        Assert.Equal(("/usr/bin/sleep", 20ul, 10ul, 1), (exit.BinaryPath, exit.BytesIn, exit.BytesOut, exit.PeakSocketCount));
        Assert.Equal("sleep 30", exit.CommandLine);
        Assert.Equal("203.0.113.7", exit.LastDestinations.Single());
        Assert.True(cache.GetSnapshot().LastProcessExitUtcMs >= exit.ExitTimestampUtcMs);
        // A system name reported without a path is not flagged as masquerading.
        Assert.False(Assert.Single((await Client.GetRecentExitsAsync(new RecentExitsRequest { Limit = 50 })).Exits, e => e.ProcessId == system.Id).IsSystem32Masquerading);
    }

    [Fact]
    public async Task SignedEvidence_VerifiesWithTheKeyKeptInTheDataFolder()
    {
        var bundle = await Client.ExportSignedEvidenceAsync(new ForensicExportRequest { ExportLabel = "case-7", SanitizePii = true, IncludeMachineHash = true });
        // Verification works on the bundle JSON alone, with the label carried inside it.
        var check = EvidenceVerificationService.VerifyBundle(bundle.BundleJson.ToStringUtf8());
        Assert.True(check.IsValid, check.ErrorDetail);
        Assert.Equal("case-7", check.ExportLabel);

        // Without DPAPI the key lies in an owner-only file, and the next start signs with the same key.
        var keyFile = Path.Combine(service.TempDir, "BrariRo", "keys", "evidence_signing.key");
        // Owner read and write only, with no group or other access.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(keyFile));
        // A new key manager in the test process loads the same file, so a matching KeyId shows the
        // key persists across starts.
        Assert.Equal(check.KeyId, new EvidenceKeyManager().KeyId);
    }

    [Fact]
    public async Task DataBudgets_ApplyListRemove_AndAlertWhenCrossed()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Opened before the budget exists, so the crossing alert can reach it.
        using var alerts = Client.StreamBudgetAlerts(new Empty(), cancellationToken: cts.Token);
        var rule = await Client.ApplyDataBudgetAsync(new DataBudgetRule
        {
            BinaryPath = "/opt/tools/fetcher", ByteAllowance = 1000, Period = BudgetPeriodProto.Daily, NotifyOnExceed = true
        });
        Assert.False(string.IsNullOrEmpty(rule.RuleId));
        Assert.Contains((await Client.GetDataBudgetsAsync(new Empty())).Budgets, b => b.RuleId == rule.RuleId);
        // A zero allowance is rejected as an RPC error, not as a failure reply.
        await Assert.ThrowsAsync<RpcException>(() => Client.ApplyDataBudgetAsync(new DataBudgetRule { BinaryPath = "/opt/tools/none", ByteAllowance = 0 }).ResponseAsync);

        // Gives the server time to subscribe before the transfer, so the alert is sent to an
        // existing subscription.
        await Task.Delay(300); // the alert stream subscribes on the server
        // 1500 bytes against an allowance of 1000 crosses it, and the alert reports Exceeded with
        // 1500 consumed.
        Get<DataBudgetEngine>().TrackProcessTransfer("fetcher", "/opt/tools/fetcher", 1500);
        Assert.True(await alerts.ResponseStream.MoveNext(cts.Token));
        Assert.Equal((BudgetAlert.Types.Kind.Exceeded, "/opt/tools/fetcher", 1500ul), (alerts.ResponseStream.Current.Kind, alerts.ResponseStream.Current.BinaryPath, alerts.ResponseStream.Current.ConsumedBytes));
        // The block: outbound traffic of the binary is stopped through the firewall. The service
        // records the rule after its last netsh call, and only a recorded rule can be removed.
        await Eventually(() => NetshRules().Contains("/opt/tools/fetcher") &&
            Get<ProcessFirewallService>().GetRules().Any(r => r.ProcessPath == "/opt/tools/fetcher"));

        // Removing the budget also lifts its netsh block. A second removal of the same id reports
        // failure.
        var removed = await Client.RemoveDataBudgetAsync(new RemoveBudgetRequest { RuleId = rule.RuleId });
        Assert.True(removed.Success);
        Assert.DoesNotContain((await Client.GetDataBudgetsAsync(new Empty())).Budgets, b => b.RuleId == rule.RuleId);
        await Eventually(() => !NetshRules().Contains("/opt/tools/fetcher"));
        Assert.False((await Client.RemoveDataBudgetAsync(new RemoveBudgetRequest { RuleId = rule.RuleId })).Success);

        // Allow once lifts the block, and later transfers over the allowance do not block again.
        var engine = Get<DataBudgetEngine>();
        // Applied directly on the engine. The following transfer blocks the binary again, and the
        // wait confirms the rule is recorded.
        var again = engine.ApplyBudget(new DataBudgetRule { BinaryPath = "/opt/tools/fetcher", ByteAllowance = 1000 }).Rule!;
        engine.TrackProcessTransfer("fetcher", "/opt/tools/fetcher", 1500);
        await Eventually(() => Get<ProcessFirewallService>().GetRules().Any(r => r.ProcessPath == "/opt/tools/fetcher"));
        // Allow once removes the block. The later 500 bytes, though still over the allowance,
        // leave CurrentlyBlocked false.
        Assert.True(engine.OverrideAllowOnce(again.RuleId).Success);
        await Eventually(() => !NetshRules().Contains("/opt/tools/fetcher"));
        engine.TrackProcessTransfer("fetcher", "/opt/tools/fetcher", 500);
        Assert.False(engine.GetAllBudgets().Single(b => b.RuleId == again.RuleId).CurrentlyBlocked);
        // Removed so the shared service keeps no budget for this path.
        engine.RemoveBudget(again.RuleId, null);
    }

    [Fact]
    public async Task TravelProfiles_SaveAndActivate()
    {
        // A process outside the allowlist, so activation has something to block.
        using var child = Process.Start("sleep", "30");
        try
        {
            // The allowlist names the test host's own processes, so they keep their network
            // access.
            var saved = await Client.SaveTravelProfileAsync(new TravelProfile { DisplayName = "Roaming", AllowlistedPaths = { "dotnet", "testhost" } });
            Assert.False(string.IsNullOrEmpty(saved.ProfileId));
            Assert.Contains((await Client.GetTravelProfilesAsync(new Empty())).Profiles, p => p.ProfileId == saved.ProfileId && p.DisplayName == "Roaming");

            var on = await Client.SetTravelProfileActiveAsync(new SetTravelProfileActiveRequest { ProfileId = saved.ProfileId, IsActive = true });
            Assert.True(on.Success);
            Assert.True((await Client.GetTravelProfilesAsync(new Empty())).Profiles.Single(p => p.ProfileId == saved.ProfileId).IsActive);
            // The spacing matches netsh's column layout for the program field.
            Assert.Contains("program:                              /usr/bin/sleep", NetshRules());
            // A second activation that allows sleep keeps the first one's block, and restore lifts both.
            var home = await Client.SaveTravelProfileAsync(new TravelProfile { DisplayName = "Home", AllowlistedPaths = { "dotnet", "testhost", "sleep" } });
            Assert.True((await Client.SetTravelProfileActiveAsync(new SetTravelProfileActiveRequest { ProfileId = home.ProfileId, IsActive = true })).Success);

            // Deactivating the first profile restores the state before both activations, so the
            // sleep rule is gone.
            var off = await Client.SetTravelProfileActiveAsync(new SetTravelProfileActiveRequest { ProfileId = saved.ProfileId, IsActive = false });
            Assert.True(off.Success);
            Assert.DoesNotContain("/usr/bin/sleep", NetshRules());

            var unknown = await Client.SetTravelProfileActiveAsync(new SetTravelProfileActiveRequest { ProfileId = "nope", IsActive = true });
            // An unknown profile id is refused with Success false.
            Assert.False(unknown.Success);
        }
        finally
        {
            // Killed even when an assertion fails.
            child.Kill();
        }
    }

    [Fact]
    public async Task DnsLog_AnswersFromTheRingBuffer()
    {
        // Uses this test's own pid so the log query below can find the entry by pid.
        Get<DnsMonitor>().HandleDnsResolution("updates.example.org", 1, false, Environment.ProcessId, ["203.0.113.80"]);

        var log = await Client.GetProcessDnsLogAsync(new DnsLogRequest { Pid = Environment.ProcessId, Limit = 10 });
        var query = Assert.Single(log.Queries, q => q.QueryName == "updates.example.org");
        // The entry is tied to the pid, and its answer is the single address passed in.
        Assert.True(query.PidCorrelated);
        Assert.Equal("203.0.113.80", query.AnswerIps.Single());
        Assert.True(log.Stats.QueriesTotal >= 1);
    }

    [Fact]
    public async Task LatencySeries_HoldsTheLoopbackPings()
    {
        LatencyRangeResponse reply = null!;
        var watch = Stopwatch.StartNew();
        do
        {
            // Pings run in the background, so the query repeats for up to five seconds until
            // samples appear.
            reply = await Client.GetLatencySeriesAsync(new LatencyRangeRequest { StartUtcMs = 0, EndUtcMs = 0 });
            if (reply.Samples.Count > 0) break;
            await Task.Delay(100);
        } while (watch.Elapsed < TimeSpan.FromSeconds(5));

        // The service runs in full latency mode, and the gateway RTT is not negative.
        Assert.Equal(LatencyModeProto.LatencyFull, reply.Mode);
        Assert.NotEmpty(reply.Samples);
        Assert.True(reply.CurrentGatewayRttMs >= 0);
    }
}
