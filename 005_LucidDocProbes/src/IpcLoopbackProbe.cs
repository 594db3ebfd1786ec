using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using BrariRo.Shared.Diagnostics;
using Microsoft.Win32;

namespace LucidDoc.Probes;

public class IpcLoopbackProbe : ISystemProbe
{
    public ProbeCategory Category => ProbeCategory.IpcLoopback;
    public string Name => "gRPC IPC & Local Loopback Connectivity";
    public string Description => "Tests ports 9400/9401 bindings, port collisions, and WinINet proxy bypass settings.";

    /// <summary>
    /// This probe awaits network I/O, so it returns the result directly instead of wrapping it in
    /// Task.FromResult as the synchronous probes do.
    /// </summary>
    public async Task<DiagnosticResult> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        var result = new DiagnosticResult { Category = Category, ProbeName = Name };

        // 1. Check for gRPC port 9401 availability
        try
        {
            using var tcpClient = new TcpClient();
            // The connect is started without awaiting so it can be raced against the timer below.
            var connectTask = tcpClient.ConnectAsync(IPAddress.Loopback, 9401);
            // WhenAny returns whichever task finishes first and does not throw. A refused
            // connection completes connectTask in a faulted state with Connected false, so it
            // takes the Unreachable branch. A connect still pending after 1000 ms takes the same
            // branch, as does a cancelled token, which ends the delay early. The connect fault is
            // never rethrown here.
            if (await Task.WhenAny(connectTask, Task.Delay(1000, cancellationToken)) == connectTask && tcpClient.Connected)
            {
                result.Findings.Add(new DiagnosticFinding
                {
                    Title = "gRPC Port 9401 Active & Responding",
                    Severity = ProbeSeverity.Pass,
                    Description = "Port 9401 is open on localhost and accepting TCP connections for gRPC IPC."
                });
            }
            else
            {
                // Reaching this branch cannot tell a refusal, a timeout and a cancellation apart;
                // all three give this same Warning.
                result.Findings.Add(new DiagnosticFinding
                {
                    Title = "gRPC Port 9401 Unreachable",
                    Severity = ProbeSeverity.Warning,
                    Description = "Port 9401 is closed or not accepting connections. BrariRo.Service may be stopped or initializing.",
                    RecommendedFix = "Verify BrariRo Service is running and not crashing on startup."
                });
            }
        }
        catch (Exception ex)
        {
            // Reached for exceptions raised outside the race above, for example while creating the
            // client or starting the connect.
            result.Findings.Add(new DiagnosticFinding
            {
                Title = "gRPC Port 9401 Connection Failed",
                Severity = ProbeSeverity.Warning,
                Description = "Failed to connect to 127.0.0.1:9401.",
                TechnicalDetails = ex.Message
            });
        }

        // 2. Check HTTP Web Dashboard port 9400
        try
        {
            // The two-second Timeout bounds the whole request; when it elapses HttpClient throws,
            // and that lands in the bare catch below.
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            var response = await httpClient.GetAsync("http://127.0.0.1:9400/", cancellationToken);
            // A non-2xx reply still shows the port is served, so it is graded Info rather than as
            // a failure; for example, a 404 produces the title "Web Dashboard HTTP 404".
            if (response.IsSuccessStatusCode)
            {
                result.Findings.Add(new DiagnosticFinding
                {
                    Title = "Web Dashboard Port 9400 Active",
                    Severity = ProbeSeverity.Pass,
                    Description = $"Web UI endpoint responded with HTTP {(int)response.StatusCode}."
                });
            }
            else
            {
                result.Findings.Add(new DiagnosticFinding
                {
                    Title = $"Web Dashboard HTTP {(int)response.StatusCode}",
                    Severity = ProbeSeverity.Info,
                    Description = $"Port 9400 returned status code {(int)response.StatusCode}."
                });
            }
        }
        catch
        {
            // Timeouts, refused connections and cancellation of the token all end up here as the
            // same Info finding, and the exception detail is discarded.
            result.Findings.Add(new DiagnosticFinding
            {
                Title = "Web Dashboard Port 9400 Not Responding",
                Severity = ProbeSeverity.Info,
                Description = "HTTP endpoint on port 9400 is not reachable."
            });
        }

