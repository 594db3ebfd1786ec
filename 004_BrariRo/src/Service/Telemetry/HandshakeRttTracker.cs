using System.Diagnostics;

namespace BrariRo.Service.Telemetry;

/// <summary>
/// TCP connect-to-established time per process and remote endpoint. SocketEnumerator reports every
/// poll in which a row is SYN_SENT/SYN_RECEIVED (RecordTcpConnect) or ESTABLISHED (RecordFirstData);
/// the time from the first connect sighting to the first established one is one sample of that
/// process. The resolution is the poll interval.
/// </summary>
public sealed class HandshakeRttTracker
{
    /// <summary>The average covers each process's latest samples only.</summary>
    private const int SamplesPerProcess = 32;
    /// <summary>A connect never seen established is forgotten after this long.</summary>
    private static readonly TimeSpan PendingExpiry = TimeSpan.FromSeconds(60);

    private readonly object _lock = new();
    private readonly Dictionary<(uint Pid, string Ip, ushort Port), long> _pending = new();
    private readonly Dictionary<uint, Queue<double>> _samples = new();

    public void RecordTcpConnect(uint pid, string ip, ushort port)
    {
        long now = Stopwatch.GetTimestamp();
        lock (_lock)
        {
            // Later polls of the same handshake keep the first sighting.
            _pending.TryAdd((pid, ip, port), now);
            if (_pending.Count > 4096) PruneExpired(now);
        }
    }

    public void RecordFirstData(uint pid, string ip, ushort port)
    {
        long now = Stopwatch.GetTimestamp();
        lock (_lock)
        {
            // Only a handshake that was seen connecting yields a sample, and only once.
            if (!_pending.Remove((pid, ip, port), out long started)) return;
            double ms = Stopwatch.GetElapsedTime(started, now).TotalMilliseconds;
            if (!_samples.TryGetValue(pid, out var queue)) _samples[pid] = queue = new Queue<double>();
            queue.Enqueue(ms);
            while (queue.Count > SamplesPerProcess) queue.Dequeue();
        }
    }

    /// <summary>Average handshake time of a process in ms and its sample count; (-1, 0) without samples.</summary>
    public (double AvgRttMs, uint Samples) GetProcessAverage(uint pid)
    {
        lock (_lock)
        {
            return _samples.TryGetValue(pid, out var queue) && queue.Count > 0
                ? (queue.Average(), (uint)queue.Count)
                : (-1.0, 0u);
        }
    }

    /// <summary>Average over every process's samples; (-1, 0) without samples.</summary>
    public (double AvgRttMs, uint Samples) GetOverallAverage()
    {
        lock (_lock)
        {
            var all = _samples.Values.SelectMany(q => q).ToList();
            return all.Count > 0 ? (all.Average(), (uint)all.Count) : (-1.0, 0u);
        }
    }

    private void PruneExpired(long now)
    {
        foreach (var key in _pending.Where(p => Stopwatch.GetElapsedTime(p.Value, now) > PendingExpiry)
                     .Select(p => p.Key).ToList())
            _pending.Remove(key);
    }
}
