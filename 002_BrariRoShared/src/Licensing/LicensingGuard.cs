/*
 * Gates licence use in three ways. VerifyEd25519Token passes a token, the configured public key,
 * an app id, a clock value and an optional CRL to ClientLicenseVerifier, then flattens the
 * verified payload into a LicenseVerificationSummary. CheckClockRollback compares the current time
 * with a previously recorded one so callers can refuse a clock that was moved backwards. The vault
 * helpers wrap Windows DPAPI with constant entropy: they encrypt under machine scope and decrypt
 * under machine or current-user scope, returning null on failure.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Failsafe.Licensing.Verify;
using System.Linq;

namespace BrariRo.Shared.Licensing;

public static class LicensingGuard
{
    /// <summary>
    /// Default tolerance for clock rollback checks (60 minutes).
    /// </summary>
    public static readonly TimeSpan DefaultClockRollbackTolerance = TimeSpan.FromMinutes(60);

    /// <summary>
    /// Verifies the local clock has not been rolled backward relative to a trusted timestamp.
    /// </summary>
    public static ClockRollbackStatus CheckClockRollback(DateTime currentUtc, DateTime lastRecordedUtc, TimeSpan? tolerance = null)
    {
        // A timestamp that was never recorded (DateTime.MinValue, which is also the default) has
        // nothing to compare against, so it counts as valid.
        if (lastRecordedUtc == DateTime.MinValue || lastRecordedUtc == default)
        {
            return ClockRollbackStatus.Valid;
        }

        var allowed = tolerance ?? DefaultClockRollbackTolerance;
        // Only a drop beyond the tolerance is flagged. With last = 12:00 and the default 60
        // minutes, 11:30 is Valid, while 10:59 falls below 11:00 and returns RollbackDetected. Any
        // later time is Valid.
        if (currentUtc < lastRecordedUtc - allowed)
        {
            return ClockRollbackStatus.RollbackDetected;
        }

        return ClockRollbackStatus.Valid;
    }

    /// <summary>
    /// Verifies an Ed25519 offline licence token against the production public key and an optional CRL.
    /// </summary>
    public static LicenseVerificationSummary VerifyEd25519Token(string token, string? expectedAppId = null, DateTime? currentTimestamp = null, SignedCrlDocument? crl = null)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return new LicenseVerificationSummary { IsValid = false, Error = "TOKEN_EMPTY" };
        }

        // Passing currentTimestamp lets callers check against a time of their choosing instead of
        // the local clock. A null app id falls back to the configured production id.
        var now = currentTimestamp ?? DateTime.UtcNow;
        var appIdToVerify = expectedAppId ?? FailsafeLicensingConfig.ProductionAppId;

        var options = new VerifyLicenseOptions
        {
            ExpectedAppId = appIdToVerify,
            CurrentTimestamp = now,
            Crl = crl
        };

        var result = ClientLicenseVerifier.VerifyLicenseToken(
            token,
            FailsafeLicensingConfig.ProductionPublicKeyHex,
            options);

        // A failure carries the verifier's error code, or INVALID_SIGNATURE when it gives none,
        // plus its revocation flag and reason. All other fields keep their defaults.
        if (!result.Valid)
        {
            return new LicenseVerificationSummary
            {
                IsValid = false,
                Error = result.Error ?? "INVALID_SIGNATURE",
                IsRevoked = result.Revoked,
                RevocationReason = result.RevocationReason
            };
        }

        var payload = result.Payload;
        var features = new List<string>();
        // The payload is taken as non-null once Valid is true. Only a JSON array under
        // entitlements "features" is read, and each non-empty element string becomes a feature.
        // Any other shape leaves the list empty.
        if (payload!.Entitlements != null && payload.Entitlements.TryGetPropertyValue("features", out var featuresNode))
        {
            if (featuresNode is System.Text.Json.Nodes.JsonArray featArray)
            {
                foreach (var featNode in featArray)
                {
                    var featStr = featNode?.ToString();
                    if (!string.IsNullOrEmpty(featStr))
                    {
                        features.Add(featStr);
                    }
                }
            }
        }

        // If no features listed, grant the standard commercial group
        if (features.Count == 0)
        {
            // An empty list covers both a missing features entry and an array whose elements were
            // all empty.
            features.AddRange(new[]
            {
                "commercial_execution",
                "offline_verification",
                "unlimited_dvr",
                "interactive_firewall",
                "custom_themes"
            });
        }

        string email = "";
        string name = "";

        if (payload.Entitlements != null)
        {
            // customer_email takes precedence over email, and customer_name over name. A key
            // present with a JSON null falls through to the alternative key.
            if (payload.Entitlements.TryGetPropertyValue("customer_email", out var emailNode) && emailNode != null)
            {
                email = emailNode.ToString();
            }
            else if (payload.Entitlements.TryGetPropertyValue("email", out var emailNode2) && emailNode2 != null)
            {
                email = emailNode2.ToString();
            }

            if (payload.Entitlements.TryGetPropertyValue("customer_name", out var nameNode) && nameNode != null)
            {
                name = nameNode.ToString();
            }
            else if (payload.Entitlements.TryGetPropertyValue("name", out var nameNode2) && nameNode2 != null)
            {
                name = nameNode2.ToString();
            }
        }

        // Fallback: use subject if email is blank and subject looks like email
        if (string.IsNullOrWhiteSpace(email) && !string.IsNullOrWhiteSpace(payload.Sub) && payload.Sub.Contains('@'))
        {
            email = payload.Sub;
        }

        DateTime? expires = null;
        if (!string.IsNullOrEmpty(payload.Exp))
        {
            // An expiry that DateTime.TryParse rejects leaves ExpiresAt null, the same as when no
            // expiry is present, and the token still counts as valid.
            if (DateTime.TryParse(payload.Exp, out var parsedExp))
            {
                expires = parsedExp;
            }
        }

        // A missing license id becomes an empty string, and a missing type becomes
        // commercial_perpetual rather than the summary's own free default.
        return new LicenseVerificationSummary
        {
            IsValid = true,
            LicenseId = payload.LicenseId ?? "",
            LicenseType = payload.LicType ?? "commercial_perpetual",
            Features = features,
            CustomerEmail = email,
            CustomerName = name,
            ExpiresAt = expires
        };
    }

    /// <summary>
    /// Decrypts a machine-scoped vault blob.
    /// Uses the constant machine entropy with LocalMachine scope.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string? DecryptMachineVault(byte[] cipherBytes)
    {
        try
        {
            var salt = MachineEntropyBytes;
            // Unprotects under LocalMachine scope with the machine entropy. Any exception, for
            // example from mismatched entropy or scope, is swallowed and reported as null.
            var buffer = ProtectedData.Unprotect(cipherBytes, salt, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(buffer);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fixed entropy strings, UTF-8 encoded. The user vault uses the primary bytes and both
    /// machine-vault methods use the machine bytes, so a blob decrypts only with the matching pair
    /// of entropy and scope.
    /// </summary>
    public static readonly byte[] PrimaryEntropyBytes = Encoding.UTF8.GetBytes("PRIMARY_DPAPI_ENTROPY_PLACEHOLDER");
    public static readonly byte[] MachineEntropyBytes = Encoding.UTF8.GetBytes("MACHINE_DPAPI_ENTROPY_PLACEHOLDER");

    /// <summary>
    /// Encrypts a plain token text blob with LocalMachine scope using the constant machine entropy.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static byte[] EncryptMachineVault(string plainText)
    {
        var salt = MachineEntropyBytes;
        var buffer = Encoding.UTF8.GetBytes(plainText);
        // Unlike the decrypt helpers, this method lets DPAPI exceptions propagate to the caller.
        return ProtectedData.Protect(buffer, salt, DataProtectionScope.LocalMachine);
    }

    /// <summary>
    /// Decrypts a user-scoped encrypted token blob.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string? DecryptUserVault(byte[] cipherBytes)
    {
        try
        {
            var salt = PrimaryEntropyBytes;
            // Only blobs protected for the same Windows user with the primary entropy decrypt
            // here; every failure returns null.
            var buffer = ProtectedData.Unprotect(cipherBytes, salt, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(buffer);
        }
        catch
        {
            return null;
        }
    }
}
