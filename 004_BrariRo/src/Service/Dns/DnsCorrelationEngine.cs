/*
 * Turns DNS resolutions into DnsQueryProto records in the ring buffer, and tries to tie each one
 * to a process. A lookup is tied either directly from the event or by a later socket connection to
 * one of its answer addresses. IngestDnsResolution scores every lookup with DnsHeuristics. It
 * records at once when the event names a usable process; otherwise it parks one PendingResolution
 * under each answer IP in _pendingByIp. OnSocketConnectionObserved claims a parked lookup by
 * remote IP and records it with the connecting process. ExecuteAsync sweeps about every 2 s,
 * archiving entries older than 10 s as uncorrelated, and periodically prunes and saves the
 * seen-domain store.
 */
using System.Collections.Concurrent;
using BrariRo.Grpc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BrariRo.Service.Dns;

public sealed class DnsCorrelationEngine : BackgroundService
{
    private readonly ILogger<DnsCorrelationEngine> _logger;
    private readonly DnsHeuristics _heuristics;
    private readonly DnsRingBuffer _ringBuffer;
    private readonly SeenDomainStore _seenStore;
    /// <summary>
    /// Maps an answer IP, compared case-insensitively, to the lookup waiting for a connection to
    /// that address. Several keys can hold the same PendingResolution object, and the displacement
    /// and claim steps depend on that shared identity through ReferenceEquals and the key/value
    /// TryRemove.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingResolution> _pendingByIp = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Scored system-resolver lookup, held until a connection to one of its AnswerIps names the
    /// process or until it is older than 10 s.
    /// </summary>
    private sealed class PendingResolution
    {
        public long TimestampMs { get; set; }
        public string QueryName { get; set; } = "";
        public uint QueryType { get; set; }
        public bool IsNxdomain { get; set; }
        public double Entropy { get; set; }
        public List<DnsFlagProto> Flags { get; set; } = [];
        public string Reason { get; set; } = "";
        public List<string> AnswerIps { get; set; } = [];
    }

    public DnsCorrelationEngine(
        ILogger<DnsCorrelationEngine> logger,
        DnsHeuristics heuristics,
        DnsRingBuffer ringBuffer,
        SeenDomainStore seenStore)
    {
        _logger = logger;
        _heuristics = heuristics;
        _ringBuffer = ringBuffer;
        _seenStore = seenStore;
    }

    /// <summary>
    /// The timestamp is taken at ingestion, not from the event, so the 10 s correlation window
    /// counts from this call. A null answerIps becomes an empty list.
    /// </summary>
    public void IngestDnsResolution(
        string queryName,
        uint queryType,
        bool isNxdomain,
        int directPid,
        string directProcessName,
        IEnumerable<string> answerIps)
    {
        long timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var answerIpsList = answerIps?.ToList() ?? [];

        // Direct PID correlation (the process id of the DNS-Client ETW event, from DnsMonitor)
        if (directPid > 4 && !string.IsNullOrWhiteSpace(directProcessName) &&
            !directProcessName.Equals("svchost.exe", StringComparison.OrdinalIgnoreCase) &&
            !directProcessName.Equals("svchost", StringComparison.OrdinalIgnoreCase))
        {
            // Reached only with a PID above 4 and a named process other than svchost. The event's
            // own process is taken as the querier, and the record is written at once with
            // PidCorrelated set; PIDs 0 to 4 and svchost go to the pending path.
            var (flags, reason, entropy) = _heuristics.EvaluateQuery(queryName, queryType, isNxdomain, directProcessName);

            var query = new DnsQueryProto
            {
                TimestampUtcMs = timestampMs,
                QueryName = queryName,
                QueryType = queryType,
                Nxdomain = isNxdomain,
                Entropy = entropy,
                FlagReason = reason,
                PidCorrelated = true,
                ProcessName = directProcessName,
                Pid = directPid
            };
            query.Flags.AddRange(flags);
            query.AnswerIps.AddRange(answerIpsList);

            _ringBuffer.RecordQuery(query);
            return;
        }

        // Otherwise, it came from DNS Client Events (provider svchost) -> buffer as pending, awaiting socket correlation
        var (pendFlags, pendReason, pendEntropy) = _heuristics.EvaluateQuery(queryName, queryType, isNxdomain, "System Resolver");

        // Heuristics ran under the name "System Resolver", so for all pending-path lookups the TXT
        // counter is keyed per domain only and the NXDOMAIN counter is one shared queue.
        var pending = new PendingResolution
        {
            TimestampMs = timestampMs,
            QueryName = queryName,
            QueryType = queryType,
            IsNxdomain = isNxdomain,
            Entropy = pendEntropy,
            Flags = pendFlags,
            Reason = pendReason,
            AnswerIps = answerIpsList
        };

        // With no answer address nothing can match a connection, so these lookups are recorded
        // straight away and the pending object above is dropped. No AnswerIps are copied into this
        // record.
        if (answerIpsList.Count == 0 || isNxdomain)
        {
            // No answers or NXDOMAIN, archive immediately with null PID
            var query = new DnsQueryProto
            {
                TimestampUtcMs = timestampMs,
                QueryName = queryName,
                QueryType = queryType,
                Nxdomain = isNxdomain,
                Entropy = pendEntropy,
                FlagReason = pendReason,
                PidCorrelated = false,
                ProcessName = "System Resolver",
                Pid = 0
            };
            query.Flags.AddRange(pendFlags);
            _ringBuffer.RecordQuery(query);
            return;
        }

        // Key by IP answer
        foreach (var ip in answerIpsList)
        {
            // Every answer address points to the same pending object, and a later lookup resolving
            // to the same address replaces the earlier one, which is archived if no address keeps it.
            PendingResolution? displaced = null;
            // The update delegate stores the previous value in displaced, which stays null when
            // the add path runs. Example: lookup X answers A and B, then lookup Y answers A. On
            // the pass for A, X still owns B and stays pending. If Y also answered B, the pass for
            // B finds no key pointing at X and archives it. The ReferenceEquals guard covers a
            // duplicate address in one answer list, where the lookup displaces itself.
            _pendingByIp.AddOrUpdate(ip, pending, (_, old) => { displaced = old; return pending; });
            if (displaced != null && !ReferenceEquals(displaced, pending) &&
                !displaced.AnswerIps.Any(a => _pendingByIp.TryGetValue(a, out var cur) && ReferenceEquals(cur, displaced)))
            {
                ArchiveUncorrelated(displaced);
            }
        }
    }

