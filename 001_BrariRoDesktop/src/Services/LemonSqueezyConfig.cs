namespace BrariRo.Desktop.Services;

public static class LemonSqueezyConfig
{
    /// <summary>
    /// These are settable, so other code may replace them at runtime; the literals are only initial
    /// values.
    /// </summary>
    public static string ApiEndpoint { get; set; } = "https://api.example";
    public static string StoreCheckoutUrl { get; set; } = "https://store.example/product/brariro-network-analyzer";
    public static string CustomerPortalUrl { get; set; } = "https://store.example/index.html?tab=tab-vault";

    public const string ProductPriceString = "Free via Coupon / Perpetual";
    /// <summary>
    /// As a const, this is copied into calling assemblies at compile time, so changing it needs
    /// them rebuilt.
    /// </summary>
    public const int ActivationLimit = 3;

    /// <summary>
    /// Delegates to the shared licensing config so this class and the shared code read the same
    /// key.
    /// </summary>
    public static string SandboxTestKey
    {
        get => global::BrariRo.Shared.Licensing.FailsafeLicensingConfig.SandboxTestKey;
    }

    public static bool IsSandboxKey(string key) =>
        global::BrariRo.Shared.Licensing.FailsafeLicensingConfig.IsSandboxKey(key);
}
