/*
 * Immutable, init-only result of an update check: the current and offered versions, where to
 * download the package, its SHA-256 hash, size and publish time.
 */
namespace BrariRo.Desktop.Models;

public sealed class UpdateInfo
{
    public bool IsAvailable { get; init; }
    public string CurrentVersion { get; init; } = "";
    public string NewVersion { get; init; } = "";
    public string ReleaseNotes { get; init; } = "";
    public string DownloadUrl { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long FileSizeBytes { get; init; }
    public DateTime? PublishedAt { get; init; }

    /// <summary>
    /// A second location, hash and size for a full installer sit alongside the main download,
    /// flagged by IsDifferentialPatch.
    /// </summary>
    public bool IsDifferentialPatch { get; init; }
    public string FullInstallerUrl { get; init; }
    public string FullInstallerSha256 { get; init; }
    public long FullInstallerSizeBytes { get; init; }
}
