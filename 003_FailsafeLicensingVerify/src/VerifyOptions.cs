using System;

namespace Failsafe.Licensing.Verify
{
    /// <summary>
    /// Options for verifying license tokens
    /// </summary>
    public class VerifyLicenseOptions
    {
        public string? ExpectedAppId { get; set; }
        public string? ExpectedUserUuid { get; set; }
        public DateTime? CurrentTimestamp { get; set; }
        public string? RequiredFeature { get; set; }
        public SignedCrlDocument? Crl { get; set; }
    }

    /// <summary>
    /// Result of license token verification
    /// </summary>
    public class VerifyResult
    {
        public bool Valid { get; set; }
        public LicensePayload? Payload { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// Revoked and Valid are separate flags, so callers should read both rather than infer one
        /// from the other.
        /// </summary>
        public bool Revoked { get; set; }
        public string? RevocationReason { get; set; }
    }

    /// <summary>
    /// Result of client license verification
    /// </summary>
    public class ClientVerificationResult
    {
        /// <summary>
        /// Code starts as "VALID" whatever Valid holds, so any path that sets Valid to false must
        /// also set Code, or the result will report a success code on a failure.
        /// </summary>
        public bool Valid { get; set; }
        /// <summary>
        /// Machine-readable code describing verification outcome when Valid is false.
        /// </summary>
        public string Code { get; set; } = "VALID";
        public LicensePayload? Payload { get; set; }
        public string? Error { get; set; }
        public bool Revoked { get; set; }
        public string? RevocationReason { get; set; }
        public bool IsOffline { get; set; }
        /// <summary>
        /// A double, so grace time can be reported in part days.
        /// </summary>
        public double? GraceDaysRemaining { get; set; }
        public DateTime? LastOnlineValidation { get; set; }
    }
}
