/*
 * Remembers every domain name seen, with the time it was first recorded, and keeps that history in
 * seen_domains.json under the service data root. The constructor loads the file,
 * IsFirstSeenAndRecord adds new names to the in-memory map, PruneOldEntries drops names first
 * recorded before a cutoff and saves if any went, and SaveToDisk writes the whole map. Names added
 * by IsFirstSeenAndRecord reach the file only when SaveToDisk runs, directly or through a prune
 * that removed something.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace BrariRo.Service.Dns
{
    /// <summary>
    /// Persists all historically seen domains in seen_domains.json.
    /// Distinguishes truly new domains from habitual ones.
    /// </summary>
    public sealed class SeenDomainStore
    {
        private readonly ILogger<SeenDomainStore> _logger;
        private readonly ConcurrentDictionary<string, long> _seenDomains = new(
            StringComparer.OrdinalIgnoreCase
        );
        /// <summary>
        /// Serializes file loading and saving only; the dictionary itself is shared without it.
        /// </summary>
        private readonly object _lock = new();

        private static readonly string DataDir = Path.Combine(
            ServicePaths.CommonDataRoot,
            "BrariRo"
        );
        private static readonly string StoreFilePath = Path.Combine(DataDir, "seen_domains.json");

        public SeenDomainStore(ILogger<SeenDomainStore> logger)
        {
            _logger = logger;
            LoadFromDisk();
        }

        public bool IsFirstSeenAndRecord(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
                return false;
            var cleanDomain = domain.Trim().TrimEnd('.').ToLowerInvariant();
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // TryAdd is atomic, so when two threads race on a new name only one gets true; the
            // stored time is never refreshed, so pruning ages names by first sighting and a pruned
            // name counts as new again.
            if (_seenDomains.TryAdd(cleanDomain, nowMs))
            {
                // Brand new domain seen in history / window
                return true;
            }

            return false;
        }

        public void PruneOldEntries(TimeSpan maxAge)
        {
            // With maxAge of 30 days, names first recorded more than 30 days before now are
            // removed.
            long cutoffMs = DateTimeOffset.UtcNow.Subtract(maxAge).ToUnixTimeMilliseconds();
            int removed = 0;

            foreach (var kvp in _seenDomains)
            {
                if (kvp.Value < cutoffMs)
                {
                    if (_seenDomains.TryRemove(kvp.Key, out _))
                    {
                        removed++;
                    }
                }
            }

            if (removed > 0)
            {
                _logger.LogInformation(
                    "Pruned {Count} stale seen_domain entries older than {Days} days.",
                    removed,
                    maxAge.TotalDays
                );
                SaveToDisk();
            }
        }

        public void SaveToDisk()
        {
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(DataDir);
                    var json = JsonSerializer.Serialize(
                        _seenDomains,
                        new JsonSerializerOptions { WriteIndented = false }
                    );
                    // Writing a temporary file and moving it over the store means a failed write
                    // leaves the previous file in place.
                    var tmpPath = StoreFilePath + ".tmp";
                    File.WriteAllText(tmpPath, json);
                    File.Move(tmpPath, StoreFilePath, overwrite: true);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        ex,
                        "Failed to persist seen_domains to {Path}",
                        StoreFilePath
                    );
                }
            }
        }

        private void LoadFromDisk()
        {
            lock (_lock)
            {
                try
                {
                    // A missing or unreadable file leaves the store empty, so every domain counts
                    // as first seen until names are recorded again.
                    if (!File.Exists(StoreFilePath))
                        return;

                    var json = File.ReadAllText(StoreFilePath);
                    var dict = JsonSerializer.Deserialize<Dictionary<string, long>>(json);
                    if (dict != null)
                    {
                        _seenDomains.Clear();
                        foreach (var kvp in dict)
                        {
                            _seenDomains[kvp.Key] = kvp.Value;
                        }
                        _logger.LogInformation(
                            "Loaded {Count} historical seen domains from {Path}.",
                            _seenDomains.Count,
                            StoreFilePath
                        );
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        ex,
                        "Failed to load seen_domains from {Path}",
                        StoreFilePath
                    );
                }
            }
        }
    }
}
