using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using BrariRo.Shared.Diagnostics;

namespace BrariRo.Desktop.Services;

/// <summary>
/// Handles publishing diagnostic reports to the XenForo support forum.
/// Priority: 1) API auto-post 2) Deep-link fallback 3) False.
/// </summary>
public static class ForumPostService
{
    /// <summary>
    /// Built-in forum address; settings.json key "forum_url" replaces it. Also used to build thread
    /// URLs when the response has no view_url.
    /// </summary>
    public const string DefaultForumBaseUrl = "https://forum.example";
    private static string ForumBaseUrl => DesktopSettings.GetString("forum_url", DefaultForumBaseUrl).TrimEnd('/');

    /// <summary>Troubleshooting subforum node_id on the forum.</summary>
    private const int TroubleshootingNodeId = 13;

    private static readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Posts a diagnostic report as a new thread via the forum API.
    /// Requires a logged-in session with bearer token and forum user ID.
    /// </summary>
    /// <param name="report">The diagnostic report to post.</param>
    /// <param name="userDescription">Optional user description/context.</param>
    /// <param name="bearerToken">XenForo API bearer token (from AccountService).</param>
    /// <param name="forumUserId">Forum user ID from login.</param>
    /// <returns>Thread URL on success, null otherwise.</returns>
    public static async Task<string?> PostThreadAsync(
        DiagnosticReport report,
        string? userDescription,
        string? bearerToken,
        int forumUserId)
    {
        try
        {
            // Without credentials it returns null without a request, so the caller can fall back
            // to BuildDeepLinkUrl.
            if (string.IsNullOrWhiteSpace(bearerToken) || forumUserId <= 0)
                return null;

            var title = BbCodeFormatter.BuildForumTitle(report);
            var message = BbCodeFormatter.FormatReport(report, userDescription);

            using var request = new HttpRequestMessage(HttpMethod.Post, $"{ForumBaseUrl}/api/threads/");
            // The bearer token is sent as the XF-Api-Key header, with XF-Api-User naming the user
            // the post is made as.
            request.Headers.Add("XF-Api-Key", bearerToken);
            request.Headers.Add("XF-Api-User", forumUserId.ToString());

            var content = new Dictionary<string, string>
            {
                ["node_id"] = TroubleshootingNodeId.ToString(),
                ["title"] = title,
                ["message"] = message
            };

            // Sent as form fields; node_id picks the troubleshooting subforum.
            request.Content = new FormUrlEncodedContent(content);

            var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                // The error body is read and discarded; any failure status gives null.
                await response.Content.ReadAsStringAsync();
                return null;
            }

            using var responseStream = await response.Content.ReadAsStreamAsync();
            using var doc = await JsonDocument.ParseAsync(responseStream);
            var root = doc.RootElement;
            string? threadUrl = null;
            if (root.TryGetProperty("thread", out var thread))
            {
                if (thread.TryGetProperty("view_url", out var viewUrl))
                {
                    threadUrl = viewUrl.GetString();
                }
                else if (thread.TryGetProperty("thread_id", out var threadId))
                {
                    // Used only when view_url is missing; GetInt32 throws on a non-integer id,
                    // which the catch turns into null.
                    threadUrl = $"{ForumBaseUrl}/threads/{threadId.GetInt32()}/";
                }
            }

            if (!string.IsNullOrWhiteSpace(threadUrl))
            {
                // Opens the new thread in the browser before returning its URL.
                OpenInBrowser(threadUrl);
                return threadUrl;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a deep-link URL that opens the forum's new-thread form pre-filled.
    /// Always succeeds regardless of API availability.
    /// </summary>
    public static string BuildDeepLinkUrl(DiagnosticReport report, string? userDescription)
    {
        var title = BbCodeFormatter.BuildForumTitle(report);
        var message = BbCodeFormatter.FormatReport(report, userDescription);

        // Title and message are escaped separately; a long report can make a very long URL.
        return $"{ForumBaseUrl}" +
            $"/forums/{TroubleshootingNodeId}/post-thread" +
            $"?title={Uri.EscapeDataString(title)}" +
            $"&message={Uri.EscapeDataString(message)}";
    }

    /// <summary>
    /// Opens a URL in the user's default web browser.
    /// </summary>
    public static void OpenInBrowser(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            // Silent fallback: browser open failure means user needs to navigate manually.
        }
    }
}
