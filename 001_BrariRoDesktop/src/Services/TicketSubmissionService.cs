/*
 * Sends a support ticket to the help desk and reports the outcome without ever throwing.
 * SubmitAsync turns the username into a customer name and email and picks a subject. It takes the
 * HTML body from FormatTicketBody and posts everything as JSON to the conversations endpoint. On
 * success it opens the new ticket's page through OpenInBrowser. Every failure, including
 * exceptions, comes back as a TicketSubmissionResult with Success false and a message. The base
 * address is read from settings on each call, and one shared HttpClient carries every request.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using BrariRo.Shared.Diagnostics;

namespace BrariRo.Desktop.Services;

/// <summary>
/// A success has a TicketUrl and a null ErrorMessage; a failure has a null TicketUrl and an
/// ErrorMessage.
/// </summary>
public readonly record struct TicketSubmissionResult(bool Success, string? TicketUrl, string? ErrorMessage);

/// <summary>
/// Submits BrariRo diagnostic tickets to the FreeScout Help Desk API.
/// </summary>
public static class TicketSubmissionService
{
    /// <summary>
    /// One client serves every submission; when the 20-second timeout expires, SendAsync throws,
    /// and SubmitAsync returns that as a failure.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>Built-in help desk address; settings.json key "helpdesk_url" replaces it.</summary>
    public const string DefaultSupportBaseUrl = "https://support.helpdesk.example";
    /// <summary>
    /// Read again on every access, with trailing slashes trimmed so that appended paths such as
    /// "/api/conversations" never produce a double slash.
    /// </summary>
    private static string SupportBaseUrl => DesktopSettings.GetString("helpdesk_url", DefaultSupportBaseUrl).TrimEnd('/');

    /// <summary>
    /// Sent in the API key header of every submission request.
    /// </summary>
    private const string ApiKey = "YOUR_FREESCOUT_API_KEY";
    /// <summary>
    /// Sent as the mailbox id in every ticket payload.
    /// </summary>
    private const int MailboxId = 1;

    /// <summary>
    /// Submits the diagnostic report as a FreeScout conversation ticket to the Support mailbox.
    /// </summary>
    public static async Task<TicketSubmissionResult> SubmitAsync(DiagnosticReport? report, string? subject, string userDescription, string username)
    {
        // Network errors, timeouts, malformed response JSON and non-integer ticket numbers all
        // land in the catch below.
        try
        {
            // Captured once so the POST address and the returned ticket URL share the same base,
            // even if settings change during the call.
            var supportBaseUrl = SupportBaseUrl;
            // 1. Formulate customer credentials
            var cleanName = string.IsNullOrWhiteSpace(username) ? "BrariRoUser" : username.Trim();
            // Removes every character outside ASCII letters, digits, underscore, hyphen and dot,
            // then lowercases; "Ana María!" becomes "anamara". Different usernames that reduce to
            // the same string share one customer address.
            var safeFullname = Regex.Replace(cleanName, @"[^a-zA-Z0-9_\-\.]", "").ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(safeFullname))
            {
                // A name made only of removed characters, such as one written entirely in
                // non-Latin letters, would leave an empty email local part.
                safeFullname = "user";
            }
            // The email is derived only from the cleaned name; the display first name keeps the
            // trimmed, unfiltered username.
            var customerEmail = safeFullname + "@community.helpdesk.example";

            // 2. Build subject and formatted HTML body
            if (string.IsNullOrWhiteSpace(subject))
            {
                // Used only when the caller passes a blank subject; the report token is added when
                // a report with a non-blank token exists.
                subject = report != null && !string.IsNullOrWhiteSpace(report.ReportToken)
                    ? $"[LucidDoc] Support Ticket - {report.ReportToken}"
                    : "[BrariRo] Support Ticket";
            }

            // The body is HTML, so it goes into the thread text as is.
            var bodyHtml = FormatTicketBody(report, userDescription);

            // 3. Construct FreeScout ticket payload (JSON)
            var payload = new FreeScoutTicketRequest
            {
                Type = "email",
                MailboxId = MailboxId,
                Subject = subject,
                Customer = new FreeScoutCustomerDto
                {
                    Email = customerEmail,
                    FirstName = cleanName
                },
                Threads = new List<FreeScoutThreadDto>
                {
                    new FreeScoutThreadDto
                    {
                        // A single customer thread carries the body and repeats the top-level
                        // customer email.
                        Type = "customer",
                        Text = bodyHtml,
                        Customer = new FreeScoutThreadCustomerDto
                        {
                            Email = customerEmail
                        }
                    }
                }
            };

            var json = JsonSerializer.Serialize(payload);

            // Disposed at the end of the method, after the response has been read.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{supportBaseUrl}/api/conversations");
            request.Headers.Add("X-FreeScout-API-Key", ApiKey);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            
            // Non-2xx responses return the numeric status and raw body, e.g. "FreeScout error
            // (401): ...".
            if (!response.IsSuccessStatusCode)
            {
                var errorText = await response.Content.ReadAsStringAsync();
                return new TicketSubmissionResult(false, null, $"FreeScout error ({(int)response.StatusCode}): {errorText}");
            }

            using var responseStream = await response.Content.ReadAsStreamAsync();
            using var document = await JsonDocument.ParseAsync(responseStream);
            var root = document.RootElement;

            // The response JSON carries the ticket number, or else its id
            int ticketNumber = 0;
            // "number" wins over "id" when both exist; GetInt32 throws on a non-number or
            // out-of-range value, which the catch turns into a failure.
            if (root.TryGetProperty("number", out var numElement))
            {
                ticketNumber = numElement.GetInt32();
            }
            else if (root.TryGetProperty("id", out var idElement))
            {
                ticketNumber = idElement.GetInt32();
            }

            // Zero, because neither property was present, or a negative value counts as failure,
            // even though the server accepted the request.
            if (ticketNumber > 0)
            {
                // With ticket number 42 this is the base address followed by "/conversation/42".
                var ticketUrl = $"{supportBaseUrl}/conversation/{ticketNumber}";
                
                // Launch web browser directly to the FreeScout ticket
                OpenInBrowser(ticketUrl);

                return new TicketSubmissionResult(true, ticketUrl, null);
            }

            return new TicketSubmissionResult(false, null, "Ticket created but received invalid ticket number from server.");
        }
        catch (Exception ex)
        {
            // Only the exception message reaches the caller, not its type or stack trace.
            return new TicketSubmissionResult(false, null, "Submission exception: " + ex.Message);
        }
    }

    /// <summary>
    /// Converts the diagnostic report into an HTML-formatted ticket body for FreeScout.
    /// </summary>
    public static string FormatTicketBody(DiagnosticReport? report, string userDescription)
    {
        // Builds one styled div in a fixed order: header, report summary or a no-scan notice, the
        // user description, a probe table and fixes when present, then a footer. SubmitAsync uses
        // it, and it is also public.
        var sb = new StringBuilder();

        sb.AppendLine("<div style=\"font-family: 'Segoe UI', Arial, sans-serif; color: #222;\">");
        sb.AppendLine("<h2>BrariRo Diagnostic Report</h2>");

        if (report != null)
        {
            sb.AppendLine($"<p><strong>Report Token:</strong> <code>{report.ReportToken}</code><br/>");
            // Falls back to "Windows" when the OS description is blank, and appends the build when
            // one is known, e.g. "Windows 10 (Build 19045)".
            var osStr = !string.IsNullOrWhiteSpace(report.SystemInfo.OsDescription) ? report.SystemInfo.OsDescription : "Windows";
            if (!string.IsNullOrWhiteSpace(report.SystemInfo.WindowsBuildNumber))
            {
                osStr += $" (Build {report.SystemInfo.WindowsBuildNumber})";
            }
            // Falls back to a fixed version literal when the report has no client version.
            var verStr = !string.IsNullOrWhiteSpace(report.BrariRoInfo.ClientVersion) ? report.BrariRoInfo.ClientVersion : "2.0.7";
            sb.AppendLine($"<strong>OS:</strong> {osStr} | <strong>Version:</strong> {verStr}<br/>");
            // The critical and warning figures are the counts of those two finding lists, not
            // derived from HealthScore.
            sb.AppendLine($"<strong>Health Score:</strong> {report.HealthScore}/100 ({report.CriticalFindings.Count} critical, {report.WarningFindings.Count} warnings)</p>");
        }
        else
        {
            // Without a report, the string form of Environment.OSVersion and the same fixed
            // version literal are used.
            sb.AppendLine($"<p><strong>OS:</strong> {Environment.OSVersion} | <strong>Version:</strong> 2.0.7<br/>");
            sb.AppendLine($"<strong>Diagnostic Scan:</strong> <em>No diagnostic scan was run prior to ticket submission.</em></p>");
        }

        sb.AppendLine("<h3>User Description of Issue</h3>");
        sb.AppendLine("<blockquote style=\"background: #f8f9fa; border-left: 4px solid #00f3ff; padding: 10px 14px; margin: 10px 0;\">");
        // Encoding runs before newlines become <br/>, so the inserted tags survive while any
        // markup the user typed shows as text; "\r" characters are left in place.
        var safeDesc = string.IsNullOrWhiteSpace(userDescription) ? "<em>No description provided.</em>" : WebUtility.HtmlEncode(userDescription).Replace("\n", "<br/>");
        sb.AppendLine(safeDesc);
        sb.AppendLine("</blockquote>");

        // Fixes are nested inside this check, so a report with no probe results shows no fixes
        // even if it has some.
        if (report != null && report.Results.Count > 0)
        {
            sb.AppendLine("<h3>Subsystem Health Probes</h3>");
            sb.AppendLine("<table style=\"border-collapse: collapse; width: 100%; font-size: 13px;\">");
            sb.AppendLine("<tr style=\"background: #f0f4f8; text-align: left;\"><th style=\"padding: 6px 10px; border: 1px solid #ddd;\">Probe</th><th style=\"padding: 6px 10px; border: 1px solid #ddd;\">Status</th><th style=\"padding: 6px 10px; border: 1px solid #ddd;\">Summary</th></tr>");

            foreach (var res in report.Results)
            {
                // Any severity other than Critical, Warning or Info is shown in green.
                var statusColor = res.OverallSeverity switch
                {
                    ProbeSeverity.Critical => "#f44336",
                    ProbeSeverity.Warning => "#FF9800",
                    ProbeSeverity.Info => "#2196F3",
                    _ => "#4CAF50"
                };

                sb.AppendLine("<tr>");
                sb.AppendLine($"<td style=\"padding: 6px 10px; border: 1px solid #ddd; font-weight: bold;\">{res.ProbeName}</td>");
                // Prints the enum member name as the status text.
                sb.AppendLine($"<td style=\"padding: 6px 10px; border: 1px solid #ddd; color: {statusColor}; font-weight: bold;\">{res.OverallSeverity}</td>");
                sb.AppendLine($"<td style=\"padding: 6px 10px; border: 1px solid #ddd;\">{WebUtility.HtmlEncode(res.Summary)}</td>");
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</table>");

            if (report.ActionableFixes.Count > 0)
            {
                sb.AppendLine("<h3>Recommended Autonomous Fixes</h3>");
                sb.AppendLine("<ul>");
                foreach (var fix in report.ActionableFixes)
                {
                    // Uses RecommendedFix when it is non-blank, otherwise the fix's Description.
                    var fixDesc = !string.IsNullOrWhiteSpace(fix.RecommendedFix) ? fix.RecommendedFix : fix.Description;
                    sb.AppendLine($"<li><strong>{WebUtility.HtmlEncode(fix.Title)}:</strong> {WebUtility.HtmlEncode(fixDesc)}</li>");
                }
                sb.AppendLine("</ul>");
            }
        }

        sb.AppendLine("<hr style=\"border: none; border-top: 1px solid #eee; margin: 20px 0;\" />");
        // Shows "N/A" when there is no report or its token is null.
        var footerId = report?.ReportToken ?? "N/A";
        sb.AppendLine($"<small style=\"color: #777;\">Generated automatically by BrariRo | Report ID: {footerId}</small>");
        sb.AppendLine("</div>");

        return sb.ToString();
    }

    /// <summary>
    /// With UseShellExecute set, the OS opens the URL in its default handler; any launch exception
    /// is ignored, and the caller gets no signal.
    /// </summary>
    public static void OpenInBrowser(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception) { }
    }
}
