using System.Text;
using System.Text.Json;
using BrariRo.Shared.Diagnostics;
using BrariRo.Shared.Evidence;
using BrariRo.Shared.Sanitization;
using Failsafe.Licensing.Verify;

namespace BrariRo.Shared.Tests;

public class EvidenceAndSanitizerTests
{
    [Fact]
    public void SignedBundle_Verifies_AndOneChangedPayloadByteReadsAsTampered()
    {
        var (pub, seed) = Ed25519Signer.GenerateKeyPair();
        var bundle = new EvidenceBundle
        {
            Manifest = { KeyId = "k1", PublicKeyHex = Convert.ToHexString(pub).ToLowerInvariant(), ExportLabel = "case-7" },
            Payload = { StartTimestampMs = 1000, EndTimestampMs = 2000, AnomalyEvents = { "spike" }, ActiveConnections = { "a", "b" } }
        };
        var payloadJson = JsonSerializer.Serialize(bundle.Payload);
        // The signature covers the canonical form of the serialized payload only, so the verifier
        // has to rebuild those same bytes from the bundle's payload field.
        var sig = Ed25519Signer.Sign(seed, pub, Encoding.UTF8.GetBytes(Ed25519Signer.CanonicalizeJson(payloadJson)));
        bundle.Signature = Ed25519Core.Base64UrlEncode(sig);
        var json = JsonSerializer.Serialize(bundle);

        var ok = EvidenceVerificationService.VerifyBundle(json);
        Assert.True(ok.IsValid, ok.ErrorDetail);
        Assert.Equal("case-7", ok.ExportLabel);
        Assert.Equal(1, ok.AnomalyCount);
        Assert.Equal(2, ok.ConnectionCount);

        // This only alters the bundle if the serializer writes this exact compact camel-cased key.
        // If the spelling changes, the text is left as is and this assertion fails instead of
        // testing tampering.
        var tampered = EvidenceVerificationService.VerifyBundle(json.Replace("\"endTimestampMs\":2000", "\"endTimestampMs\":2001"));
        Assert.False(tampered.IsValid);
        Assert.Equal("TAMPERED / INVALID SIGNATURE", tampered.StatusMessage);

        // A bundle with an empty manifest and no payload or signature must come back invalid
        // rather than throw.
        Assert.False(EvidenceVerificationService.VerifyBundle("{\"manifest\":{}}").IsValid);
    }

    [Fact]
    public void PiiSanitizer_MasksPrivateAddressesProfilePathsAndMacs()
    {
        // The port is kept and the host is masked to its /24.
        Assert.Equal("192.168.1.0/24:443", PiiSanitizer.SanitizeIpAddress("192.168.1.77:443"));
        // Addresses in 10.x are masked wider, to /16.
        Assert.Equal("10.4.0.0/16", PiiSanitizer.SanitizeIpAddress("10.4.9.9"));
        Assert.Equal("127.0.0.1", PiiSanitizer.SanitizeIpAddress("127.8.8.8"));
        // PiiSanitizer passes public addresses through unchanged, unlike PrivacySanitizer below.
        Assert.Equal("8.8.8.8", PiiSanitizer.SanitizeIpAddress("8.8.8.8"));

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var text = PiiSanitizer.SanitizeText($"{home}/app.log nic aa:bb:cc:dd:ee:ff");
        Assert.DoesNotContain("aa:bb:cc", text);
        // The vendor prefix is zeroed and the rest of the MAC is redacted.
        Assert.Contains("00:00:00:[REDACTED_MAC]", text);
        Assert.Contains("[REDACTED_USER]", text);
        // The hash is stable for one input and differs between inputs, so reports stay
        // correlatable.
        Assert.Equal(PiiSanitizer.HashMachineIdentifier("host"), PiiSanitizer.HashMachineIdentifier("host"));
        Assert.NotEqual(PiiSanitizer.HashMachineIdentifier("host"), PiiSanitizer.HashMachineIdentifier("host2"));
    }

    [Fact]
    public void PrivacySanitizer_KeepsLanHidesPublicPathsAndMacs()
    {
        Assert.Equal("192.168.0.5", PrivacySanitizer.SanitizeIpAddress("192.168.0.5"));
        // A public address is masked to its /24, and the same applies inside free text.
        Assert.Equal("93.184.216.0/24", PrivacySanitizer.SanitizeIpAddress("93.184.216.34"));
        Assert.Equal("peer 93.184.216.0/24 ok", PrivacySanitizer.SanitizeIpAddress("peer 93.184.216.34 ok"));
        // Any user name under C:\Users collapses to %USERPROFILE%.
        Assert.Equal(@"%USERPROFILE%\AppData\x.exe", PrivacySanitizer.SanitizePath(@"C:\Users\alice\AppData\x.exe"));
        var mac = PrivacySanitizer.AnonymizeMacAddress("00-1A-2B-3C-4D-5E");
        Assert.StartsWith("MAC-REDACTED-", mac);
        Assert.DoesNotContain("1A-2B", mac);
    }
}
