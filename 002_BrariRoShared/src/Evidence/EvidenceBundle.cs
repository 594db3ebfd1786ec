/*
 * JSON shapes for a signed evidence export: a manifest of key and origin details, a payload of
 * time bounds and untyped event lists, and a signature string. The attributes fix the JSON names,
 * and EvidenceVerificationService reads these same names from raw JSON. Renaming a
 * JsonPropertyName therefore stops existing files from verifying.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrariRo.Shared.Evidence
{
    public sealed class EvidenceManifest
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = "1.0";

        /// <summary>
        /// Defaults to the moment the object is constructed, in round-trip "o" format.
        /// </summary>
        [JsonPropertyName("createdUtc")]
        public string CreatedUtc { get; set; } = DateTime.UtcNow.ToString("o");

        [JsonPropertyName("keyId")]
        public string KeyId { get; set; } = "";

        [JsonPropertyName("publicKeyHex")]
        public string PublicKeyHex { get; set; } = "";

        [JsonPropertyName("algorithm")]
        public string Algorithm { get; set; } = "ED25519";

        [JsonPropertyName("sanitized")]
        public bool Sanitized { get; set; } = true;

        [JsonPropertyName("machineHash")]
        public string MachineHash { get; set; } = "";

        [JsonPropertyName("exportLabel")]
        public string ExportLabel { get; set; } = "";
    }

    public sealed class EvidencePayload
    {
        [JsonPropertyName("startTimestampMs")]
        public long StartTimestampMs { get; set; }

        [JsonPropertyName("endTimestampMs")]
        public long EndTimestampMs { get; set; }

        /// <summary>
        /// Elements are typed as object, so any JSON-serializable value fits; the verifier only
        /// counts them.
        /// </summary>
        [JsonPropertyName("anomalyEvents")]
        public List<object> AnomalyEvents { get; set; } = new();

        [JsonPropertyName("recentExits")]
        public List<object> RecentExits { get; set; } = new();

        [JsonPropertyName("throughputSamples")]
        public List<object> ThroughputSamples { get; set; } = new();

        [JsonPropertyName("activeConnections")]
        public List<object> ActiveConnections { get; set; } = new();
    }

    public sealed class EvidenceBundle
    {
        [JsonPropertyName("manifest")]
        public EvidenceManifest Manifest { get; set; } = new();

        [JsonPropertyName("payload")]
        public EvidencePayload Payload { get; set; } = new();

        /// <summary>
        /// The verifier decodes this as base64url and checks it against the canonical payload
        /// alone.
        /// </summary>
        [JsonPropertyName("signature")]
        public string Signature { get; set; } = "";
    }
}
