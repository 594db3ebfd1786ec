/*
 * Queries the Service Control Manager for a service named BrariRo and grades its state. It then
 * inspects a BrariRo folder under the machine-wide application data path: whether it exists,
 * whether a throwaway file can be written and deleted there, whether a diagnostic log is present,
 * and how many rollup files sit in its history subfolder. The SCM check and the folder checks are
 * independent, so a missing folder skips only the folder's later checks. All findings go into one
 * result whose overall severity and summary are derived at the end.
 */
using System.Diagnostics;
using System.ServiceProcess;
using BrariRo.Shared.Diagnostics;

namespace LucidDoc.Probes;

/// <summary>
/// Checks the BrariRo service in the Service Control Manager, then write access to and leftovers
/// in its ProgramData folder.
/// </summary>
public class ServiceHealthProbe : ISystemProbe
{
    public ProbeCategory Category => ProbeCategory.WindowsService;
    public string Name => "Windows Service & Data Health";
    public string Description => "Checks BrariRo.Service SCM registration, run state, and %PROGRAMDATA% permissions.";

    /// <summary>
    /// Runs synchronously and returns a completed task; the cancellation token is not used.
    /// </summary>
    public Task<DiagnosticResult> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        var result = new DiagnosticResult { Category = Category, ProbeName = Name };

        // 1. Check SCM Service
        try
        {
            // Constructing the controller does not yet look the service up; the lookup happens
            // when Status is read, which is why the inner try wraps that read.
            using var svc = new ServiceController("BrariRo");
            try
            {
                // ServiceController throws InvalidOperationException here when no service of that
                // name exists, and the inner catch maps that to "Not Installed".
                var status = svc.Status;
                // Every state other than Running is Critical, including transitional ones; a
                // service in StartPending yields the title "BrariRo Service is StartPending".
                if (status == ServiceControllerStatus.Running)
                {
                    result.Findings.Add(new DiagnosticFinding
                    {
                        Title = "BrariRo Service Running",
                        Severity = ProbeSeverity.Pass,
                        Description = "The BrariRo Windows Service is registered and actively running."
                    });
                }
                else
                {
                    result.Findings.Add(new DiagnosticFinding
                    {
                        Title = $"BrariRo Service is {status}",
                        Severity = ProbeSeverity.Critical,
                        Description = $"BrariRo Service exists in SCM but is currently {status}.",
                        TechnicalDetails = $"Service status reported: {status}. Startup type: {svc.StartType}.",
                        RecommendedFix = "Start or restart the BrariRo Service using LucidDoc Auto-Heal or Services console.",
                        CanAutoHeal = true,
                        RequiresElevation = true,
                        AutoHealActionKey = "restart_service"
                    });
                }
            }
            catch (InvalidOperationException)
            {
                // No auto-heal is offered for a missing service, only the manual install advice.
                result.Findings.Add(new DiagnosticFinding
                {
                    Title = "BrariRo Service Not Installed",
                    Severity = ProbeSeverity.Critical,
                    Description = "The 'BrariRo' service is not registered in the Windows Service Control Manager (SCM).",
                    RecommendedFix = "Run the BrariRo installer or execute `sc.exe create BrariRo`.",
                    CanAutoHeal = false,
                    RequiresElevation = true
                });
            }
        }
        catch (Exception ex)
        {
            // Any other exception from the SCM block is graded Warning rather than Critical, with
            // the message kept in TechnicalDetails.
            result.Findings.Add(new DiagnosticFinding
            {
                Title = "SCM Query Exception",
                Severity = ProbeSeverity.Warning,
                Description = "Unable to query Windows Service Control Manager.",
                TechnicalDetails = ex.Message
            });
        }

        // 2. Check %PROGRAMDATA% Data directory
        string progDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrariRo");
        // Both paths sit under the machine-wide ProgramData folder; historyPath is only probed
        // later if the parent exists.
        string historyPath = Path.Combine(progDataPath, "history");

