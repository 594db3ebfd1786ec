using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using BrariRo.Desktop.Models;

namespace BrariRo.Desktop.Services;

/// <summary>
/// Checks the update manifest, downloads the installer with progress, verifies its SHA-256 and
/// starts it. The manifest is a JSON object with UpdateInfo's fields (newVersion, releaseNotes,
/// downloadUrl, sha256, fileSizeBytes, publishedAt, isDifferentialPatch, fullInstallerUrl,
/// fullInstallerSha256, fullInstallerSizeBytes); download addresses may be relative to it.
/// Called on the UI thread, so property changes are raised there.
/// </summary>
public sealed partial class UpdateService : ObservableObject
{
    /// <summary>Built-in manifest address; settings.json key "update_manifest_url" replaces it.</summary>
    public const string DefaultManifestUrl = "https://updates.corvane.example/brariro/manifest.json";
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    public static UpdateService Instance { get; } = new();

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private string? _installerPath;

    [ObservableProperty] private bool _isUpdateAvailable;
    [ObservableProperty] private string? _latestVersion;
    [ObservableProperty] private UpdateInfo? _availableUpdate;
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private bool _isInstallerReady;
    [ObservableProperty] private int _downloadProgress;
    [ObservableProperty] private string _downloadSpeedText = "";
    [ObservableProperty] private bool _isDifferentialPatch;
    [ObservableProperty] private string _updateStatus = "";
    [ObservableProperty] private string? _errorMessage;

    private UpdateService() { }

    public static string ManifestUrl => DesktopSettings.GetString("update_manifest_url", DefaultManifestUrl);

    public static string FormatBytes(long bytes) => UnitFormatService.FormatBytes(bytes);

