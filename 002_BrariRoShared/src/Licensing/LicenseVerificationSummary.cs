/*
 * Carries the outcome of a licence check as an init-only record: validity, error and revocation
 * details, expiry, customer fields and a feature list. HasFeature reads that list to decide
 * whether a single feature is granted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariRo.Shared.Licensing;

public sealed class LicenseVerificationSummary
{
    public bool IsValid { get; init; }
    public string? Error { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public bool IsRevoked { get; init; }
    public string? RevocationReason { get; init; }
    public string LicenseId { get; init; } = "";
    public string LicenseType { get; init; } = "free";
    public List<string> Features { get; init; } = new();
    public string CustomerEmail { get; init; } = "";
    public string CustomerName { get; init; } = "";

    /// <summary>
    /// A "full_access" or "*" grant covers every feature; otherwise the feature must be listed.
    /// </summary>
    public bool HasFeature(string featureName)
    {
        if (!IsValid)
        {
            return false;
        }

        // The wildcard entries are matched case-sensitively, while the named feature below is
        // matched ignoring case, so "Custom_Themes" matches "custom_themes".
        if (Features.Contains("full_access") || Features.Contains("*"))
        {
            return true;
        }

        return Features.Contains(featureName, StringComparer.OrdinalIgnoreCase);
    }
}
