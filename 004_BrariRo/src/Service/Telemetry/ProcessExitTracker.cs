using System.Diagnostics;
using BrariRo.Service.Storage;
using BrariRo.Shared.Models;

namespace BrariRo.Service.Telemetry;

/// <summary>
/// Follows every process seen owning a connection: its name, path, command line, start time, peak
/// socket count, byte totals and latest destinations. When such a process is gone, it is recorded
/// through ProcessExitRepository.
/// </summary>
public sealed class ProcessExitTracker
{
    private const int MaxDestinations = 16;

    private sealed class Tracked
    {
        public Process? Handle;
        public string Name = "";
        public string Path = "";
        public string CommandLine = "";
        public long StartTimeUtcMs;
        public long BytesIn;
        public long BytesOut;
        public int PeakSockets;
        public readonly List<string> Destinations = new();
    }

    private readonly ProcessExitRepository _repository;
    private readonly object _lock = new();
    private readonly Dictionary<uint, Tracked> _tracked = new();

    public ProcessExitTracker(ProcessExitRepository repository)
    {
        _repository = repository;
    }

    public long LastExitUtcMs => _repository.LastProcessExitUtcMs;

    /// <summary>One connection poll: updates the processes in it and checks the others still live.</summary>
    public void Observe(IReadOnlyList<ConnectionSnapshot> connections, DateTime utcNow)
    {
        lock (_lock)
        {
            foreach (var group in connections.Where(c => c.Pid > 4).GroupBy(c => c.Pid))
            {
                if (!_tracked.TryGetValue(group.Key, out var t))
                {
                    t = Open(group.Key, group.First());
                    if (t == null) continue;
                    _tracked[group.Key] = t;
                }
                t.PeakSockets = Math.Max(t.PeakSockets, group.Count());
                t.BytesIn = Math.Max(t.BytesIn, group.Sum(c => c.BytesReceived));
                t.BytesOut = Math.Max(t.BytesOut, group.Sum(c => c.BytesSent));
                foreach (var remote in group.Select(c => c.RemoteAddress).Where(a => a != "*" && a != "0.0.0.0" && a != "::" && a != ""))
                {
                    t.Destinations.Remove(remote);
                    t.Destinations.Insert(0, remote);
                    if (t.Destinations.Count > MaxDestinations) t.Destinations.RemoveAt(MaxDestinations);
                }
            }

            var present = connections.Select(c => c.Pid).ToHashSet();
            foreach (var (pid, t) in _tracked.Where(kv => !present.Contains(kv.Key)).ToList())
            {
                if (!HasExited(t)) continue;
                _tracked.Remove(pid);
                int exitCode = -1;
                try { exitCode = t.Handle!.ExitCode; } catch { } // Only readable where the OS keeps it for this process.
                t.Handle?.Dispose();
                _repository.RecordExit(pid, t.Name, t.Path, t.CommandLine, exitCode, t.StartTimeUtcMs,
                    new DateTimeOffset(utcNow).ToUnixTimeMilliseconds(), t.BytesIn, t.BytesOut, t.PeakSockets, t.Destinations);
            }
        }
    }

    private static Tracked? Open(uint pid, ConnectionSnapshot connection)
    {
        try
        {
            var process = Process.GetProcessById((int)pid);
            var t = new Tracked { Handle = process, Name = connection.ProcessName, Path = connection.ProcessPath };
            try { t.StartTimeUtcMs = new DateTimeOffset(process.StartTime.ToUniversalTime()).ToUnixTimeMilliseconds(); } catch { }
            try
            {
                // Linux keeps the command line in /proc; Windows offers no managed API for another
                // process's command line.
                var cmdline = $"/proc/{pid}/cmdline";
                if (File.Exists(cmdline)) t.CommandLine = File.ReadAllText(cmdline).Replace('\0', ' ').Trim();
            }
            catch { }
            return t;
        }
        catch
        {
            // Already gone before it could be followed: nothing is known about its life.
            return null;
        }
    }

    private static bool HasExited(Tracked t)
    {
        try { return t.Handle!.HasExited; }
        catch { return true; }
    }
}
