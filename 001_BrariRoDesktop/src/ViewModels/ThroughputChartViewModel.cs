/*
 * Keeps a per-second rolling buffer of telemetry frames and turns it into the fixed 60-slot
 * series, readouts and status texts that a throughput chart binds to, with DVR-style pause,
 * rewind, scrub and seek. IngestSnapshot is the only writer of new frames: it seeds the buffer
 * once from the snapshot's history, then appends or overwrites one frame per second before
 * re-rendering either the live window or the paused window. _history and _pausedIndex are shared
 * by every method and guarded by _lock; the nested lock taken when one locked method calls another
 * is fine because C# locks are reentrant. Pro-only overlays and longer durations are mirrored to
 * TelemetryBufferService and reverted when the license does not allow them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using BrariRo.Desktop.Services;
using BrariRo.Shared.Models;

namespace BrariRo.Desktop.ViewModels
{
    public sealed partial class ThroughputChartViewModel : ObservableObject
    {
        /// <summary>
        /// Width of every chart series and also the multiplier that turns DurationMinutes into the
        /// buffer capacity, since one frame is kept per second.
        /// </summary>
        private const int DisplayWindowSeconds = 60;
        private const int MiniMaxPoints = 30; // Specifically 30 points for mini chart

        /// <summary>
        /// Oldest frame first; with one frame per second, an index difference equals seconds, which
        /// the paused view relies on for its "-mm:ss" text.
        /// </summary>
        private readonly System.Collections.Generic.List<TelemetryFrame> _history = new();
        /// <summary>
        /// Guards _history and _pausedIndex against concurrent ingest and UI commands.
        /// </summary>
        private readonly object _lock = new();
        private bool _isInitialized;
        /// <summary>
        /// Index into _history of the frame shown while paused; -1 means none chosen yet, and
        /// UpdatePausedView falls back to the newest frame.
        /// </summary>
        private int _pausedIndex = -1;
        /// <summary>
        /// Starts at -1 so the first snapshot always appends a new frame instead of overwriting.
        /// </summary>
        private long _lastIngestSecond = -1;

        [ObservableProperty] private System.Collections.Generic.IReadOnlyList<double> _inValues = System.Array.Empty<double>();
        [ObservableProperty] private System.Collections.Generic.IReadOnlyList<double> _outValues = System.Array.Empty<double>();

        [ObservableProperty] private System.Collections.Generic.IReadOnlyList<double> _cpuValues = System.Array.Empty<double>();
        [ObservableProperty] private System.Collections.Generic.IReadOnlyList<double> _memoryValues = System.Array.Empty<double>();
        [ObservableProperty] private System.Collections.Generic.IReadOnlyList<double> _gpuValues = System.Array.Empty<double>();
        [ObservableProperty] private System.Collections.Generic.IReadOnlyList<double> _latencyValues = System.Array.Empty<double>();

        [ObservableProperty] private System.Collections.Generic.IReadOnlyList<TelemetryFrame> _displayedFrames = System.Array.Empty<TelemetryFrame>();
        [ObservableProperty] private System.Collections.Generic.IReadOnlyList<AnomalyClipItemViewModel> _anomalyClips = System.Array.Empty<AnomalyClipItemViewModel>();

        public static System.Collections.Generic.IReadOnlyList<string> DurationOptions => BrariRo.Desktop.Services.TelemetryBufferService.DurationOptions;

        [ObservableProperty] private bool _showCpu;
        [ObservableProperty] private bool _showMemory;
        [ObservableProperty] private bool _showGpu;
        [ObservableProperty] private bool _showLatency;

                [ObservableProperty] private string _currentCpuText = "0.0%";
        [ObservableProperty] private string _currentMemoryText = "0.0%";
        [ObservableProperty] private string _currentGpuText = "0.0%";
        [ObservableProperty] private string _currentGatewayRttText = "—";
        [ObservableProperty] private string _latencyMode = "UNKNOWN";
        [ObservableProperty] private string _latencyDetailTooltip = "Toggle Latency Lens overlay (ICMP gateway RTT)";
        [ObservableProperty] private string _memoryDetailText = "";
        [ObservableProperty] private string _gpuDetailText = "";

        public event Action<TelemetryFrame>? FrameSelected;

        [ObservableProperty] private bool _isLive = true;
        [ObservableProperty] private bool _isPaused;

        [ObservableProperty] private int _scrubSliderValue;
        [ObservableProperty] private int _scrubMaxSeconds;
        [ObservableProperty] private double _scrubFraction = 1.0;

        [ObservableProperty] private string _playbackStatusText = "LIVE";
        [ObservableProperty] private string _playbackStatusColor = "#EF4444";
        [ObservableProperty] private string _scrubTimeText = "NOW";
        [ObservableProperty] private string _scrubTimestampText = "";

        [ObservableProperty] private string _selectedDuration = BrariRo.Desktop.Services.TelemetryBufferService.Instance.SelectedOption;

        /// <summary>
        /// The Show* backing fields are assigned directly here so the generated OnShow*Changed
        /// callbacks don't run during construction and write back to the service or open the
        /// license dialog.
        /// </summary>
        public ThroughputChartViewModel()
        {
            if (BrariRo.Desktop.Services.LicenseService.Instance.IsPro)
            {
                _showCpu = BrariRo.Desktop.Services.TelemetryBufferService.Instance.ShowCpu;
                _showMemory = BrariRo.Desktop.Services.TelemetryBufferService.Instance.ShowMemory;
                _showGpu = BrariRo.Desktop.Services.TelemetryBufferService.Instance.ShowGpu;
            }
            else
            {
                _showCpu = false;
                _showMemory = false;
                _showGpu = false;
            }

            // Going through the SelectedDuration property (not the field) makes
            // OnSelectedDurationChanged store "60 Seconds" in the service and trim the buffer.
            if (!BrariRo.Desktop.Services.LicenseService.Instance.IsPro && BrariRo.Desktop.Services.TelemetryBufferService.Instance.DurationMinutes > 1)
            {
                SelectedDuration = "60 Seconds";
            }

            // When the duration changes elsewhere, the buffer is shrunk to match; the generated
            // setter skips the callback when the value is unchanged, so this does not loop with
            // OnSelectedDurationChanged.
            BrariRo.Desktop.Services.TelemetryBufferService.Instance.DurationChanged += (_, _) =>
            {
                SelectedDuration = BrariRo.Desktop.Services.TelemetryBufferService.Instance.SelectedOption;
                TrimBuffer();
            };

            BrariRo.Desktop.Services.TelemetryBufferService.Instance.HardwareTogglesChanged += (_, _) =>
            {
                if (BrariRo.Desktop.Services.LicenseService.Instance.IsPro)
                {
                    ShowCpu = BrariRo.Desktop.Services.TelemetryBufferService.Instance.ShowCpu;
                    ShowMemory = BrariRo.Desktop.Services.TelemetryBufferService.Instance.ShowMemory;
                    ShowGpu = BrariRo.Desktop.Services.TelemetryBufferService.Instance.ShowGpu;
                }
            };

            // On a downgrade, each toggle is set through its property, so
            // OnShowCpu/Memory/GpuChanged(false) also persist false to the service.
            BrariRo.Desktop.Services.LicenseService.Instance.LicenseStateChanged += (_, isPro) =>
            {
                if (!isPro)
                {
                    if (BrariRo.Desktop.Services.TelemetryBufferService.Instance.DurationMinutes > 1)
                    {
                        SelectedDuration = "60 Seconds";
                    }
                    ShowCpu = false;
                    ShowMemory = false;
                    ShowGpu = false;
                    ShowLatency = false;
                }
            };
        }

        /// <summary>
        /// Drops the oldest frames beyond DurationMinutes * 60 and shifts _pausedIndex with them.
        /// Example: 300 frames trimmed to 60 removes 240, so a paused index of 250 becomes 10 and
        /// one of 100 clamps to 0. It does not redraw; the next ingest or command does.
        /// </summary>
        private void TrimBuffer()
        {
            lock (_lock)
            {
                int max = TelemetryBufferService.Instance.DurationMinutes * DisplayWindowSeconds;
                if (_history.Count > max)
                {
                    int removeCount = _history.Count - max;
                    _history.RemoveRange(0, removeCount);
                    if (_pausedIndex >= 0)
                    {
                        _pausedIndex = Math.Max(0, _pausedIndex - removeCount);
                    }
                }
                // Keeps the slider range equal to the last valid index; 0 on an empty buffer.
                ScrubMaxSeconds = Math.Max(0, _history.Count - 1);
                if (IsLive)
                {
                    ScrubSliderValue = ScrubMaxSeconds;
                }
            }
        }

        /// <summary>
        /// Called per backend snapshot. On the first call the snapshot's throughput history becomes
        /// frames; afterwards frames are keyed by whole second, so several snapshots within one
        /// second keep only the latest.
        /// </summary>
        public void IngestSnapshot(BrariRo.Shared.Models.SystemSnapshot snapshot)
        {
            lock (_lock)
            {
                if (!_isInitialized)
                {
                    _isInitialized = true;
                    // Seeded frames take per-sample throughput, CPU, memory and GPU values, but
                    // connection counts, adapters, processes and latency come from the current
                    // snapshot for every seeded frame. A non-positive sample timestamp falls back
                    // to the local clock.
                    if (snapshot.ThroughputHistory.Count > 0)
                    {
                        foreach (BrariRo.Shared.Models.ThroughputSample sample in snapshot.ThroughputHistory)
                        {
                            var frame = new TelemetryFrame
                            {
                                Timestamp = sample.Timestamp > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(sample.Timestamp).LocalDateTime : DateTime.Now,
                                TotalInBytesPerSec = sample.InBytesPerSec,
                                TotalOutBytesPerSec = sample.OutBytesPerSec,
                                CpuPercent = sample.CpuPercent,
                                MemoryPercent = sample.MemoryPercent,
                                MemoryUsedBytes = snapshot.MemoryUsedBytes,
                                MemoryTotalBytes = snapshot.MemoryTotalBytes,
                                GpuPercent = sample.GpuPercent,
                                GpuVramUsedBytes = snapshot.GpuVramUsedBytes,
                                TcpConnectionCount = snapshot.TcpConnectionCount,
                                UdpEndpointCount = snapshot.UdpEndpointCount,
                                IsElevated = snapshot.IsElevated,
                                TopProcessText = snapshot.ProcessSummaries.FirstOrDefault()?.ProcessName ?? "—",
                                Adapters = snapshot.Adapters.ToList(),
                                ProcessSummaries = snapshot.ProcessSummaries.Take(5).ToList(),
                                TopRemoteAddress = "",
                                TopRemotePort = 0,
                                // --- Latency Lens metrics from backend ---
                                GatewayRttMs = snapshot.GatewayRttMs,
                                TargetRttMs = snapshot.TargetRttMs,
                                LatencyMode = snapshot.LatencyMode
                            };
                            _history.Add(frame);
                        }
                    }
                }

                TelemetryFrame latest = TelemetryFrame.FromSnapshot(snapshot);
                // Snapshot timestamps are Unix milliseconds; e.g. 1700000000500 and 1700000000999
                // both give second 1700000000 and so share one frame.
                long currentSecond = snapshot.Timestamp > 0 ? snapshot.Timestamp / 1000 : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                int maxBufferSize = TelemetryBufferService.Instance.DurationMinutes * DisplayWindowSeconds;

                // A new second appends a frame and drops at most one from the front, keeping the
                // buffer at its cap in steady state.
                if (currentSecond != _lastIngestSecond)
                {
                    _lastIngestSecond = currentSecond;
                    _history.Add(latest);
                    if (_history.Count > maxBufferSize)
                    {
                        _history.RemoveAt(0);
                        // Decrementing keeps a paused view on the same frame as everything shifts
                        // left; at 0 the index stays put and now points at the next-oldest frame.
                        if (_pausedIndex > 0)
                        {
                            _pausedIndex--;
                        }
                    }
                    ScrubMaxSeconds = Math.Max(0, _history.Count - 1);
                }
                else
                {
                    // Same second: the newest frame is overwritten so the display reflects the
                    // freshest values without growing the buffer.
                    if (_history.Count > 0)
                    {
                        _history[_history.Count - 1] = latest;
                    }
                    else
                    {
                        _history.Add(latest);
                        ScrubMaxSeconds = Math.Max(0, _history.Count - 1);
                    }
                }
            }

            // Rendering happens after releasing the lock; both render methods take the lock again
            // themselves. Setting the slider to its max while live is ignored by
            // OnScrubSliderValueChanged, so live updates never pause.
            if (IsLive)
            {
                ScrubSliderValue = ScrubMaxSeconds;
                UpdateLiveChartDisplay();
            }
            else
            {
                UpdatePausedView();
            }
        }

        /// <summary>
        /// Re-renders from _history only while live; a paused view stays frozen on its frame.
        /// </summary>
        public void Update(IReadOnlyList<BrariRo.Shared.Models.ThroughputSample> history)
        {
            if (IsLive)
            {
                UpdateLiveChartDisplay();
            }
        }

        /// <summary>
        /// Builds the 30-point mini series straight from the samples, right-aligned with zeros on
        /// the left. Example: 12 samples gives padding 18, so slots 0–17 fail the srcIndex &gt;=
        /// startIndex test and stay 0, and slot 18 reads sample 0. With 50 samples, startIndex is
        /// 20 and slot 0 reads sample 20.
        /// </summary>
        public void UpdateMini(IReadOnlyList<BrariRo.Shared.Models.ThroughputSample> history)
        {
            if (history.Count == 0)
                return;

            int takeCount = Math.Min(history.Count, MiniMaxPoints);
            int startIndex = history.Count - takeCount;
            int padding = MiniMaxPoints - takeCount;

            double[] inVals = new double[MiniMaxPoints];
            double[] outVals = new double[MiniMaxPoints];

            for (int i = 0; i < MiniMaxPoints; i++)
            {
                int srcIndex = startIndex + (i - padding);
                if (srcIndex >= startIndex && srcIndex < history.Count)
                {
                    inVals[i] = history[srcIndex].InBytesPerSec;
                    outVals[i] = history[srcIndex].OutBytesPerSec;
                }
            }

            InValues = inVals;
            OutValues = outVals;
        }

        /// <summary>
        /// Renders the newest up-to-60 frames right-aligned. Example: 45 frames gives leftPadding
        /// 15, so slots 0–14 stay 0 and slot 15 holds frame 0; 200 frames gives startIndex 140 and
        /// no padding. DisplayedFrames holds only real frames, which ScrubToDisplayIndex maps back
        /// using the padding.
        /// </summary>
        private void UpdateLiveChartDisplay()
        {
            lock (_lock)
            {
                if (_history.Count == 0)
                    return;

                int takeCount = Math.Min(_history.Count, DisplayWindowSeconds);
                int startIndex = _history.Count - takeCount;
                int leftPadding = DisplayWindowSeconds - takeCount;

                double[] inVals = new double[DisplayWindowSeconds];
                double[] outVals = new double[DisplayWindowSeconds];
                double[] cpuVals = new double[DisplayWindowSeconds];
                double[] memVals = new double[DisplayWindowSeconds];
                double[] gpuVals = new double[DisplayWindowSeconds];
                double[] rttVals = new double[DisplayWindowSeconds];

                var frames = new System.Collections.Generic.List<TelemetryFrame>(takeCount);

                for (int i = 0; i < takeCount; i++)
                {
                    TelemetryFrame item = _history[startIndex + i];
                    inVals[leftPadding + i] = item.TotalInBytesPerSec;
                    outVals[leftPadding + i] = item.TotalOutBytesPerSec;
                    cpuVals[leftPadding + i] = item.CpuPercent;
                    memVals[leftPadding + i] = item.MemoryPercent;
                    gpuVals[leftPadding + i] = item.GpuPercent;
                    rttVals[leftPadding + i] = item.GatewayRttMs;
                    frames.Add(item);
                }

                InValues = inVals;
                OutValues = outVals;
                CpuValues = cpuVals;
                MemoryValues = memVals;
                GpuValues = gpuVals;
                LatencyValues = rttVals;
                DisplayedFrames = frames;

                // Readouts and texts below always describe the newest frame in live mode.
                ScrubFraction = 1.0;
                PlaybackStatusText = "LIVE";
                PlaybackStatusColor = "#EF4444";
                ScrubTimeText = "NOW";

                TelemetryFrame latest = _history[_history.Count - 1];
                ScrubTimestampText = latest.Timestamp.ToString("HH:mm:ss");
                CurrentCpuText = $"{latest.CpuPercent:F1}%";
                CurrentMemoryText = $"{latest.MemoryPercent:F1}%";
                CurrentGpuText = $"{latest.GpuPercent:F1}%";
                // A negative RTT means no measurement, shown as a dash.
                CurrentGatewayRttText = latest.GatewayRttMs >= 0 ? $"{latest.GatewayRttMs:F1} ms" : "—";

                // Update Latency Lens mode label and tooltip
                LatencyMode = latest.LatencyMode;
                LatencyDetailTooltip = latest.LatencyMode switch
                {
                    "LATENCY_FULL" => $"Latency Lens: Gateway RTT {latest.GatewayRttMs:F1} ms (ICMP active)",
                    "LATENCY_HANDSHAKE_ONLY" => "Latency Lens: ICMP blocked — showing TCP setup latency only",
                    _ => "Latency Lens: RTT unavailable"
                };

                // Bytes are divided by 1024^3; e.g. 8589934592 used of 17179869184 total reads
                // "8.0 / 16.0 GB". A zero total hides the text.
                MemoryDetailText = latest.MemoryTotalBytes > 0 ? $"{(double)latest.MemoryUsedBytes / (1024.0 * 1024 * 1024):F1} / {(double)latest.MemoryTotalBytes / (1024.0 * 1024 * 1024):F1} GB" : "";
                GpuDetailText = latest.GpuVramUsedBytes > 0 ? $"{(double)latest.GpuVramUsedBytes / (1024.0 * 1024 * 1024):F1} GB VRAM" : "";
            }
        }

        /// <summary>
        /// Renders the 60-slot window that ends at _pausedIndex, so the chart freezes with the
        /// selected frame at its right edge. Example: index 100 gives takeCount 60 and startIndex
        /// 41; index 20 gives 21 frames with 39 zero slots on the left.
        /// </summary>
        private void UpdatePausedView()
        {
            lock (_lock)
            {
                if (_history.Count == 0)
                    return;

                // An unset or stale index (after trimming) falls back to the newest frame.
                if (_pausedIndex < 0 || _pausedIndex >= _history.Count)
                {
                    _pausedIndex = _history.Count - 1;
                }

                TelemetryFrame selectedFrame = _history[_pausedIndex];
                int freezeEndIndex = _pausedIndex + 1;
                int takeCount = Math.Min(DisplayWindowSeconds, freezeEndIndex);
                int startIndex = freezeEndIndex - takeCount;
                int leftPadding = DisplayWindowSeconds - takeCount;

                double[] inVals = new double[DisplayWindowSeconds];
                double[] outVals = new double[DisplayWindowSeconds];
                double[] cpuVals = new double[DisplayWindowSeconds];
                double[] memVals = new double[DisplayWindowSeconds];
                double[] gpuVals = new double[DisplayWindowSeconds];
                double[] rttVals = new double[DisplayWindowSeconds];

                var frames = new System.Collections.Generic.List<TelemetryFrame>(takeCount);

                for (int i = 0; i < takeCount; i++)
                {
                    TelemetryFrame item = _history[startIndex + i];
                    inVals[leftPadding + i] = item.TotalInBytesPerSec;
                    outVals[leftPadding + i] = item.TotalOutBytesPerSec;
                    cpuVals[leftPadding + i] = item.CpuPercent;
                    memVals[leftPadding + i] = item.MemoryPercent;
                    gpuVals[leftPadding + i] = item.GpuPercent;
                    rttVals[leftPadding + i] = item.GatewayRttMs;
                    frames.Add(item);
                }

                InValues = inVals;
                OutValues = outVals;
                CpuValues = cpuVals;
                MemoryValues = memVals;
                GpuValues = gpuVals;
                LatencyValues = rttVals;
                DisplayedFrames = frames;

                ScrubFraction = 1.0;
                // Seconds behind the newest frame, relying on one frame per second. Example: 300
                // frames paused at 200 gives 99, shown as "-01:39" and "PAUSED (-01:39)".
                int totalSecondsBack = (_history.Count - 1) - _pausedIndex;
                int mins = totalSecondsBack / 60;
                int secs = totalSecondsBack % 60;
                ScrubTimeText = totalSecondsBack == 0 ? "NOW" : $"-{mins:D2}:{secs:D2}";
                PlaybackStatusText = totalSecondsBack == 0 ? "PAUSED" : $"PAUSED ({ScrubTimeText})";
                PlaybackStatusColor = "#F59E0B";

                ScrubTimestampText = selectedFrame.Timestamp.ToString("HH:mm:ss");
                CurrentCpuText = $"{selectedFrame.CpuPercent:F1}%";
                CurrentMemoryText = $"{selectedFrame.MemoryPercent:F1}%";
                CurrentGpuText = $"{selectedFrame.GpuPercent:F1}%";
                CurrentGatewayRttText = selectedFrame.GatewayRttMs >= 0 ? $"{selectedFrame.GatewayRttMs:F1} ms" : "—";

                // Update Latency Lens mode label for paused frame
                LatencyMode = selectedFrame.LatencyMode;

                MemoryDetailText = selectedFrame.MemoryTotalBytes > 0 ? $"{(double)selectedFrame.MemoryUsedBytes / (1024.0 * 1024 * 1024):F1} / {(double)selectedFrame.MemoryTotalBytes / (1024.0 * 1024 * 1024):F1} GB" : "";
                GpuDetailText = selectedFrame.GpuVramUsedBytes > 0 ? $"{(double)selectedFrame.GpuVramUsedBytes / (1024.0 * 1024 * 1024):F1} GB VRAM" : "";

                // Raised under the lock on every paused render, so handlers see the frame now at
                // the right edge.
                FrameSelected?.Invoke(selectedFrame);
            }
        }

        /// <summary>
        /// Pausing freezes on the newest frame; pressing again while paused returns to live.
        /// </summary>
        [RelayCommand]
        public void TogglePause()
        {
            if (IsLive)
            {
                lock (_lock)
                {
                    IsLive = false;
                    IsPaused = true;
                    _pausedIndex = _history.Count - 1;
                    // Setting the slider runs OnScrubSliderValueChanged, which with this same
                    // index renders the paused view as well.
                    ScrubSliderValue = _pausedIndex;
                    UpdatePausedView();
                }
            }
            else
            {
                GoLive();
            }
        }

        [RelayCommand]
        public void Rewind30()
        {
            Rewind(30);
        }

        [RelayCommand]
        public void Rewind10()
        {
            Rewind(10);
        }

        [RelayCommand]
        public void Forward10()
        {
            FastForward(10);
        }

        /// <summary>
        /// Moves the paused position back, pausing first at the newest frame if live. The clamp
        /// stops at the oldest frame, e.g. rewinding 30 from index 12 lands on 0.
        /// </summary>
        public void Rewind(int seconds)
        {
            lock (_lock)
            {
                if (_history.Count == 0)
                    return;

                if (IsLive)
                {
                    IsLive = false;
                    IsPaused = true;
                    _pausedIndex = _history.Count - 1;
                }

                _pausedIndex = Math.Clamp(_pausedIndex - seconds, 0, _history.Count - 1);
                ScrubSliderValue = _pausedIndex;
                UpdatePausedView();
            }
        }

        /// <summary>
        /// Moves forward while paused; reaching or passing the newest frame returns to live instead
        /// of pausing on it.
        /// </summary>
        public void FastForward(int seconds)
        {
            lock (_lock)
            {
                if (_history.Count == 0)
                    return;

                int target = _pausedIndex + seconds;
                if (target >= _history.Count - 1)
                {
                    GoLive();
                    return;
                }

                _pausedIndex = target;
                ScrubSliderValue = _pausedIndex;
                UpdatePausedView();
            }
        }

        /// <summary>
        /// IsLive and IsPaused are set before the slider so the slider callback sees a live state
        /// and returns without re-pausing. _pausedIndex becomes -1 on an empty buffer.
        /// </summary>
        [RelayCommand]
        public void GoLive()
        {
            lock (_lock)
            {
                IsLive = true;
                IsPaused = false;
                _pausedIndex = _history.Count - 1;
                ScrubSliderValue = ScrubMaxSeconds;
                ScrubFraction = 1.0;
                PlaybackStatusText = "LIVE";
                PlaybackStatusColor = "#EF4444";
                ScrubTimeText = "NOW";

                if (_history.Count > 0)
                {
                    TelemetryFrame latest = _history[_history.Count - 1];
                    FrameSelected?.Invoke(latest);
                    UpdateLiveChartDisplay();
                }
            }
        }

        /// <summary>
        /// Maps a chart slot back to a buffer index. The slot is offset by the left padding
        /// (InValues.Count minus DisplayedFrames.Count), e.g. 60 slots with 45 frames gives offset
        /// 15, so slot 20 is frame 5; padding slots clamp to the first frame.
        /// </summary>
        public void ScrubToDisplayIndex(int snapIdx)
        {
            lock (_lock)
            {
                if (_history.Count == 0 || DisplayedFrames.Count == 0)
                    return;

                int displayOffset = InValues.Count - DisplayedFrames.Count;
                int frameIdx = Math.Clamp(snapIdx - displayOffset, 0, DisplayedFrames.Count - 1);

                if (frameIdx >= 0 && frameIdx < DisplayedFrames.Count)
                {
                    TelemetryFrame targetFrame = DisplayedFrames[frameIdx];
                    // Locates the frame in the buffer by IndexOf; if it has been trimmed away
                    // meanwhile the result is -1 and nothing changes.
                    int historicalIdx = _history.IndexOf(targetFrame);
                    if (historicalIdx >= 0)
                    {
                        // Picking the newest frame goes live rather than pausing on it.
                        if (historicalIdx >= _history.Count - 1)
                        {
                            GoLive();
                        }
                        else
                        {
                            IsLive = false;
                            IsPaused = true;
                            _pausedIndex = historicalIdx;
                            ScrubSliderValue = historicalIdx;
                            UpdatePausedView();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pauses on the frame whose timestamp is nearest the given UTC milliseconds, converted to
        /// local time to match the local timestamps the frames store. The strict &lt; keeps the
        /// earliest frame on ties, and the newest frame means going live.
        /// </summary>
        public void SeekToTimestamp(long timestampUtcMs)
        {
            lock (_lock)
            {
                if (_history.Count == 0)
                    return;

                DateTime targetTime = DateTimeOffset.FromUnixTimeMilliseconds(timestampUtcMs).LocalDateTime;
                int bestIndex = -1;
                double bestDiff = double.MaxValue;

                for (int i = 0; i < _history.Count; i++)
                {
                    double diff = Math.Abs((_history[i].Timestamp - targetTime).TotalSeconds);
                    if (diff < bestDiff)
                    {
                        bestDiff = diff;
                        bestIndex = i;
                    }
                }

                if (bestIndex >= 0)
                {
                    if (bestIndex >= _history.Count - 1)
                    {
                        GoLive();
                    }
                    else
                    {
                        IsLive = false;
                        IsPaused = true;
                        _pausedIndex = bestIndex;
                        ScrubSliderValue = bestIndex;
                        UpdatePausedView();
                    }
                }
            }
        }

        /// <summary>
        /// Enabling the CPU overlay without Pro is undone and the license dialog opened. The undo
        /// is posted to the UI thread so it runs after the current property change finishes; when
        /// it does, this callback runs again with false and stores that in the service.
        /// </summary>
        partial void OnShowCpuChanged(bool value)
        {
            if (value && !BrariRo.Desktop.Services.LicenseService.Instance.IsPro)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    ShowCpu = false;
                    new BrariRo.Desktop.Views.LicenseManagerDialog().Show();
                });
                return;
            }
            BrariRo.Desktop.Services.TelemetryBufferService.Instance.ShowCpu = value;
        }

        /// <summary>
        /// Same Pro gate as the CPU overlay, storing the memory toggle in the service.
        /// </summary>
        partial void OnShowMemoryChanged(bool value)
        {
            if (value && !BrariRo.Desktop.Services.LicenseService.Instance.IsPro)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    ShowMemory = false;
                    new BrariRo.Desktop.Views.LicenseManagerDialog().Show();
                });
                return;
            }
            BrariRo.Desktop.Services.TelemetryBufferService.Instance.ShowMemory = value;
        }

        /// <summary>
        /// Same Pro gate as the CPU overlay, storing the GPU toggle in the service.
        /// </summary>
        partial void OnShowGpuChanged(bool value)
        {
            if (value && !BrariRo.Desktop.Services.LicenseService.Instance.IsPro)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    ShowGpu = false;
                    new BrariRo.Desktop.Views.LicenseManagerDialog().Show();
                });
                return;
            }
            BrariRo.Desktop.Services.TelemetryBufferService.Instance.ShowGpu = value;
        }

        /// <summary>
        /// Only the Pro gate applies here; the latency toggle is not written to the service.
        /// </summary>
        partial void OnShowLatencyChanged(bool value)
        {
            if (value && !BrariRo.Desktop.Services.LicenseService.Instance.IsPro)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    ShowLatency = false;
                    new BrariRo.Desktop.Views.LicenseManagerDialog().Show();
                });
                return;
            }
        }

        /// <summary>
        /// Runs for every slider change, including those made in code. A value at or past the max
        /// while paused pauses on the newest frame instead of going live; a live max is ignored so
        /// ingest doesn't pause. Any lower value pauses at that index, clamped to the buffer.
        /// </summary>
        partial void OnScrubSliderValueChanged(int value)
        {
            lock (_lock)
            {
                if (_history.Count == 0)
                    return;

                if (value >= ScrubMaxSeconds)
                {
                    if (IsPaused && !IsLive)
                    {
                        _pausedIndex = _history.Count - 1;
                        UpdatePausedView();
                    }
                    return;
                }

                if (IsLive)
                {
                    IsLive = false;
                    IsPaused = true;
                }

                _pausedIndex = Math.Clamp(value, 0, _history.Count - 1);
                UpdatePausedView();
            }
        }

        /// <summary>
        /// Non-Pro users may keep only an option starting with "60 Seconds"; other choices are
        /// posted back to it, and the dialog shown. Accepted values, blank ones included, go to the
        /// service and the buffer is trimmed to the new capacity.
        /// </summary>
        partial void OnSelectedDurationChanged(string value)
        {
            if (!string.IsNullOrWhiteSpace(value) && !value.StartsWith("60 Seconds", System.StringComparison.OrdinalIgnoreCase) && !BrariRo.Desktop.Services.LicenseService.Instance.IsPro)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    SelectedDuration = "60 Seconds";
                    new BrariRo.Desktop.Views.LicenseManagerDialog().Show();
                });
                return;
            }

            BrariRo.Desktop.Services.TelemetryBufferService.Instance.SelectedOption = value;
            TrimBuffer();
        }
    }
}
