/*
 * Keeps recent DNS query records in memory: one global list plus one list per process key, both
 * trimmed from the oldest end, together with running totals and a map from root domain to its
 * latest query time. RecordQuery and GetQueries do all their work under one lock, so the linked
 * lists, which are not thread safe, are never read while being changed. GetQueries returns at most
 * 256 records, newest first, with a stats snapshot whose unique-domain count covers only the last
 * hour.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BrariRo.Grpc;

namespace BrariRo.Service.Dns
{
    /// <summary>
    /// Per-process bounded ring buffer holding the last N DNS queries.
    /// Bounded memory usage: max 256 entries per process, max 8192 global.
    /// </summary>
    public sealed class DnsRingBuffer
    {
        private const int MaxPerProcessEntries = 256;
        private const int MaxGlobalEntries = 8192;

        private readonly object _lock = new();
        private readonly LinkedList<DnsQueryProto> _globalRing = [];
        private readonly ConcurrentDictionary<string, LinkedList<DnsQueryProto>> _processRings = new(
            StringComparer.OrdinalIgnoreCase
        );

        // Summary stats (totals since service start)
        private ulong _totalQueries = 0;
        private ulong _nxdomainCount = 0;
        private uint _flaggedCount = 0;

        // Track domains seen in the last 1-hour sliding window
        private readonly ConcurrentDictionary<string, long> _recentDomains1h = new(
            StringComparer.OrdinalIgnoreCase
        );

        public void RecordQuery(DnsQueryProto query)
        {
            lock (_lock)
            {
                _totalQueries++;
                if (query.Nxdomain)
                    _nxdomainCount++;
                if (query.Flags.Count > 0)
                    _flaggedCount++;

                // Track root domains for the 1-hour active window
                var root = ExtractRootDomain(query.QueryName);
                if (!string.IsNullOrEmpty(root))
                {
                    // Each sighting overwrites the time, so an entry holds its latest query
                    // timestamp, later compared with the current clock.
                    _recentDomains1h[root] = query.TimestampUtcMs;
                }

                // Global ring
                _globalRing.AddLast(query);
                // Each call adds one record, so this removes at most the single oldest one once
                // the cap is passed.
                while (_globalRing.Count > MaxGlobalEntries)
                {
                    _globalRing.RemoveFirst();
                }

                // Per-process ring
                var key = !string.IsNullOrWhiteSpace(query.ProcessName)
                    ? query.ProcessName
                    : $"PID_{query.Pid}";
                var list = _processRings.GetOrAdd(key, _ => []);
                list.AddLast(query);
                while (list.Count > MaxPerProcessEntries)
                {
                    list.RemoveFirst();
                }
            }
        }

        public (List<DnsQueryProto> Queries, DnsStatsProto Stats) GetQueries(
            int pid,
            string? processName,
            int limit,
            bool flaggedOnly
        )
        {
            // A limit of 0, a negative one or one above 256, such as 500, becomes 100.
            if (limit <= 0 || limit > MaxPerProcessEntries)
                limit = 100;

            lock (_lock)
            {
                // Clean up domains older than 1 hour from stats window
                Prune1hDomainWindow();

                var stats = new DnsStatsProto
                {
                    QueriesTotal = _totalQueries,
                    NxdomainCount = _nxdomainCount,
                    FlaggedCount = _flaggedCount,
                    UniqueDomains1H = (uint)_recentDomains1h.Count,
                };

                IEnumerable<DnsQueryProto> source;
                // A name ring wins over a PID ring; a name or PID without a ring gives the global
                // list rather than an empty result.
                if (!string.IsNullOrWhiteSpace(processName) && _processRings.TryGetValue(processName, out var pRing))
                {
                    source = pRing;
                }
                else if (pid > 0 && _processRings.TryGetValue($"PID_{pid}", out var pidRing))
                {
                    source = pidRing;
                }
                else
                {
                    source = _globalRing;
                }

                IEnumerable<DnsQueryProto> filtered = source.AsEnumerable();
                if (flaggedOnly)
                    filtered = filtered.Where(q => q.Flags.Count > 0);

                // Newest first
                var result = filtered.Reverse().Take(limit).ToList();

                return (result, stats);
            }
        }

        /// <summary>
        /// Collects expired keys first and removes them after the scan, dropping domains last seen
        /// more than 3,600,000 ms before now.
        /// </summary>
        private void Prune1hDomainWindow()
        {
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            const long DomainWindowMs = 3600_000; // 1 hour

            var keysToRemove = new List<string>();
            foreach (var kvp in _recentDomains1h)
            {
                if (kvp.Value < (nowMs - DomainWindowMs))
                {
                    keysToRemove.Add(kvp.Key);
                }
            }

            foreach (var key in keysToRemove)
            {
                _recentDomains1h.TryRemove(key, out _);
            }
        }

        private static string ExtractRootDomain(string fqdn)
        {
            if (string.IsNullOrWhiteSpace(fqdn))
                return "";
            var clean = fqdn.Trim().TrimEnd('.');
            var parts = clean.Split('.');
            if (parts.Length < 2)
                return fqdn;
            return $"{parts[^2]}.{parts[^1]}".ToLowerInvariant();
        }
    }
}
