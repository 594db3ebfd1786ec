/*
 * Watches DNS resolutions on Windows through an ETW trace session on the DNS client provider and
 * passes each completed query, with its owning process, to
 * DnsCorrelationEngine.IngestDnsResolution. ExecuteAsync starts the blocking session on a pool
 * thread only when running on Windows with elevation, then waits in a 10-second delay loop until
 * shutdown. Cancellation reaches the session through a token callback that stops it, which ends
 * its event pump. A failure inside the session is logged and observation stops, while the hosted
 * service itself keeps running.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BrariRo.Service.Dns
{
    /// <summary>
    /// Background listener for DNS resolutions reported by the Microsoft-Windows-DNS-Client provider.
    /// Resolves the owning process of each query and forwards it to the correlation engine.
    /// </summary>
    public sealed class DnsMonitor : BackgroundService
    {
        private readonly ILogger<DnsMonitor> _logger;
        private readonly DnsCorrelationEngine _correlationEngine;
        private readonly BrariRo.Service.Services.ServiceLicenseManager _licenseManager;

        // Microsoft-Windows-DNS-Client provider GUID: {1C950233-BE22-4F12-AC5B-E1E6D010B1DD}
        private static readonly Guid DnsClientProviderGuid = new Guid(
            "1C950233-BE22-4F12-AC5B-E1E6D010B1DD"
        );
        /// <summary>
        /// Maps an event's process ID to a process name before each resolution is forwarded.
        /// </summary>
        private readonly BrariRo.Service.Services.ProcessResolver _processResolver;

        public DnsMonitor(
            ILogger<DnsMonitor> logger,
            DnsCorrelationEngine correlationEngine,
            BrariRo.Service.Services.ServiceLicenseManager licenseManager,
            BrariRo.Service.Services.ProcessResolver processResolver
        )
        {
            _logger = logger;
            _correlationEngine = correlationEngine;
            _licenseManager = licenseManager;
            _processResolver = processResolver;
        }

        /// <summary>
        /// Starts the ETW session on the DNS-Client provider (Windows, elevated service only), whose
        /// events reach HandleDnsResolution; this loop then only waits until shutdown.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation(
                "DnsMonitor initializing (Microsoft-Windows-DNS-Client ETW listener)..."
            );
            // IsElevated yields a nullable bool, so comparing to true treats an unknown result as
            // not elevated; the session task is not awaited, which is why RunSession catches
            // everything itself.
            if (OperatingSystem.IsWindows() && TraceEventSession.IsElevated() == true)
                _ = Task.Run(() => RunSession(stoppingToken), stoppingToken);
            else
                _logger.LogInformation("DNS-Client ETW listener inactive ({Reason}); no resolutions are observed",
                    OperatingSystem.IsWindows() ? "service not elevated" : "ETW exists only on Windows");

            // Keeps ExecuteAsync pending for the host; the delay's cancellation exception is what
            // ends the loop on shutdown.
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(10000, stoppingToken); // Heartbeat every 10s
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error in DnsMonitor heartbeat");
                }
            }
        }

        /// <summary>
        /// Listens until shutdown for event 3008 (a query completed): its name, type, status (9003 is
        /// a name error) and answers ("type:  5 alias;93.184.216.34;::ffff:1.2.3.4;").
        /// </summary>
        private void RunSession(CancellationToken stoppingToken)
        {
            try
            {
                // StopOnDispose ends the named ETW session when this method leaves the using
                // scope, including after an exception.
                using var session = new TraceEventSession("BrariRo-DnsTrace") { StopOnDispose = true };
                session.EnableProvider(DnsClientProviderGuid);
                // Stopping the session on cancellation makes Process return; disposing the
                // registration afterwards detaches the callback.
                using var stop = stoppingToken.Register(() => session.Stop());
                new RegisteredTraceEventParser(session.Source).All += e =>
                {
                    if ((int)e.ID != 3008) return;
                    var answers = (e.PayloadByName("QueryResults") as string ?? "")
                        .Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                        .Select(a => a.StartsWith("::ffff:") ? a[7..] : a)
                        .Where(a => System.Net.IPAddress.TryParse(a, out _));
                    // A missing numeric payload converts to 0 through Convert, so it counts as not
                    // NXDOMAIN; the lazy answer list is materialized here before it leaves the
                    // callback.
                    HandleDnsResolution(e.PayloadByName("QueryName") as string ?? "",
                        Convert.ToUInt32(e.PayloadByName("QueryType")),
                        Convert.ToInt64(e.PayloadByName("QueryStatus")) == 9003, e.ProcessID, answers.ToList());
                };
                // Blocks this pool thread, dispatching events to the handler above, until the
                // session stops.
                session.Source.Process();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DNS-Client ETW session failed; no resolutions are observed");
            }
        }

        /// <summary>
        /// Does the per-event work; a non-positive PID skips the name lookup, and a failing lookup
        /// leaves the name null while the query is still forwarded.
        /// </summary>
        public void HandleDnsResolution(
            string queryName,
            uint queryType,
            bool isNxdomain,
            int eventPid,
            System.Collections.Generic.IEnumerable<string> answerIps
        )
        {
            string? resolvedName = null;
            if (eventPid > 0)
            {
                try
                {
                    resolvedName = _processResolver.Resolve((uint)eventPid).ProcessName;
                }
                catch { }
            }

            _correlationEngine.IngestDnsResolution(
                queryName,
                queryType,
                isNxdomain,
                eventPid,
                resolvedName,
                answerIps
            );
        }
    }
}
