using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrariRo.Desktop.Queries;

/// <summary>
/// Describes the result of a process name matching operation.
/// </summary>
public sealed class ProcessMatchResult
{
    public string? Resolved { get; set; }
    public bool IsAmbiguous => DisambiguationCandidates.Count > 1;
    public bool IsMatched => !string.IsNullOrEmpty(Resolved);
    public List<string> DisambiguationCandidates { get; set; } = new();
}

/// <summary>
/// Resolves fuzzy process names and aliases (e.g. "chrome" -> "chrome.exe", "teams" -> "ms-teams.exe")
/// against live telemetry process names.
/// </summary>
public sealed class ProcessFuzzyMatcher
{
    /// <summary>
    /// Keys and values hold the same canonical name; the ignore-case comparer lets "CHROME.EXE"
    /// find "chrome.exe".
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _knownProcesses = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Seeds every alias target, so exact and substring lookups can resolve apps before any
    /// telemetry has been registered.
    /// </summary>
    public ProcessFuzzyMatcher()
    {
        // Register standard defaults
        foreach (var proc in DefaultAliases.Values)
        {
            _knownProcesses[proc] = proc;
        }

        // Register static system processes
        _knownProcesses["msedge.exe"] = "msedge.exe";
        _knownProcesses["msedgewebview2.exe"] = "msedgewebview2.exe";
    }

    /// <summary>Registers observed process names from live/historical telemetry for dynamic resolution.</summary>
    public void RegisterObservedProcess(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName)) return;
        // Names without the suffix are stored with ".exe" appended, so "chrome" and "chrome.exe"
        // share one entry.
        var normalized = processName.Trim();
        if (!normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            normalized += ".exe";
        }
        _knownProcesses[normalized] = normalized;
    }

    /// <summary>Attempts to match a user query string to a canonical process name.</summary>
    public ProcessMatchResult Match(string query)
    {
        var result = new ProcessMatchResult();
        if (string.IsNullOrWhiteSpace(query)) return result;

        // Lowercased here, so the ".exe" check below is case-insensitive even though it uses the
        // default comparison.
        var q = query.Trim().ToLowerInvariant();

        // 1. Direct Alias Lookup (e.g. "chrome", "discord", "teams")
        if (DefaultAliases.TryGetValue(q, out var aliasedProcess))
        {
            result.Resolved = aliasedProcess;
            return result;
        }

        // 2. Direct exact match on known processes
        var qWithExe = q.EndsWith(".exe") ? q : q + ".exe";
        // Returns the stored casing (for example "Discord.exe") rather than the user's typed
        // casing.
        if (_knownProcesses.TryGetValue(qWithExe, out var exactResolved))
        {
            result.Resolved = exactResolved;
            return result;
        }

        // 3. Substring match resolution (e.g. "chrom" -> "chrome.exe")
        var matches = _knownProcesses.Keys
            .Where(k =>
            {
                // Strips ".exe" so a query such as "exe" does not match every process through its
                // suffix alone.
                var baseProc = k.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? k[..^4] : k;
                return baseProc.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                       k.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
            })
            .OrderBy(k => k.Length) // Prefer shortest matching process name (e.g. "ms-teams.exe" vs "ms-teams-helper.exe")
            .ToList();

        // The order is by length only, so names of equal length keep the dictionary's enumeration
        // order, which is not fixed.
        if (matches.Count == 1)
        {
            result.Resolved = matches[0];
        }
        else if (matches.Count > 1)
        {
            // Check if one is an exact match of the query
            var exactMatch = matches.FirstOrDefault(c => c.Equals(qWithExe, StringComparison.OrdinalIgnoreCase));
            // An exact name found among several substring hits wins outright instead of asking the
            // user to choose.
            if (exactMatch is not null)
            {
                result.Resolved = exactMatch;
            }
            else
            {
                // Ambiguous: propose max 4 options
                result.DisambiguationCandidates.AddRange(matches.Take(4));
            }
        }

        // An empty result means no match; IsAmbiguous needs at least two candidates, so one
        // candidate is never ambiguous.
        return result;
    }

    /// <summary>
    /// Lookups ignore case; values keep each executable's real casing, for example "Discord.exe".
    /// </summary>
    private static readonly Dictionary<string, string> DefaultAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        // Chrome
        ["chrome"] = "chrome.exe",
        ["google chrome"] = "chrome.exe",

        // Firefox
        ["firefox"] = "firefox.exe",

        // Steam
        ["steam"] = "steam.exe",

        // Discord
        ["discord"] = "Discord.exe",

        // Spotify
        ["spotify"] = "Spotify.exe",

        // Slack
        ["slack"] = "slack.exe",

        // Zoom
        ["zoom"] = "Zoom.exe",

        // Teams
        ["teams"] = "ms-teams.exe",
        ["microsoft teams"] = "ms-teams.exe",

        // VS Code
        ["code"] = "Code.exe",
        ["vscode"] = "Code.exe",
        ["visual studio code"] = "Code.exe",

        // Terminal / Command Line tools
        ["powershell"] = "powershell.exe",
        ["pwsh"] = "pwsh.exe",
        ["cmd"] = "cmd.exe",
        ["curl"] = "curl.exe",
        ["python"] = "python.exe",
        ["node"] = "node.exe",
        ["git"] = "git.exe",

        // Other Ecosystem Applications
        ["outlook"] = "outlook.exe",
        ["onedrive"] = "OneDrive.exe",
        ["dropbox"] = "Dropbox.exe",
        ["epic games"] = "EpicGamesLauncher.exe",
        ["epic"] = "EpicGamesLauncher.exe"
    };
}
