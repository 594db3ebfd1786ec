using BrariRo.Service.State;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace BrariRo.Service.Telemetry;

/// <summary>
/// Per-process traffic attribution from the kernel's TCP/IP events (ETW), which needs Windows and
/// an elevated service: every send and receive is added to its process in the state cache, and
/// EtwActive is set while the session runs. Elsewhere the monitor stays inactive and the
/// per-process figures come from the connection table.
/// </summary>
public sealed class EtwTrafficMonitor : BackgroundService
{
    private const string SessionName = "BrariRo-NetworkTrace";

    private readonly StateCache _cache;
    private readonly ILogger<EtwTrafficMonitor> _logger;

    public EtwTrafficMonitor(StateCache cache, ILogger<EtwTrafficMonitor> logger)
    {
        _cache = cache;
        _logger = logger;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows() || TraceEventSession.IsElevated() != true)
        {
            _cache.EtwActive = false;
            _logger.LogInformation("ETW traffic attribution inactive ({Reason}); per-process traffic comes from the connection table",
                OperatingSystem.IsWindows() ? "service not elevated" : "ETW exists only on Windows");
            return Task.CompletedTask;
        }
        return Task.Run(() => RunSession(stoppingToken), stoppingToken);
    }

    private void RunSession(CancellationToken stoppingToken)
    {
        try
        {
            using var session = new TraceEventSession(SessionName) { StopOnDispose = true };
            session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
            using var stop = stoppingToken.Register(() => session.Stop());

            var kernel = session.Source.Kernel;
            kernel.TcpIpSend += e => _cache.AddProcessTraffic((uint)e.ProcessID, e.size, 0);
            kernel.TcpIpRecv += e => _cache.AddProcessTraffic((uint)e.ProcessID, 0, e.size);
            kernel.TcpIpSendIPV6 += e => _cache.AddProcessTraffic((uint)e.ProcessID, e.size, 0);
            kernel.TcpIpRecvIPV6 += e => _cache.AddProcessTraffic((uint)e.ProcessID, 0, e.size);
            kernel.UdpIpSend += e => _cache.AddProcessTraffic((uint)e.ProcessID, e.size, 0);
            kernel.UdpIpRecv += e => _cache.AddProcessTraffic((uint)e.ProcessID, 0, e.size);
            kernel.UdpIpSendIPV6 += e => _cache.AddProcessTraffic((uint)e.ProcessID, e.size, 0);
            kernel.UdpIpRecvIPV6 += e => _cache.AddProcessTraffic((uint)e.ProcessID, 0, e.size);

            _cache.EtwActive = true;
            _logger.LogInformation("ETW traffic attribution active");
            // Blocks until the session is stopped.
            session.Source.Process();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ETW traffic session failed; per-process traffic comes from the connection table");
        }
        finally
        {
            _cache.EtwActive = false;
        }
    }
}
