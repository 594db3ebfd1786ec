namespace BrariRo.Desktop.Services;

/// <summary>
/// A process whose upload bursts coincided with gateway RTT inflation, as ranked by
/// BufferbloatAttributor.
/// </summary>
public sealed class LatencyContributorResult
{
    public string ProcessName { get; set; } = "";
    public string ProcessPath { get; set; } = "";
    public uint Pid { get; set; }
    public double OverlapFraction { get; set; }
    public double PeakUploadBytesPerSec { get; set; }
    public double AvgHandshakeRttMs { get; set; }
    public string FormattedSummary { get; set; } = "";
}
