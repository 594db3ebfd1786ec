/*
 * Holds the telemetry buffer duration and three hardware display flags in one shared instance,
 * which loads them once from settings.json in the user's application data folder when Instance is
 * first used. Each setter clamps or compares the new value and returns early if nothing changed.
 * Otherwise it writes the file and then raises DurationChanged or HardwareTogglesChanged, so
 * listeners only see values that have already been saved. Save merges into the existing JSON
 * instead of replacing it, and any read or write error is swallowed.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;

namespace BrariRo.Desktop.Services;

/// <summary>
/// Singleton mit Änderungs-Events für die Einstellungen des Telemetrie-Puffers (Dauer, CPU/RAM/GPU-Anzeige).
/// Liest und schreibt ausschließlich die settings.json.
/// </summary>
public sealed class TelemetryBufferService
{
    public static TelemetryBufferService Instance { get; } = new TelemetryBufferService();

    /// <summary>
    /// Only durations of 1, 5, 15, 30 and 60 minutes format through SelectedOption to a string that
    /// appears in this list.
    /// </summary>
    public static readonly string[] DurationOptions = { "60 Seconds", "5 Minutes [Pro]", "15 Minutes [Pro]", "30 Minutes [Pro]", "60 Minutes [Pro]" };
    
    public event EventHandler<int>? DurationChanged;
    public event EventHandler? HardwareTogglesChanged;

    private int _durationMinutes = 15;
    public int DurationMinutes
    {
        get => _durationMinutes;
        set
        {
            // The comparison runs after clamping, so 0 becomes 1 and 500 becomes 120, and setting
            // 500 twice saves and raises the event only once.
            var clamped = Math.Clamp(value, 1, 120);
            if (_durationMinutes == clamped) return;
            _durationMinutes = clamped;
            Save();
            DurationChanged?.Invoke(this, _durationMinutes);
        }
    }

    public string SelectedOption
    {
        // For example, 1 gives "60 Seconds" and 30 gives "30 Minutes [Pro]".
        get => _durationMinutes == 1 ? "60 Seconds" : $"{_durationMinutes} Minutes [Pro]";
        set
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // This check comes before the split because the first token "60" would otherwise be
            // parsed as 60 minutes instead of 1.
            if (value.StartsWith("60 Seconds", StringComparison.OrdinalIgnoreCase)) { DurationMinutes = 1; return; }
            var parts = value.Split(' ');
            // "15 Minutes [Pro]" splits to "15", which is then clamped by DurationMinutes. Text
            // with no leading integer leaves the duration unchanged.
            if (parts.Length > 0 && int.TryParse(parts[0], out int val)) DurationMinutes = val;
        }
    }

    private bool _showCpu = false;
    public bool ShowCpu
    {
        get => _showCpu;
        set
        {
            if (_showCpu == value) return;
            _showCpu = value;
            Save();
            HardwareTogglesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private bool _showMemory = false;
    public bool ShowMemory
    {
        get => _showMemory;
        set
        {
            if (_showMemory == value) return;
            _showMemory = value;
            Save();
            HardwareTogglesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private bool _showGpu = false;
    public bool ShowGpu
    {
        get => _showGpu;
        set
        {
            if (_showGpu == value) return;
            _showGpu = value;
            Save();
            HardwareTogglesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Load assigns the backing fields directly, so reading the file neither saves nor raises
    /// events.
    /// </summary>
    private TelemetryBufferService() => Load();

    private static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrariRo", "settings.json");

    private void Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            // Only whole numbers that fit an Int32 are accepted, so a value such as 7.5 is
            // ignored. The rest is clamped to the same 1 to 120 range as the setter.
            if (doc.RootElement.TryGetProperty("telemetry_buffer_minutes", out var mEl) && mEl.ValueKind == JsonValueKind.Number && mEl.TryGetInt32(out var m))
                _durationMinutes = Math.Clamp(m, 1, 120);

            // A flag whose value is not a JSON boolean keeps its default, and each flag is read
            // independently of the others.
            if (doc.RootElement.TryGetProperty("show_cpu", out var cpuEl))
                if (cpuEl.ValueKind == JsonValueKind.True || cpuEl.ValueKind == JsonValueKind.False) _showCpu = cpuEl.GetBoolean();
            
            if (doc.RootElement.TryGetProperty("show_memory", out var memEl))
                if (memEl.ValueKind == JsonValueKind.True || memEl.ValueKind == JsonValueKind.False) _showMemory = memEl.GetBoolean();
            
            if (doc.RootElement.TryGetProperty("show_gpu", out var gpuEl))
                if (gpuEl.ValueKind == JsonValueKind.True || gpuEl.ValueKind == JsonValueKind.False) _showGpu = gpuEl.GetBoolean();
        }
        catch { /* keep defaults */ }
    }

    private void Save()
    {
        try
        {
            var dict = new Dictionary<string, object?>();
            if (File.Exists(SettingsPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
                // The Clone call keeps object and array values usable after the document is
                // disposed at the end of the using block.
                foreach (var prop in doc.RootElement.EnumerateObject())
                    dict[prop.Name] = prop.Value.ValueKind switch
                    {
                        JsonValueKind.String => prop.Value.GetString(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Number => prop.Value.GetDouble(),
                        _ => prop.Value.Clone()
                    };
            }
            // This service's keys are written after the merge, so they replace any stale copies
            // read from the file.
            dict["telemetry_buffer_minutes"] = _durationMinutes;
            dict["show_cpu"] = _showCpu; dict["show_memory"] = _showMemory; dict["show_gpu"] = _showGpu;
            // The folder is created here in case no settings have been saved before.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(dict));
        }
        catch { /* UI-Resilienz: Speicherfehler stummschalten */ }
    }
}
