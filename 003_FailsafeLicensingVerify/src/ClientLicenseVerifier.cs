/*
 * Checks a signed license token offline and keeps per-app state between checks. The static
 * VerifyLicenseToken splits the token, picks a public key by key generation through
 * ResolvePublicKey, checks the Ed25519 signature over the canonical payload JSON and then checks
 * the claims and an optional revocation list. The instance method Verify loads the stored state
 * through ILicenseStorage, rejects a clock that went back, calls VerifyLicenseToken, applies the
 * offline grace period and saves new state only when the token is valid. VerifyCrl checks a signed
 * revocation list on its own and is not called by Verify.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Failsafe.Licensing.Verify
{
  public class ClientLicenseVerifier
  {
    public string AppId { get; }
    public object PublicKeyBundle { get; }
    public string ApiUrl { get; }
    public string CrlUrl { get; }
    public string PublicKeysUrl { get; }
    /// <summary>
    /// Default is 30 days, 2,592,000,000 ms; Verify compares it with the time since the stored last
    /// online validation.
    /// </summary>
    public long OfflineGracePeriodMs { get; }
    /// <summary>
    /// Default is 5 minutes, 300,000 ms, the amount the clock may go back from the highest time
    /// stored before Verify refuses.
    /// </summary>
    public long ClockRollbackToleranceMs { get; }
    public ILicenseStorage Storage { get; }
    public string? ExpectedUserUuid { get; }
    public string? RequiredFeature { get; }
    public string? AppSemver { get; }

    public ClientLicenseVerifier(
      string appId,
      object publicKeyBundle,
      string apiUrl = "https://licensing-api.example",
      string? crlUrl = null,
      string? publicKeysUrl = null,
      long offlineGracePeriodMs = 30L * 24 * 60 * 60 * 1000,
      long clockRollbackToleranceMs = 5L * 60 * 1000,
      ILicenseStorage? storage = null,
      string? expectedUserUuid = null,
      string? requiredFeature = null,
      string? appSemver = null)
    {
      AppId = appId;
      PublicKeyBundle = publicKeyBundle;
      // A base URL ending in '/' loses it, so each derived URL below has a single separator.
      ApiUrl = apiUrl.TrimEnd('/');
      CrlUrl = crlUrl ?? $"{ApiUrl}/v1/crl";
      PublicKeysUrl = publicKeysUrl ?? $"{ApiUrl}/.well-known/ed25519-public-keys";
      OfflineGracePeriodMs = offlineGracePeriodMs;
      ClockRollbackToleranceMs = clockRollbackToleranceMs;
      // Without a storage the state lives in memory, so it lasts only as long as this instance.
      Storage = storage ?? new MemoryLicenseStorage();
      ExpectedUserUuid = expectedUserUuid;
      RequiredFeature = requiredFeature;
      AppSemver = appSemver;
    }

    /// <summary>
    /// Returns the 32-byte key for keyGen, or null when no usable key is found. A raw byte array or
    /// a string is used whatever keyGen is, while a bundle is searched for a matching key
    /// generation. A byte array of any other length falls through every branch and yields null.
    /// </summary>
    public static byte[]? ResolvePublicKey(object keyInput, int keyGen, DateTime now)
    {
      if (keyInput is byte[] rawBytes && rawBytes.Length == 32)
      {
        return rawBytes;
      }
      if (keyInput is string hexOrB64)
      {
        // A 64-character string is always read as hex. Other strings are tried as base64url and
        // kept only if they decode to 32 bytes, and a decode error is swallowed so the result is
        // null.
        if (hexOrB64.Length == 64)
        {
          return Ed25519Core.HexToBytes(hexOrB64);
        }
        try
        {
          var decoded = Ed25519Core.Base64UrlDecode(hexOrB64);
          if (decoded.Length == 32) return decoded;
        }
        catch { }
      }
      // A List or array of PublicKeyBundleItem matches here, because the parameter is only typed
      // as object.
      if (keyInput is IEnumerable<PublicKeyBundleItem> bundle)
      {
        foreach (var entry in bundle)
        {
          if (entry.KeyGen == keyGen)
          {
            // A compromised entry ends the search at once, even if a later entry has the same key
            // generation.
            if (entry.Status == "compromised") return null;
            if (entry.Status == "sunset" && !string.IsNullOrEmpty(entry.SunsetAt))
            {
              // A sunset date that does not parse leaves the entry usable. A parsed date only
              // blocks the key once now is past it.
              if (DateTime.TryParse(entry.SunsetAt, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var sunsetDate) && now > sunsetDate)
              {
                return null;
              }
            }
            // The base64url form wins over hex. An entry with neither lets the loop go on to later
            // entries with the same key generation.
            if (!string.IsNullOrEmpty(entry.PublicKeyBase64Url))
            {
              return Ed25519Core.Base64UrlDecode(entry.PublicKeyBase64Url);
            }
            if (!string.IsNullOrEmpty(entry.PublicKeyHex))
            {
              return Ed25519Core.HexToBytes(entry.PublicKeyHex);
            }
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned: format, structure, decoding,
    /// key, signature, issuer, app id, user, expiry, feature, revocation. The result carries the
    /// payload only for the last three failures and for success.
    /// </summary>
    public static VerifyResult VerifyLicenseToken(string token, object keyInput, VerifyLicenseOptions? options = null)
    {
      // An injected time replaces the clock for both the expiry check and the sunset check on the
      // key.
      var now = options?.CurrentTimestamp ?? DateTime.UtcNow;
      if (string.IsNullOrWhiteSpace(token))
      {
        return new VerifyResult { Valid = false, Error = "INVALID_TOKEN_FORMAT" };
      }

      // The token must be exactly "payload.signature", both base64url. A third part or a missing
      // dot gives INVALID_TOKEN_STRUCTURE.
      var parts = token.Split('.');
      if (parts.Length != 2)
      {
        return new VerifyResult { Valid = false, Error = "INVALID_TOKEN_STRUCTURE" };
      }

      byte[] payloadBytes;
      byte[] signatureBytes;
      try
      {
        payloadBytes = Ed25519Core.Base64UrlDecode(parts[0]);
        signatureBytes = Ed25519Core.Base64UrlDecode(parts[1]);
      }
      catch
      {
        return new VerifyResult { Valid = false, Error = "CORRUPTED_TOKEN_ENCODING" };
      }

      // An Ed25519 signature is 64 bytes, R and then S.
      if (signatureBytes.Length != 64)
      {
        return new VerifyResult { Valid = false, Error = "INVALID_TOKEN_STRUCTURE" };
      }

      string payloadStr = Encoding.UTF8.GetString(payloadBytes);
      LicensePayload? payload;
      try
      {
        payload = JsonSerializer.Deserialize<LicensePayload>(payloadStr);
      }
      catch
      {
        return new VerifyResult { Valid = false, Error = "CORRUPTED_TOKEN_ENCODING" };
      }

      if (payload == null)
      {
        return new VerifyResult { Valid = false, Error = "CORRUPTED_TOKEN_ENCODING" };
      }

      // The key generation has to come from the payload before the signature can be checked,
      // because it selects the key.
      var keyGen = payload.KeyGen;
      var pubKeyBytes = ResolvePublicKey(keyInput, keyGen, now);
      if (pubKeyBytes == null)
      {
        return new VerifyResult { Valid = false, Error = "UNSUPPORTED_OR_EXPIRED_KEY_GENERATION" };
      }

      // The signature covers the canonical form, with sorted keys and no whitespace, not the raw
      // decoded bytes. Key order and spacing in the token therefore do not matter, but the signer
      // must have signed the same canonical text.
      string canonicalPayload = Ed25519Core.CanonicalJsonStringify(payloadStr);
      var canonicalBytes = Encoding.UTF8.GetBytes(canonicalPayload);

      if (!Ed25519Core.VerifyEd25519Signature(pubKeyBytes, canonicalBytes, signatureBytes))
      {
        return new VerifyResult { Valid = false, Error = "INVALID_SIGNATURE" };
      }

      if (payload.Iss != "failsafe.studio")
      {
        return new VerifyResult { Valid = false, Error = "INVALID_ISSUER" };
      }

      // The app id and user checks are skipped when the option is null or empty.
      if (!string.IsNullOrEmpty(options?.ExpectedAppId) && payload.AppId != options.ExpectedAppId)
      {
        return new VerifyResult { Valid = false, Error = "APP_ID_MISMATCH" };
      }

      if (!string.IsNullOrEmpty(options?.ExpectedUserUuid) && payload.Sub != options.ExpectedUserUuid)
      {
        return new VerifyResult { Valid = false, Error = "USER_UUID_MISMATCH" };
      }

      // An absent or unparseable exp means the license never expires here.
      if (!string.IsNullOrEmpty(payload.Exp) && DateTime.TryParse(payload.Exp, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expDate))
      {
        if (now > expDate)
        {
          return new VerifyResult { Valid = false, Error = "LICENSE_EXPIRED", Payload = payload };
        }
      }

      if (!string.IsNullOrEmpty(options?.RequiredFeature))
      {
        bool hasFeature = false;
        // Only a "features" array inside entitlements counts. Each element is compared by its
        // ToString text with the required feature.
        if (payload.Entitlements != null && payload.Entitlements.TryGetPropertyValue("features", out var featuresNode))
        {
          if (featuresNode is JsonArray featuresArray)
          {
            foreach (var f in featuresArray)
            {
              if (f?.ToString() == options.RequiredFeature)
              {
                hasFeature = true;
                break;
              }
            }
          }
        }
        if (!hasFeature)
        {
          return new VerifyResult { Valid = false, Error = "MISSING_REQUIRED_FEATURE", Payload = payload };
        }
      }

      // The CRL is used as passed in, and its signature is checked only by VerifyCrl. A matching
      // entry whose reason is "account_deleted" does not make the token invalid.
      if (options?.Crl != null)
      {
        var entry = options.Crl.Crl.Entries.Find(e => e.LicenseId == payload.LicenseId);
        if (entry != null)
        {
          if (entry.RevocationReason != "account_deleted")
          {
            return new VerifyResult
            {
              Valid = false,
              Revoked = true,
              RevocationReason = entry.RevocationReason,
              Error = $"LICENSE_REVOKED: {entry.RevocationReason}",
              Payload = payload
            };
          }
        }
      }

      return new VerifyResult { Valid = true, Payload = payload };
    }

    /// <summary>
    /// Returns false, and never throws, for a missing CRL or signature, an unknown or retired key,
    /// bad base64url, or a signature that does not match. Key retirement is judged against the real
    /// UTC clock, not an injected time.
    /// </summary>
    public static bool VerifyCrl(SignedCrlDocument signedCrl, object keyInput)
    {
      if (signedCrl == null || signedCrl.Crl == null || string.IsNullOrEmpty(signedCrl.Sig))
      {
        return false;
      }
      var pubKeyBytes = ResolvePublicKey(keyInput, signedCrl.KeyGen, DateTime.UtcNow);
      if (pubKeyBytes == null)
      {
        return false;
      }

      try
      {
        // The CRL is serialized again from the typed object before it is canonicalized. Only
        // properties that CrlDocument declares are part of the signed text.
        var crlStr = JsonSerializer.Serialize(signedCrl.Crl);
        var canonicalCrl = Ed25519Core.CanonicalJsonStringify(crlStr);
        var canonicalBytes = Encoding.UTF8.GetBytes(canonicalCrl);
        var sigBytes = Ed25519Core.Base64UrlDecode(signedCrl.Sig);
        return Ed25519Core.VerifyEd25519Signature(pubKeyBytes, canonicalBytes, sigBytes);
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Verifies the given token, or the cached one when none is given, and then updates the stored
    /// state. State is written only on success, so a failed check leaves the stored timestamps and
    /// token unchanged.
    /// </summary>
    public ClientVerificationResult Verify(string? licenseToken = null, DateTime? currentTimestamp = null)
    {
      var now = currentTimestamp ?? DateTime.UtcNow;
      long clientTimestampMs = new DateTimeOffset(now).ToUnixTimeMilliseconds();

      var localState = Storage.LoadState(AppId);
      var tokenToVerify = licenseToken ?? localState?.LicenseToken;

      if (string.IsNullOrEmpty(tokenToVerify))
      {
        return new ClientVerificationResult { Valid = false, Error = "No license token provided and no cached license found.", Code = "NO_LICENSE_PROVIDED" };
      }

      // Example: with a stored highest time of 1,000,000,000 ms and a 300,000 ms tolerance, a
      // clock reading of 999,600,000 is below 999,700,000 and is blocked.
      if (localState != null && localState.LastKnownSystemTimestamp > 0)
      {
        if (clientTimestampMs < localState.LastKnownSystemTimestamp - ClockRollbackToleranceMs)
        {
          return new ClientVerificationResult { Valid = false, Error = "System clock rollback detected. Verification blocked.", Code = "CLOCK_ROLLBACK_DETECTED" };
        }
      }

      var verifyOptions = new VerifyLicenseOptions
      {
        ExpectedAppId = AppId,
        ExpectedUserUuid = ExpectedUserUuid,
        RequiredFeature = RequiredFeature,
        CurrentTimestamp = now,
        Crl = localState?.CachedCrl
      };

      var validation = VerifyLicenseToken(tokenToVerify, PublicKeyBundle, verifyOptions);

      if (!validation.Valid)
      {
        var errorCode = validation.Error ?? "INVALID_SIGNATURE";
        // A revocation error such as "LICENSE_REVOKED: refund" becomes the code "LICENSE_REVOKED".
        // Other errors are used as the code unchanged.
        if (errorCode.Contains(':')) errorCode = errorCode.Split(':')[0].Trim();

        return new ClientVerificationResult
        {
          Valid = false,
          Payload = validation.Payload,
          Error = validation.Error,
          Code = errorCode,
          Revoked = validation.Revoked,
          RevocationReason = validation.RevocationReason
        };
      }

      // A token that differs from the cached one counts as a fresh online validation. Its grace
      // period starts now and its elapsed offline time is 0.
      var isNewToken = localState == null || localState.LicenseToken != tokenToVerify;
      long lastOnlineTimestamp = isNewToken ? clientTimestampMs : localState!.LastOnlineValidationTimestamp;

      long offlineTimeElapsedMs = clientTimestampMs - lastOnlineTimestamp;

      // Example with the 30-day default: a last online time 31 days ago gives 2,678,400,000 ms,
      // which is above 2,592,000,000, so the check fails and reports "31.0 days".
      if (offlineTimeElapsedMs > OfflineGracePeriodMs)
      {
        double days = (double)offlineTimeElapsedMs / (24 * 60 * 60 * 1000);
        return new ClientVerificationResult
        {
          Valid = false,
          Payload = validation.Payload,
          Error = $"Offline grace period expired ({days:F1} days since last online validation).",
          Code = "OFFLINE_GRACE_PERIOD_EXPIRED",
          GraceDaysRemaining = 0,
          LastOnlineValidation = DateTimeOffset.FromUnixTimeMilliseconds(lastOnlineTimestamp).UtcDateTime
        };
      }

      // Example: 3 days offline leaves 2,332,800,000 ms, so 27 days are reported, rounded to two
      // decimals below.
      double remainingMs = Math.Max(0, OfflineGracePeriodMs - offlineTimeElapsedMs);
      double graceDaysRemaining = remainingMs / (24 * 60 * 60 * 1000);

      var newState = new StoredLicenseState
      {
        LicenseToken = tokenToVerify,
        LastOnlineValidationTimestamp = lastOnlineTimestamp,
        LastKnownSystemTimestamp = Math.Max(clientTimestampMs, localState?.LastKnownSystemTimestamp ?? clientTimestampMs),
        CachedCrl = localState?.CachedCrl,
        CachedCrlTimestamp = localState?.CachedCrlTimestamp,
        CachedKeyBundle = localState?.CachedKeyBundle,
        CachedKeyBundleTimestamp = localState?.CachedKeyBundleTimestamp,
        Payload = validation.Payload
      };

      Storage.SaveState(AppId, newState);

      return new ClientVerificationResult
      {
        Valid = true,
        Payload = validation.Payload,
        Code = "VALID",
        IsOffline = !isNewToken,
        GraceDaysRemaining = Math.Round(graceDaysRemaining, 2),
        LastOnlineValidation = DateTimeOffset.FromUnixTimeMilliseconds(lastOnlineTimestamp).UtcDateTime
      };
    }
  }
}
