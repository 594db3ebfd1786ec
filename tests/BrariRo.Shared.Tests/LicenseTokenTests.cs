using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrariRo.Shared.Evidence;
using BrariRo.Shared.Licensing;
using Failsafe.Licensing.Verify;

namespace BrariRo.Shared.Tests;

public class LicenseTokenTests
{
    /// <summary>
    /// One key pair is shared by every test, and Check always verifies against its public key.
    /// </summary>
    private static readonly (byte[] Public, byte[] Seed) Key = Ed25519Signer.GenerateKeyPair();
    /// <summary>
    /// A fixed clock keeps expiry results independent of the run date. The default exp of
    /// 2027-01-01 falls after it.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    private static string Sign(JsonObject payload, (byte[] Public, byte[] Seed)? key = null)
    {
        var k = key ?? Key;
        var json = payload.ToJsonString();
        var canonical = Encoding.UTF8.GetBytes(Ed25519Core.CanonicalJsonStringify(json));
        var sig = Ed25519Signer.Sign(k.Seed, k.Public, canonical);
        // The token is base64url(raw JSON) "." base64url(signature). The signature is over the
        // canonical JSON, so the verifier must canonicalize the decoded payload before checking.
        return Ed25519Core.Base64UrlEncode(Encoding.UTF8.GetBytes(json)) + "." + Ed25519Core.Base64UrlEncode(sig);
    }

    /// <summary>
    /// Passing exp: null writes a JSON null in place of the date.
    /// </summary>
    private static JsonObject Payload(string appId = "app-1", string licenseId = "lic-1", string? exp = "2027-01-01T00:00:00Z") => new()
    {
        ["iss"] = "failsafe.studio",
        ["sub"] = "user@example.com",
        ["app_id"] = appId,
        ["license_id"] = licenseId,
        ["lic_type"] = "pro",
        ["key_gen"] = 1,
        ["entitlements"] = new JsonObject { ["features"] = new JsonArray("interactive_firewall") },
        ["exp"] = exp
    };

    private static VerifyResult Check(string token, SignedCrlDocument? crl = null) =>
        ClientLicenseVerifier.VerifyLicenseToken(token, Key.Public, new VerifyLicenseOptions { ExpectedAppId = "app-1", CurrentTimestamp = Now, Crl = crl });

    [Fact]
    public void TokenChecks_ValidWrongSignatureExpiredAndOtherApp()
    {
        Assert.True(Check(Sign(Payload())).Valid);

        var other = Ed25519Signer.GenerateKeyPair();
        Assert.Equal("INVALID_SIGNATURE", Check(Sign(Payload(), other)).Error);
        // The date 2026-01-01 is five months before Now.
        Assert.Equal("LICENSE_EXPIRED", Check(Sign(Payload(exp: "2026-01-01T00:00:00Z"))).Error);
        Assert.Equal("APP_ID_MISMATCH", Check(Sign(Payload(appId: "another-app"))).Error);
    }

    [Fact]
    public void SignedRevocationList_RevokesListedLicence()
    {
        var crl = new CrlDocument { CrlGeneration = 3, IssuedAt = "2026-05-01T00:00:00Z", Entries = { new CrlEntry { LicenseId = "lic-1", RevocationReason = "chargeback" } } };
        // Only the CRL document is canonicalized and signed. KeyGen and Sig sit outside the signed
        // bytes.
        var canonical = Encoding.UTF8.GetBytes(Ed25519Core.CanonicalJsonStringify(JsonSerializer.Serialize(crl)));
        var signed = new SignedCrlDocument { KeyGen = 1, Crl = crl, Sig = Ed25519Core.Base64UrlEncode(Ed25519Signer.Sign(Key.Seed, Key.Public, canonical)) };

        Assert.True(ClientLicenseVerifier.VerifyCrl(signed, Key.Public));
        var result = Check(Sign(Payload()), signed);
        Assert.False(result.Valid);
        Assert.True(result.Revoked);
        Assert.Equal("chargeback", result.RevocationReason);
        // Revocation matches on license_id, so another licence under the same list stays valid.
        Assert.True(Check(Sign(Payload(licenseId: "lic-2")), signed).Valid);
    }