        // A missing directory skips the write test and the residue checks, so this Warning is the
        // only folder finding.
        if (!Directory.Exists(progDataPath))
        {
            result.Findings.Add(new DiagnosticFinding
            {
                Title = "Data Directory Missing",
                Severity = ProbeSeverity.Warning,
                Description = $"Expected directory not found: {progDataPath}",
                RecommendedFix = "Create %PROGRAMDATA%\\BrariRo with modify permissions for Authenticated Users.",
                CanAutoHeal = true,
                RequiresElevation = false,
                AutoHealActionKey = "create_data_dir"
            });
        }
        else
        {
            // Verify write access
            try
            {
                // A GUID in N format (32 hex digits) gives a fresh name on each run, so the test
                // does not overwrite an existing file and parallel probes do not collide.
                string testFile = Path.Combine(progDataPath, $".probe_{Guid.NewGuid():N}.tmp");
                File.WriteAllText(testFile, "probe");
                // The delete is part of the test: if the write succeeds but the delete fails, the
                // exception still produces the Permission Error finding and the temp file stays
                // behind.
                File.Delete(testFile);

                result.Findings.Add(new DiagnosticFinding
                {
                    Title = "Data Directory Writable",
                    Severity = ProbeSeverity.Pass,
                    Description = "%PROGRAMDATA%\\BrariRo is accessible and writable."
                });
            }
            catch (Exception ex)
            {
                result.Findings.Add(new DiagnosticFinding
                {
                    Title = "Data Directory Permission Error",
                    Severity = ProbeSeverity.Critical,
                    Description = "Cannot write to %PROGRAMDATA%\\BrariRo. Service telemetry recording may fail.",
                    TechnicalDetails = ex.Message,
                    RecommendedFix = "Fix folder DACL permissions on %PROGRAMDATA%\\BrariRo.",
                    CanAutoHeal = true,
                    RequiresElevation = true,
                    AutoHealActionKey = "fix_data_dacl"
                });
            }

            // Check estats-diag.log residue
            try
            {
                // The log check and the rollup count share one try with an empty catch, so a read
                // error on the log also skips the rollup count and adds nothing.
                string diagLog = Path.Combine(progDataPath, "estats-diag.log");
                if (File.Exists(diagLog))
                {
                    // The whole file is read but only its first 200 characters are kept: a
                    // 500-character log becomes 200 characters plus "...", while a 150-character
                    // one is stored as is.
                    string diagContent = File.ReadAllText(diagLog);
                    result.Findings.Add(new DiagnosticFinding
                    {
                        Title = "EStats Diag Log Present",
                        Severity = ProbeSeverity.Info,
                        Description = "Found estats-diag.log from previous service startup probe.",
                        TechnicalDetails = diagContent.Length > 200 ? diagContent[..200] + "..." : diagContent
                    });
                }

                if (Directory.Exists(historyPath))
                {
                    // Searches only the top level of history for names matching rollup_*.json; an
                    // empty folder still gives a Pass finding that reports 0 files.
                    var rollups = Directory.GetFiles(historyPath, "rollup_*.json");
                    result.Findings.Add(new DiagnosticFinding
                    {
                        Title = "Telemetry Rollup Logs",
                        Severity = ProbeSeverity.Pass,
                        Description = $"Found {rollups.Length} historical hourly rollup log files in history folder."
                    });
                }
            }
            catch { }
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        // The highest Severity by enum order becomes the overall result, and an empty list counts
        // as Pass.
        result.OverallSeverity = result.Findings.Count == 0 ? ProbeSeverity.Pass : result.Findings.Max(f => f.Severity);
        // The count covers only Warning and Critical findings; Info items such as the diag-log
        // notice can affect the overall severity but are not counted.
        result.Summary = result.OverallSeverity == ProbeSeverity.Pass
            ? "Windows Service is healthy and data directories are verified."
            : $"Service health check flagged {result.Findings.Count(f => f.Severity >= ProbeSeverity.Warning)} warning/critical item(s).";

        return Task.FromResult(result);
    }
}
