/*
 * Decides whether Pro features are enabled by decrypting a machine-wide license vault, extracting
 * a token and verifying it, while guarding against the system clock being set back. An encrypted
 * watermark file persists the latest UTC time seen. The constructor loads it and runs one check,
 * then a timer rechecks after 30 seconds and every 60 seconds after that. All state fields are
 * read and written under one lock, so the properties and HasFeature see the result of the last
 * refresh. A missing file, empty content, missing token, failed verification or any exception
 * leaves Pro disabled with no summary.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Logging;
using BrariRo.Shared.Licensing;

namespace BrariRo.Service.Services;

/// <summary>
/// Background watcher that validates the machine-wide license with offline
/// Ed25519 verification and clock-rollback protection.
/// </summary>
public sealed class ServiceLicenseManager : IDisposable
{
    private readonly ILogger<ServiceLicenseManager> _logger;
    private readonly object _lock = new();

    private static readonly string CommonDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrariRo");
    private static readonly string MachineLicensePath = Path.Combine(CommonDir, "license.dat");
    private static readonly string WatermarkPath = Path.Combine(CommonDir, "watermark.dat");

    private readonly Timer _periodicCheckTimer;
    private bool _isPro;
    private bool _clockRollbackDetected;
    private LicenseVerificationSummary? _summary;
    /// <summary>
    /// MinValue means no watermark has been loaded yet, and rollback checking is skipped until one
    /// exists.
    /// </summary>
    private DateTime _lastWatermarkUtc = DateTime.MinValue;

    public bool IsProLicensed
    {
        get
        {
            lock (_lock)
            {
                // A detected rollback overrides the license flag, so Pro reads false even before a
                // refresh clears _isPro.
                return _isPro && !_clockRollbackDetected;
            }
        }
    }

    public bool IsClockRollbackDetected
    {
        get
        {
            lock (_lock)
            {
                return _clockRollbackDetected;
            }
        }
    }

    public LicenseVerificationSummary? Summary
    {
        get
        {
            lock (_lock)
            {
                return _summary;
            }
        }
    }

    public ServiceLicenseManager(ILogger<ServiceLicenseManager> logger)
    {
        _logger = logger;

        try
        {
            // Failure is ignored here because later reads and writes catch their own exceptions.
            Directory.CreateDirectory(CommonDir);
        }
        catch
        {
        }

        // The watermark must be loaded before the first refresh. Otherwise that refresh would skip
        // rollback detection and overwrite the stored time with the current clock.
        LoadWatermark();
        RefreshLicenseState();

        // Exceptions are caught inside the callback because an unhandled exception on a timer
        // thread ends the process.
        _periodicCheckTimer = new Timer(_ =>
        {
            try
            {
                RefreshLicenseState();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ServiceLicenseManager periodic check error");
            }
        }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60));
    }

    public bool HasFeature(string featureName)
    {
        lock (_lock)
        {
            // The lock is reentrant, so IsProLicensed taking _lock again here does not block.
            if (!IsProLicensed) return false;
            // When no summary is held, every feature is allowed.
            return _summary?.HasFeature(featureName) ?? true;
        }
    }

    public void RefreshLicenseState()
    {
        lock (_lock)
        {
            var utcNow = DateTime.UtcNow;
            // Only runs once a watermark exists. The comparison itself, including any tolerance,
            // is left to LicensingGuard.CheckClockRollback.
            if (_lastWatermarkUtc != DateTime.MinValue && _lastWatermarkUtc != default)
            {
                var status = LicensingGuard.CheckClockRollback(utcNow, _lastWatermarkUtc);
                if (status == ClockRollbackStatus.RollbackDetected)
                {
                    // Logs only on the transition into rollback, so the 60-second timer does not
                    // repeat the error.
                    if (!_clockRollbackDetected)
                    {
                        _logger.LogError("CRITICAL SECURITY EVENT: Clock rollback detected! Current time: {Now:o} is earlier than watermark: {Watermark:o}. Revoking Pro privileges.",
                            utcNow, _lastWatermarkUtc);
                    }
                    _clockRollbackDetected = true;
                    _isPro = false;
                    // Returning here leaves the watermark and _summary untouched. Once the clock
                    // passes the check again, the next refresh clears the flag and re-evaluates
                    // the license.
                    return;
                }
            }

            _clockRollbackDetected = false;

            // The watermark only moves forward. For example, with 10:05 stored and an accepted
            // time of 10:04, it stays at 10:05.
            if (utcNow > _lastWatermarkUtc)
            {
                _lastWatermarkUtc = utcNow;
                SaveWatermark(utcNow);
            }

            if (!File.Exists(MachineLicensePath))
            {
                _isPro = false;
                _summary = null;
                return;
            }

            try
            {
                // The vault is read on every refresh, so a replaced or deleted license takes
                // effect within about 60 seconds.
                var encryptedVault = File.ReadAllBytes(MachineLicensePath);
                var decryptedJson = LicensingGuard.DecryptMachineVault(encryptedVault);

                if (string.IsNullOrWhiteSpace(decryptedJson))
                {
                    _isPro = false;
                    _summary = null;
                    return;
                }

                using var doc = JsonDocument.Parse(decryptedJson);
                var root = doc.RootElement;

                string licenseKey = "";
                // license_token is preferred. license_key is used only when license_token is
                // absent or is not a string.
                if (root.TryGetProperty("license_token", out var tokenProp) && tokenProp.ValueKind == JsonValueKind.String)
                {
                    licenseKey = tokenProp.GetString() ?? "";
                }
                else if (root.TryGetProperty("license_key", out var keyProp) && keyProp.ValueKind == JsonValueKind.String)
                {
                    licenseKey = keyProp.GetString() ?? "";
                }

                if (string.IsNullOrWhiteSpace(licenseKey))
                {
                    _isPro = false;
                    _summary = null;
                    return;
                }

                // Verification uses the same utcNow that passed the rollback check, so expiry is
                // judged against the guarded time.
                var summary = LicensingGuard.VerifyEd25519Token(licenseKey, null, utcNow);

                if (summary.IsValid)
                {
                    // Logs only on the transition to Pro, but the summary is still replaced on
                    // every successful check.
                    if (!_isPro)
                    {
                        _logger.LogInformation("ServiceLicenseManager: Validated Pro license {LicenseId} ({LicenseType}) for {Customer}",
                            summary.LicenseId, summary.LicenseType, summary.CustomerEmail);
                    }
                    _isPro = true;
                    _summary = summary;
                }
                else
                {
                    // Warns only when a previously valid license stops verifying.
                    if (_isPro)
                    {
                        _logger.LogWarning("ServiceLicenseManager: License token failed verification: {Error}", summary.Error);
                    }
                    _isPro = false;
                    _summary = null;
                }
            }
            catch (Exception ex)
            {
                // A corrupt vault or invalid JSON ends here and disables Pro.
                _logger.LogWarning(ex, "ServiceLicenseManager: Failed to read or parse machine license vault");
                _isPro = false;
                _summary = null;
            }
        }
    }

    private void LoadWatermark()
    {
        try
        {
            if (File.Exists(WatermarkPath))
            {
                var encrypted = File.ReadAllBytes(WatermarkPath);
                var decrypted = LicensingGuard.DecryptMachineVault(encrypted);
                // Stored as DateTime.Ticks text. Unparseable content leaves MinValue, which
                // disables rollback checking until the next save.
                if (!string.IsNullOrEmpty(decrypted) && long.TryParse(decrypted, out var ticks))
                {
                    _lastWatermarkUtc = new DateTime(ticks, DateTimeKind.Utc);
                    _logger.LogInformation("ServiceLicenseManager: Loaded monotonic clock watermark: {Time:o}", _lastWatermarkUtc);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ServiceLicenseManager: Could not read clock watermark file");
        }
    }

    private void SaveWatermark(DateTime utc)
    {
        try
        {
            // The ticks text round-trips exactly with the long.TryParse in LoadWatermark.
            var json = utc.Ticks.ToString();
            var encrypted = LicensingGuard.EncryptMachineVault(json);
            File.WriteAllBytes(WatermarkPath, encrypted);
        }
        catch (Exception ex)
        {
            // Logged at trace level because the same failure would recur on every advancing
            // refresh. The in-memory watermark still advances.
            _logger.LogTrace(ex, "ServiceLicenseManager: Could not save clock watermark file");
        }
    }

    public void Dispose()
    {
        // Stops future callbacks, though a callback already running may still finish.
        _periodicCheckTimer?.Dispose();
    }
}
