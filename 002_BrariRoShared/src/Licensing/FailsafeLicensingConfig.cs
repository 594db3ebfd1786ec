/*
 * Holds the fixed licensing constants that LicensingGuard reads, the app id and public key hex
 * used for token verification, along with the storefront, vault, API and CRL endpoint strings.
 */
namespace BrariRo.Shared.Licensing;

public static class FailsafeLicensingConfig
{
    public const string ProductionAppId = "YOUR_APP_ID";
    public const string ProductionPublicKeyHex = "36c6765cc9d65ba614d10db90762d1d1d16ab4a5e4a73803b11f93174942cbf9";
    public const string StorefrontUrl = "https://shop.vendor.example/product/brariro-network-analyzer";
    public const string CustomerVaultUrl = "https://shop.vendor.example/index.html?tab=tab-vault";
    public const string ApiEndpoint = "https://api.vendor.example";
    public const string CrlEndpoint = "https://api.vendor.example/v1/crl";

    public const string SandboxTestKey = "";

    public static bool IsSandboxKey(string key)
    {
        // Discards the key and returns false for every input, so no key is ever treated as a
        // sandbox key.
        _ = key;
        return false;
    }
}
