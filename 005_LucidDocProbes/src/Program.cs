using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.Json;
using BrariRo.Shared.Diagnostics;
using LucidDoc.Probes;

// LucidDoc runs every probe and prints the report: readable text, or with --json the report as
// JSON for the desktop's DoctorLauncherService. Other arguments (--repair) run the same checks.
ISystemProbe[] probes =
[
    new ServiceHealthProbe(), new IpcLoopbackProbe(), new EStatsSocketProbe(),
    new EtwSessionProbe(), new DnsClientProbe(), new AdapterDriverProbe()
];

var report = new DiagnosticReport
{
    SystemInfo = new SystemEnvironmentInfo
    {
        OsDescription = RuntimeInformation.OSDescription,
        OsVersion = Environment.OSVersion.VersionString,
        OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
        MachineNameHashed = PrivacySanitizer.AnonymizeMachineName(Environment.MachineName),
        ProcessorCount = Environment.ProcessorCount,
        TotalPhysicalMemoryMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024),
        DotNetRuntime = RuntimeInformation.FrameworkDescription,
        WindowsBuildNumber = OperatingSystem.IsWindows() ? Environment.OSVersion.Version.Build.ToString() : string.Empty,
        IsElevatedProcess = Environment.IsPrivilegedProcess
    },
    BrariRoInfo = new BrariRoInstallationInfo
    {
        ClientVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? string.Empty,
        InstallDirectory = PrivacySanitizer.SanitizePath(AppContext.BaseDirectory),
        ProgramDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrariRo"),
        AppDataDirectory = PrivacySanitizer.SanitizePath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrariRo"))
    },
    ReportToken = PrivacySanitizer.GenerateDiagnosticToken()
};

// Without a service manager (or without the service) the status stays "Unknown".
try
{
    using var service = new ServiceController("BrariRo");
    report.BrariRoInfo.ServiceStatus = service.Status.ToString();
}
catch { }

// Probes run one at a time, and their results are printed in this array order.
foreach (var probe in probes)
{
    report.Results.Add(await probe.ExecuteAsync());
}

// The service flags below come from finding titles that contain the port numbers. If
// IpLoopbackProbe retitles its findings, both flags read false.
var ipc = report.Results.First(r => r.Category == ProbeCategory.IpcLoopback).Findings;
report.BrariRoInfo.ServiceRespondingOnGrpc = ipc.Any(f => f.Severity == ProbeSeverity.Pass && f.Title.Contains("9401"));
report.BrariRoInfo.ServiceRespondingOnHttp = ipc.Any(f => f.Severity == ProbeSeverity.Pass && f.Title.Contains("9400"));
// Each critical finding costs 25 points and each warning 10, with a floor of 0. For example, 2
// critical and 3 warnings give 100 - 50 - 30 = 20.
report.HealthScore = Math.Max(0, 100 - 25 * report.CriticalFindings.Count - 10 * report.WarningFindings.Count);
// The hash covers the compact JSON taken before IntegrityHash is set. Anything assigned after this
// line is left out of it. The indented --json output differs from the hashed text, so it must be
// reserialized compactly before the hash is checked.
report.IntegrityHash = PrivacySanitizer.ComputeIntegrityHash(JsonSerializer.Serialize(report));

// Only the presence of --json matters; every other argument is ignored.
if (args.Contains("--json"))
{
    Console.WriteLine(JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
    return;
}

var info = report.SystemInfo;
var install = report.BrariRoInfo;
Console.WriteLine($"LucidDoc report {report.ReportToken} ({report.GeneratedAtUtc:u})");
Console.WriteLine($"System:  {info.OsDescription} {info.OsArchitecture}, {info.DotNetRuntime}, {info.ProcessorCount} CPUs, {info.TotalPhysicalMemoryMb} MB, {info.MachineNameHashed}{(info.IsElevatedProcess ? ", elevated" : "")}");
Console.WriteLine($"Service: {install.ServiceStatus}, gRPC 9401 {(install.ServiceRespondingOnGrpc ? "responding" : "not responding")}, HTTP 9400 {(install.ServiceRespondingOnHttp ? "responding" : "not responding")}");
Console.WriteLine($"Data:    {install.ProgramDataDirectory}");
Console.WriteLine($"Health:  {report.HealthScore}/100 ({report.CriticalFindings.Count} critical, {report.WarningFindings.Count} warnings)");
foreach (var result in report.Results)
{
    Console.WriteLine();
    Console.WriteLine($"[{result.OverallSeverity}] {result.ProbeName} ({result.Duration.TotalMilliseconds:F0} ms)");
    Console.WriteLine($"  {result.Summary}");
    foreach (var finding in result.Findings)
    {
        Console.WriteLine($"  - [{finding.Severity}] {finding.Title}: {finding.Description}");
        if (!string.IsNullOrWhiteSpace(finding.TechnicalDetails))
            Console.WriteLine("      " + finding.TechnicalDetails.Trim().Replace("\n", "\n      "));
        if (!string.IsNullOrWhiteSpace(finding.RecommendedFix))
            Console.WriteLine($"      Fix: {finding.RecommendedFix}");
    }
}
