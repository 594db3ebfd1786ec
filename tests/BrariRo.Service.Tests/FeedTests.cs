using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BrariRo.Grpc;
using BrariRo.Service.Dns;
using BrariRo.Service.Quotas;
using BrariRo.Service.State;
using BrariRo.Shared.Models;
using Microsoft.Extensions.DependencyInjection;

namespace BrariRo.Service.Tests;

/// <summary>
/// What the service's measurements feed: the data budgets from the connection table's byte
/// counters, the DNS log from lookups and the connections made to their answers.
/// </summary>
[Collection(ServiceCollection.Name)]
public class FeedTests(ServiceFixture service)
{
    private T Get<T>() where T : notnull => service.Services.GetRequiredService<T>();

    private static async Task<bool> Eventually(Func<Task<bool>> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!await condition() && watch.Elapsed < TimeSpan.FromSeconds(10)) await Task.Delay(100);
        return await condition();
    }

    [Fact]
    public async Task ProcessTransfer_ConsumesItsBudget_ThenAlertsAndBlocks()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // A process of its own that sends 300,000 bytes once told to and keeps its connection open
        // (builtins only, so that no child shares the socket).
        using var sender = Process.Start(new ProcessStartInfo("bash",
            ["-c", $"read; exec 3<>/dev/tcp/127.0.0.1/{port}; printf '%0300000d' 0 >&3; read -t 30"]) { RedirectStandardInput = true })!;
        var path = sender.MainModule!.FileName;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var alerts = service.Client.StreamBudgetAlerts(new Empty(), cancellationToken: cts.Token);
        var rule = await service.Client.ApplyDataBudgetAsync(new DataBudgetRule
        {
            BinaryPath = path, ByteAllowance = 100_000, Period = BudgetPeriodProto.Daily, NotifyOnExceed = true
        });
        try
        {
            await Task.Delay(300); // the alert stream subscribes on the server
            sender.StandardInput.WriteLine();
            using var server = await listener.AcceptTcpClientAsync(cts.Token);
            var buffer = new byte[300_000];
            for (int read = 0; read < buffer.Length;) read += await server.GetStream().ReadAsync(buffer.AsMemory(read), cts.Token);

            BudgetAlert alert;
            do Assert.True(await alerts.ResponseStream.MoveNext(cts.Token));
            while ((alert = alerts.ResponseStream.Current).BinaryPath != path);
            Assert.Equal(BudgetAlert.Types.Kind.Exceeded, alert.Kind);
            Assert.True(alert.ConsumedBytes >= 100_000);
            Assert.True(await Eventually(() => Task.FromResult(
                service.Netsh("advfirewall", "firewall", "show", "rule", "name=all").Output.Contains(path))));

            // Each poll charges only what the connection moved since the one before: the 300,000
            // bytes once, with any retransmission (which the sent-bytes counter includes).
            async Task<ulong> Consumed() => (await service.Client.GetDataBudgetsAsync(new Empty())).Budgets.Single(b => b.RuleId == rule.RuleId).ConsumedBytes;
            ulong consumed = 0;
            Assert.True(await Eventually(async () => (consumed = await Consumed()) >= 300_000));
            await Task.Delay(3200);
            Assert.Equal(consumed, await Consumed());
            Assert.InRange(consumed, 300_000ul, 450_000ul);

            // A larger allowance applied again for the binary keeps the period's count and lifts the block.
            await service.Client.ApplyDataBudgetAsync(new DataBudgetRule { BinaryPath = path, ByteAllowance = 1_000_000, Period = BudgetPeriodProto.Daily });
            Get<DataBudgetEngine>().EvaluatePeriodResets();
            Assert.Equal(consumed, await Consumed());
            Assert.True(await Eventually(() => Task.FromResult(
                !service.Netsh("advfirewall", "firewall", "show", "rule", "name=all").Output.Contains(path))));
        }
        finally
        {
            sender.Kill();
            listener.Stop();
            await service.Client.RemoveDataBudgetAsync(new RemoveBudgetRequest { RuleId = rule.RuleId });
        }
    }

    [Fact]
    public void ConnectionCounters_ChargeNewBytesOnly_AndEtwTotalsWhileEtwRuns()
    {
        var engine = Get<DataBudgetEngine>();
        var rule = engine.ApplyBudget(new DataBudgetRule { BinaryPath = "/opt/tools/meter", ByteAllowance = 1_000_000 }).Rule!;
        var cache = new StateCache { DataBudgetEngine = engine };
        ConnectionSnapshot Conn(string id, long sent, long received) => new()
        {
            Id = id, Protocol = "TCP", State = "ESTABLISHED", Pid = 4242, ProcessName = "meter",
            ProcessPath = "/opt/tools/meter", RemoteAddress = "203.0.113.5", BytesSent = sent, BytesReceived = received
        };
        ulong Consumed() => engine.GetAllBudgets().Single(b => b.RuleId == rule.RuleId).ConsumedBytes;
        try
        {
            cache.ReplaceConnections([Conn("a", 5000, 5000)]);
            Assert.Equal(0ul, Consumed()); // the first table's counts predate the service
            cache.ReplaceConnections([Conn("a", 6000, 5500), Conn("b", 300, 0)]);
            Assert.Equal(1800ul, Consumed()); // growth, and a new connection in full
            cache.ReplaceConnections([Conn("a", 100, 0)]);
            Assert.Equal(1900ul, Consumed()); // b closed; a's counter fell: a new connection on the same addresses
            cache.ReplaceConnections([Conn("a", 100, 0)]);
            Assert.Equal(1900ul, Consumed());

            cache.EtwActive = true;
            cache.AddProcessTraffic(4242, 700, 300);
            cache.ReplaceConnections([Conn("a", 5100, 0)]);
            Assert.Equal(2900ul, Consumed()); // ETW's bytes, not the connection's
            cache.ReplaceConnections([Conn("a", 9100, 0)]);
            Assert.Equal(2900ul, Consumed());
        }
        finally { engine.RemoveBudget(rule.RuleId, null); }
    }

    [Fact]
    public void ConnectionMissingFromOnePoll_IsChargedOnlyItsGrowthWhenBack()
    {
        var engine = Get<DataBudgetEngine>();
        var rule = engine.ApplyBudget(new DataBudgetRule { BinaryPath = "/opt/tools/fetch", ByteAllowance = 1_000_000 }).Rule!;
        var cache = new StateCache { DataBudgetEngine = engine };
        ConnectionSnapshot Conn(long received) => new()
        {
            Id = "TCP:10.0.0.2:50000-203.0.113.5:443-77", Protocol = "TCP", State = "ESTABLISHED", Pid = 77,
            ProcessName = "fetch", ProcessPath = "/opt/tools/fetch", RemoteAddress = "203.0.113.5", BytesReceived = received
        };
        try
        {
            cache.ReplaceConnections([]);
            cache.ReplaceConnections([Conn(4000)]);
            cache.ReplaceConnections([]); // the poll skipped the table
            cache.ReplaceConnections([Conn(4500)]);
            Assert.Equal(4500ul, engine.GetAllBudgets().Single(b => b.RuleId == rule.RuleId).ConsumedBytes);
        }
        finally { engine.RemoveBudget(rule.RuleId, null); }
    }

    [Fact]
    public async Task ResolverLookup_ThenAConnectionToItsAnswer_IsLoggedForTheConnectingProcess()
    {
        const string name = "q7x9k2m4v8b3n6z1w5t0.example.net";
        var address = IPAddress.Parse("127.0.0.9");
        var listener = new TcpListener(address, 0);
        listener.Start();
        try
        {
            // A lookup by the system resolver (no process of its own) waits for a connection to its answer.
            Get<DnsMonitor>().HandleDnsResolution(name, 1, false, 0, [address.ToString()]);
            using var client = new TcpClient();
            await client.ConnectAsync(address, ((IPEndPoint)listener.LocalEndpoint).Port);

            var own = Process.GetCurrentProcess().ProcessName;
            DnsQueryProto? query = null;
            Assert.True(await Eventually(async () =>
            {
                var log = await service.Client.GetProcessDnsLogAsync(new DnsLogRequest { ProcessName = own, Limit = 50 });
                query = log.Queries.FirstOrDefault(q => q.QueryName == name);
                return query != null;
            }));
            Assert.True(query!.PidCorrelated);
            Assert.Equal(Environment.ProcessId, query.Pid);
            Assert.Equal(address.ToString(), query.AnswerIps.Single());
            Assert.Contains(DnsFlagProto.DnsFlagHighEntropy, query.Flags);

            // A later lookup of another name to the same address takes its place; the earlier one is logged unclaimed.
            Get<DnsMonitor>().HandleDnsResolution("first.example.net", 1, false, 0, ["192.0.2.77"]);
            Get<DnsMonitor>().HandleDnsResolution("second.example.net", 1, false, 0, ["192.0.2.77"]);
            var all = await service.Client.GetProcessDnsLogAsync(new DnsLogRequest { ProcessName = "System Resolver", Limit = 50 });
            Assert.False(all.Queries.Single(q => q.QueryName == "first.example.net").PidCorrelated);
        }
        finally { listener.Stop(); }
    }
}
