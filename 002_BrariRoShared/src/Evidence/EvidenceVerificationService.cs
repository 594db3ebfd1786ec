/*
 * Checks an evidence bundle given as raw JSON text. It requires an object root with manifest,
 * payload and signature, copies manifest fields and payload counts into an
 * EvidenceVerificationResult, then verifies the signature over the canonical payload using the
 * public key stored in that same manifest. Each early exit sets IsValid false with a short status
 * and a detail message. Any exception during parsing, decoding or verification becomes a
 * "Verification Failed" result, so callers always get a result object back.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Failsafe.Licensing.Verify;

namespace BrariRo.Shared.Evidence
{
    /// <summary>
    /// Descriptive fields can be filled even when IsValid is false, because they are copied before
    /// the key and signature checks run.
    /// </summary>
    public sealed class EvidenceVerificationResult
    {
        public bool IsValid { get; set; }
        public string StatusMessage { get; set; } = "";
        public string KeyId { get; set; } = "";
        public string PublicKeyHex { get; set; } = "";
        public string CreatedUtc { get; set; } = "";
        public string Algorithm { get; set; } = "";
        public bool Sanitized { get; set; }
        public string MachineHash { get; set; } = "";
        public string ExportLabel { get; set; } = "";
        public string ErrorDetail { get; set; } = "";

        public long StartTimestampMs { get; set; }
        public long EndTimestampMs { get; set; }
        public int AnomalyCount { get; set; }
        public int ExitCount { get; set; }
        public int ConnectionCount { get; set; }
        public int SampleCount { get; set; }
    }

    public static class EvidenceVerificationService
    {
        public static EvidenceVerificationResult VerifyBundle(string bundleJson)
        {
            var result = new EvidenceVerificationResult();
            try
            {
                if (string.IsNullOrWhiteSpace(bundleJson))
                {
                    result.IsValid = false;
                    result.ErrorDetail = "Evidence file is empty.";
                    result.StatusMessage = "Invalid: Empty file";
                    return result;
                }

                // Malformed JSON throws and lands in the catch; valid JSON whose root is not an
                // object, such as an array, gives null here.
                var root = JsonNode.Parse(bundleJson) as JsonObject;
                if (root == null)
                {
                    result.IsValid = false;
                    result.ErrorDetail = "Root JSON must be an object.";
                    result.StatusMessage = "Invalid format";
                    return result;
                }

                // The three lookups short-circuit in order; a property that is present with a JSON
                // null value still passes this check and is handled by the checks below.
                if (!root.TryGetPropertyValue("manifest", out var manifestNode) ||
                    !root.TryGetPropertyValue("payload", out var payloadNode) ||
                    !root.TryGetPropertyValue("signature", out var signatureNode))
                {
                    result.IsValid = false;
                    result.ErrorDetail = "Missing required bundle fields: manifest, payload, or signature.";
                    result.StatusMessage = "Invalid schema";
                    return result;
                }

                // A non-string signature, such as a number, is turned into its text and fails only
                // later, at decoding.
                var signatureToken = signatureNode?.ToString() ?? "";
                if (string.IsNullOrEmpty(signatureToken))
                {
                    result.IsValid = false;
                    result.ErrorDetail = "Signature token is empty.";
                    result.StatusMessage = "Missing signature";
                    return result;
                }

                // Extract manifest details
                if (manifestNode is JsonObject manifest)
                {
                    result.KeyId = manifest["keyId"]?.ToString() ?? "";
                    result.PublicKeyHex = manifest["publicKeyHex"]?.ToString() ?? "";
                    result.CreatedUtc = manifest["createdUtc"]?.ToString() ?? "";
                    result.Algorithm = manifest["algorithm"]?.ToString() ?? "ED25519";
                    // GetValue throws when the value is not a JSON boolean, and the catch reports
                    // that as a failure; the long reads below behave the same way.
                    result.Sanitized = manifest["sanitized"]?.GetValue<bool>() ?? false;
                    result.MachineHash = manifest["machineHash"]?.ToString() ?? "";
                    result.ExportLabel = manifest["exportLabel"]?.ToString() ?? "";
                }

                // Extract payload metrics
                if (payloadNode is JsonObject payload)
                {
                    result.StartTimestampMs = payload["startTimestampMs"]?.GetValue<long>() ?? 0;
                    result.EndTimestampMs = payload["endTimestampMs"]?.GetValue<long>() ?? 0;

                    // Only the array lengths are taken; the entries themselves are not inspected.
                    if (payload["anomalyEvents"] is JsonArray anomalies) result.AnomalyCount = anomalies.Count;
                    if (payload["recentExits"] is JsonArray exits) result.ExitCount = exits.Count;
                    if (payload["activeConnections"] is JsonArray conns) result.ConnectionCount = conns.Count;
                    if (payload["throughputSamples"] is JsonArray samples) result.SampleCount = samples.Count;
                }

                if (string.IsNullOrWhiteSpace(result.PublicKeyHex))
                {
                    result.IsValid = false;
                    result.ErrorDetail = "Public key is missing from manifest.";
                    result.StatusMessage = "Unsigned bundle";
                    return result;
                }

                // Canonicalize payload before verifying the signature
                var canonicalPayloadStr = Ed25519Core.CanonicalJsonStringify(payloadNode?.ToJsonString() ?? "{}");
                var payloadBytes = Encoding.UTF8.GetBytes(canonicalPayloadStr);

                // Invalid hex or base64url input throws and is reported through the catch.
                var pubKeyBytes = Ed25519Core.HexToBytes(result.PublicKeyHex);
                var sigBytes = Ed25519Core.Base64UrlDecode(signatureToken);

                var isValid = Ed25519Signer.Verify(pubKeyBytes, payloadBytes, sigBytes);
                result.IsValid = isValid;

                if (isValid)
                {
                    result.StatusMessage = "VERIFIED (Cryptographically Authentic)";
                }
                else
                {
                    result.StatusMessage = "TAMPERED / INVALID SIGNATURE";
                    result.ErrorDetail = "The cryptographic signature does not match the canonical evidence payload. Data may have been altered.";
                }
            }
            catch (Exception ex)
            {
                result.IsValid = false;
                result.StatusMessage = "Verification Failed";
                result.ErrorDetail = ex.Message;
            }
            return result;
        }
    }
}
