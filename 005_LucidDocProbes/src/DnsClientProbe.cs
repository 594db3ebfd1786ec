/*
 * Checks two Windows facilities: the state of the Dnscache service, read through
 * ServiceController, and whether logman lists the DNS-Client ETW provider by its GUID. The two
 * checks sit in separate try blocks, so a failure in the first still lets the second run. Each
 * failure is recorded as an Info finding rather than a warning. Severity is then derived from the
 * findings and the completed task is returned.
 */
using System.Diagnostics;
using System.ServiceProcess;
using BrariRo.Shared.Diagnostics;

namespace LucidDoc.Probes;

public class DnsClientProbe : ISystemProbe
{
    public ProbeCategory Category => ProbeCategory.Dns;
    public string Name => "DNS Client & Threat Telemetry Provider";
    public string Description => "Audits the Dnscache Windows service and Microsoft-Windows-DNS-Client ETW provider registration.";

    public Task<DiagnosticResult> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        var result = new DiagnosticResult { Category = Category, ProbeName = Name };

        try
        {
            // The Status getter throws if the service does not exist or cannot be queried, which
            // leads to the Info finding below.
            using var dnsService = new ServiceController("Dnscache");
            // Any state other than Running, such as StartPending, Paused or Stopped, falls into
            // the Warning branch.
            if (dnsService.Status == ServiceControllerStatus.Running)
            {
                result.Findings.Add(new DiagnosticFinding
                {
                    Title = "DNS Client Service Active",
                    Severity = ProbeSeverity.Pass,
                    Description = "The Windows DNS Client (Dnscache) service is running normally.",
                    TechnicalDetails = $"Dnscache Status: {dnsService.Status}"
                });
            }
            else
            {
                result.Findings.Add(new DiagnosticFinding
                {
                    Title = "DNS Client Service Not Running",
                    Severity = ProbeSeverity.Warning,
                    Description = $"The Windows DNS Client service is currently in state '{dnsService.Status}'.",
                    TechnicalDetails = "When Dnscache is stopped, DNS resolutions bypass the system cache.",
                    RecommendedFix = "Start the Dnscache service via services.msc."
                });
            }
        }
        catch (Exception ex)
        {
            result.Findings.Add(new DiagnosticFinding
            {
                Title = "Unable to Query Dnscache Service",
                Severity = ProbeSeverity.Info,
                Description = "Querying Dnscache status encountered an error: " + ex.Message
            });
        }

        try
        {
            // Standard output can only be redirected with shell execution turned off; no console
            // window is shown for logman.
            var psi = new ProcessStartInfo
            {
                FileName = "logman.exe",
                Arguments = "query providers {1C950233-BE22-4F12-AC5B-E1E6D010B1DD}",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi);
            if (proc != null)
            {
                // Output is read to the end before waiting, so logman cannot block on a full
                // output pipe while this thread waits for it to exit. ReadToEnd returns only once
                // logman closes its output.
                string output = proc.StandardOutput.ReadToEnd();
                // The wait is capped at 3000 ms and its outcome is not used; the decision below
                // rests only on the text already read.
                proc.WaitForExit(3000);

                // Only a positive match adds a finding. If the provider name is absent, or
                // Process.Start returns null, nothing is recorded for this check.
                if (output.Contains("Microsoft-Windows-DNS-Client", StringComparison.OrdinalIgnoreCase))
                {
                    result.Findings.Add(new DiagnosticFinding
                    {
                        Title = "DNS Client ETW Provider Available",
                        Severity = ProbeSeverity.Pass,
                        Description = "The Microsoft-Windows-DNS-Client provider is registered and available for per-process threat attribution.",
                        TechnicalDetails = "Provider GUID {1C950233-BE22-4F12-AC5B-E1E6D010B1DD} confirmed active."
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Covers cases such as logman.exe not being found, which makes Process.Start throw.
            result.Findings.Add(new DiagnosticFinding
            {
                Title = "DNS Provider Check Warning",
                Severity = ProbeSeverity.Info,
                Description = "Failed to query logman providers: " + ex.Message
            });
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        // The summary is the same fixed text whatever the findings are.
        result.Summary = "Audited Dnscache service and Microsoft-Windows-DNS-Client ETW provider.";
        // Unlike the other probes this maps only Critical and Warning; Info findings leave
        // the overall result Pass.
        result.OverallSeverity = result.Findings.Exists(f => f.Severity == ProbeSeverity.Critical) ? ProbeSeverity.Critical :
                               result.Findings.Exists(f => f.Severity == ProbeSeverity.Warning) ? ProbeSeverity.Warning : ProbeSeverity.Pass;

        // Completes synchronously; the cancellation token is not consulted.
        return Task.FromResult(result);
    }
}