    public async Task RunUpdateLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Background checks pass false, so a failure sets no error or failure status.
            await CheckForUpdatesAsync(false);
            // Cancellation ends the loop only during the wait; a check already under way is not
            // interrupted.
            try { await Task.Delay(CheckInterval, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Returns the newer release, or null when this build is current or the check failed; a
    /// failure is reported in ErrorMessage only when the user asked for the check.
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdatesAsync(bool userInitiated)
    {
        // A new check while a download runs or an installer waits would replace AvailableUpdate
        // underneath it, so the current update is returned instead.
        if (IsDownloading || IsInstallerReady) return AvailableUpdate;
        if (userInitiated)
        {
            ErrorMessage = null;
            UpdateStatus = "Checking for updates…";
        }
        try
        {
            // Read from settings on every check, so a changed address applies to the next one; a
            // malformed address throws and is handled as a failed check.
            var manifestUrl = new Uri(ManifestUrl);
            var manifest = await _http.GetFromJsonAsync<UpdateInfo>(manifestUrl)
                ?? throw new InvalidDataException("The update manifest is empty.");
            // Compared numerically after any leading v is dropped, so "v1.10.0" is newer than
            // "1.9.2"; a version that does not parse counts as not newer.
            if (!IsNewer(manifest.NewVersion, AppVersionService.Current))
            {
                UpdateStatus = $"BrariRo is up to date ({AppVersionService.Current})";
                return null;
            }
            // Relative download addresses resolve against the manifest's: "files/setup.exe" beside
            // …/brariro/manifest.json gives …/brariro/files/setup.exe; absolute ones are kept.
            var info = new UpdateInfo
            {
                IsAvailable = true,
                CurrentVersion = AppVersionService.Current,
                NewVersion = manifest.NewVersion,
                ReleaseNotes = manifest.ReleaseNotes,
                DownloadUrl = new Uri(manifestUrl, manifest.DownloadUrl).ToString(),
                Sha256 = manifest.Sha256,
                FileSizeBytes = manifest.FileSizeBytes,
                PublishedAt = manifest.PublishedAt,
                IsDifferentialPatch = manifest.IsDifferentialPatch,
                FullInstallerUrl = string.IsNullOrWhiteSpace(manifest.FullInstallerUrl) ? null : new Uri(manifestUrl, manifest.FullInstallerUrl).ToString(),
                FullInstallerSha256 = manifest.FullInstallerSha256,
                FullInstallerSizeBytes = manifest.FullInstallerSizeBytes
            };
            // IsUpdateAvailable is set last, so anything reacting to it finds the update, version
            // and patch flag already filled.
            AvailableUpdate = info;
            LatestVersion = info.NewVersion;
            IsDifferentialPatch = info.IsDifferentialPatch;
            UpdateStatus = $"Update {info.NewVersion} available";
            IsUpdateAvailable = true;
            return info;
        }
        catch (Exception ex)
        {
            if (userInitiated)
            {
                ErrorMessage = $"Could not check for updates: {ex.Message}";
                UpdateStatus = "Update check failed";
            }
            return null;
        }
    }

    /// <summary>
    /// Downloads the available update and checks its SHA-256; a differential patch that fails
    /// falls back to the full installer beside it. True once an installer is ready.
    /// </summary>
    public async Task<bool> DownloadAndVerifyUpdateAsync(Action<long, long> progress)
    {
        var info = AvailableUpdate;
        // A second concurrent download is refused; an installer already verified counts as ready
        // without downloading again.
        if (info == null || IsDownloading) return false;
        if (IsInstallerReady) return true;

        IsDownloading = true;
        ErrorMessage = null;
        try
        {
            // Tried in order, first the listed download, then for a differential patch the full
            // installer; the first that downloads and verifies wins.
            var attempts = new List<(string Url, string Sha256, long Size)> { (info.DownloadUrl, info.Sha256, info.FileSizeBytes) };
            if (info.IsDifferentialPatch && !string.IsNullOrWhiteSpace(info.FullInstallerUrl))
                attempts.Add((info.FullInstallerUrl, info.FullInstallerSha256, info.FullInstallerSizeBytes));

            foreach (var (url, sha256, size) in attempts)
            {
                try
                {
                    _installerPath = await DownloadAsync(url, sha256, size, progress);
                    UpdateStatus = $"Update {info.NewVersion} verified and ready to install";
                    IsInstallerReady = true;
                    return true;
                }
                catch (Exception ex)
                {
                    // Each failure overwrites the previous message, so when every attempt fails
                    // only the last one's message remains.
                    ErrorMessage = $"Update download failed: {ex.Message}";
                }
            }
            return false;
        }
        finally
        {
            // Reset whatever the outcome, so the downloading state and speed text never outlive
            // the download.
            IsDownloading = false;
            DownloadSpeedText = "";
        }
    }

    private async Task<string> DownloadAsync(string url, string expectedSha256, long expectedSize, Action<long, long> progress)
    {
        // Checked before any byte is fetched, so an attempt without a hash fails at once and the
        // next attempt is tried.
        if (string.IsNullOrWhiteSpace(expectedSha256))
            throw new InvalidDataException("The manifest gives no SHA-256 for the installer.");

        var dir = Path.Combine(Path.GetTempPath(), "BrariRo", "updates");
        Directory.CreateDirectory(dir);
        // Named after the address's last segment; an address ending in "/" gives an empty name and
        // the fixed fallback. An existing file of that name is overwritten.
        var path = Path.Combine(dir, Path.GetFileName(new Uri(url).LocalPath) is { Length: > 0 } name ? name : "BrariRo-update");

        // ResponseHeadersRead streams the body instead of buffering the whole installer in memory
        // first.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // Content-Length takes precedence, then the manifest's size; when both are 0 the
        // percentage stays at 0 while the progress callback still receives bytes.
        long total = response.Content.Headers.ContentLength ?? expectedSize;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(path))
        {
            // 81,920 bytes stays under the 85,000-byte large object heap threshold.
            var buffer = new byte[81920];
            long downloaded = 0, speedBytes = 0;
            var speedClock = Stopwatch.StartNew();
            int read;
            DownloadProgress = 0;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                // Hashed as the bytes are written, so the file is never read back to verify it.
                hash.AppendData(buffer, 0, read);
                downloaded += read;
                speedBytes += read;
                // Speed is measured over windows of at least 500 ms: 600,000 bytes in 600 ms shows
                // as 1,000,000 bytes per second before formatting.
                if (speedClock.ElapsedMilliseconds >= 500)
                {
                    DownloadSpeedText = $"{FormatBytes((long)(speedBytes * 1000.0 / speedClock.ElapsedMilliseconds))}/s";
                    speedBytes = 0;
                    speedClock.Restart();
                }
                // Integer math capped at 100: 5,000,000 of 20,000,000 gives 25, and a body longer
                // than the stated size still shows 100.
                if (total > 0) DownloadProgress = (int)Math.Min(100, downloaded * 100 / total);
                // Called once per read; total may be 0 when no size is known.
                progress(downloaded, total);
            }
        }

        // ToHexString gives uppercase hex, so case is ignored and the manifest's hash is trimmed
        // before comparing.
        var actual = Convert.ToHexString(hash.GetHashAndReset());
        if (!actual.Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // The mismatching file is deleted, so no unverified installer stays in the updates
            // folder.
            File.Delete(path);
            throw new InvalidDataException("SHA-256 mismatch: the installer was not the published one.");
        }
        // Set here as well, since with no known size the loop left the percentage at 0.
        DownloadProgress = 100;
        return path;
    }

    /// <summary>
    /// Starts the verified installer and closes BrariRo so the installer can replace and restart
    /// it.
    /// </summary>
    public void ApplyUpdateAndRestart()
    {
        // Only a verified installer that is still on disk is started; the temporary file may have
        // been removed since the download.
        if (!IsInstallerReady || _installerPath == null || !File.Exists(_installerPath)) return;
        try
        {
            // Downloaded files have no execute bit off Windows, so it is added for the owner
            // before starting.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(_installerPath, File.GetUnixFileMode(_installerPath) | UnixFileMode.UserExecute);
            // Shutdown follows only a successful start; if the start fails, BrariRo keeps running
            // and shows the error.
            Process.Start(new ProcessStartInfo { FileName = _installerPath, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not start the installer: {ex.Message}";
            return;
        }
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    /// <summary>
    /// Version.TryParse needs at least major.minor, so a bare "2" does not parse and counts as not
    /// newer.
    /// </summary>
    private static bool IsNewer(string? candidate, string current) =>
        Version.TryParse(candidate?.TrimStart('v', 'V'), out var next)
        && Version.TryParse(current, out var now) && next > now;
}