        // 3. WinINet Proxy & Bypass audit
        try
        {
            // Reads HKCU, so the result reflects the account the probe runs under; a missing key
            // adds no proxy finding at all.
            using var regKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
            if (regKey != null)
            {
                // Absent values default to 0 or an empty string. The casts assume DWORD and string
                // types, so a value stored as another type throws InvalidCastException and yields
                // the Inconclusive finding below.
                int proxyEnable = (int)(regKey.GetValue("ProxyEnable") ?? 0);
                string proxyServer = (string)(regKey.GetValue("ProxyServer") ?? "");
                string proxyOverride = (string)(regKey.GetValue("ProxyOverride") ?? "");
                string autoConfigUrl = (string)(regKey.GetValue("AutoConfigURL") ?? "");

                // Only ProxyEnable equal to exactly 1 is treated as an active manual proxy; any
                // other number takes the direct-loopback branch.
                if (proxyEnable == 1)
                {
                    // These are case-insensitive substring checks on the raw override list, so
                    // "*.corp;<local>" counts as bypassed, as does any entry containing localhost
                    // or 127.0.0.1.
                    bool bypassed = proxyOverride.Contains("<local>", StringComparison.OrdinalIgnoreCase) ||
                                    proxyOverride.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                                    proxyOverride.Contains("localhost", StringComparison.OrdinalIgnoreCase);

                    if (!bypassed)
                    {
                        result.Findings.Add(new DiagnosticFinding
                        {
                            Title = "System Proxy Intercepting Localhost",
                            Severity = ProbeSeverity.Critical,
                            Description = "Windows System Proxy is enabled but does NOT bypass local addresses (<local>). gRPC communication to localhost:9401 will fail.",
                            TechnicalDetails = $"ProxyServer: {proxyServer}, ProxyOverride: {proxyOverride}",
                            RecommendedFix = "Add '<local>;localhost;127.0.0.1' to Windows Proxy Exceptions.",
                            CanAutoHeal = true,
                            RequiresElevation = false, // HKCU modification
                            AutoHealActionKey = "add_loopback_proxy_bypass"
                        });
                    }
                    else
                    {
                        result.Findings.Add(new DiagnosticFinding
                        {
                            Title = "System Proxy Configured with Loopback Bypass",
                            Severity = ProbeSeverity.Pass,
                            Description = "System proxy is enabled with proper loopback bypass rules."
                        });
                    }
                }
                else
                {
                    result.Findings.Add(new DiagnosticFinding
                    {
                        Title = "Direct Loopback (No Proxy Interference)",
                        Severity = ProbeSeverity.Pass,
                        Description = "No system proxy active. Direct loopback communication enabled."
                    });
                }

                // Checked independently of ProxyEnable, so a PAC URL is reported even when the
                // manual proxy is off, next to the Pass finding from above.
                if (!string.IsNullOrWhiteSpace(autoConfigUrl))
                {
                    // The URL goes through PrivacySanitizer.SanitizePath before it is stored in
                    // TechnicalDetails.
                    result.Findings.Add(new DiagnosticFinding
                    {
                        Title = "PAC Proxy Script Detected",
                        Severity = ProbeSeverity.Info,
                        Description = "Automatic proxy configuration script (PAC) is active on this system.",
                        TechnicalDetails = $"PAC URL: {PrivacySanitizer.SanitizePath(autoConfigUrl)}"
                    });
                }
            }
        }
        catch (Exception ex)
        {
            result.Findings.Add(new DiagnosticFinding
            {
                Title = "Proxy Settings Check Inconclusive",
                Severity = ProbeSeverity.Info,
                Description = "Unable to read user proxy registry settings.",
                TechnicalDetails = ex.Message
            });
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        // The highest Severity wins and an empty list means Pass; the summary counts only findings
        // at Warning or above, so Info items such as the PAC notice are left out of the number.
        result.OverallSeverity = result.Findings.Count == 0 ? ProbeSeverity.Pass : result.Findings.Max(f => f.Severity);
        result.Summary = result.OverallSeverity == ProbeSeverity.Pass
            ? "gRPC IPC channel and loopback network stack are operational."
            : $"IPC probe detected {result.Findings.Count(f => f.Severity >= ProbeSeverity.Warning)} warning/critical item(s).";

        // The method is async, so this value becomes the task's result.
        return result;
    }
}
