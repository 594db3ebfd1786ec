using System.Linq;
using System.Text;
using BrariRo.Shared.Diagnostics;

namespace BrariRo.Desktop.Services;

/// <summary>
/// Writes a LucidDoc report as a forum post in BBCode: the title and a body with the health
/// score, the system, the installation, every probe and its findings, and the user's words.
/// </summary>
public static class BbCodeFormatter
{
    public static string BuildForumTitle(DiagnosticReport report)
    {
        // Criticals take precedence: a report with 2 critical and 5 warning findings is titled "2
        // critical", and the warnings are not counted.
        var problems = report.CriticalFindings.Count > 0 ? $"{report.CriticalFindings.Count} critical"
            : report.WarningFindings.Count > 0 ? $"{report.WarningFindings.Count} warning(s)"
            : "no issues";
        // A blank OS description drops the whole " on …" part instead of leaving "on" with nothing
        // after it.
        var os = string.IsNullOrWhiteSpace(report.SystemInfo.OsDescription) ? "" : $" on {report.SystemInfo.OsDescription.Trim()}";
        return $"[LucidDoc] Health {report.HealthScore}/100, {problems}{os}";
    }

    public static string FormatReport(DiagnosticReport report, string? userDescription)
    {
        var sb = new StringBuilder();
        // Blank or whitespace-only text adds no section; otherwise the description comes before
        // the health score.
        if (!string.IsNullOrWhiteSpace(userDescription))
        {
            sb.AppendLine("[b]Problem description[/b]");
            sb.AppendLine($"[quote]{userDescription.Trim()}[/quote]");
            sb.AppendLine();
        }

        sb.AppendLine($"[b]Health score:[/b] {report.HealthScore}/100 ({report.HighestSeverity})");
        // The value is formatted as stored; no time-zone conversion is done here.
        sb.AppendLine($"[b]Generated:[/b] {report.GeneratedAtUtc:yyyy-MM-dd HH:mm:ss} UTC");
        if (!string.IsNullOrWhiteSpace(report.ReportToken))
            sb.AppendLine($"[b]Report token:[/b] {report.ReportToken}");
        sb.AppendLine();

        var sys = report.SystemInfo;
        var app = report.BrariRoInfo;
        sb.AppendLine("[b]System[/b]");
        sb.AppendLine("[list]");
        sb.AppendLine($"[*]OS: {sys.OsDescription} {sys.OsVersion} ({sys.OsArchitecture})");
        sb.AppendLine($"[*].NET: {sys.DotNetRuntime}, {sys.ProcessorCount} CPUs, {sys.TotalPhysicalMemoryMb} MB RAM, elevated: {(sys.IsElevatedProcess ? "yes" : "no")}");
        sb.AppendLine($"[*]BrariRo: client {app.ClientVersion}, service {app.ServiceVersion} ({app.ServiceStatus}), gRPC {(app.ServiceRespondingOnGrpc ? "up" : "down")}, HTTP {(app.ServiceRespondingOnHttp ? "up" : "down")}");
        sb.AppendLine("[/list]");
        sb.AppendLine();

        sb.AppendLine("[b]Probes[/b]");
        sb.AppendLine("[list]");
        foreach (var result in report.Results)
        {
            sb.AppendLine($"[*][b]{result.ProbeName}[/b] ({result.Category}): {result.OverallSeverity} — {result.Summary}");
            // Only findings of Warning severity and above are listed; lower ones appear only
            // through the probe's summary line.
            foreach (var finding in result.Findings.Where(f => f.Severity >= ProbeSeverity.Warning))
            {
                sb.Append($"[indent]{finding.Severity}: {finding.Title}. {finding.Description}");
                if (!string.IsNullOrWhiteSpace(finding.RecommendedFix)) sb.Append($" Fix: {finding.RecommendedFix}");
                sb.AppendLine("[/indent]");
            }
        }
        sb.AppendLine("[/list]");
        return sb.ToString();
    }
}
