using System.IO;
using System.Text.Json;

namespace BrariRo.Desktop.Services;

/// <summary>
/// Reads a string from the desktop's shared settings.json (the file UnitFormatService and
/// TelemetryBufferService also keep their values in), e.g. the addresses of outside servers.
/// </summary>
public static class DesktopSettings
{
    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrariRo", "settings.json");

    /// <summary>A missing file, key or non-string value gives the fallback.</summary>
    public static string GetString(string key, string fallback)
    {
        try
        {
            if (!File.Exists(SettingsPath)) return fallback;
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            return doc.RootElement.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(el.GetString()) ? el.GetString()! : fallback;
        }
        catch (Exception) { return fallback; }
    }
}