    /// <summary>
    /// Records a lookup as PID 0 "System Resolver" with its answer IPs and its original lookup
    /// time. It serves displaced, late-claimed and expired entries.
    /// </summary>
    private void ArchiveUncorrelated(PendingResolution p)
    {
        var query = new DnsQueryProto
        {
            TimestampUtcMs = p.TimestampMs,
            QueryName = p.QueryName,
            QueryType = p.QueryType,
            Nxdomain = p.IsNxdomain,
            Entropy = p.Entropy,
            FlagReason = p.Reason,
            PidCorrelated = false,
            ProcessName = "System Resolver",
            Pid = 0
        };
        query.Flags.AddRange(p.Flags);
        query.AnswerIps.AddRange(p.AnswerIps);
        _ringBuffer.RecordQuery(query);
    }

    /// <summary>
    /// The remote IP must equal an answer string apart from case, because it is used as a
    /// dictionary key.
    /// </summary>
    public void OnSocketConnectionObserved(string processName, uint pid, string remoteIp)
    {
        if (string.IsNullOrWhiteSpace(remoteIp) || pid <= 4) return;

        // Claiming one address also removes the other addresses of the same lookup, so it is
        // recorded only once.
        if (_pendingByIp.TryRemove(remoteIp, out var pending))
        {
            foreach (var otherIp in pending.AnswerIps)
            {
                // The key/value overload removes otherIp only while it still maps to this same
                // object, so an address taken over by a newer lookup keeps that newer entry.
                _pendingByIp.TryRemove(new KeyValuePair<string, PendingResolution>(otherIp, pending));
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A match older than 10 s is recorded as uncorrelated, as the expiry sweep would.
            if (now - pending.TimestampMs <= 10000)
            {
                // The record carries the DNS lookup time rather than the connection time, together
                // with the connecting process. The uint pid is cast to int.
                var query = new DnsQueryProto
                {
                    TimestampUtcMs = pending.TimestampMs,
                    QueryName = pending.QueryName,
                    QueryType = pending.QueryType,
                    Nxdomain = pending.IsNxdomain,
                    Entropy = pending.Entropy,
                    FlagReason = pending.Reason,
                    PidCorrelated = true,
                    ProcessName = processName,
                    Pid = (int)pid
                };
                query.Flags.AddRange(pending.Flags);
                query.AnswerIps.AddRange(pending.AnswerIps);

                _ringBuffer.RecordQuery(query);
            }
            else
            {
                ArchiveUncorrelated(pending);
            }
        }
    }

    /// <summary>
    /// Sweep 0 prunes and saves at start, then sweeps 150, 300 and so on follow about 300 s apart,
    /// plus whatever time the sweeps themselves take. A sweep that throws is logged, and the loop
    /// goes on to the next sweep without the 2 s wait.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        for (long sweep = 0; !stoppingToken.IsCancellationRequested; sweep++)
        {
            try
            {
                FlushExpiredPendingResolutions();
                // Every 5 minutes (from the first sweep) a domain first seen over 30 days ago
                // becomes new again, and the seen domains are saved.
                if (sweep % 150 == 0)
                {
                    _seenStore.PruneOldEntries(TimeSpan.FromDays(30));
                    _seenStore.SaveToDisk();
                }
                await Task.Delay(2000, stoppingToken);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error in DnsCorrelationEngine expiration sweep");
            }
        }
    }

    /// <summary>
    /// Keys older than 10 s are collected first and removed afterwards; TryRemove skips keys that a
    /// socket claim took in the meantime. The HashSet compares by reference, so a lookup held under
    /// three expired IPs is archived one time, not three.
    /// </summary>
    private void FlushExpiredPendingResolutions()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var expiredKeys = new List<string>();

        foreach (var kvp in _pendingByIp)
        {
            if (now - kvp.Value.TimestampMs > 10000)
            {
                expiredKeys.Add(kvp.Key);
            }
        }

        var toArchive = new HashSet<PendingResolution>();
        foreach (var key in expiredKeys)
        {
            if (_pendingByIp.TryRemove(key, out var expired))
            {
                toArchive.Add(expired);
            }
        }

        foreach (var p in toArchive)
        {
            ArchiveUncorrelated(p);
        }
    }
}
