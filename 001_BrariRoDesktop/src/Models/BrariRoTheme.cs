namespace BrariRo.Desktop.Models;

/// <summary>
/// These are the built-in defaults. Colours are hex strings, and each property can be overwritten
/// one at a time.
/// </summary>
public sealed class BrariRoTheme
{
    public string Id { get; set; } = "dark_slate";
    public string Name { get; set; } = "Dark Slate (Default)";
    public string Description { get; set; } = "Modern dark slate palette with vibrant blue & orange telemetry.";
    public string Author { get; set; } = "BrariRo";
    public bool IsBuiltIn { get; set; } = true;
    public string BaseVariant { get; set; } = "Dark";

    /// <summary>
    /// The Slate shade names let a maintainer match each value to a step of that palette, from the
    /// darkest background up to the lightest text.
    /// </summary>
    public string BackgroundColor { get; set; } = "#0F172A";     // Main page bg (Slate 900)
    public string CardBackgroundColor { get; set; } = "#1E293B"; // Elevated panels / Cards (Slate 800)
    public string CardAltColor { get; set; } = "#334155";        // Secondary cards / Hover highlights (Slate 700)
    public string AccentColor { get; set; } = "#2DA4FF";         // Primary call-to-action (Electric Blue)

    /// <summary>
    /// Download is the same value as the accent, and memory the same as success, so changing one
    /// does not change the other.
    /// </summary>
    public string DownloadColor { get; set; } = "#2DA4FF";       // Electric Blue
    public string UploadColor { get; set; } = "#FF6B35";         // Vibrant Orange
    public string SuccessColor { get; set; } = "#10B981";        // Emerald
    public string WarningColor { get; set; } = "#F59E0B";        // Amber
    public string DangerColor { get; set; } = "#EF4444";         // Red
    public string CpuColor { get; set; } = "#A855F7";            // Violet
    public string MemoryColor { get; set; } = "#10B981";         // Emerald
    public string GpuColor { get; set; } = "#06B6D4";            // Cyan

    public string ForegroundColor { get; set; } = "#F8FAFC";     // Headline text (Slate 50)
    public string MutedForegroundColor { get; set; } = "#94A3B8"; // Secondary text / Captions (Slate 400)
    public string BorderColor { get; set; } = "#475569";         // Dividers / Borders (Slate 600)
}
