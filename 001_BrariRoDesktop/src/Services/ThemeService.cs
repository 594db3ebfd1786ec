/*
 * Keeps one process-wide list of color themes, six built into the code plus any valid JSON files
 * from the user's themes folder, and pushes the chosen theme into the running Avalonia
 * application's resources. Construction seeds the folder with a sample file, loads the list, then
 * restores the last choice from settings.json. Every ApplyTheme call sets the light or dark
 * variant and the brush resources, raises ThemeChanged, and writes theme_id and theme back to
 * settings.json while keeping that file's other keys. On success, the import, save, clone,
 * template and delete methods each write or remove a file in the themes folder and then rebuild
 * the list with ReloadThemes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using BrariRo.Desktop.Models;

namespace BrariRo.Desktop.Services;

public sealed class ThemeService
{
    /// <summary>
    /// Resolved on every read, under the current user's application-data folder; the same folder
    /// also holds settings.json (see SettingsPath).
    /// </summary>
    public static string ThemesDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrariRo", "themes");

    // Built-in standard themes
    public static readonly BrariRoTheme DefaultDark = new()
    {
        Id = "dark_slate",
        Name = "Dark Slate (Default)",
        Description = "Modern dark slate palette with vibrant blue & orange telemetry.",
        Author = "BrariRo",
        IsBuiltIn = true,
        BaseVariant = "Dark",
        BackgroundColor = "#0F172A",
        CardBackgroundColor = "#1E293B",
        CardAltColor = "#334155",
        AccentColor = "#2DA4FF",
        DownloadColor = "#2DA4FF",
        UploadColor = "#FF6B35",
        SuccessColor = "#10B981",
        WarningColor = "#F59E0B",
        DangerColor = "#EF4444",
        ForegroundColor = "#F8FAFC",
        MutedForegroundColor = "#94A3B8",
        BorderColor = "#475569"
    };

    public static readonly BrariRoTheme LightExecutive = new()
    {
        Id = "light_executive",
        Name = "Light Executive",
        Description = "Clean, high-visibility daylight theme for professional workstations.",
        Author = "BrariRo",
        IsBuiltIn = true,
        BaseVariant = "Light",
        BackgroundColor = "#F8FAFC",
        CardBackgroundColor = "#FFFFFF",
        CardAltColor = "#E2E8F0",
        AccentColor = "#0284C7",
        DownloadColor = "#0284C7",
        UploadColor = "#EA580C",
        SuccessColor = "#16A34A",
        WarningColor = "#D97706",
        DangerColor = "#DC2626",
        ForegroundColor = "#0F172A",
        MutedForegroundColor = "#64748B",
        BorderColor = "#CBD5E1"
    };

    /// <summary>
    /// The private built-ins can only be reached through AvailableThemes or by Id through
    /// ApplyTheme(string), because ReloadThemes puts all six into the list.
    /// </summary>
    private static readonly BrariRoTheme CyberBlack = new()
    {
        Id = "cyber_black",
        Name = "Cyberpunk OLED",
        Description = "Pitch black OLED optimization with neon cyan and electric coral highlights.",
        Author = "BrariRo",
        IsBuiltIn = true,
        BaseVariant = "Dark",
        BackgroundColor = "#030712",
        CardBackgroundColor = "#0B132B",
        CardAltColor = "#1C2541",
        AccentColor = "#00F0FF",
        DownloadColor = "#00F0FF",
        UploadColor = "#FF5722",
        SuccessColor = "#00FF88",
        WarningColor = "#FFD600",
        DangerColor = "#FF0055",
        ForegroundColor = "#FFFFFF",
        MutedForegroundColor = "#8D99AE",
        BorderColor = "#2C3E50"
    };

    private static readonly BrariRoTheme NordFrost = new()
    {
        Id = "nord_frost",
        Name = "Nord Midnight",
        Description = "Arctic polar night palette with frosty cyan and pastel aurora accents.",
        Author = "BrariRo",
        IsBuiltIn = true,
        BaseVariant = "Dark",
        BackgroundColor = "#2E3440",
        CardBackgroundColor = "#3B4252",
        CardAltColor = "#434C5E",
        AccentColor = "#88C0D0",
        DownloadColor = "#88C0D0",
        UploadColor = "#D08770",
        SuccessColor = "#A3BE8C",
        WarningColor = "#EBCB8B",
        DangerColor = "#BF616A",
        ForegroundColor = "#ECEFF4",
        MutedForegroundColor = "#D8DEE9",
        BorderColor = "#4C566A"
    };

    private static readonly BrariRoTheme DraculaPurple = new()
    {
        Id = "dracula_synth",
        Name = "Dracula Synth",
        Description = "Dark gothic aesthetic with luminous purple and neon pink telemetry.",
        Author = "BrariRo",
        IsBuiltIn = true,
        BaseVariant = "Dark",
        BackgroundColor = "#282A36",
        CardBackgroundColor = "#383A59",
        CardAltColor = "#44475A",
        AccentColor = "#BD93F9",
        DownloadColor = "#8BE9FD",
        UploadColor = "#FF79C6",
        SuccessColor = "#50FA7B",
        WarningColor = "#F1FA8C",
        DangerColor = "#FF5555",
        ForegroundColor = "#F8F8F2",
        MutedForegroundColor = "#6272A4",
        BorderColor = "#6272A4"
    };

    private static readonly BrariRoTheme EmeraldMatrix = new()
    {
        Id = "emerald_matrix",
        Name = "Emerald Terminal",
        Description = "Cyber security command terminal styling with high-contrast emerald glow.",
        Author = "BrariRo",
        IsBuiltIn = true,
        BaseVariant = "Dark",
        BackgroundColor = "#061A14",
        CardBackgroundColor = "#0D2E24",
        CardAltColor = "#144436",
        AccentColor = "#10B981",
        DownloadColor = "#10B981",
        UploadColor = "#84CC16",
        SuccessColor = "#22C55E",
        WarningColor = "#FBBF24",
        DangerColor = "#F87171",
        ForegroundColor = "#ECFDF5",
        MutedForegroundColor = "#6EE7B7",
        BorderColor = "#047857"
    };

    private static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrariRo", "settings.json");

    /// <summary>
    /// The single shared instance, created on first access to the class; the constructor is
    /// private, so no other instance can exist.
    /// </summary>
    public static ThemeService Instance { get; } = new();

    /// <summary>
    /// Rebuilt from scratch by every ReloadThemes call. Built-ins always come first, in a fixed
    /// order, and custom themes follow in file-enumeration order.
    /// </summary>
    private readonly List<BrariRoTheme> _themes = new();
    public IReadOnlyList<BrariRoTheme> AvailableThemes => _themes;

    /// <summary>
    /// Starts as DefaultDark so that IsDark and SaveSetting have a theme before any file is read.
    /// If no setting is found, the constructor never calls ApplyTheme, so no resources are set at
    /// that point.
    /// </summary>
    private BrariRoTheme _activeTheme = DefaultDark;
    public BrariRoTheme ActiveTheme => _activeTheme;
    /// <summary>
    /// A theme with a null BaseVariant counts as dark, which matches ApplyTheme, where only "Light"
    /// (in any case) picks the light variant.
    /// </summary>
    public bool IsDark => _activeTheme?.BaseVariant?.Equals("Dark", StringComparison.OrdinalIgnoreCase) ?? true;

    public event EventHandler<BrariRoTheme>? ThemeChanged;

    /// <summary>
    /// The order matters: the folder and its sample file must exist before ReloadThemes scans it,
    /// and the list must be loaded before LoadSetting looks up the saved theme_id among custom
    /// themes.
    /// </summary>
    private ThemeService()
    {
        EnsureThemesDirectory();
        ReloadThemes();
        // LoadSetting goes through ApplyTheme, so a successful restore also rewrites settings.json
        // during construction.
        LoadSetting();
    }

    /// <summary>
    /// Switches only between the two public built-ins: any dark theme, such as Nord Midnight, goes
    /// to Light Executive, and any light theme goes to Dark Slate.
    /// </summary>
    public void Toggle()
    {
        if (IsDark)
        {
            ApplyTheme(LightExecutive);
        }
        else
        {
            ApplyTheme(DefaultDark);
        }
    }

    public void ApplyTheme(string themeId)
    {
        // The Id match ignores case, so "NORD_FROST" finds Nord Midnight. An unknown or null id
        // falls back to DefaultDark.
        var theme = _themes.FirstOrDefault(t => t != null && !string.IsNullOrEmpty(t.Id) && t.Id.Equals(themeId, StringComparison.OrdinalIgnoreCase)) ?? DefaultDark;
        ApplyTheme(theme);
    }

    public void ApplyTheme(BrariRoTheme theme)
    {
        // A null argument becomes DefaultDark, so _activeTheme is never null after this line.
        _activeTheme = theme ?? DefaultDark;

        // Without a running Avalonia application, only the active theme, the event and the saved
        // setting change; no resources are touched.
        if (Application.Current is { } app)
        {
            // Any BaseVariant other than "Light" (case-insensitive), including null or an odd
            // value such as "Dim", gives the Dark variant.
            var variant = (_activeTheme.BaseVariant?.Equals("Light", StringComparison.OrdinalIgnoreCase) ?? false)
                ? ThemeVariant.Light
                : ThemeVariant.Dark;
            app.RequestedThemeVariant = variant;

            // Parse custom colors
            if (Color.TryParse(_activeTheme.BackgroundColor, out var bgCol))
            {
                var bgBrush = new SolidColorBrush(bgCol);
                app.Resources["AppBackgroundBrush"] = bgBrush;
                // The same brush is also stored under Avalonia's own system resource key, so
                // controls that use the framework's keys follow the theme too.
                app.Resources["SystemControlPageBackgroundAltHighBrush"] = bgBrush;
            }

            if (Color.TryParse(_activeTheme.CardBackgroundColor, out var cardCol))
            {
                var cardBrush = new SolidColorBrush(cardCol);
                app.Resources["AppCardBackgroundBrush"] = cardBrush;
                app.Resources["SystemControlBackgroundChromeLowBrush"] = cardBrush;
                app.Resources["SystemControlBackgroundChromeMediumBrush"] = cardBrush;
            }

            if (Color.TryParse(_activeTheme.CardAltColor, out var cardAltCol))
            {
                var cardAltBrush = new SolidColorBrush(cardAltCol);
                app.Resources["AppCardAltBackgroundBrush"] = cardAltBrush;
                app.Resources["SystemControlBackgroundAltMediumLowBrush"] = cardAltBrush;
            }

            if (Color.TryParse(_activeTheme.AccentColor, out var accentCol))
            {
                var accentBrush = new SolidColorBrush(accentCol);
                // SystemAccentColor gets the raw Color, while the Brush keys get a
                // SolidColorBrush; consumers must read the type that matches the key.
                app.Resources["SystemAccentColor"] = accentCol;
                app.Resources["SystemAccentColorBrush"] = accentBrush;
                app.Resources["BrandAccentBrush"] = accentBrush;
            }

            // Telemetry chart colors
            if (Color.TryParse(_activeTheme.DownloadColor, out var dlCol))
            {
                app.Resources["BrandBlue"] = dlCol;
                app.Resources["BrandBlueBrush"] = new SolidColorBrush(dlCol);
            }

            if (Color.TryParse(_activeTheme.UploadColor, out var ulCol))
            {
                app.Resources["BrandOrange"] = ulCol;
                app.Resources["BrandOrangeBrush"] = new SolidColorBrush(ulCol);
            }

            // None of the built-in themes here sets CpuColor, MemoryColor or GpuColor; whether
            // these keys change then depends on the model's defaults and on the parse.
            if (Color.TryParse(_activeTheme.CpuColor, out var cpuCol))
            {
                app.Resources["BrandCpu"] = cpuCol;
                app.Resources["BrandCpuBrush"] = new SolidColorBrush(cpuCol);
            }

            if (Color.TryParse(_activeTheme.MemoryColor, out var memCol))
            {
                app.Resources["BrandMemory"] = memCol;
                app.Resources["BrandMemoryBrush"] = new SolidColorBrush(memCol);
            }

            if (Color.TryParse(_activeTheme.GpuColor, out var gpuCol))
            {
                app.Resources["BrandGpu"] = gpuCol;
                app.Resources["BrandGpuBrush"] = new SolidColorBrush(gpuCol);
            }

            if (Color.TryParse(_activeTheme.ForegroundColor, out var fgCol))
            {
                var fgBrush = new SolidColorBrush(fgCol);
                app.Resources["AppForegroundBrush"] = fgBrush;
                app.Resources["SystemControlForegroundBaseHighBrush"] = fgBrush;
            }

            if (Color.TryParse(_activeTheme.MutedForegroundColor, out var muteCol))
            {
                var muteBrush = new SolidColorBrush(muteCol);
                app.Resources["AppMutedForegroundBrush"] = muteBrush;
                app.Resources["SystemControlForegroundBaseMediumBrush"] = muteBrush;
            }

            if (Color.TryParse(_activeTheme.BorderColor, out var borderCol))
            {
                var borderBrush = new SolidColorBrush(borderCol);
                app.Resources["AppBorderBrush"] = borderBrush;
                app.Resources["SystemControlForegroundBaseMediumLowBrush"] = borderBrush;
            }
        }

        // The event fires after all resources are set, so handlers see the new colors. The save
        // follows every apply, including the one made during construction.
        ThemeChanged?.Invoke(this, _activeTheme);
        SaveSetting();
    }

    /// <summary>
    /// Starts again from the six built-ins on every call, so themes whose files were deleted drop
    /// out. A file that fails to read or parse is skipped by the inner catch, and a folder-level
    /// failure leaves just the built-ins.
    /// </summary>
    public void ReloadThemes()
    {
        _themes.Clear();
        _themes.Add(DefaultDark);
        _themes.Add(LightExecutive);
        _themes.Add(CyberBlack);
        _themes.Add(NordFrost);
        _themes.Add(DraculaPurple);
        _themes.Add(EmeraldMatrix);

        try
        {
            if (Directory.Exists(ThemesDirectory))
            {
                var files = Directory.GetFiles(ThemesDirectory, "*.json");
                foreach (var file in files)
                {
                    try
                    {
                        var json = File.ReadAllText(file);
                        // Property names match without regard to case, so "backgroundColor" and
                        // "BackgroundColor" in a file both fill the same property.
                        var custom = JsonSerializer.Deserialize<BrariRoTheme>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        // A file counts as a theme only if it has a non-blank Id, BaseVariant and
                        // BackgroundColor; the other colors may be missing or bad and are simply
                        // not applied later.
                        if (custom != null && !string.IsNullOrWhiteSpace(custom.Id) && 
                            !string.IsNullOrWhiteSpace(custom.BaseVariant) && 
                            !string.IsNullOrWhiteSpace(custom.BackgroundColor))
                        {
                            // IsBuiltIn is forced off whatever the file says, so a file cannot
                            // mark itself built-in and escape DeleteCustomTheme.
                            custom.IsBuiltIn = false;
                            if (string.IsNullOrWhiteSpace(custom.Name))
                            {
                                custom.Name = Path.GetFileNameWithoutExtension(file);
                            }

                            // A custom file cannot replace a built-in: a file with Id "dark_slate"
                            // is dropped.
                            if (_themes.Any(t => t != null && t.IsBuiltIn && t.Id.Equals(custom.Id, StringComparison.OrdinalIgnoreCase)))
                            {
                                continue;
                            }

                            // Duplicate custom Ids: a later file replaces the earlier entry only
                            // if its own name is exactly <Id>.json. For example, with a.json and
                            // night.json both holding Id "night", night.json wins if it comes
                            // later; if a.json comes later, it is ignored.
                            var customIndex = _themes.FindIndex(t => t != null && !t.IsBuiltIn && t.Id.Equals(custom.Id, StringComparison.OrdinalIgnoreCase));
                            if (customIndex >= 0)
                            {
                                var fileName = Path.GetFileName(file);
                                if (fileName.Equals(custom.Id + ".json", StringComparison.OrdinalIgnoreCase))
                                {
                                    _themes[customIndex] = custom;
                                }
                            }
                            else
                            {
                                _themes.Add(custom);
                            }
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Copies a theme file into the themes folder under the name &lt;Id&gt;.json, overwriting any
    /// file already there. It then reloads the list and activates the theme by Id. Colors are not
    /// checked here; bad values are only skipped when the theme is applied.
    /// </summary>
    public bool ImportTheme(string sourceFilePath, out string error)
    {
        error = "";
        try
        {
            if (!File.Exists(sourceFilePath))
            {
                error = "File does not exist.";
                return false;
            }

            var json = File.ReadAllText(sourceFilePath);
            var theme = JsonSerializer.Deserialize<BrariRoTheme>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Path.GetFileName(theme.Id) != theme.Id rejects any Id with a folder part. For
            // example, "../x" yields "x" and is refused, so the target file stays inside
            // ThemesDirectory.
            if (theme == null || string.IsNullOrWhiteSpace(theme.Id) || Path.GetFileName(theme.Id) != theme.Id)
            {
                error = "Invalid BrariRo theme JSON file format.";
                return false;
            }

            theme.IsBuiltIn = false;
            var targetPath = Path.Combine(ThemesDirectory, theme.Id + ".json");
            File.WriteAllText(targetPath, JsonSerializer.Serialize(theme, new JsonSerializerOptions { WriteIndented = true }));

            ReloadThemes();
            // Activation is by Id after the reload, so if the Id matches a built-in, the built-in
            // is applied and the imported file is ignored by ReloadThemes.
            ApplyTheme(theme.Id);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Validates a hex color string format (e.g. "#RRGGBB" or "#RGB").
    /// </summary>
    public static bool IsValidHexColor(string? color)
    {
        // A leading '#' is required even though Color.TryParse also accepts other forms, such as
        // names. So " #FFF " is valid after trimming, while "red" is not.
        if (string.IsNullOrWhiteSpace(color)) return false;
        var trimmed = color.Trim();
        if (!trimmed.StartsWith("#")) return false;
        return Color.TryParse(trimmed, out _);
    }

    /// <summary>
    /// Saves a theme as a custom user theme to the ThemesDirectory.
    /// </summary>
    public bool SaveCustomTheme(BrariRoTheme theme, out string error)
    {
        // The passed theme object is changed in place: IsBuiltIn is cleared and bad colors are
        // replaced. Callers keep a reference to the cleaned object.
        error = "";
        try
        {
            if (string.IsNullOrWhiteSpace(theme.Id))
            {
                error = "Theme ID is required.";
                return false;
            }

            EnsureThemesDirectory();
            theme.IsBuiltIn = false;

            // Sanitize and validate hex color fields
            theme.BackgroundColor = IsValidHexColor(theme.BackgroundColor) ? theme.BackgroundColor : "#0F172A";
            theme.CardBackgroundColor = IsValidHexColor(theme.CardBackgroundColor) ? theme.CardBackgroundColor : "#1E293B";
            theme.CardAltColor = IsValidHexColor(theme.CardAltColor) ? theme.CardAltColor : "#334155";
            theme.AccentColor = IsValidHexColor(theme.AccentColor) ? theme.AccentColor : "#2DA4FF";
            // DownloadColor falls back to AccentColor, which is already cleaned on the line above,
            // so this line must stay after that one.
            theme.DownloadColor = IsValidHexColor(theme.DownloadColor) ? theme.DownloadColor : theme.AccentColor;
            theme.UploadColor = IsValidHexColor(theme.UploadColor) ? theme.UploadColor : "#FF6B35";
            theme.SuccessColor = IsValidHexColor(theme.SuccessColor) ? theme.SuccessColor : "#10B981";
            theme.WarningColor = IsValidHexColor(theme.WarningColor) ? theme.WarningColor : "#F59E0B";
            theme.DangerColor = IsValidHexColor(theme.DangerColor) ? theme.DangerColor : "#EF4444";
            theme.ForegroundColor = IsValidHexColor(theme.ForegroundColor) ? theme.ForegroundColor : "#F8FAFC";
            theme.MutedForegroundColor = IsValidHexColor(theme.MutedForegroundColor) ? theme.MutedForegroundColor : "#94A3B8";
            theme.BorderColor = IsValidHexColor(theme.BorderColor) ? theme.BorderColor : "#475569";

            // Unlike ImportTheme, the Id is not checked for folder parts here before it becomes
            // part of the file path.
            var targetPath = Path.Combine(ThemesDirectory, theme.Id + ".json");
            var legacyPath = Path.Combine(ThemesDirectory, "custom_" + theme.Id + ".json");
            // A file named custom_<Id>.json is deleted before <Id>.json is written, so the two
            // names do not both load as separate entries. A failed delete is ignored and the save
            // goes on.
            if (File.Exists(legacyPath))
            {
                try { File.Delete(legacyPath); } catch { }
            }
            
            var json = JsonSerializer.Serialize(theme, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(targetPath, json);

            ReloadThemes();
            // ApplyTheme already calls SaveSetting, so settings.json is written twice on this
            // path.
            ApplyTheme(theme);
            SaveSetting();
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Clones an existing theme with a new unique custom ID.
    /// </summary>
    public bool CloneTheme(BrariRoTheme source, string newName, out BrariRoTheme? clonedTheme)
    {
        // The Id is "custom_" plus the first 8 hex digits of a new GUID, for example
        // "custom_3f9a2c1d". ReloadThemes rejects duplicate Ids, so the random part keeps clones
        // apart.
        var id = "custom_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        clonedTheme = new BrariRoTheme
        {
            Id = id,
            Name = string.IsNullOrWhiteSpace(newName) ? source.Name + " (Copy)" : newName,
            Description = source.Description,
            Author = Environment.UserName,
            IsBuiltIn = false,
            BaseVariant = source.BaseVariant,
            BackgroundColor = source.BackgroundColor,
            CardBackgroundColor = source.CardBackgroundColor,
            CardAltColor = source.CardAltColor,
            AccentColor = source.AccentColor,
            DownloadColor = source.DownloadColor,
            UploadColor = source.UploadColor,
            CpuColor = source.CpuColor,
            MemoryColor = source.MemoryColor,
            GpuColor = source.GpuColor,
            SuccessColor = source.SuccessColor,
            WarningColor = source.WarningColor,
            DangerColor = source.DangerColor,
            ForegroundColor = source.ForegroundColor,
            MutedForegroundColor = source.MutedForegroundColor,
            BorderColor = source.BorderColor
        };

        // clonedTheme is assigned even if the save fails, and the return value is the only sign of
        // failure. On success, the clone is written to disk, reloaded and made active.
        return SaveCustomTheme(clonedTheme, out _);
    }

    /// <summary>
    /// Creates a template theme JSON file in the themes directory for standalone editing.
    /// </summary>
    public bool CreateThemeTemplate(string themeName, out string? createdFilePath)
    {
        createdFilePath = "";
        try
        {
            EnsureThemesDirectory();
            // The Id comes from the lowercased name with spaces turned into underscores, so "My
            // Theme" becomes "custom_my_theme". A second template with the same name overwrites
            // the first file. A null name throws, which the catch turns into false with
            // createdFilePath left as "".
            var id = "custom_" + themeName.ToLowerInvariant().Replace(" ", "_");
            var theme = new BrariRoTheme
            {
                Id = id,
                Name = themeName,
                Description = "Custom user theme palette created in BrariRo.",
                Author = Environment.UserName,
                IsBuiltIn = false,
                BaseVariant = "Dark",
                BackgroundColor = "#111827",
                CardBackgroundColor = "#1F2937",
                CardAltColor = "#374151",
                AccentColor = "#38BDF8",
                DownloadColor = "#38BDF8",
                UploadColor = "#FB923C",
                SuccessColor = "#34D399",
                WarningColor = "#FBBF24",
                DangerColor = "#F87171",
                ForegroundColor = "#F9FAFB",
                MutedForegroundColor = "#9CA3AF",
                BorderColor = "#4B5563"
            };

            var targetPath = Path.Combine(ThemesDirectory, id + ".json");
            var json = JsonSerializer.Serialize(theme, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(targetPath, json);
            createdFilePath = targetPath;

            // The template is added to AvailableThemes but not applied, so the active theme stays
            // as it was.
            ReloadThemes();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only non-built-in themes can be found here, so built-in Ids always return false. The file
    /// removed is &lt;Id&gt;.json, whatever file the theme was loaded from.
    /// </summary>
    public bool DeleteCustomTheme(string themeId)
    {
        try
        {
            var theme = _themes.FirstOrDefault(t => t.Id.Equals(themeId, StringComparison.OrdinalIgnoreCase) && !t.IsBuiltIn);
            if (theme == null) return false;

            var path = Path.Combine(ThemesDirectory, theme.Id + ".json");
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            // Moving off the theme before the reload means ActiveTheme never points to an entry
            // that has just left the list; ApplyTheme also saves DefaultDark as the new setting.
            if (_activeTheme.Id.Equals(themeId, StringComparison.OrdinalIgnoreCase))
            {
                ApplyTheme(DefaultDark);
            }

            ReloadThemes();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates the folder if needed, then makes sure the sample theme exists only as
    /// neon_amber_sample.json. If both names exist, the custom_ name is deleted; if only that one
    /// exists, it is renamed; if neither exists, a fresh sample is written. If only the target
    /// exists, nothing changes.
    /// </summary>
    private void EnsureThemesDirectory()
    {
        try
        {
            Directory.CreateDirectory(ThemesDirectory);
            var oldPath = Path.Combine(ThemesDirectory, "custom_neon_amber_sample.json");
            var targetPath = Path.Combine(ThemesDirectory, "neon_amber_sample.json");

            if (File.Exists(oldPath) && File.Exists(targetPath))
            {
                try { File.Delete(oldPath); } catch { }
            }
            else if (File.Exists(oldPath) && !File.Exists(targetPath))
            {
                try { File.Move(oldPath, targetPath); } catch { }
            }
            else if (!File.Exists(targetPath))
            {
                var sampleTheme = new BrariRoTheme
                {
                    Id = "neon_amber_sample",
                    Name = "Neon Amber (Sample)",
                    Description = "Sample custom user theme with warm amber and gold telemetry.",
                    Author = "BrariRo Community",
                    IsBuiltIn = false,
                    BaseVariant = "Dark",
                    BackgroundColor = "#18130B",
                    CardBackgroundColor = "#292013",
                    CardAltColor = "#3D301D",
                    AccentColor = "#F59E0B",
                    DownloadColor = "#F59E0B",
                    UploadColor = "#F97316",
                    SuccessColor = "#10B981",
                    WarningColor = "#FBBF24",
                    DangerColor = "#EF4444",
                    ForegroundColor = "#FEF3C7",
                    MutedForegroundColor = "#D97706",
                    BorderColor = "#78350F"
                };
                File.WriteAllText(targetPath, JsonSerializer.Serialize(sampleTheme, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
        catch { }
    }

    /// <summary>
    /// theme_id takes priority. If it is missing, blank, or names a theme not in the list, the
    /// older "theme" key is used, where only the exact, case-sensitive string "Light" picks Light
    /// Executive and anything else picks Dark Slate. If neither key is found, nothing is applied.
    /// </summary>
    private void LoadSetting()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return;
            var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            
            if (doc.RootElement.TryGetProperty("theme_id", out var themeIdEl))
            {
                var savedThemeId = themeIdEl.GetString();
                if (!string.IsNullOrWhiteSpace(savedThemeId))
                {
                    var theme = _themes.FirstOrDefault(t => t != null && !string.IsNullOrEmpty(t.Id) && t.Id.Equals(savedThemeId, StringComparison.OrdinalIgnoreCase));
                    if (theme != null)
                    {
                        ApplyTheme(theme);
                        return;
                    }
                }
            }
            
            if (doc.RootElement.TryGetProperty("theme", out var themeEl))
            {
                var val = themeEl.GetString();
                if (val == "Light")
                    ApplyTheme(LightExecutive);
                else
                    ApplyTheme(DefaultDark);
            }
        }
        catch { }
    }

    /// <summary>
    /// Reads back every existing key and rewrites the file, so keys written by other parts of the
    /// app survive. Strings, true/false and numbers become plain values; numbers are read as
    /// double. Anything else, such as objects, arrays or null, is kept as a cloned JsonElement.
    /// </summary>
    private void SaveSetting()
    {
        try
        {
            Dictionary<string, object?> values = new();
            if (File.Exists(SettingsPath))
            {
                var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    values[prop.Name] = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() :
                                        prop.Value.ValueKind == JsonValueKind.True ? true :
                                        prop.Value.ValueKind == JsonValueKind.False ? false :
                                        prop.Value.ValueKind == JsonValueKind.Number ? prop.Value.GetDouble() :
                                        prop.Value.Clone();
                }
            }
            
            // Both keys are written each time: theme_id for the exact theme, and theme as "Dark"
            // or "Light" for LoadSetting's fallback path.
            values["theme_id"] = _activeTheme.Id;
            values["theme"] = IsDark ? "Dark" : "Light";
            
            // Creates the BrariRo folder if needed, so the first save works even when no themes
            // folder was made.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
