/*
 * Exports network telemetry as an HTML page, CSV files or both, and remembers the chosen output
 * folder in a per-user JSON settings file. GenerateReport resolves and saves the folder, then
 * calls the HTML and CSV builders, which each build the whole text in memory before it is written.
 * Each builder prefers the historical response when it is given and has rows for that section, and
 * otherwise reads the live view models. All text is HTML-encoded or CSV-escaped as it is added.
 * The chart builder turns throughput samples into an inline SVG that uses the page's CSS colour
 * variables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using BrariRo.Desktop.ViewModels;
using BrariRo.Grpc;

namespace BrariRo.Desktop.Services;

public static class ReportExporterService
{
    /// <summary>
    /// Settings live in the roaming application-data folder, so the saved report folder is kept per
    /// user. SaveReportsDirectory creates the parent folder on demand.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrariRo", "settings.json");

    /// <summary>
    /// Used when no folder is saved, or when the saved value cannot be read.
    /// </summary>
    public static string DefaultReportsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrariRo Reports");

    /// <summary>
    /// Returns the saved folder only if the file exists, parses, and holds a non-blank string under
    /// "reports_directory". Any failure falls back to the default folder: an unreadable file,
    /// malformed JSON, a non-object root, or a non-string value, on which GetString throws.
    /// </summary>
    public static string GetSavedReportsDirectory()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
                if (doc.RootElement.TryGetProperty("reports_directory", out var dirProp))
                {
                    // A JSON null here gives a null string, so it ends up on the default path the
                    // same way a blank value does.
                    var dir = dirProp.GetString();
                    if (!string.IsNullOrWhiteSpace(dir))
                    {
                        return dir;
                    }
                }
            }
        }
        catch { /* ignore parsing errors */ }

        return DefaultReportsDirectory;
    }

    /// <summary>
    /// Reads, merges and rewrites the whole settings file. Every exception is swallowed, so a
    /// malformed existing file makes the save a silent no-op: parsing throws before anything is
    /// written.
    /// </summary>
    public static void SaveReportsDirectory(string directoryPath)
    {
        try
        {
            var settings = new Dictionary<string, object>();
            if (File.Exists(SettingsPath))
            {
                var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    // Every existing key is carried over, so saving the folder does not drop other
                    // settings. Nested objects, arrays and nulls are kept as they are, and all
                    // numbers become doubles.
                    settings[prop.Name] = prop.Value.ValueKind switch
                    {
                        JsonValueKind.String => prop.Value.GetString()!,
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Number => prop.Value.GetDouble(),
                        _ => prop.Value.Clone()
                    };
                }
            }

            // Written after the merge so the new folder wins over any value that was read.
            settings["reports_directory"] = directoryPath;
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Overwrites the file in full. Cloned JsonElement values serialize back as the
            // original JSON.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
        }
        catch { /* ignore saving errors */ }
    }

    /// <summary>
    /// ExportFormat is compared against "html", "csv" and "both". Theme is matched against two
    /// named themes, and any other value gives the dark default.
    /// </summary>
    public record ReportOptions(string Title, string ReportType, string ExportFormat, string Theme, 
        string OutputDirectory, bool IncludeProcesses, bool IncludeConnections, bool IncludeFirewallStatus, bool IncludeAdapterDetails);

    /// <summary>
    /// Generates, saves, and writes the selected report to the output directory.
    /// Returns the path of the exported HTML/CSV file.
    /// </summary>
    public static string GenerateReport(MainWindowViewModel rootVm, ReportOptions options, HistoricalTelemetryResponse? historicalData = null)
    {
        // A blank OutputDirectory means "use the last saved folder".
        var pathToUse = string.IsNullOrWhiteSpace(options.OutputDirectory) ? GetSavedReportsDirectory() : options.OutputDirectory;
        Directory.CreateDirectory(pathToUse);
        // Every export makes its folder the saved default, even if no file ends up written.
        SaveReportsDirectory(pathToUse);

        // The name has one-second resolution in local time. Two exports in the same second reuse
        // the same names, and File.WriteAllText overwrites the earlier files.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        var baseFileName = $"BrariRo_Report_{timestamp}";

        var exportedPath = "";

        // Write failures here and below are not caught, so I/O exceptions reach the caller.
        if (options.ExportFormat == "html" || options.ExportFormat == "both")
        {
            string htmlPath = Path.Combine(pathToUse, baseFileName + ".html");
            string htmlContent = BuildHtmlReport(rootVm, options, historicalData);
            File.WriteAllText(htmlPath, htmlContent, Encoding.UTF8);
            exportedPath = htmlPath;
        }

        // The processes CSV is written whenever CSV is requested, whatever IncludeProcesses says.
        if (options.ExportFormat == "csv" || options.ExportFormat == "both")
        {
            string csvProcessesPath = Path.Combine(pathToUse, baseFileName + "_processes.csv");
            string csvProcessesContent = BuildProcessesCsvReport(rootVm, historicalData);
            File.WriteAllText(csvProcessesPath, csvProcessesContent, Encoding.UTF8);
            
            if (options.IncludeConnections)
            {
                string csvConnsPath = Path.Combine(pathToUse, baseFileName + "_connections.csv");
                string csvConnsContent = BuildConnectionsCsvReport(rootVm, historicalData);
                File.WriteAllText(csvConnsPath, csvConnsContent, Encoding.UTF8);
            }

            // With "both", the HTML path is reported and the CSV files are written next to it.
            // With an unrecognised format, nothing is written and an empty string is returned.
            if (string.IsNullOrEmpty(exportedPath))
            {
                exportedPath = csvProcessesPath;
            }
        }

        return exportedPath;
    }

    /// <summary>
    /// Returns the complete HTML document as one string. Header values, the summary cards and theme
    /// colours come first. Then come optional sections in fixed order: chart, processes,
    /// connections, adapters. The footer closes the page.
    /// </summary>
    private static string BuildHtmlReport(MainWindowViewModel rootVm, ReportOptions options, HistoricalTelemetryResponse? historicalData)
    {
        var sb = new StringBuilder();

        var timestamp = DateTime.Now;
        // With history, the card shows the response's peak rate with a "(Peak)" suffix. Without
        // it, the dashboard's current rate string is shown under the same "Peak" title, and "0
        // B/s" is used if the dashboard is missing.
        var dlRate = historicalData != null ? UnitFormatService.Instance.FormatRate(historicalData.PeakInRate) + " (Peak)" : (rootVm.Dashboard?.DownloadRate ?? "0 B/s");
        var ulRate = historicalData != null ? UnitFormatService.Instance.FormatRate(historicalData.PeakOutRate) + " (Peak)" : (rootVm.Dashboard?.UploadRate ?? "0 B/s");
        var volumeText = historicalData != null ? $"{UnitFormatService.FormatBytes(historicalData.TotalInBytes)} Down / {UnitFormatService.FormatBytes(historicalData.TotalOutBytes)} Up" : "Real-Time Snapshot";
        // The rates and these texts are strings built before encoding, so they are passed through
        // HtmlEncode when inserted like any other text.
        var fwMode = rootVm.FirewallIndicatorText ?? "Normal";
        var version = rootVm.AppVersion ?? "v1.3.0";

        string bgColor, cardColor, textColor, mutedColor, accentColor, borderColor, tableHeaderColor, greenColor, redColor, orangeColor, blueColor;

        // Each branch assigns all eleven colour locals, which definite assignment requires before
        // they are used in the style block.
        switch (options.Theme)
        {
            case "Light Executive":
                bgColor = "#f1f5f9"; cardColor = "#ffffff"; textColor = "#0f172a"; mutedColor = "#64748b";
                accentColor = "#0284c7"; borderColor = "#cbd5e1"; tableHeaderColor = "#f8fafc";
                greenColor = "#16a34a"; redColor = "#dc2626"; orangeColor = "#ea580c"; blueColor = "#0284c7";
                break;
            case "Cyber High-Contrast":
                bgColor = "#030712"; cardColor = "#0b132b"; textColor = "#00ffcc"; mutedColor = "#38bdf8";
                accentColor = "#f43f5e"; borderColor = "#1e293b"; tableHeaderColor = "#070d1e";
                greenColor = "#22c55e"; redColor = "#f43f5e"; orangeColor = "#fb923c"; blueColor = "#00f0ff";
                break;
            default:
                bgColor = "#0f172a"; cardColor = "#1e293b"; textColor = "#f8fafc"; mutedColor = "#94a3b8";
                accentColor = "#38bdf8"; borderColor = "#334155"; tableHeaderColor = "#111827";
                greenColor = "#4ade80"; redColor = "#f87171"; orangeColor = "#ff6b35"; blueColor = "#38bdf8";
                break;
        }

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("  <meta charset=\"UTF-8\">");
        sb.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        sb.AppendLine($"  <title>{HtmlEncode(options.Title)} - BrariRo Report</title>");
        sb.AppendLine("  <style>");
        // The colours become CSS custom properties. The SVG chart and the inline cell styles
        // reference them by var() name, so they only render correctly inside this document.
        sb.AppendLine($"    :root {{ --bg: {bgColor}; --card: {cardColor}; --text: {textColor}; --muted: {mutedColor}; --accent: {accentColor}; --border: {borderColor}; --table-header: {tableHeaderColor}; --green: {greenColor}; --red: {redColor}; --orange: {orangeColor}; --blue: {blueColor}; }}");
        sb.AppendLine("    body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; background-color: var(--bg); color: var(--text); margin: 0; padding: 24px; }");
        sb.AppendLine("    .container { max-width: 1000px; margin: 0 auto; }");
        sb.AppendLine("    .header { display: flex; justify-content: space-between; align-items: center; border-bottom: 2px solid var(--border); padding-bottom: 16px; margin-bottom: 24px; }");
        sb.AppendLine("    .brand { display: flex; align-items: center; gap: 12px; }");
        sb.AppendLine("    .logo { font-size: 28px; color: var(--accent); }");
        sb.AppendLine("    .title-area h1 { margin: 0; font-size: 24px; color: var(--text); }");
        sb.AppendLine("    .title-area p { margin: 4px 0 0 0; color: var(--muted); font-size: 13px; }");
        sb.AppendLine("    .badge { background: var(--card); border: 1px solid var(--border); color: var(--text); padding: 6px 12px; border-radius: 6px; font-size: 13px; font-weight: 600; display: inline-flex; align-items: center; gap: 6px; }");
        sb.AppendLine("    .grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(220px, 1fr)); gap: 16px; margin-bottom: 24px; }");
        sb.AppendLine("    .card { background: var(--card); border: 1px solid var(--border); border-radius: 8px; padding: 16px; }");
        sb.AppendLine("    .card-title { font-size: 11px; text-transform: uppercase; letter-spacing: 1px; color: var(--muted); margin-bottom: 8px; font-weight: 600; }");
        sb.AppendLine("    .card-value { font-size: 20px; font-weight: 700; color: var(--text); }");
        sb.AppendLine("    .card-value.blue { color: var(--blue); }");
        sb.AppendLine("    .card-value.orange { color: var(--orange); }");
        sb.AppendLine("    section { margin-bottom: 32px; }");
        sb.AppendLine("    h2 { font-size: 16px; border-bottom: 1px solid var(--border); padding-bottom: 8px; margin-bottom: 16px; color: var(--accent); }");
        sb.AppendLine("    .chart-box { background: var(--card); border: 1px solid var(--border); border-radius: 8px; padding: 16px; margin-bottom: 24px; }");
        sb.AppendLine("    table { width: 100%; border-collapse: collapse; background: var(--card); border-radius: 8px; overflow: hidden; border: 1px solid var(--border); color: var(--text); }");
        sb.AppendLine("    th, td { text-align: left; padding: 10px 14px; font-size: 13px; border-bottom: 1px solid var(--border); }");
        sb.AppendLine("    th { background: var(--table-header); color: var(--muted); font-weight: 600; text-transform: uppercase; font-size: 11px; letter-spacing: 0.5px; }");
        sb.AppendLine("    tr:last-child td { border-bottom: none; }");
        sb.AppendLine("    .footer { text-align: center; color: var(--muted); font-size: 12px; margin-top: 40px; border-top: 1px solid var(--border); padding-top: 16px; }");
        sb.AppendLine("  </style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        sb.AppendLine("  <div class=\"container\">");

        sb.AppendLine("    <div class=\"header\">");
        sb.AppendLine("      <div class=\"brand\">");
        sb.AppendLine("        <div class=\"logo\">⬡</div>");
        sb.AppendLine("        <div class=\"title-area\">");
        sb.AppendLine($"          <h1>{HtmlEncode(options.Title)}</h1>");
        // The timestamp is captured once, so header and footer show the same moment. The ':' in
        // the custom format is the current culture's time separator.
        sb.AppendLine($"          <p>Type: {HtmlEncode(options.ReportType)} &bull; Theme: {HtmlEncode(options.Theme)} &bull; Generated: {timestamp:yyyy-MM-dd HH:mm:ss}</p>");
        sb.AppendLine("        </div>");
        sb.AppendLine("      </div>");
        sb.AppendLine($"      <div class=\"badge\">BrariRo {HtmlEncode(version)}</div>");
        sb.AppendLine("    </div>");

        sb.AppendLine("    <div class=\"grid\">");
        sb.AppendLine("      <div class=\"card\">");
        sb.AppendLine("        <div class=\"card-title\">Peak Download Rate</div>");
        sb.AppendLine($"        <div class=\"card-value blue\">↓ {HtmlEncode(dlRate)}</div>");
        sb.AppendLine("      </div>");
        sb.AppendLine("      <div class=\"card\">");
        sb.AppendLine("        <div class=\"card-title\">Peak Upload Rate</div>");
        sb.AppendLine($"        <div class=\"card-value orange\">↑ {HtmlEncode(ulRate)}</div>");
        sb.AppendLine("      </div>");
        sb.AppendLine("      <div class=\"card\">");
        sb.AppendLine("        <div class=\"card-title\">Total Volume / Timeframe</div>");
        sb.AppendLine($"        <div class=\"card-value\" style=\"font-size:16px;\">{HtmlEncode(volumeText)}</div>");
        sb.AppendLine("      </div>");
        sb.AppendLine("      <div class=\"card\">");
        sb.AppendLine("        <div class=\"card-title\">Firewall Quick Mode</div>");
        sb.AppendLine($"        <div class=\"card-value\">🛡 {HtmlEncode(fwMode)}</div>");
        sb.AppendLine("      </div>");
        sb.AppendLine("    </div>");

        // The chart is drawn only for history with at least one sample. Live snapshots get no
        // chart.
        if (historicalData != null && historicalData.TrafficSamples.Count > 0)
        {
            sb.AppendLine("    <section>");
            sb.AppendLine("      <h2>Throughput Timeline (Historical Vector Chart)</h2>");
            sb.AppendLine("      <div class=\"chart-box\">");
            // The theme's blue and orange are passed in so the lines match the table arrows.
            sb.AppendLine(BuildSvgThroughputChart(historicalData.TrafficSamples, blueColor, orangeColor));
            sb.AppendLine("      </div>");
            sb.AppendLine("    </section>");
        }

        if (options.IncludeProcesses)
        {
            sb.AppendLine("    <section>");
            sb.AppendLine("      <h2>Active Processes</h2>");
            sb.AppendLine("      <table>");
            sb.AppendLine("        <thead>");
            sb.AppendLine("          <tr>");
            sb.AppendLine("            <th>Process Name</th>");
            sb.AppendLine("            <th>PID</th>");
            sb.AppendLine("            <th>Max Connections</th>");
            sb.AppendLine("            <th>Download Volume</th>");
            sb.AppendLine("            <th>Upload Volume</th>");
            sb.AppendLine("          </tr>");
            sb.AppendLine("        </thead>");
            sb.AppendLine("        <tbody>");

            // Historical rows are all written. An empty historical list falls through to the live
            // tree rather than showing the placeholder.
            if (historicalData != null && historicalData.TopProcesses.Count > 0)
            {
                foreach (var proc in historicalData.TopProcesses)
                {
                    // Historical byte counts are raw numbers and are formatted here. Live rows
                    // already carry display strings.
                    var receivedBytes = UnitFormatService.FormatBytes(proc.BytesReceived);
                    var sentBytes = UnitFormatService.FormatBytes(proc.BytesSent);
                    sb.AppendLine("          <tr>");
                    sb.AppendLine($"            <td><strong>{HtmlEncode(proc.ProcessName)}</strong></td>");
                    sb.AppendLine($"            <td>{proc.Pid}</td>");
                    sb.AppendLine($"            <td>{proc.ConnectionCount}</td>");
                    sb.AppendLine($"            <td style=\"color:var(--blue);\">↓ {HtmlEncode(receivedBytes)}</td>");
                    sb.AppendLine($"            <td style=\"color:var(--orange);\">↑ {HtmlEncode(sentBytes)}</td>");
                    sb.AppendLine("          </tr>");
                }
            }
            else if (rootVm.ProcessTree?.Items != null && rootVm.ProcessTree.Items.Count > 0)
            {
                // The live tree is capped at the first 25 items in its current order. The CSV
                // export has no cap.
                foreach (var proc in rootVm.ProcessTree.Items.Take(25))
                {
                    sb.AppendLine("          <tr>");
                    sb.AppendLine($"            <td><strong>{HtmlEncode(proc.ProcessName)}</strong></td>");
                    sb.AppendLine($"            <td>{proc.Pid}</td>");
                    sb.AppendLine($"            <td>{proc.ConnectionCount}</td>");
                    sb.AppendLine($"            <td style=\"color:var(--blue);\">↓ {HtmlEncode(proc.BytesIn)}</td>");
                    sb.AppendLine($"            <td style=\"color:var(--orange);\">↑ {HtmlEncode(proc.BytesOut)}</td>");
                    sb.AppendLine("          </tr>");
                }
            }
            else
            {
                // Reached when there is no historical process data and the live tree is null or
                // empty.
                sb.AppendLine("          <tr><td colspan=\"5\" style=\"text-align:center; color:var(--muted);\">No process telemetry currently active.</td></tr>");
            }

            sb.AppendLine("        </tbody>");
            sb.AppendLine("      </table>");
            sb.AppendLine("    </section>");
        }

        if (options.IncludeConnections)
        {
            sb.AppendLine("    <section>");
            sb.AppendLine("      <h2>Connections Sample</h2>");
            sb.AppendLine("      <table>");
            sb.AppendLine("        <thead>");
            sb.AppendLine("          <tr>");
            sb.AppendLine("            <th>Process</th>");
            sb.AppendLine("            <th>Proto</th>");
            sb.AppendLine("            <th>Local Endpoint</th>");
            sb.AppendLine("            <th>Remote Endpoint</th>");
            sb.AppendLine("            <th>State</th>");
            sb.AppendLine("            <th>Remote IP</th>");
            sb.AppendLine("          </tr>");
            sb.AppendLine("        </thead>");
            sb.AppendLine("        <tbody>");

            // Historical connections carry separate address and port fields, which are joined as
            // "address:port". Live rows already hold joined Local and Remote strings.
            if (historicalData != null && historicalData.ConnectionSamples.Count > 0)
            {
                foreach (var conn in historicalData.ConnectionSamples)
                {
                    var localEp = $"{conn.LocalAddress}:{conn.LocalPort}";
                    var remoteEp = $"{conn.RemoteAddress}:{conn.RemotePort}";
                    sb.AppendLine("          <tr>");
                    sb.AppendLine($"            <td><strong>{HtmlEncode(conn.ProcessName)}</strong> <span style=\"color:var(--muted); font-size:11px;\">({conn.Pid})</span></td>");
                    sb.AppendLine($"            <td>{HtmlEncode(conn.Protocol)}</td>");
                    sb.AppendLine($"            <td>{HtmlEncode(localEp)}</td>");
                    sb.AppendLine($"            <td>{HtmlEncode(remoteEp)}</td>");
                    sb.AppendLine($"            <td>{HtmlEncode(conn.State)}</td>");
                    sb.AppendLine($"            <td>{HtmlEncode(conn.RemoteAddress)}</td>");
                    sb.AppendLine("          </tr>");
                }
            }
            else if (rootVm.Connections?.FilteredConnections != null && rootVm.Connections.FilteredConnections.Count > 0)
            {
                // Live connections are capped at 30 and taken from the filtered list, so the
                // current view filter applies.
                foreach (var conn in rootVm.Connections.FilteredConnections.Take(30))
                {
                    sb.AppendLine("          <tr>");
                    sb.AppendLine($"            <td><strong>{HtmlEncode(conn.ProcessName)}</strong> <span style=\"color:var(--muted); font-size:11px;\">({conn.Pid})</span></td>");
                    sb.AppendLine($"            <td>{HtmlEncode(conn.Protocol)}</td>");
                    sb.AppendLine($"            <td>{HtmlEncode(conn.Local)}</td>");
                    sb.AppendLine($"            <td>{HtmlEncode(conn.Remote)}</td>");
                    sb.AppendLine($"            <td>{HtmlEncode(conn.State)}</td>");
                    sb.AppendLine($"            <td>{HtmlEncode(conn.RemoteAddress)}</td>");
                    sb.AppendLine("          </tr>");
                }
            }
            else
            {
                // colspan matches the six header cells of this table, while the process and
                // adapter tables use five.
                sb.AppendLine("          <tr><td colspan=\"6\" style=\"text-align:center; color:var(--muted);\">No connection snapshots active.</td></tr>");
            }

            sb.AppendLine("        </tbody>");
            sb.AppendLine("      </table>");
            sb.AppendLine("    </section>");
        }

        if (options.IncludeAdapterDetails)
        {
            // A null adapter collection omits the whole section. An empty one still renders the
            // table with a placeholder row.
            if (rootVm.Dashboard?.AdapterCards != null)
            {
                // Copied to a list once so the count check and the loop see the same items.
                var adapters = rootVm.Dashboard.AdapterCards.ToList();
                sb.AppendLine("    <section>");
                sb.AppendLine("      <h2>Active Adapters</h2>");
                sb.AppendLine("      <table>");
                sb.AppendLine("        <thead>");
                sb.AppendLine("          <tr>");
                sb.AppendLine("            <th>Adapter Name</th>");
                sb.AppendLine("            <th>Status</th>");
                sb.AppendLine("            <th>Link Speed</th>");
                sb.AppendLine("            <th>Download Rate</th>");
                sb.AppendLine("            <th>Upload Rate</th>");
                sb.AppendLine("          </tr>");
                sb.AppendLine("        </thead>");
                sb.AppendLine("        <tbody>");

                if (adapters.Count == 0)
                {
                    sb.AppendLine("          <tr><td colspan=\"5\" style=\"text-align:center; color:var(--muted);\">No network adapters detected.</td></tr>");
                }
                else
                {
                    foreach (var adapter in adapters)
                    {
                        sb.AppendLine("          <tr>");
                        sb.AppendLine($"            <td><strong>{HtmlEncode(adapter.Name)}</strong></td>");
                        sb.AppendLine($"            <td>{HtmlEncode(adapter.Status)}</td>");
                        sb.AppendLine($"            <td>{HtmlEncode(adapter.LinkSpeed)}</td>");
                        sb.AppendLine($"            <td style=\"color:var(--blue);\">↓ {HtmlEncode(adapter.DownRate)}</td>");
                        sb.AppendLine($"            <td style=\"color:var(--orange);\">↑ {HtmlEncode(adapter.UpRate)}</td>");
                        sb.AppendLine("          </tr>");
                    }
                }

                sb.AppendLine("        </tbody>");
                sb.AppendLine("      </table>");
                sb.AppendLine("    </section>");
            }
        }

        sb.AppendLine("    <div class=\"footer\">");
        // Uses the timestamp captured at the start of the method, not the time the build finishes.
        sb.AppendLine($"      Generated automatically by BrariRo Network Analyzer &bull; {timestamp:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine("    </div>");

        sb.AppendLine("  </div>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        return sb.ToString();
    }

    /// <summary>
    /// Builds an 800×200 SVG. X runs from 20 to 780 across the samples, and Y maps zero to 180 and
    /// the peak to 20. Both series share one scale taken from the largest value in either
    /// direction.
    /// </summary>
    private static string BuildSvgThroughputChart(IList<ThroughputSampleProto> samples, string blueColor = "#38bdf8", string orangeColor = "#ff6b35")
    {
        // The guard must come before Max, which throws on an empty sequence.
        if (samples.Count == 0) return "<p style=\"color:var(--muted); text-align:center;\">No timeline samples available.</p>";

        // Example: samples of (in 500, out 2000) and (in 1500, out 300) give maxVal 2000.
        double maxVal = samples.Max(s => Math.Max(s.InBytesPerSec, s.OutBytesPerSec));
        // With all-zero traffic, this avoids dividing by zero. Every point then lands on the
        // baseline at y 180.
        if (maxVal <= 0) maxVal = 1024.0;

        var dlPoints = new StringBuilder();
        var ulPoints = new StringBuilder();

        double chartWidth = 760;
        // For n samples the step is 760/(n-1). For example, 5 samples give 190, so x runs 20, 210,
        // 400, 590, 780. A single sample uses a divisor of 1 and is drawn at x 20 only.
        double stepX = chartWidth / Math.Max(1, samples.Count - 1);

        for (int i = 0; i < samples.Count; i++)
        {
            double x = 20 + (i * stepX);
            // Example with maxVal 2000 and an input of 500: 180 - 0.25×160 = 140.
            double dlY = 180 - ((samples[i].InBytesPerSec / maxVal) * 160);
            double ulY = 180 - ((samples[i].OutBytesPerSec / maxVal) * 160);

            // Invariant culture keeps a '.' decimal point. A culture with a comma decimal would
            // break the "x,y" pairs the points attribute expects.
            dlPoints.Append(string.Create(CultureInfo.InvariantCulture, $"{x:F1},{dlY:F1} "));
            ulPoints.Append(string.Create(CultureInfo.InvariantCulture, $"{x:F1},{ulY:F1} "));
        }

        var svg = new StringBuilder();
        svg.AppendLine($"<svg viewBox=\"0 0 {800} {200}\" width=\"100%\" height=\"200\" xmlns=\"http://www.w3.org/2000/svg\">");
        svg.AppendLine("  <defs>");
        svg.AppendLine($"    <linearGradient id=\"inGrad\" x1=\"0\" y1=\"0\" x2=\"0\" y2=\"1\">");
        svg.AppendLine($"      <stop offset=\"0%\" stop-color=\"{blueColor}\" stop-opacity=\"0.4\"/>");
        svg.AppendLine($"      <stop offset=\"100%\" stop-color=\"{blueColor}\" stop-opacity=\"0.0\"/>");
        svg.AppendLine("    </linearGradient>");
        svg.AppendLine($"    <linearGradient id=\"outGrad\" x1=\"0\" y1=\"0\" x2=\"0\" y2=\"1\">");
        svg.AppendLine($"      <stop offset=\"0%\" stop-color=\"{orangeColor}\" stop-opacity=\"0.4\"/>");
        svg.AppendLine($"      <stop offset=\"100%\" stop-color=\"{orangeColor}\" stop-opacity=\"0.0\"/>");
        svg.AppendLine("    </linearGradient>");
        svg.AppendLine("  </defs>");

        // Grid lines
        svg.AppendLine($"  <line x1=\"{20}\" y1=\"{20:F0}\" x2=\"{780}\" y2=\"{20:F0}\" stroke=\"var(--border)\" stroke-dasharray=\"4\" />");
        // The dashed lines at 20 and 100 mark full and half scale. The solid line at 180 is the
        // zero baseline.
        svg.AppendLine($"  <line x1=\"{20}\" y1=\"{100:F0}\" x2=\"{780}\" y2=\"{100:F0}\" stroke=\"var(--border)\" stroke-dasharray=\"4\" />");
        svg.AppendLine($"  <line x1=\"{20}\" y1=\"{180:F0}\" x2=\"{780}\" y2=\"{180:F0}\" stroke=\"var(--border)\" />");

        // Plot lines
        svg.AppendLine($"  <polyline points=\"{dlPoints}\" fill=\"none\" stroke=\"{blueColor}\" stroke-width=\"2.5\" />");
        // The upload line is added second, so it paints over the download line where they cross.
        svg.AppendLine($"  <polyline points=\"{ulPoints}\" fill=\"none\" stroke=\"{orangeColor}\" stroke-width=\"2.5\" />");

        // Labels
        svg.AppendLine($"  <text x=\"{30}\" y=\"{35}\" fill=\"{blueColor}\" font-size=\"12\" font-weight=\"bold\">↓ Download ({UnitFormatService.Instance.FormatRate(maxVal)} Peak)</text>");
        svg.AppendLine($"  <text x=\"{240}\" y=\"{35}\" fill=\"{orangeColor}\" font-size=\"12\" font-weight=\"bold\">↑ Upload</text>");

        svg.AppendLine("</svg>");

        return svg.ToString();
    }

    private static string BuildProcessesCsvReport(MainWindowViewModel rootVm, HistoricalTelemetryResponse? historicalData)
    {
        var sb = new StringBuilder();
        // Columns follow the HTML process table, but the byte columns hold formatted display
        // strings rather than raw counts.
        sb.AppendLine("ProcessName,PID,ConnectionCount,DownloadBytes,UploadBytes");

        // An empty or absent historical list falls back to every live item. If neither source
        // exists, the file contains only the header.
        if (historicalData != null && historicalData.TopProcesses.Count > 0)
        {
            foreach (var proc in historicalData.TopProcesses)
            {
                var dl = UnitFormatService.FormatBytes(proc.BytesReceived);
                var ul = UnitFormatService.FormatBytes(proc.BytesSent);
                // Text fields are wrapped in quotes with inner quotes doubled, so commas or line
                // breaks in names stay within one field. PID and connection count are written
                // bare.
                sb.AppendLine($"\"{CsvEscape(proc.ProcessName)}\",{proc.Pid},{proc.ConnectionCount},\"{CsvEscape(dl)}\",\"{CsvEscape(ul)}\"");
            }
        }
        else if (rootVm.ProcessTree?.Items != null)
        {
            // Unlike the HTML table, every live item is exported.
            foreach (var proc in rootVm.ProcessTree.Items)
            {
                sb.AppendLine($"\"{CsvEscape(proc.ProcessName)}\",{proc.Pid},{proc.ConnectionCount},\"{CsvEscape(proc.BytesIn)}\",\"{CsvEscape(proc.BytesOut)}\"");
            }
        }

        return sb.ToString();
    }

    private static string BuildConnectionsCsvReport(MainWindowViewModel rootVm, HistoricalTelemetryResponse? historicalData)
    {
        var sb = new StringBuilder();
        // Historical rows join address and port for the endpoint columns and still list the remote
        // address on its own in the last column.
        sb.AppendLine("ProcessName,PID,Protocol,LocalEndpoint,RemoteEndpoint,State,RemoteAddress");

        if (historicalData != null && historicalData.ConnectionSamples.Count > 0)
        {
            foreach (var conn in historicalData.ConnectionSamples)
            {
                var localEp = $"{conn.LocalAddress}:{conn.LocalPort}";
                var remoteEp = $"{conn.RemoteAddress}:{conn.RemotePort}";
                sb.AppendLine($"\"{CsvEscape(conn.ProcessName)}\",{conn.Pid},\"{CsvEscape(conn.Protocol)}\",\"{CsvEscape(localEp)}\",\"{CsvEscape(remoteEp)}\",\"{CsvEscape(conn.State)}\",\"{CsvEscape(conn.RemoteAddress)}\"");
            }
        }
        else if (rootVm.Connections?.FilteredConnections != null)
        {
            // Exports the whole filtered live list with no cap, so the current view filter applies
            // here too.
            foreach (var conn in rootVm.Connections.FilteredConnections)
            {
                sb.AppendLine($"\"{CsvEscape(conn.ProcessName)}\",{conn.Pid},\"{CsvEscape(conn.Protocol)}\",\"{CsvEscape(conn.Local)}\",\"{CsvEscape(conn.Remote)}\",\"{CsvEscape(conn.State)}\",\"{CsvEscape(conn.RemoteAddress)}\"");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Null becomes an empty string. WebUtility.HtmlEncode escapes characters such as &lt;, &gt;,
    /// &amp; and quotes, so process and adapter names cannot change the page markup.
    /// </summary>
    private static string HtmlEncode(string? value)
    {
        return System.Net.WebUtility.HtmlEncode(value ?? "");
    }

    /// <summary>
    /// Only doubles embedded quotes and does not add the surrounding quotes. Every caller wraps the
    /// result in quotes itself, which together gives the standard quoted CSV field.
    /// </summary>
    private static string CsvEscape(string? value)
    {
        return (value ?? "").Replace("\"", "\"\"");
    }
}