    [Fact]
    public void StatefulVerify_FileStorage_OfflineGraceExpires()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));
        var token = Sign(Payload(exp: null));
        var first = new ClientLicenseVerifier("app-1", Key.Public, storage: new FileLicenseStorage(dir)).Verify(token, Now);
        Assert.True(first.Valid);
        Assert.False(first.IsOffline);

        // A new verifier reads the cached token from the file.
        var verifier = new ClientLicenseVerifier("app-1", Key.Public, storage: new FileLicenseStorage(dir));
        // The first online check was at Now. Twenty days offline leaves 30 − 20 = 10 grace days,
        // and day 31 is past the window.
        var offline = verifier.Verify(null, Now.AddDays(20));
        Assert.True(offline.Valid);
        Assert.True(offline.IsOffline);
        Assert.Equal(10, offline.GraceDaysRemaining);

        Assert.Equal("OFFLINE_GRACE_PERIOD_EXPIRED", verifier.Verify(null, Now.AddDays(31)).Code);
    }

    [Fact]
    public void StatefulVerify_MemoryStorage_ClockRollbackBlocked()
    {
        var verifier = new ClientLicenseVerifier("app-1", Key.Public, storage: new MemoryLicenseStorage());
        var token = Sign(Payload());
        Assert.True(verifier.Verify(token, Now).Valid);
        // The stateful verifier tolerates a clock between 4 and 6 minutes behind the last seen
        // time.
        Assert.True(verifier.Verify(token, Now.AddMinutes(-4)).Valid);
        Assert.Equal("CLOCK_ROLLBACK_DETECTED", verifier.Verify(token, Now.AddMinutes(-6)).Code);
        // With no token and no storage there is nothing to fall back on.
        Assert.Equal("NO_LICENSE_PROVIDED", new ClientLicenseVerifier("app-1", Key.Public).Verify().Code);
    }

    [Fact]
    public void Verify_ReadsExpiryAsUtc_InAZoneEastOfUtc()
    {
        var zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        // The cached local zone must be cleared so TimeZoneInfo rereads TZ. The finally block
        // restores it so other tests aren't shifted.
        TimeZoneInfo.ClearCachedData();
        try
        {
            // If the Z time were read as Tokyo local time (UTC+9), an expiry one hour ago would
            // look eight hours ahead and the token would pass.
            var token = Sign(Payload(exp: DateTime.UtcNow.AddHours(-1).ToString("yyyy-MM-ddTHH:mm:ssZ")));
            Assert.Equal("LICENSE_EXPIRED", new ClientLicenseVerifier("app-1", Key.Public, storage: new MemoryLicenseStorage()).Verify(token).Code);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public void GuardClockRollback_ToleranceAndFirstRun()
    {
        var last = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        // LicensingGuard allows 60 minutes of rollback, so 59 minutes passes and 61 fails.
        Assert.Equal(ClockRollbackStatus.Valid, LicensingGuard.CheckClockRollback(last.AddMinutes(-59), last));
        Assert.Equal(ClockRollbackStatus.RollbackDetected, LicensingGuard.CheckClockRollback(last.AddMinutes(-61), last));
        // A last-seen value of DateTime.MinValue counts as a first run, and any time is accepted.
        Assert.Equal(ClockRollbackStatus.Valid, LicensingGuard.CheckClockRollback(last.AddYears(-5), DateTime.MinValue));
    }

    [Fact]
    public void ProductKeyCheck_RejectsTokenSignedByAnotherKey()
    {
        // The token carries the production app id but is signed with the test key, so the product
        // key must reject it and expose no features.
        var summary = LicensingGuard.VerifyEd25519Token(Sign(Payload(appId: FailsafeLicensingConfig.ProductionAppId)), currentTimestamp: Now);
        Assert.False(summary.IsValid);
        Assert.Equal("INVALID_SIGNATURE", summary.Error);
        Assert.False(summary.HasFeature("interactive_firewall"));
    }
}
