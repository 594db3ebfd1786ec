using System.Diagnostics;
using System.Runtime.InteropServices;
using BrariRo.Service.State;

namespace BrariRo.Service.Telemetry;

/// <summary>
/// Once a second: machine CPU use (busy time against the previous read), memory in use, and GPU
/// use and video memory where the machine reports them. Windows figures come from GetSystemTimes,
/// GlobalMemoryStatusEx and the GPU performance counters; elsewhere from /proc and the DRM sysfs
/// files.
/// </summary>
public sealed class HardwareTelemetrySampler : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    private readonly StateCache _cache;
    private readonly ILogger<HardwareTelemetrySampler> _logger;
    /// <summary>
    /// Starts at zero, so the first CPU read reports 0.
    /// </summary>
    private (ulong Idle, ulong Total) _previousCpu;
    /// <summary>
    /// Engine counters live from one sample to the next; a fresh counter has no earlier read to
    /// compare.
    /// </summary>
    private readonly Dictionary<string, PerformanceCounter> _gpuEngines = new();

    public HardwareTelemetrySampler(StateCache cache, ILogger<HardwareTelemetrySampler> logger)
    {
        _cache = cache;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var cpu = ReadCpuPercent();
                var (used, total) = OperatingSystem.IsWindows() ? ReadWindowsMemory() : ReadProcMemory();
                var (gpu, vram) = OperatingSystem.IsWindows() ? ReadWindowsGpu() : ReadDrmGpu();
                // A total of 0 gives 0 percent instead of dividing by zero.
                _cache.UpdateHardware(cpu, total > 0 ? used * 100.0 / total : 0, used, total, gpu, vram);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error reading hardware telemetry");
            }

            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private double ReadCpuPercent()
    {
        ulong idle, total;
        if (OperatingSystem.IsWindows())
        {
            // The three times are cumulative and in 100 ns units; a failed call reports 0 without
            // moving the base.
            if (!GetSystemTimes(out var idleTime, out var kernelTime, out var userTime)) return 0;
            idle = idleTime;
            total = kernelTime + userTime; // Kernel time includes idle time.
        }
        else
        {
            // "cpu  user nice system idle iowait irq softirq steal ..." in clock ticks.
            var fields = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).Take(8).Select(ulong.Parse).ToArray();
            // Idle plus iowait count as idle.
            idle = fields[3] + fields[4];
            // Total is user through steal; later fields are left out.
            total = fields.Aggregate(0UL, (a, b) => a + b);
        }

        var (prevIdle, prevTotal) = _previousCpu;
        _previousCpu = (idle, total);
        // A first read, or counters that did not advance, gives 0 instead of dividing by zero or
        // less.
        if (prevTotal == 0 || total <= prevTotal) return 0;
        // Example: 300 idle ticks out of 400 since the previous read is 25 percent busy.
        return Math.Clamp(100.0 * (1.0 - (double)(idle - prevIdle) / (total - prevTotal)), 0, 100);
    }

    private static (ulong Used, ulong Total) ReadProcMemory()
    {
        var info = File.ReadLines("/proc/meminfo")
            .Select(l => l.Split(':', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => ulong.Parse(p[1].Trim().Split(' ')[0]) * 1024);
        ulong total = info.GetValueOrDefault("MemTotal");
        // MemFree stands in where the kernel reports no MemAvailable.
        ulong available = info.GetValueOrDefault("MemAvailable", info.GetValueOrDefault("MemFree"));
        // The Min keeps the unsigned subtraction from wrapping when available exceeds total.
        return (total - Math.Min(total, available), total);
    }

    /// <summary>The busiest GPU's use and its video memory, from the amdgpu sysfs files; zero without them.</summary>
    private static (double Percent, ulong VramBytes) ReadDrmGpu()
    {
        double percent = 0;
        ulong vram = 0;
        if (!Directory.Exists("/sys/class/drm")) return (0, 0);
        foreach (var device in Directory.GetDirectories("/sys/class/drm", "card*").Select(d => Path.Combine(d, "device")))
        {
            try
            {
                var busy = Path.Combine(device, "gpu_busy_percent");
                if (!File.Exists(busy)) continue;
                // Use and video memory are each the highest over all cards; a card whose files
                // cannot be read is skipped.
                percent = Math.Max(percent, double.Parse(File.ReadAllText(busy).Trim()));
                var used = Path.Combine(device, "mem_info_vram_used");
                if (File.Exists(used)) vram = Math.Max(vram, ulong.Parse(File.ReadAllText(used).Trim()));
            }
            catch { }
        }
        return (percent, vram);
    }

    private static (ulong Used, ulong Total) ReadWindowsMemory()
    {
        // dwLength must hold the struct's size before the call.
        var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (!GlobalMemoryStatusEx(ref status)) return (0, 0);
        return (status.ullTotalPhys - status.ullAvailPhys, status.ullTotalPhys);
    }

    /// <summary>
    /// The 3D engines' summed utilisation and the adapters' dedicated memory in use. Utilisation is
    /// a rate between two reads, so each engine's counter is kept from one sample to the next.
    /// </summary>
    private (double Percent, ulong VramBytes) ReadWindowsGpu()
    {
        try
        {
            double percent = 0;
            var engines = new PerformanceCounterCategory("GPU Engine").GetInstanceNames()
                .Where(n => n.EndsWith("engtype_3D")).ToHashSet();
            // Engines no longer listed have their counters disposed and forgotten.
            foreach (var gone in _gpuEngines.Keys.Where(k => !engines.Contains(k)).ToList())
            {
                _gpuEngines[gone].Dispose();
                _gpuEngines.Remove(gone);
            }
            foreach (var instance in engines)
            {
                if (_gpuEngines.TryGetValue(instance, out var counter))
                {
                    // Only engines read before add to the sum; a new engine's first read just sets
                    // its base.
                    percent += counter.NextValue();
                    continue;
                }
                _gpuEngines[instance] = counter = new PerformanceCounter("GPU Engine", "Utilization Percentage", instance, true);
                counter.NextValue();
            }

            ulong vram = 0;
            var memory = new PerformanceCounterCategory("GPU Adapter Memory");
            foreach (var instance in memory.GetInstanceNames())
            {
                // Memory in use is a plain value, so a counter made and read at once is enough.
                using var counter = new PerformanceCounter("GPU Adapter Memory", "Dedicated Usage", instance, true);
                vram += (ulong)counter.NextValue();
            }
            // The summed engines can exceed 100, so the sum is capped.
            return (Math.Min(percent, 100), vram);
        }
        catch
        {
            // No GPU counters on this machine.
            return (0, 0);
        }
    }

    /// <summary>
    /// Field order and widths follow the native MEMORYSTATUSEX layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);
}
