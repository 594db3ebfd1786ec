/*
 * Runs `logman query -ets`, counts the output lines that mention Running, EventLog or Trace, and
 * grades that count against a 64-session ceiling. It then checks the same output for a
 * BrariRo-named session and reads the Perflib "Disable Performance Counters" registry value. Each
 * check has its own try, so a failure in one still lets the other add findings to the shared
 * result. The stopwatch spans both checks, and the overall severity and summary are derived at the
 * end from whatever findings were collected.
 */
using System.Diagnostics;
using BrariRo.Shared.Diagnostics;
using Microsoft.Win32;

namespace LucidDoc.Probes;

public class EtwSessionProbe : ISystemProbe
{
    public ProbeCategory Category => ProbeCategory.EtwTracing;
    public string Name => "Event Tracing for Windows (ETW) & Perf Counters";
    public string Description => "Audits active ETW tracing sessions against the 64-session OS limit and checks Perflib registry.";

    /// <summary>
    /// Runs synchronously and returns an already completed task; the cancellation token is not
    /// consulted anywhere in the method.
    /// </summary>
    public Task<DiagnosticResult> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        var result = new DiagnosticResult { Category = Category, ProbeName = Name };

        // 1. Check active ETW sessions via logman
        try
        {
            // Output is redirected so it can be parsed, which requires UseShellExecute to be
            // false; CreateNoWindow keeps a console window from appearing.
            var startInfo = new ProcessStartInfo
            {
                FileName = "logman.exe",
                Arguments = "query -ets",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Process.Start can return null, and in that case the ETW section adds no finding at
            // all, not even a failure.
            using var proc = Process.Start(startInfo);
            if (proc != null)
            {
                // Stdout is drained before waiting so the child cannot stall on a full pipe; the
                // wait afterwards is capped at 3000 ms and its return value is not checked.
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit(3000);

                // This counts matching lines, not parsed session records: a line is counted once
                // if it contains any of the three words, case-sensitively, so a line holding both
                // Running and Trace adds one.
                var sessions = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(l => l.Contains("Running") || l.Contains("EventLog") || l.Contains("Trace"))
                    .ToList();
                int sessionCount = sessions.Count;

                // There are three bands: 60 or more is Critical, 50 to 59 is Warning, and under 50
                // is Pass. For example, 55 matching lines land in the Warning branch and 60 in the
                // Critical one.
                if (sessionCount >= 60)
                {
                    // Only the Critical band offers auto-heal; the Warning and Pass findings carry
                    // no fix text or action key.
                    result.Findings.Add(new DiagnosticFinding
                    {
                        Title = "ETW Session Limit Near Exhaustion",
                        Severity = ProbeSeverity.Critical,
                        Description = $"Windows is currently running {sessionCount} of 64 max concurrent ETW sessions. BrariRo kernel network tracing may fail to initialize.",
                        TechnicalDetails = $"Active sessions detected: {sessionCount}/64.",
                        RecommendedFix = "Stop unused trace sessions using `logman stop <session_name> -ets` or reboot the machine.",
                        CanAutoHeal = true,
                        RequiresElevation = true,
                        AutoHealActionKey = "prune_stale_etw"
                    });
                }
                else if (sessionCount >= 50)
                {
                    result.Findings.Add(new DiagnosticFinding
                    {
                        Title = "High ETW Session Count",
                        Severity = ProbeSeverity.Warning,
                        Description = $"{sessionCount}/64 ETW trace sessions active. Sufficient for now, but capacity is running low.",
                        TechnicalDetails = $"Active sessions: {sessionCount}."
                    });
                }
                else
                {
                    result.Findings.Add(new DiagnosticFinding
                    {
                        Title = "ETW Session Capacity Healthy",
                        Severity = ProbeSeverity.Pass,
                        Description = $"Found {sessionCount} active ETW sessions (well below 64-session OS threshold)."
                    });
                }

                // Matches either BrariRo session name anywhere in the raw output, ignoring case,
                // independent of the count above.
                if (output.Contains("BrariRo_ETW", StringComparison.OrdinalIgnoreCase) ||
                    output.Contains("BrariRoNetTrace", StringComparison.OrdinalIgnoreCase))
                {
                    result.Findings.Add(new DiagnosticFinding
                    {
                        Title = "Orphaned BrariRo ETW Session Found",
                        Severity = ProbeSeverity.Warning,
                        Description = "Found an active BrariRo ETW session from a previous run or instance.",
                        RecommendedFix = "Cycle and close the orphaned trace session.",
                        CanAutoHeal = true,
                        RequiresElevation = true,
                        AutoHealActionKey = "stop_brariro_etw"
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception in the ETW block, including a failure to launch logman.exe, becomes an
            // Info finding instead of aborting the probe.
            result.Findings.Add(new DiagnosticFinding
            {
                Title = "ETW Logman Query Failed",
                Severity = ProbeSeverity.Info,
                Description = "Unable to query active ETW sessions via logman.",
                TechnicalDetails = ex.Message
            });
        }

        // 2. Check Perflib Performance Counter registry
        try
        {
            // OpenSubKey returns null when the key is absent, and then this section adds no
            // finding; exceptions here are swallowed by the empty catch and also leave no finding.
            using var perfKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Perflib");
            if (perfKey != null)
            {
                object val = perfKey.GetValue("Disable Performance Counters");
                // Only an integer value equal to 1 counts as disabled; a missing value, 0, or a
                // value of another registry type all fall through to the OK finding.
                if (val is int disable && disable == 1)
                {
                    result.Findings.Add(new DiagnosticFinding
                    {
                        Title = "Performance Counters Disabled Globally",
                        Severity = ProbeSeverity.Warning,
                        Description = "Registry setting 'Disable Performance Counters' is set to 1. Network interface rate counters may be blocked.",
                        RecommendedFix = "Enable performance counters via registry or `lodctr /r`.",
                        CanAutoHeal = true,
                        RequiresElevation = true,
                        AutoHealActionKey = "enable_perflib"
                    });
                }
                else
                {
                    result.Findings.Add(new DiagnosticFinding
                    {
                        Title = "Performance Counter Registry OK",
                        Severity = ProbeSeverity.Pass,
                        Description = "Perflib performance counters are enabled."
                    });
                }
            }
        }
        catch { }

        sw.Stop();
        result.Duration = sw.Elapsed;
        // The overall severity is the largest Severity among the findings by the enum's ordering;
        // an empty list counts as Pass.
        result.OverallSeverity = result.Findings.Count == 0 ? ProbeSeverity.Pass : result.Findings.Max(f => f.Severity);
        // Only findings at Warning or above are counted in the message, so Critical plus Info plus
        // Pass gives "flagged 1 item(s)".
        result.Summary = result.OverallSeverity == ProbeSeverity.Pass
            ? "ETW tracing subsystem and performance counters are operational."
            : $"ETW inspection flagged {result.Findings.Count(f => f.Severity >= ProbeSeverity.Warning)} item(s).";

        return Task.FromResult(result);
    }
}
