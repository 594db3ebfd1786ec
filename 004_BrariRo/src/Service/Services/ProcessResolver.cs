/*
 * Maps a process ID to its name and executable path, caching each answer for ten seconds in a
 * dictionary that is safe for concurrent callers. Resolve returns fixed names for IDs 0 and 4,
 * serves a cached entry while it is fresh, and otherwise asks the OS and caches the result,
 * including a failure marker. Entries are only overwritten, never dropped, until PurgeStale
 * removes those older than thirty seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace BrariRo.Service.Services;

public sealed class ProcessResolver
{
    /// <summary>
    /// Keyed by PID. The UTC resolvedAt decides both freshness in Resolve and eviction in
    /// PurgeStale.
    /// </summary>
    private readonly ConcurrentDictionary<uint, (string name, string path, DateTime resolvedAt)> _cache = new();
    private static readonly TimeSpan CacheExpiry = TimeSpan.FromSeconds(10);

    public (string ProcessName, string ProcessPath) Resolve(uint pid)
    {
        // Well-known pseudo-PIDs
        if (pid == 0) return ("System Idle Process", "");
        if (pid == 4) return ("System", "");

        // Check cache
        if (_cache.TryGetValue(pid, out var cached) &&
            DateTime.UtcNow - cached.resolvedAt < CacheExpiry)
        {
            return (cached.name, cached.path);
        }

        // Resolve
        try
        {
            // If no process has this ID, this throws and the outer catch handles it. Disposing
            // releases the process handle.
            using var proc = Process.GetProcessById((int)pid);
            var name = proc.ProcessName;
            var path = "";
            try
            {
                // MainModule can throw for processes that cannot be inspected. The name is still
                // returned, with an empty path.
                path = proc.MainModule?.FileName ?? "";
            }
            catch
            {
                // Access denied for some processes
            }

            _cache[pid] = (name, path, DateTime.UtcNow);
            return (name, path);
        }
        catch
        {
            // Process exited or access denied
            _cache[pid] = ("<exited>", "", DateTime.UtcNow);
            // Failures are cached too, so a dead PID reports "<exited>" for up to ten seconds
            // without retrying. A PID reused within that window stays masked.
            return ("<exited>", "");
        }
    }

    /// <summary>Evict stale cache entries.</summary>
    public void PurgeStale()
    {
        // The cutoff is three expiry periods (30 seconds). Entries 10 to 30 seconds old are stale
        // for Resolve but are kept.
        var cutoff = DateTime.UtcNow - CacheExpiry * 3;
        foreach (var (pid, entry) in _cache)
        {
            if (entry.resolvedAt < cutoff)
                _cache.TryRemove(pid, out _);
        }
    }
}
