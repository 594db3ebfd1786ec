/*
 * Plain data models for a diagnostic run. Each probe fills a DiagnosticResult with
 * DiagnosticFinding entries, and a DiagnosticReport gathers those results together with machine
 * and installation details. The report's computed properties flatten findings across all results
 * again on every read. They therefore reflect the Results list as it stands at that moment, and
 * they return fresh lists that callers can change without affecting the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariRo.Shared.Diagnostics
{
    public enum ProbeCategory
    {
        WindowsService,
        WfpFirewall,
        EStatsSockets,
        EtwTracing,
        IpcLoopback,
        NetworkAdapters,
        PermissionsAndFileSystem,
        Dns
    }

    /// <summary>
    /// Declaration order matters because HighestSeverity takes Max over these values, which ranks
    /// Pass &lt; Info &lt; Warning &lt; Critical; a new member must be placed according to how
    /// serious it is.
    /// </summary>
    public enum ProbeSeverity
    {
        Pass,
        Info,
        Warning,
        Critical
    }

    public class SystemEnvironmentInfo
    {
        public string OsDescription { get; set; } = string.Empty;
        public string OsVersion { get; set; } = string.Empty;
        public string OsArchitecture { get; set; } = string.Empty;
        public string MachineNameHashed { get; set; } = string.Empty;
        public int ProcessorCount { get; set; }
        public long TotalPhysicalMemoryMb { get; set; }
        public string DotNetRuntime { get; set; } = string.Empty;
        public string WindowsBuildNumber { get; set; } = string.Empty;
        public bool IsElevatedProcess { get; set; }
    }

    public class BrariRoInstallationInfo
    {
        public string ClientVersion { get; set; } = string.Empty;
        public string ServiceVersion { get; set; } = string.Empty;
        public string ServiceStatus { get; set; } = "Unknown";
        public int ServicePid { get; set; }
        public bool ServiceRespondingOnGrpc { get; set; }
        public bool ServiceRespondingOnHttp { get; set; }
        public string InstallDirectory { get; set; } = string.Empty;
        public string ProgramDataDirectory { get; set; } = string.Empty;
        public string AppDataDirectory { get; set; } = string.Empty;
    }

    public class DiagnosticReport
    {
        public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;
        public SystemEnvironmentInfo SystemInfo { get; set; } = new();
        public BrariRoInstallationInfo BrariRoInfo { get; set; } = new();
        public List<DiagnosticResult> Results { get; set; } = new();
        /// <summary>
        /// Starts at 100, and nothing in these models lowers it, so it stays 100 until other code
        /// assigns a value.
        /// </summary>
        public int HealthScore { get; set; } = 100;
        
        // Privacy & Auditing
        public string ReportToken { get; set; } = string.Empty;
        public string IntegrityHash { get; set; } = string.Empty;

        /// <summary>
        /// An empty Results list yields Pass instead of letting Max throw on an empty sequence;
        /// results rated Info and Warning give Warning.
        /// </summary>
        public ProbeSeverity HighestSeverity =>
            Results.Count == 0 ? ProbeSeverity.Pass : Results.Max(r => r.OverallSeverity);

        public List<DiagnosticFinding> AllFindings =>
            Results.SelectMany(r => r.Findings).ToList();

        public List<DiagnosticFinding> CriticalFindings =>
            Results.SelectMany(r => r.Findings).Where(f => f.Severity == ProbeSeverity.Critical).ToList();

        public List<DiagnosticFinding> WarningFindings =>
            Results.SelectMany(r => r.Findings).Where(f => f.Severity == ProbeSeverity.Warning).ToList();

        /// <summary>
        /// Severity is not checked, so a Pass or Info finding that has fix text or the auto-heal
        /// flag is still included; an empty fix string counts as no fix.
        /// </summary>
        public List<DiagnosticFinding> ActionableFixes =>
            Results.SelectMany(r => r.Findings).Where(f => f.CanAutoHeal || !string.IsNullOrEmpty(f.RecommendedFix)).ToList();
    }

    public class DiagnosticFinding
    {
        public ProbeSeverity Severity { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string? TechnicalDetails { get; set; }
        public string? RecommendedFix { get; set; }
        public bool CanAutoHeal { get; set; }
        public bool RequiresElevation { get; set; }
        public string? AutoHealActionKey { get; set; }
    }

    public class DiagnosticResult
    {
        public ProbeCategory Category { get; set; }
        public string ProbeName { get; set; } = string.Empty;
        /// <summary>
        /// Stored, not derived from Findings, so it can disagree with the findings' own severities
        /// unless the probe sets it to their maximum.
        /// </summary>
        public ProbeSeverity OverallSeverity { get; set; }
        public string Summary { get; set; } = string.Empty;
        public List<DiagnosticFinding> Findings { get; set; } = new();
        public TimeSpan Duration { get; set; }
    }
}
