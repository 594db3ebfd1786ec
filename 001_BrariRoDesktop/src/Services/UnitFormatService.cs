/*
 * Holds one process-wide choice between bits and bytes for showing transfer rates. The choice is
 * read from the "unit" key of settings.json at construction, and every change is written back
 * before UnitChanged fires. FormatRate follows the current mode. FormatBytes is static and always
 * uses binary byte units.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BrariRo.Desktop.Services;

/// <summary>
/// Global singleton for formatting network rates and byte counts.
/// Supports bytes ↔ bits mode.
/// </summary>
public sealed class UnitFormatService
{
    public static UnitFormatService Instance { get; } = new();

    private bool _useBitsPerSecond;

    public bool UseBitsPerSecond
    {
        get => _useBitsPerSecond;
        set
        {
            // Setting the same value neither saves nor raises UnitChanged.
            if (_useBitsPerSecond == value) return;
            _useBitsPerSecond = value;
            Save();
            UnitChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The label tracks only the mode, always at the mega scale, whatever size FormatRate picks.
    /// </summary>
    public string UnitLabel => _useBitsPerSecond ? "Mbps" : "MB/s";

    public event EventHandler? UnitChanged;

    private UnitFormatService()
    {
        Load();
    }

    public void Toggle() => UseBitsPerSecond = !UseBitsPerSecond;

    public string FormatRate(double bytesPerSec)
    {
        if (_useBitsPerSecond)
        {
            double bitsPerSec = bytesPerSec * 8.0;
            // Bits mode uses decimal steps: 150,000 bytes/s is 1,200,000 bps, shown as "1.2 Mbps".
            return bitsPerSec >= 1_000_000_000 ? $"{bitsPerSec / 1_000_000_000:F1} Gbps"
                 : bitsPerSec >= 1_000_000     ? $"{bitsPerSec / 1_000_000:F1} Mbps"
                 : bitsPerSec >= 1000          ? $"{bitsPerSec / 1000:F1} Kbps"
                 : $"{bitsPerSec:F0} bps";
        }
        // Bytes mode uses 1024-based steps: 1,572,864 bytes/s is shown as "1.5 MB/s".
        return bytesPerSec >= 1_073_741_824 ? $"{bytesPerSec / 1_073_741_824:F1} GB/s"
             : bytesPerSec >= 1_048_576    ? $"{bytesPerSec / 1_048_576:F1} MB/s"
             : bytesPerSec >= 1024         ? $"{bytesPerSec / 1024:F1} KB/s"
             : $"{bytesPerSec:F0} B/s";
    }

    /// <summary>
    /// Does not depend on the bits/bytes setting.
    /// </summary>
    public static string FormatBytes(double bytes)
    {
        return bytes >= 1_073_741_824 ? $"{bytes / 1_073_741_824:F1} GB"
             : bytes >= 1_048_576    ? $"{bytes / 1_048_576:F1} MB"
             : bytes >= 1024         ? $"{bytes / 1024:F1} KB"
             : $"{bytes:F0} B";
    }

    // ── Persistence ────────────────────────────────────────────────

    private static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrariRo", "settings.json");

    private void Load()
    {
        try
        {
            // With no file, or any read or parse error, the default bytes mode stays.
            if (!File.Exists(SettingsPath)) return;
            var json = File.ReadAllText(SettingsPath);
            using var doc = JsonDocument.Parse(json);
            // Only the exact string "bits" selects bits; a non-string value makes GetString throw,
            // which is caught, and bytes mode stays.
            if (doc.RootElement.TryGetProperty("unit", out var un))
                _useBitsPerSecond = un.GetString() == "bits";
        }
        catch { /* ignore */ }
    }

    private void Save()
    {
        try
        {
            // Read-merge-write keeps every other top-level key in the file; only "unit" is
            // replaced.
            var existing = File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath) : "{}";
            var dict = new System.Collections.Generic.Dictionary<string, object>();
            using (var doc = JsonDocument.Parse(existing))
            {
                foreach (var prop in doc.RootElement.EnumerateObject())
                    dict[prop.Name] = prop.Value.Clone();
            }
            dict["unit"] = _useBitsPerSecond ? "bits" : "bytes";
            // Creates the settings folder on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Write failures are ignored, and the setter still updates the in-memory value and
            // raises UnitChanged.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(dict));
        }
        catch { /* ignore */ }
    }
}
