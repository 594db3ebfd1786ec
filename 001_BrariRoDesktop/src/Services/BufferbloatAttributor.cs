/*
 * Ranks processes by how often their upload bursts line up with gateway round-trip spikes in a
 * window of telemetry frames. AnalyzeWindow first derives an RTT threshold from the window's own
 * quieter samples and marks the frame indices above it. For each distinct name and pid pair, it
 * then rebuilds per-frame bytes-sent deltas from cumulative counters and counts the marked frames
 * where the delta clears an upload threshold. Processes with at least one such overlap become
 * results, sorted by overlap share and then by peak delta, and capped at ten. A window with too
 * few valid RTT samples or no spikes yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrariRo.Desktop.ViewModels;

namespace BrariRo.Desktop.Services
{
    public static class BufferbloatAttributor
    {
        public static List<LatencyContributorResult> AnalyzeWindow(IReadOnlyList<TelemetryFrame> frames)
        {
            if (frames == null || frames.Count < 5) return new List<LatencyContributorResult>();

            // Non-positive RTTs are dropped as missing samples, so the five-sample check is
            // repeated because filtering can shrink the list.
            var rtts = frames.Where(f => f.GatewayRttMs > 0).Select(f => f.GatewayRttMs).ToList();
            if (rtts.Count < 5) return new List<LatencyContributorResult>();

            rtts.Sort();
            // The baseline is the 10th percentile by index truncation: with 20 samples, (int)2.0
            // picks the third-smallest value.
            double baselineRtt = rtts[(int)(rtts.Count * 0.10)];
            // Mean and population standard deviation come from the lower half plus one sample (11
            // of 20), so the spikes being searched for do not widen the spread.
            var bestHalf = rtts.Take((int)(rtts.Count * 0.5) + 1).ToList();
            double meanRtt = bestHalf.Average();
            double stdDevRtt = Math.Sqrt(bestHalf.Select(r => (r - meanRtt) * (r - meanRtt)).Average());
            
            // A spike must exceed the baseline by at least 50 ms, or by three deviations if that
            // is larger: a baseline of 20 ms with a deviation of 10 ms gives 20 + max(50, 30) = 70
            // ms.
            double bloatThresholdMs = baselineRtt + Math.Max(50.0, 3.0 * stdDevRtt);

            var bloatedFrameIndices = new HashSet<int>();
            for (int i = 0; i < frames.Count; i++)
            {
                // Frames with zero or negative RTT can never exceed the positive threshold, so
                // they are never marked.
                if (frames[i].GatewayRttMs > bloatThresholdMs)
                {
                    bloatedFrameIndices.Add(i);
                }
            }

            if (bloatedFrameIndices.Count == 0) return new List<LatencyContributorResult>();

            // Grouping on the name and pid pair keeps a pid reused under a different name as a
            // separate process.
            var allProcesses = frames
                .SelectMany(f => f.ProcessSummaries)
                .GroupBy(p => (p.ProcessName, p.Pid))
                .ToList();

            var results = new List<LatencyContributorResult>();

            foreach (var processGroup in allProcesses)
            {
                string procName = processGroup.Key.ProcessName;
                uint pid = processGroup.Key.Pid;
                // The path comes from the first summary in the group, or is empty when that
                // summary's path is null.
                string procPath = processGroup.First().ProcessPath ?? "";

                var deltaBytesSent = new double[frames.Count];
                long priorBytes = -1;

                // A delta stays zero on the first sighting, in frames where the process is absent,
                // and when the counter goes down. An absent frame does not reset priorBytes, so
                // the next match measures all growth across the gap.
                for (int i = 0; i < frames.Count; i++)
                {
                    var match = frames[i].ProcessSummaries
                        .FirstOrDefault(p => p.Pid == pid && p.ProcessName == procName);
                    
                    if (match != null)
                    {
                        if (priorBytes >= 0 && match.BytesSent >= priorBytes)
                        {
                            deltaBytesSent[i] = match.BytesSent - priorBytes;
                        }
                        priorBytes = match.BytesSent;
                    }
                }

                var activeDeltas = deltaBytesSent.Where(d => d > 0).ToList();
                if (activeDeltas.Count == 0) continue;

                // The baseline is taken over all frames including zeros, so for a process idle in
                // at least a tenth of frames it is zero and the 64 KiB floor applies.
                var sortedDeltas = deltaBytesSent.ToList();
                sortedDeltas.Sort();
                double baselineUpload = sortedDeltas[(int)(sortedDeltas.Count * 0.10)];
                double uploadThreshold = Math.Max(64 * 1024.0, 3.0 * baselineUpload);

                int processFrameOverlapCount = 0;
                double peakUpload = 0;
                // The value -1 marks that no summary in the group carried a positive handshake
                // RTT.
                double avgHandshakeRttMs = processGroup.Where(p => p.AvgHandshakeRttMs > 0).Select(p => p.AvgHandshakeRttMs).DefaultIfEmpty(-1).Average();

                for (int i = 0; i < frames.Count; i++)
                {
                    // Only marked frames count, and peakUpload tracks the largest delta among
                    // those overlapping frames alone.
                    if (bloatedFrameIndices.Contains(i) && deltaBytesSent[i] >= uploadThreshold)
                    {
                        processFrameOverlapCount++;
                        if (deltaBytesSent[i] > peakUpload) peakUpload = deltaBytesSent[i];
                    }
                }

                if (processFrameOverlapCount > 0)
                {
                    // The share is relative to all marked frames: 3 overlaps out of 4 marked
                    // frames gives 0.75, which the P0 format renders as about 75 %.
                    double overlapFraction = (double)processFrameOverlapCount / bloatedFrameIndices.Count;
                    string formattedPeakUpload = UnitFormatService.Instance.FormatRate(peakUpload);

                    results.Add(new LatencyContributorResult
                    {
                        ProcessName = procName,
                        ProcessPath = procPath,
                        Pid = pid,
                        OverlapFraction = overlapFraction,
                        PeakUploadBytesPerSec = peakUpload,
                        AvgHandshakeRttMs = Math.Round(avgHandshakeRttMs, 1),
                        FormattedSummary = $"Upload bursts coincided with {overlapFraction:P0} of RTT inflation; peaked at {formattedPeakUpload}"
                    });
                }
            }

            // Ties in overlap share go to the larger peak delta, and only the top ten are
            // returned.
            return results
                .OrderByDescending(r => r.OverlapFraction)
                .ThenByDescending(r => r.PeakUploadBytesPerSec)
                .Take(10)
                .ToList();
        }
    }
}
