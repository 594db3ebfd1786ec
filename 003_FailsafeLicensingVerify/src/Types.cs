/*
 * Data classes for the license payload, key bundle entries, the revocation list and the stored
 * client state. JsonPropertyName fixes the JSON names. StoredLicenseState has no such attributes,
 * so it is serialized under its C# property names. A field missing from the input JSON keeps the
 * initializer value shown, which is how deserialized tokens and CRLs get their defaults.
 */
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Collections.Generic;

namespace Failsafe.Licensing.Verify
{
  public class LicensePayload
  {
    [JsonPropertyName("iss")]
    public string Iss { get; set; } = "failsafe.studio";

    [JsonPropertyName("sub")]
    public string Sub { get; set; } = string.Empty;

    [JsonPropertyName("app_id")]
    public string AppId { get; set; } = string.Empty;

    [JsonPropertyName("license_id")]
    public string LicenseId { get; set; } = string.Empty;

    [JsonPropertyName("lic_type")]
    public string LicType { get; set; } = string.Empty;

    [JsonPropertyName("entitlements")]
    public JsonObject Entitlements { get; set; } = new JsonObject();

    /// <summary>
    /// Selects the bundle entry whose key checks the signature; it is 1 when the token omits it.
    /// </summary>
    [JsonPropertyName("key_gen")]
    public int KeyGen { get; set; } = 1;

    /// <summary>
    /// Kept as text. The verifier parses only exp as a date, and any date-time text that
    /// DateTime.TryParse accepts is read as UTC.
    /// </summary>
    [JsonPropertyName("iat")]
    public string Iat { get; set; } = string.Empty;

    // Optional
    [JsonPropertyName("exp")]
    public string? Exp { get; set; }
  }

  public class PublicKeyBundleItem
  {
    [JsonPropertyName("key_gen")]
    public int KeyGen { get; set; }

    /// <summary>
    /// Used before PublicKeyHex when it is not empty.
    /// </summary>
    [JsonPropertyName("public_key_base64url")]
    public string PublicKeyBase64Url { get; set; } = string.Empty;

    [JsonPropertyName("public_key_hex")]
    public string? PublicKeyHex { get; set; }

    /// <summary>
    /// "compromised" always rejects. "sunset" rejects once SunsetAt has passed. Any other value is
    /// usable.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "active";

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = string.Empty;

    [JsonPropertyName("sunset_at")]
    public string? SunsetAt { get; set; }
  }

  public class CrlEntry
  {
    [JsonPropertyName("license_id")]
    public string LicenseId { get; set; } = string.Empty;

    /// <summary>
    /// "account_deleted" is the one reason that does not reject a token.
    /// </summary>
    [JsonPropertyName("revocation_reason")]
    public string RevocationReason { get; set; } = string.Empty;

    [JsonPropertyName("revoked_at")]
    public string RevokedAt { get; set; } = string.Empty;
  }

  public class CrlDocument
  {
    [JsonPropertyName("issuer")]
    public string Issuer { get; set; } = "failsafe.studio";

    [JsonPropertyName("crl_generation")]
    public int CrlGeneration { get; set; }

    [JsonPropertyName("issued_at")]
    public string IssuedAt { get; set; } = string.Empty;

    [JsonPropertyName("entries")]
    public List<CrlEntry> Entries { get; set; } = new List<CrlEntry>();
  }

  public class SignedCrlDocument
  {
    [JsonPropertyName("key_gen")]
    public int KeyGen { get; set; }

    [JsonPropertyName("crl")]
    public CrlDocument Crl { get; set; } = new CrlDocument();

    [JsonPropertyName("sig")]
    public string Sig { get; set; } = string.Empty;
  }

  public class StoredLicenseState
  {
    public string LicenseToken { get; set; } = string.Empty;

    /// <summary>
    /// Unix milliseconds of the start of the offline grace period. It is reset only when a
    /// different token is verified.
    /// </summary>
    public long LastOnlineValidationTimestamp { get; set; }

    /// <summary>
    /// Highest Unix-millisecond clock reading seen so far, used by the rollback check.
    /// </summary>
    public long LastKnownSystemTimestamp { get; set; }

    /// <summary>
    /// Passed into token checks as the revocation list. This field and the other cache fields below
    /// are only carried from one saved state to the next by Verify.
    /// </summary>
    public SignedCrlDocument? CachedCrl { get; set; }

    public long? CachedCrlTimestamp { get; set; }

    public List<PublicKeyBundleItem>? CachedKeyBundle { get; set; }

    public long? CachedKeyBundleTimestamp { get; set; }

    public LicensePayload? Payload { get; set; }
  }
}
