/*
 * Keeps the desktop app's Pro or Free licensing state and publishes it as observable properties
 * for the UI. Activation takes pasted text or a protocol-delivered token, extracts the token, then
 * either builds a local record for sandbox keys or verifies the signed token against the
 * configured app id and public key. A good record is written DPAPI-encrypted to a per-user file
 * and a machine-wide backup, then applied. At construction and on demand the record is reloaded,
 * primary first then backup, and checked against this machine's fingerprint, the token signature
 * and clock rollback before use; a background fetch of a signed revocation list can later clear
 * it. Every state change goes through ApplyLicenseRecord or ClearLicense, which move to the
 * Avalonia UI thread when needed and raise LicenseStateChanged.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using Failsafe.Licensing.Verify;
using BrariRo.Shared.Licensing;

namespace BrariRo.Desktop.Services;

public sealed partial class LicenseService : ObservableObject
{
    // DPAPI entropy for the per-user copy and the machine-wide backup copy
    private static readonly byte[] EntropyBytes = LicensingGuard.PrimaryEntropyBytes;
    private static readonly byte[] MachineEntropyBytes = LicensingGuard.MachineEntropyBytes;

    /// <summary>
    /// Passed as ExpectedAppId on both activation and reload, so tokens issued for another app id
    /// fail verification.
    /// </summary>
    private const string LicensingAppId = FailsafeLicensingConfig.ProductionAppId;
    private const string LicenseVerificationKey = FailsafeLicensingConfig.ProductionPublicKeyHex;
    // settings.json key "license_crl_url" replaces the built-in revocation list address.
    private static string CrlUrl => DesktopSettings.GetString("license_crl_url", FailsafeLicensingConfig.CrlEndpoint);

    /// <summary>
    /// Per-user copy under roaming AppData, encrypted with CurrentUser scope and EntropyBytes; it
    /// is read first on load.
    /// </summary>
    private static string PrimaryLicenseFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrariRo",
            "license.dat"
        );

    /// <summary>
    /// Machine-wide copy under ProgramData, encrypted with LocalMachine scope and
    /// MachineEntropyBytes; it is read only when the primary copy is missing, unreadable or marked
    /// invalid.
    /// </summary>
    private static string MachineBackupLicenseFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BrariRo",
            "license.dat"
        );

    private static string LicenseFilePath => PrimaryLicenseFilePath;

    /// <summary>
    /// Created on first access, and the constructor reads license files and subscribes to protocol
    /// activations, so the first touch of Instance does disk work.
    /// </summary>
    public static LicenseService Instance { get; } = new();

    /// <summary>
    /// Guards reloads in EnsureLicenseLoaded so concurrent callers do not run LoadPersistedLicense
    /// at the same time.
    /// </summary>
    private readonly object _loadLock = new();

    [ObservableProperty]
    private string _licenseStatusText = "Free Edition";

    [ObservableProperty]
    private string? _licensedTo;

    [ObservableProperty]
    private string? _maskedKey;

    [ObservableProperty]
    private string? _instanceId;

    [ObservableProperty]
    private string? _licenseId;

    [ObservableProperty]
    private string? _licenseType;

    /// <summary>
    /// An empty list while Pro makes HasFeature grant every feature name.
    /// </summary>
    [ObservableProperty]
    private System.Collections.Generic.List<string> _features = new();

    [ObservableProperty]
    private DateTime? _activatedAt;

    private bool _isPro;
    /// <summary>
    /// Reading IsPro while Free calls EnsureLicenseLoaded, which can hit the disk, so even this
    /// getter is not free of side effects.
    /// </summary>
    public bool IsPro
    {
        get
        {
            EnsureLicenseLoaded();
            return _isPro;
        }
        private set
        {
            // SetProperty returns true only when the value actually changes, so IsFree is notified
            // only on a real flip.
            if (SetProperty(ref _isPro, value))
            {
                OnPropertyChanged(nameof(IsFree));
            }
        }
    }

    public bool IsFree => !IsPro;

    /// <summary>
    /// Replaced by ApplyLicenseRecord and nulled by ClearLicense; ValidateLicenseAsync changes its
    /// LastValidatedAt in place and re-saves it.
    /// </summary>
    private LicenseRecord? _currentRecord;
    public LicenseRecord? CurrentRecord => _currentRecord;

    public event EventHandler<bool>? LicenseStateChanged;

    /// <summary>
    /// Shared by all revocation-list fetches; a request that exceeds 15 seconds throws, and
    /// ValidateLicenseAsync swallows that and keeps the license.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private LicenseService()
    {
        LoadPersistedLicense();
        // Tokens from the protocol handler are activated on the UI thread; the result tuple is
        // discarded, so a failed activation here only shows through the unchanged properties.
        ProtocolHandlerService.ActivationReceived += token =>
        {
            Dispatcher.UIThread.Post(async () =>
            {
                await ActivateAsync(token);
            });
        };
    }

    /// <summary>
    /// Returns at once when already Pro; otherwise checks again inside the lock and reloads only if
    /// a license file exists. A file that keeps failing checks is fully reloaded on every call, and
    /// each failure runs ClearLicense and raises LicenseStateChanged(false).
    /// </summary>
    public void EnsureLicenseLoaded()
    {
        if (_isPro)
        {
            return;
        }

        lock (_loadLock)
        {
            if (_isPro)
            {
                return;
            }

            if (File.Exists(PrimaryLicenseFilePath) || File.Exists(MachineBackupLicenseFilePath))
            {
                LoadPersistedLicense();
            }
        }
    }

    /// <summary>
    /// Free always gives false; Pro with an empty Features list gives true for any name; otherwise
    /// the match ignores case, so "UNLIMITED_DVR" matches "unlimited_dvr".
    /// </summary>
    public bool HasFeature(string featureName)
    {
        EnsureLicenseLoaded();
        if (!IsPro) return false;
        if (Features.Count == 0) return true;
        return System.Linq.Enumerable.Contains(Features, featureName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads MachineGuid from the 64-bit registry view, then the 32-bit view. Any exception, such
    /// as denied access, moves on to the next attempt, and an empty string comes back when both
    /// fail.
    /// </summary>
    public static string GetMachineGuid()
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrEmpty(guid))
            {
                return guid;
            }
        }
        catch
        {
            // Permission denied or key not found, fallback
        }

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrEmpty(guid))
            {
                return guid;
            }
        }
        catch
        {
        }

        return "";
    }

    /// <summary>
    /// Joins a fixed prefix, the machine GUID when present, the machine name, the processor count
    /// and the OS version string with '|', then hashes the result with SHA-256 into 64 uppercase
    /// hex characters. A change to any part, such as an OS update that alters VersionString, gives
    /// a different fingerprint.
    /// </summary>
    public static string GetMachineFingerprint()
    {
        try
        {
            var sb = new StringBuilder();
            sb.Append("BrariRo-Salt-2026|");
            
            var machineGuid = GetMachineGuid();
            if (!string.IsNullOrEmpty(machineGuid))
            {
                sb.Append(machineGuid).Append('|');
            }

            sb.Append(Environment.MachineName).Append('|');
            sb.Append(Environment.ProcessorCount).Append('|');
            sb.Append(Environment.OSVersion.VersionString);

            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            var hashBytes = System.Security.Cryptography.SHA256.HashData(bytes);
            return Convert.ToHexString(hashBytes);
        }
        catch
        {
            // Not a hash, so it never equals a fingerprint produced by the normal path.
            return "DEFAULT_MACHINE_HASH_" + Environment.MachineName;
        }
    }

    /// <summary>
    /// Blank stored hashes are rejected. The current fingerprint is compared first, ignoring case,
    /// and only then are alternative processor counts tried.
    /// </summary>
    public static bool IsHardwareMatch(string storedHash)
    {
        if (string.IsNullOrWhiteSpace(storedHash))
        {
            return false;
        }

        var currentFingerprint = GetMachineFingerprint();
        if (string.Equals(storedHash, currentFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Accept fingerprints computed with a different processor count
        try
        {
            var machineGuid = GetMachineGuid();
            var machineName = Environment.MachineName;
            var osVer = Environment.OSVersion.VersionString;

            // Holds 1 to 32, plus 64 and the current count, and the set removes duplicates, so 33
            // or 34 hashes are tried. For example, a record made on 8 cores is accepted on 16
            // cores only if GUID, name and OS string still match.
            var candidateCounts = new System.Collections.Generic.HashSet<int>
            {
                1, 2, 4, 6, 8, 12, 16, 20, 24, 32, 64, Environment.ProcessorCount
            };
            
            for (int i = 1; i <= 32; i++)
            {
                candidateCounts.Add(i);
            }

            foreach (var count in candidateCounts)
            {
                // The format has to stay identical to GetMachineFingerprint, or no candidate hash
                // can ever match a stored one.
                var sb2 = new StringBuilder();
                sb2.Append("BrariRo-Salt-2026|");
                if (!string.IsNullOrEmpty(machineGuid))
                {
                    sb2.Append(machineGuid).Append('|');
                }
                sb2.Append(machineName).Append('|');
                sb2.Append(count).Append('|');
                sb2.Append(osVer);
                
                var fpBytes = Encoding.UTF8.GetBytes(sb2.ToString());
                var fpHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fpBytes));
                if (string.Equals(storedHash, fpHash, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Uses the first 8 hex characters of the fingerprint, for example "BrariRo on DESK01
    /// (1A2B3C4D)"; "NODE" appears only when the fingerprint is shorter than 8 characters.
    /// </summary>
    public static string GetInstanceName()
    {
        var fingerprint = GetMachineFingerprint();
        var instId = fingerprint.Length >= 8 ? fingerprint.Substring(0, 8) : "NODE";
        return $"BrariRo on {Environment.MachineName} ({instId})";
    }

    /// <summary>
    /// Dotted tokens show the last 4 characters of their second segment, so "aaa.bcdefgh.sig"
    /// becomes "FS-PRO-••••-efgh". Keys with the test prefixes all get the "LUCID-" label, and
    /// other keys get "FS-".
    /// </summary>
    public static string MaskLicenseKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return "";
        }

        key = key.Trim();

        if (key.Contains('.'))
        {
            var parts = key.Split('.');
            var content = parts.Length > 1 ? parts[1] : parts[0];
            var last4 = content.Length >= 4 ? content[^4..] : content;
            return $"FS-PRO-••••-{last4}";
        }

        if (key.StartsWith("SANDBOX-", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("LUCID-", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("TEST-", StringComparison.OrdinalIgnoreCase))
        {
            // Each of the three prefixes is at least 5 characters long, so key[^4..] has enough
            // characters here.
            if (key.Length <= 8) return "••••" + key[^4..];
            return $"LUCID-••••-{key[^4..]}";
        }

        // Plain keys shorter than 4 characters are shown in full after the dots.
        if (key.Length <= 8) return "••••" + (key.Length >= 4 ? key[^4..] : key);
        return $"FS-••••-{key[^4..]}";
    }

    /// <summary>
    /// A JSON object yields the first non-null value among "token", "license_token" and
    /// "licenseToken". An object with none of them, or invalid JSON, falls through and is returned
    /// as trimmed text.
    /// </summary>
    public static string ExtractToken(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return "";
        }

        var trimmed = input.Trim();

        if (trimmed.StartsWith("{") && trimmed.EndsWith("}"))
        {
            try
            {
                var json = System.Text.Json.Nodes.JsonNode.Parse(trimmed) as System.Text.Json.Nodes.JsonObject;
                if (json != null)
                {
                    if (json.TryGetPropertyValue("token", out var val1) && val1 != null) return val1.ToString().Trim();
                    if (json.TryGetPropertyValue("license_token", out var val2) && val2 != null) return val2.ToString().Trim();
                    if (json.TryGetPropertyValue("licenseToken", out var val3) && val3 != null) return val3.ToString().Trim();
                }
            }
            catch
            {
                // Not valid JSON, fallback to raw text
            }
        }

        // Strips one pair of surrounding quotes, so "\"abc.def\"" becomes abc.def.
        if (trimmed.Length >= 2 && trimmed.StartsWith("\"") && trimmed.EndsWith("\""))
        {
            trimmed = trimmed[1..^1].Trim();
        }

        return trimmed;
    }

    /// <summary>
    /// Entry point used by the protocol-handler subscription in the constructor.
    /// </summary>
    public Task<(bool success, string message)> ActivateAsync(string token) => ActivateLicenseAsync(token);

    /// <summary>
    /// Order: reject blank input, run the debugger check, extract the token, take the sandbox path
    /// or verify the signature, then build, save and apply a record. A success is returned even if
    /// neither file could be written, because SavePersistedLicense swallows its errors.
    /// </summary>
    public async Task<(bool success, string message)> ActivateLicenseAsync(string inputKeyOrToken)
    {
        if (string.IsNullOrWhiteSpace(inputKeyOrToken))
        {
            return (false, "Please enter a valid license token or load a .license file.");
        }

        // Runs before any parsing, so an attached debugger blocks every activation, sandbox keys
        // included.
        var integrityCheck = AntiTamperGuard.PerformIntegrityCheck();
        if (integrityCheck.DebuggerDetected)
        {
            return (false, "Activation blocked: Debugger attachment detected.");
        }

        string input = inputKeyOrToken.Trim();

        string token = ExtractToken(input);

        // Sandbox keys activate evaluation builds locally without token verification
        if (FailsafeLicensingConfig.IsSandboxKey(token))
        {
            // The sandbox record is derived entirely from local data: the key is uppercased and
            // both ids end in the first 8 characters of the fingerprint.
            await Task.Delay(300);

            var instanceName = GetInstanceName();
            var hardwareHash = GetMachineFingerprint();
            var shortHash = hardwareHash.Length >= 8 ? hardwareHash.Substring(0, 8) : "SANDBOX";

            var record = new LicenseRecord
            {
                LicenseKey = token.ToUpperInvariant(),
                LicenseToken = token,
                LicenseId = "SANDBOX-" + shortHash,
                LicenseType = "commercial_perpetual",
                Features = new System.Collections.Generic.List<string> { "commercial_execution", "offline_verification", "unlimited_dvr", "interactive_firewall", "custom_themes" },
                InstanceId = "SANDBOX-INST-" + shortHash,
                InstanceName = instanceName,
                CustomerName = "BrariRo Evaluation / Tester",
                CustomerEmail = "eval@evaluation.example",
                HardwareHash = hardwareHash,
                ActivatedAt = DateTime.UtcNow,
                LastValidatedAt = DateTime.UtcNow,
                IsValid = true
            };

            // Saving comes before applying so the files already hold the record when
            // LicenseStateChanged fires.
            SavePersistedLicense(record);
            ApplyLicenseRecord(record);

            return (true, "BrariRo Pro (Sandbox Evaluation) activated successfully!");
        }

        try
        {
            // CurrentTimestamp makes expiry count at activation time; the reload check in
            // LoadPersistedLicense passes no timestamp.
            var options = new VerifyLicenseOptions
            {
                ExpectedAppId = LicensingAppId,
                CurrentTimestamp = DateTime.UtcNow
            };

            var verifyResult = ClientLicenseVerifier.VerifyLicenseToken(token, LicenseVerificationKey, options);

            if (!verifyResult.Valid)
            {
                // Known verifier error codes become user messages; any other code is shown raw, or
                // "Unknown verification error" when null.
                string friendlyError = verifyResult.Error switch
                {
                    "APP_ID_MISMATCH" => "This license token belongs to a different application, not BrariRo.",
                    "LICENSE_EXPIRED" => "This license token has expired.",
                    "INVALID_SIGNATURE" => "Cryptographic signature verification failed. Token is corrupted or invalid.",
                    "INVALID_TOKEN_FORMAT" or "INVALID_TOKEN_STRUCTURE" or "CORRUPTED_TOKEN_ENCODING" => "Invalid token structure. Please paste a complete token or load a valid .license file.",
                    "UNSUPPORTED_OR_EXPIRED_KEY_GENERATION" => "License uses an unrecognized signing key generation.",
                    "LICENSE_REVOKED" => "License has been revoked: " + (verifyResult.RevocationReason ?? "Blocked by issuer") + ".",
                    _ => "Activation failed: " + (verifyResult.Error ?? "Unknown verification error") + ".",
                };
                return (false, friendlyError);
            }

            var payload = verifyResult.Payload;
            var instanceName = GetInstanceName();
            var hardwareHash = GetMachineFingerprint();

            // Extract feature strings from Entitlements
            var featuresList = new System.Collections.Generic.List<string>();
            // Verification succeeded, so Payload is dereferenced without a null check. Only a JSON
            // array under "features" is read, empty strings are dropped, and an empty result falls
            // back to the same five defaults the sandbox record uses.
            if (payload!.Entitlements != null && payload.Entitlements.TryGetPropertyValue("features", out var featNode))
            {
                if (featNode is System.Text.Json.Nodes.JsonArray arr)
                {
                    foreach (var x in arr)
                    {
                        var s = x?.ToString();
                        if (!string.IsNullOrEmpty(s)) featuresList.Add(s);
                    }
                }
            }
            if (featuresList.Count == 0)
            {
                featuresList.AddRange(new[] { "commercial_execution", "offline_verification", "unlimited_dvr", "interactive_firewall", "custom_themes" });
            }

            // Email comes from "customer_email", then "email", then the token subject if it
            // contains '@'; the name comes from "customer_name", then "name"; both stay empty
            // otherwise.
            var extEmail = "";
            var extName = "";
            if (payload.Entitlements != null)
            {
                if (payload.Entitlements.TryGetPropertyValue("customer_email", out var emailNode) && emailNode != null) extEmail = emailNode.ToString();
                else if (payload.Entitlements.TryGetPropertyValue("email", out var emailNode2) && emailNode2 != null) extEmail = emailNode2.ToString();
                if (payload.Entitlements.TryGetPropertyValue("customer_name", out var nameNode) && nameNode != null) extName = nameNode.ToString();
                else if (payload.Entitlements.TryGetPropertyValue("name", out var nameNode2) && nameNode2 != null) extName = nameNode2.ToString();
            }
            if (string.IsNullOrWhiteSpace(extEmail) && !string.IsNullOrWhiteSpace(payload.Sub) && payload.Sub.Contains('@'))
            {
                extEmail = payload.Sub;
            }

            // The verified token is stored as both LicenseKey and LicenseToken, and a missing
            // license type defaults to "commercial_perpetual".
            var record = new LicenseRecord
            {
                LicenseKey = token,
                LicenseToken = token,
                LicenseId = payload.LicenseId ?? "",
                LicenseType = payload.LicType ?? "commercial_perpetual",
                Features = featuresList,
                InstanceId = GetInstanceName(),
                InstanceName = instanceName,
                CustomerName = extName,
                CustomerEmail = extEmail,
                HardwareHash = hardwareHash,
                ActivatedAt = DateTime.UtcNow,
                LastValidatedAt = DateTime.UtcNow,
                IsValid = true
            };

            SavePersistedLicense(record);
            ApplyLicenseRecord(record);
            return (true, "BrariRo Pro activated successfully via Failsafe Ed25519 license!");
        }
        catch (Exception ex)
        {
            // Any exception during verification or payload reading becomes a failure message, and
            // files and current state are left unchanged.
            return (false, "Activation error: " + ex.Message);
        }
    }

    /// <summary>
    /// Acts only on this machine: it deletes both persisted copies and resets the properties to
    /// Free. It fails only when there is no record or the record has neither key nor token.
    /// </summary>
    public async Task<(bool success, string message)> DeactivateLicenseAsync()
    {
        if (_currentRecord == null || (string.IsNullOrWhiteSpace(_currentRecord.LicenseKey) && string.IsNullOrWhiteSpace(_currentRecord.LicenseToken)))
        {
            return (false, "No active license found to deactivate.");
        }

        await Task.Delay(200);

        RemovePersistedLicense();
        ClearLicense();

        return (true, "License deactivated on this machine. Machine reset to Free edition.");
    }

    /// <summary>
    /// Sandbox records and records without a token are skipped. A non-success response, a CRL whose
    /// signature fails, or any exception leaves the license as it is; only a verified CRL can
    /// revoke it or refresh LastValidatedAt.
    /// </summary>
    public async Task ValidateLicenseAsync()
    {
        if (_currentRecord == null || string.IsNullOrWhiteSpace(_currentRecord.LicenseToken))
        {
            return;
        }

        if (FailsafeLicensingConfig.IsSandboxKey(_currentRecord.LicenseKey))
        {
            return;
        }

        try
        {
            using var resp = await _http.GetAsync(CrlUrl);
            if (!resp.IsSuccessStatusCode)
            {
                return;
            }

            var jsonBody = await resp.Content.ReadAsStringAsync();
            var signedCrl = JsonSerializer.Deserialize<SignedCrlDocument>(jsonBody);
            if (signedCrl != null && ClientLicenseVerifier.VerifyCrl(signedCrl, LicenseVerificationKey))
            {
                // Matches on LicenseId, and entries whose reason is "account_deleted" do not count
                // as revocation.
                bool isRevoked = signedCrl.Crl.Entries.Exists(e => e.LicenseId == _currentRecord.LicenseId && e.RevocationReason != "account_deleted");
                if (isRevoked)
                {
                    RemovePersistedLicense();
                    ClearLicense();
                    return;
                }

                _currentRecord.LastValidatedAt = DateTime.UtcNow;
                SavePersistedLicense(_currentRecord);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads the primary copy and falls back to the backup, then requires in order a hardware
    /// match, a valid token signature for dotted tokens, and no clock rollback. Any failure or
    /// unexpected exception clears in-memory state but leaves the files on disk.
    /// </summary>
    private void LoadPersistedLicense()
    {
        try
        {
            LicenseRecord? record = null;
            bool isFromBackup = false;

            if (File.Exists(PrimaryLicenseFilePath))
            {
                try
                {
                    var encrypted = File.ReadAllBytes(PrimaryLicenseFilePath);
                    var decrypted = ProtectedData.Unprotect(
                        encrypted,
                        EntropyBytes,
                        DataProtectionScope.CurrentUser
                    );
                    var json = Encoding.UTF8.GetString(decrypted);
                    record = JsonSerializer.Deserialize<LicenseRecord>(json);
                }
                catch (Exception)
                {
                }
            }

            // The backup is also consulted when the primary decrypts but has IsValid false, and it
            // replaces that record only if the backup is valid itself.
            if (record == null || !record.IsValid)
            {
                if (File.Exists(MachineBackupLicenseFilePath))
                {
                    try
                    {
                        var encryptedBackup = File.ReadAllBytes(MachineBackupLicenseFilePath);
                        var decryptedBackup = ProtectedData.Unprotect(
                            encryptedBackup,
                            MachineEntropyBytes,
                            DataProtectionScope.LocalMachine
                        );
                        var jsonBackup = Encoding.UTF8.GetString(decryptedBackup);
                        var recordBackup = JsonSerializer.Deserialize<LicenseRecord>(jsonBackup);
                        if (recordBackup != null && recordBackup.IsValid)
                        {
                            record = recordBackup;
                            isFromBackup = true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (record != null && record.IsValid)
            {
                // A fingerprint mismatch clears state without deleting files, so the same files
                // are checked again on the next EnsureLicenseLoaded.
                if (!IsHardwareMatch(record.HardwareHash))
                {
                    ClearLicense();
                    return;
                }

                // Offline token signature validation on load
                string t = !string.IsNullOrWhiteSpace(record.LicenseToken) ? record.LicenseToken : record.LicenseKey;
                // Only non-sandbox tokens containing a dot are re-verified offline, and no
                // timestamp is passed here.
                if (!string.IsNullOrWhiteSpace(t) && !FailsafeLicensingConfig.IsSandboxKey(t) && t.Contains('.'))
                {
                    var isPresent = ClientLicenseVerifier.VerifyLicenseToken(t, LicenseVerificationKey, new VerifyLicenseOptions { ExpectedAppId = LicensingAppId });
                    if (!isPresent.Valid)
                    {
                        ClearLicense();
                        return;
                    }
                }

                // Records whose LastValidatedAt was never set skip the rollback check.
                if (record.LastValidatedAt != default && record.LastValidatedAt != DateTime.MinValue &&
                    LicensingGuard.CheckClockRollback(DateTime.UtcNow, record.LastValidatedAt) == ClockRollbackStatus.RollbackDetected)
                {
                    LicenseStatusText = "Clock Error: Rollback Detected";
                    ClearLicense();
                    return;
                }

                // This update stays in memory unless the record came from the backup or a later
                // CRL check re-saves it.
                if (DateTime.UtcNow > record.LastValidatedAt)
                {
                    record.LastValidatedAt = DateTime.UtcNow;
                }

                // Restoring from the backup rewrites both copies, which recreates a missing or
                // damaged primary file.
                if (isFromBackup)
                {
                    SavePersistedLicense(record);
                }

                ApplyLicenseRecord(record);
                // Started without awaiting; ValidateLicenseAsync catches its own exceptions, and
                // this also runs during construction.
                _ = ValidateLicenseAsync();
            }
            else
            {
                ClearLicense();
            }
        }
        catch (Exception)
        {
            ClearLicense();
        }
    }

    /// <summary>
    /// The same JSON is encrypted twice with different entropy and scope. Each write is tried
    /// independently and failures are swallowed, so one copy can be updated while the other is not.
    /// </summary>
    private void SavePersistedLicense(LicenseRecord record)
    {
        var json = JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true });
        var data = Encoding.UTF8.GetBytes(json);

        // Save to Primary Path (User Roaming AppData)
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PrimaryLicenseFilePath)!);
            var encryptedPrimary = ProtectedData.Protect(
                data,
                EntropyBytes,
                DataProtectionScope.CurrentUser
            );
            File.WriteAllBytes(PrimaryLicenseFilePath, encryptedPrimary);
        }
        catch (Exception)
        {
        }

        // Save to Machine Backup Path (ProgramData) – Survival after profile delete
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MachineBackupLicenseFilePath)!);
            var encryptedMachine = ProtectedData.Protect(
                data,
                MachineEntropyBytes,
                DataProtectionScope.LocalMachine
            );
            File.WriteAllBytes(MachineBackupLicenseFilePath, encryptedMachine);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Each file is deleted independently, so a failure on one still lets the other be removed.
    /// </summary>
    private void RemovePersistedLicense()
    {
        try
        {
            if (File.Exists(PrimaryLicenseFilePath))
            {
                File.Delete(PrimaryLicenseFilePath);
            }
        }
        catch
        {
        }

        try
        {
            if (File.Exists(MachineBackupLicenseFilePath))
            {
                File.Delete(MachineBackupLicenseFilePath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// MaskedKey prefers LicenseId, then the token, then the key. Off the UI thread with a running
    /// app, the update is posted, so a caller may still read the old _currentRecord and IsPro right
    /// after this returns.
    /// </summary>
    private void ApplyLicenseRecord(LicenseRecord record)
    {
        void Action()
        {
            _currentRecord = record;
            IsPro = true;
            LicenseStatusText = "Pro Edition";
            LicensedTo = !string.IsNullOrWhiteSpace(record.CustomerName)
                ? record.CustomerName
                : (!string.IsNullOrWhiteSpace(record.CustomerEmail) ? record.CustomerEmail : "Licensed User");
            MaskedKey = MaskLicenseKey(!string.IsNullOrWhiteSpace(record.LicenseId) ? record.LicenseId : (!string.IsNullOrWhiteSpace(record.LicenseToken) ? record.LicenseToken : record.LicenseKey));
            InstanceId = record.InstanceId;
            LicenseId = record.LicenseId;
            LicenseType = record.LicenseType;
            Features = record.Features ?? new System.Collections.Generic.List<string>();
            ActivatedAt = record.ActivatedAt;

            LicenseStateChanged?.Invoke(this, true);
        }

        // Without Application.Current, such as during construction before the app starts, the
        // update runs inline on the calling thread.
        if (Application.Current != null && !Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(Action);
        }
        else
        {
            Action();
        }
    }

    /// <summary>
    /// Resets every published property and raises LicenseStateChanged(false) on each call, even
    /// when the app was already Free, using the same thread rule as ApplyLicenseRecord.
    /// </summary>
    private void ClearLicense()
    {
        void Action()
        {
            _currentRecord = null;
            IsPro = false;
            LicenseStatusText = "Free Edition";
            LicensedTo = null;
            MaskedKey = null;
            InstanceId = null;
            LicenseId = null;
            LicenseType = null;
            Features = new System.Collections.Generic.List<string>();
            ActivatedAt = null;

            LicenseStateChanged?.Invoke(this, false);
        }

        if (Application.Current != null && !Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(Action);
        }
        else
        {
            Action();
        }
    }
}
