/*
 * Backs a theme manager screen with Avalonia bindings: it lists the themes held by ThemeService
 * and marks the active one, applies a theme, and runs an editor. The editor can start a new
 * palette, load an existing theme, or clone one, and then saves the result through ThemeService.
 * All editor colors live as hex strings in the Edit*Color properties, which are the single source
 * of truth. The *ColorPicker properties and the Preview*Brush properties are views derived from
 * those strings. Setting any of these strings raises change notifications for its picker and its
 * preview, so the color picker, the text box and the preview stay in step. A theme must be loaded
 * into the Edit* fields and IsEditing set before SaveTheme runs, and each start path ends by
 * refreshing the previews and then opening the editor.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Models;
using BrariRo.Desktop.Services;

namespace BrariRo.Desktop.ViewModels;

public sealed partial class ThemeManagerViewModel : ObservableObject
{
    /// <summary>
    /// Two-way adapter between a color picker and the EditCpuColor string; every *ColorPicker
    /// property below follows the same shape. The getter parses the string and falls back to the
    /// given default. The setter writes six hex digits and drops the alpha channel, so R=255, G=0,
    /// B=16 becomes "#FF0010" whatever alpha the picker had. Writing the string triggers the
    /// generated notifications, which refresh both this picker and the matching preview brush.
    /// </summary>
    public Avalonia.Media.Color EditCpuColorPicker
    {
        get => ParseColor(EditCpuColor, "#A855F7");
        set => EditCpuColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    public Avalonia.Media.Color EditMemoryColorPicker
    {
        get => ParseColor(EditMemoryColor, "#10B981");
        set => EditMemoryColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    public Avalonia.Media.Color EditGpuColorPicker
    {
        get => ParseColor(EditGpuColor, "#06B6D4");
        set => EditGpuColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    public Avalonia.Media.Color EditDownloadColorPicker
    {
        get => ParseColor(EditDownloadColor, "#2DA4FF");
        set => EditDownloadColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    public Avalonia.Media.Color EditUploadColorPicker
    {
        get => ParseColor(EditUploadColor, "#FF6B35");
        set => EditUploadColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    public Avalonia.Media.Color EditAccentColorPicker
    {
        get => ParseColor(EditAccentColor, "#2DA4FF");
        set => EditAccentColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    public Avalonia.Media.Color EditBackgroundColorPicker
    {
        get => ParseColor(EditBackgroundColor, "#0F172A");
        set => EditBackgroundColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    public Avalonia.Media.Color EditCardBackgroundColorPicker
    {
        get => ParseColor(EditCardBackgroundColor, "#1E293B");
        set => EditCardBackgroundColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    public Avalonia.Media.Color EditCardAltColorPicker
    {
        get => ParseColor(EditCardAltColor, "#334155");
        set => EditCardAltColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    public Avalonia.Media.Color EditForegroundColorPicker
    {
        get => ParseColor(EditForegroundColor, "#F8FAFC");
        set => EditForegroundColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    public Avalonia.Media.Color EditMutedForegroundColorPicker
    {
        get => ParseColor(EditMutedForegroundColor, "#94A3B8");
        set => EditMutedForegroundColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    public Avalonia.Media.Color EditBorderColorPicker
    {
        get => ParseColor(EditBorderColor, "#475569");
        set => EditBorderColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    public Avalonia.Media.Color EditSuccessColorPicker
    {
        get => ParseColor(EditSuccessColor, "#10B981");
        set => EditSuccessColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    public Avalonia.Media.Color EditWarningColorPicker
    {
        get => ParseColor(EditWarningColor, "#F59E0B");
        set => EditWarningColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    public Avalonia.Media.Color EditDangerColorPicker
    {
        get => ParseColor(EditDangerColor, "#EF4444");
        set => EditDangerColor = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    }

    /// <summary>
    /// Turns a stored hex string into a Color for the pickers. Null, blank or unparsable input
    /// (surrounding spaces are trimmed first) yields the parsed fallback. Gray is returned only if
    /// the fallback itself fails to parse, so a picker never receives an exception.
    /// </summary>
    private static Avalonia.Media.Color ParseColor(string? hex, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(hex) && Avalonia.Media.Color.TryParse(hex.Trim(), out var color))
        {
            return color;
        }
        return Avalonia.Media.Color.TryParse(fallback, out var fallbackColor) ? fallbackColor : Colors.Gray;
    }

    /// <summary>
    /// Preview brushes are computed on every read and are not cached. Each one reflects the current
    /// Edit* string at the moment the binding asks for it.
    /// </summary>
    public IBrush PreviewDownloadBrush => SafeBrush(EditDownloadColor, "#2DA4FF");
    public IBrush PreviewUploadBrush => SafeBrush(EditUploadColor, "#FF6B35");
    public IBrush PreviewAccentBrush => SafeBrush(EditAccentColor, "#2DA4FF");
    public IBrush PreviewBackgroundBrush => SafeBrush(EditBackgroundColor, "#0F172A");
    public IBrush PreviewCardBackgroundBrush => SafeBrush(EditCardBackgroundColor, "#1E293B");
    public IBrush PreviewCardAltBrush => SafeBrush(EditCardAltColor, "#334155");
    public IBrush PreviewForegroundBrush => SafeBrush(EditForegroundColor, "#F8FAFC");
    public IBrush PreviewMutedForegroundBrush => SafeBrush(EditMutedForegroundColor, "#94A3B8");
    public IBrush PreviewBorderBrush => SafeBrush(EditBorderColor, "#475569");
    public IBrush PreviewSuccessBrush => SafeBrush(EditSuccessColor, "#10B981");
    public IBrush PreviewWarningBrush => SafeBrush(EditWarningColor, "#F59E0B");
    public IBrush PreviewDangerBrush => SafeBrush(EditDangerColor, "#EF4444");

    public IBrush PreviewCpuBrush => SafeBrush(EditCpuColor, "#A855F7");
    public IBrush PreviewMemoryBrush => SafeBrush(EditMemoryColor, "#10B981");
    public IBrush PreviewGpuBrush => SafeBrush(EditGpuColor, "#06B6D4");

    /// <summary>
    /// Same parsing rule as ParseColor, but it returns a new SolidColorBrush. Each call allocates,
    /// which is why change notifications, not stored fields, drive the preview refresh.
    /// </summary>
    private static IBrush SafeBrush(string? hex, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(hex) && Avalonia.Media.Color.TryParse(hex.Trim(), out var color))
        {
            return new SolidColorBrush(color);
        }
        return Avalonia.Media.Color.TryParse(fallback, out var fallbackColor) ? new SolidColorBrush(fallbackColor) : Brushes.Gray;
    }

    /// <summary>
    /// Get-only, so the view binds to one instance for its lifetime. LoadThemes clears and refills
    /// this collection rather than replacing it.
    /// </summary>
    public ObservableCollection<ThemeItemViewModel> Themes { get; } = new();

    [ObservableProperty]
    private ThemeItemViewModel? _selectedTheme;

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private bool _isEditing;

    /// <summary>
    /// Id the edited theme will be saved under. It is a fresh "custom_" id for new and cloned
    /// themes, and the source theme's own id when an existing theme is edited.
    /// </summary>
    [ObservableProperty]
    private string _editingThemeId = "";

    [ObservableProperty]
    private bool _isEditingBuiltIn;

    [ObservableProperty]
    private string _editThemeName = "";

    [ObservableProperty]
    private string _editDescription = "";

    [ObservableProperty]
    private string _editAuthor = "";

    [ObservableProperty]
    private string _editBaseVariant = "Dark";

    /// <summary>
    /// Each color string lists its preview brush and its picker in NotifyPropertyChangedFor. A
    /// change made through text, a quick-color command or the picker therefore updates all three
    /// views at once.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewDownloadBrush))]
    [NotifyPropertyChangedFor(nameof(EditDownloadColorPicker))]
    private string _editDownloadColor = "#2DA4FF";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewUploadBrush))]
    [NotifyPropertyChangedFor(nameof(EditUploadColorPicker))]
    private string _editUploadColor = "#FF6B35";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewAccentBrush))]
    [NotifyPropertyChangedFor(nameof(EditAccentColorPicker))]
    private string _editAccentColor = "#2DA4FF";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewBackgroundBrush))]
    [NotifyPropertyChangedFor(nameof(EditBackgroundColorPicker))]
    private string _editBackgroundColor = "#0F172A";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewCardBackgroundBrush))]
    [NotifyPropertyChangedFor(nameof(EditCardBackgroundColorPicker))]
    private string _editCardBackgroundColor = "#1E293B";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewCardAltBrush))]
    [NotifyPropertyChangedFor(nameof(EditCardAltColorPicker))]
    private string _editCardAltColor = "#334155";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewForegroundBrush))]
    [NotifyPropertyChangedFor(nameof(EditForegroundColorPicker))]
    private string _editForegroundColor = "#F8FAFC";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewMutedForegroundBrush))]
    [NotifyPropertyChangedFor(nameof(EditMutedForegroundColorPicker))]
    private string _editMutedForegroundColor = "#94A3B8";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewBorderBrush))]
    [NotifyPropertyChangedFor(nameof(EditBorderColorPicker))]
    private string _editBorderColor = "#475569";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewSuccessBrush))]
    [NotifyPropertyChangedFor(nameof(EditSuccessColorPicker))]
    private string _editSuccessColor = "#10B981";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewWarningBrush))]
    [NotifyPropertyChangedFor(nameof(EditWarningColorPicker))]
    private string _editWarningColor = "#F59E0B";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewDangerBrush))]
    [NotifyPropertyChangedFor(nameof(EditDangerColorPicker))]
    private string _editDangerColor = "#EF4444";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewCpuBrush))]
    [NotifyPropertyChangedFor(nameof(EditCpuColorPicker))]
    private string _editCpuColor = "#A855F7";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewMemoryBrush))]
    [NotifyPropertyChangedFor(nameof(EditMemoryColorPicker))]
    private string _editMemoryColor = "#10B981";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewGpuBrush))]
    [NotifyPropertyChangedFor(nameof(EditGpuColorPicker))]
    private string _editGpuColor = "#06B6D4";

    /// <summary>
    /// Loads the list at construction, so ThemeService.Instance must already be usable when this
    /// view model is created.
    /// </summary>
    public ThemeManagerViewModel()
    {
        LoadThemes();
    }

    /// <summary>
    /// Rebuilds the list from the service. When AvailableThemes is null the list is left empty.
    /// Null entries are skipped, and a theme with an empty id can never be marked active. Ids are
    /// matched without regard to case, so "Ocean" matches "ocean". If several themes match, the
    /// last one becomes SelectedTheme. If none matches, SelectedTheme keeps its previous value.
    /// </summary>
    public void LoadThemes()
    {
        Themes.Clear();
        var active = ThemeService.Instance.ActiveTheme;
        var allThemes = ThemeService.Instance.AvailableThemes;
        if (allThemes == null)
        {
            return;
        }

        foreach (var theme in allThemes)
        {
            if (theme == null)
            {
                continue;
            }
            // A null active theme compares against "", which a theme with a non-empty id never
            // equals, so nothing is marked active in that case.
            var isActive = !string.IsNullOrEmpty(theme.Id) &&
                           theme.Id.Equals(active?.Id ?? "", StringComparison.OrdinalIgnoreCase);
            var item = new ThemeItemViewModel(theme, isActive);
            Themes.Add(item);
            if (item.IsActive)
            {
                SelectedTheme = item;
            }
        }
    }

    /// <summary>
    /// The service applies the theme first, and then the local IsActive flags are recomputed to
    /// match. After this runs, exactly the items whose id equals the applied id (ignoring case) are
    /// flagged.
    /// </summary>
    [RelayCommand]
    public void ApplyTheme(ThemeItemViewModel? item)
    {
        if (item == null) return;

        ThemeService.Instance.ApplyTheme(item.Model);

        foreach (var t in Themes)
        {
            t.IsActive = !string.IsNullOrEmpty(t.Id) &&
                         t.Id.Equals(item.Id, StringComparison.OrdinalIgnoreCase);
        }

        SelectedTheme = item;
        StatusMessage = $"Applied theme: {item.Name}";
    }

    /// <summary>
    /// Fills the editor with a default palette and a fresh id. The number in the name counts
    /// existing non-built-in themes plus one, so with two custom themes the name is "My Custom
    /// Theme 3".
    /// </summary>
    [RelayCommand]
    public void StartNewTheme()
    {
        var customCount = Themes.Count(t => !t.IsBuiltIn) + 1;
        // "N" formats the GUID as 32 hex digits without hyphens. The first 8 are kept, giving an
        // id such as "custom_" followed by eight hex characters.
        EditingThemeId = $"custom_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
        IsEditingBuiltIn = false;
        EditThemeName = $"My Custom Theme {customCount}";
        EditDescription = "Personalized custom theme palette.";
        EditAuthor = Environment.UserName;
        EditBaseVariant = "Dark";

        EditBackgroundColor = "#0F172A";
        EditCardBackgroundColor = "#1E293B";
        EditCardAltColor = "#334155";
        EditAccentColor = "#38BDF8"; // Sky blue
        EditDownloadColor = "#38BDF8";
        EditUploadColor = "#FB923C"; // Orange
        EditForegroundColor = "#F8FAFC";
        EditMutedForegroundColor = "#94A3B8";
        EditBorderColor = "#475569";
        EditSuccessColor = "#10B981";
        EditWarningColor = "#F59E0B";
        EditDangerColor = "#EF4444";

        EditCpuColor = "#A855F7"; // Purple
        EditMemoryColor = "#10B981"; // Emerald
        EditGpuColor = "#06B6D4"; // Cyan

        // The generated setters raise notifications only when a value actually changes, so this
        // call re-announces every preview and picker even when the defaults equal the previous
        // values.
        RefreshPreviewBrushes();
        IsEditing = true;
        StatusMessage = "Editing new custom theme palette.";
    }

    /// <summary>
    /// Loads an existing theme into the editor under its own id. Without a Pro license it only sets
    /// a status message and opens the license dialog.
    /// </summary>
    [RelayCommand]
    public void EditCustomTheme(ThemeItemViewModel? item)
    {
        if (item == null) return;
        if (!LicenseService.Instance.IsPro)
        {
            StatusMessage = "Palette Customizer is a BrariRo Pro feature. Please activate a license.";
            // Posting the dialog to the UI thread means it opens after this command returns
            // instead of inside the command call.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                var dialog = new BrariRo.Desktop.Views.LicenseManagerDialog();
                dialog.Show();
            });
            return;
        }

        var t = item.Model;
        EditingThemeId = t.Id;
        IsEditingBuiltIn = t.IsBuiltIn;
        EditThemeName = t.Name;
        EditDescription = t.Description;
        EditAuthor = t.Author;
        // Any color the theme leaves null takes the editor default. Download falls back to the
        // theme's accent color before the fixed default, so a theme with only AccentColor set uses
        // that accent for download.
        EditBaseVariant = t.BaseVariant ?? "Dark";

        EditBackgroundColor = t.BackgroundColor ?? "#0F172A";
        EditCardBackgroundColor = t.CardBackgroundColor ?? "#1E293B";
        EditCardAltColor = t.CardAltColor ?? "#334155";
        EditAccentColor = t.AccentColor ?? "#2DA4FF";
        EditDownloadColor = t.DownloadColor ?? t.AccentColor ?? "#2DA4FF";
        EditUploadColor = t.UploadColor ?? "#FF6B35";
        EditForegroundColor = t.ForegroundColor ?? "#F8FAFC";
        EditMutedForegroundColor = t.MutedForegroundColor ?? "#94A3B8";
        EditBorderColor = t.BorderColor ?? "#475569";
        EditSuccessColor = t.SuccessColor ?? "#10B981";
        EditWarningColor = t.WarningColor ?? "#F59E0B";
        EditDangerColor = t.DangerColor ?? "#EF4444";

        EditCpuColor = t.CpuColor ?? "#A855F7";
        EditMemoryColor = t.MemoryColor ?? "#10B981";
        EditGpuColor = t.GpuColor ?? "#06B6D4";

        RefreshPreviewBrushes();
        IsEditing = true;
        StatusMessage = $"Editing palette: {t.Name}";
    }

    /// <summary>
    /// Same license gate and color fallbacks as EditCustomTheme. The difference is that the copy
    /// gets a new "custom_" id, a derived name and description, and the current user as author, so
    /// saving it yields an entry with a different id from the source.
    /// </summary>
    [RelayCommand]
    public void CloneAndEdit(ThemeItemViewModel? item)
    {
        if (item == null) return;
        if (!LicenseService.Instance.IsPro)
        {
            StatusMessage = "Palette Customizer is a BrariRo Pro feature. Please activate a license.";
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                var dialog = new BrariRo.Desktop.Views.LicenseManagerDialog();
                dialog.Show();
            });
            return;
        }

        var t = item.Model;
        EditingThemeId = $"custom_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
        IsEditingBuiltIn = false;
        EditThemeName = $"{t.Name} (Custom)";
        EditDescription = $"Custom variation based on {t.Name}.";
        EditAuthor = Environment.UserName;
        EditBaseVariant = t.BaseVariant ?? "Dark";

        EditBackgroundColor = t.BackgroundColor ?? "#0F172A";
        EditCardBackgroundColor = t.CardBackgroundColor ?? "#1E293B";
        EditCardAltColor = t.CardAltColor ?? "#334155";
        EditAccentColor = t.AccentColor ?? "#2DA4FF";
        EditDownloadColor = t.DownloadColor ?? t.AccentColor ?? "#2DA4FF";
        EditUploadColor = t.UploadColor ?? "#FF6B35";
        EditForegroundColor = t.ForegroundColor ?? "#F8FAFC";
        EditMutedForegroundColor = t.MutedForegroundColor ?? "#94A3B8";
        EditBorderColor = t.BorderColor ?? "#475569";
        EditSuccessColor = t.SuccessColor ?? "#10B981";
        EditWarningColor = t.WarningColor ?? "#F59E0B";
        EditDangerColor = t.DangerColor ?? "#EF4444";

        EditCpuColor = t.CpuColor ?? "#A855F7";
        EditMemoryColor = t.MemoryColor ?? "#10B981";
        EditGpuColor = t.GpuColor ?? "#06B6D4";

        RefreshPreviewBrushes();
        IsEditing = true;
        StatusMessage = $"Cloned {t.Name} for customization.";
    }

    /// <summary>
    /// Builds a theme from the editor state and hands it to ThemeService. A blank or
    /// whitespace-only name is rejected before anything is built. On failure the editor stays open
    /// with its values intact, and the service's error text is shown.
    /// </summary>
    [RelayCommand]
    public void SaveTheme()
    {
        if (string.IsNullOrWhiteSpace(EditThemeName))
        {
            StatusMessage = "Theme name cannot be empty.";
            return;
        }

        // Every string is trimmed before it is stored. The color strings are stored as typed, even
        // if unparsable, because only the previews and pickers substitute fallbacks. IsBuiltIn is
        // written as false regardless of IsEditingBuiltIn.
        var newTheme = new BrariRoTheme
        {
            Id = EditingThemeId,
            Name = EditThemeName.Trim(),
            Description = EditDescription.Trim(),
            Author = string.IsNullOrWhiteSpace(EditAuthor) ? Environment.UserName : EditAuthor.Trim(),
            IsBuiltIn = false,
            BaseVariant = EditBaseVariant,

            BackgroundColor = EditBackgroundColor.Trim(),
            CardBackgroundColor = EditCardBackgroundColor.Trim(),
            CardAltColor = EditCardAltColor.Trim(),
            AccentColor = EditAccentColor.Trim(),
            DownloadColor = EditDownloadColor.Trim(),
            UploadColor = EditUploadColor.Trim(),

            CpuColor = EditCpuColor.Trim(),
            MemoryColor = EditMemoryColor.Trim(),
            GpuColor = EditGpuColor.Trim(),

            ForegroundColor = EditForegroundColor.Trim(),
            MutedForegroundColor = EditMutedForegroundColor.Trim(),
            BorderColor = EditBorderColor.Trim(),
            SuccessColor = EditSuccessColor.Trim(),
            WarningColor = EditWarningColor.Trim(),
            DangerColor = EditDangerColor.Trim()
        };

        if (ThemeService.Instance.SaveCustomTheme(newTheme, out var error))
        {
            IsEditing = false;
            // Reloading after a successful save rebuilds the list from the service, so the saved
            // theme and the current active flag appear without manual updates.
            LoadThemes();
            StatusMessage = $"Saved and applied custom theme: {newTheme.Name}";
        }
        else
        {
            StatusMessage = $"Error saving theme: {error}";
        }
    }

    /// <summary>
    /// Only hides the editor. The Edit* values stay as they are until the next start path
    /// overwrites them.
    /// </summary>
    [RelayCommand]
    public void CancelEdit()
    {
        IsEditing = false;
        StatusMessage = "Edit cancelled.";
    }

    /// <summary>
    /// Takes the value as given with no validation. An unparsable string shows the fallback color
    /// in the preview and the picker, but SaveTheme would still store it.
    /// </summary>
    [RelayCommand]
    public void SetQuickDownloadColor(string hex)
    {
        EditDownloadColor = hex;
    }

    [RelayCommand]
    public void SetQuickUploadColor(string hex)
    {
        EditUploadColor = hex;
    }

    [RelayCommand]
    public void SetQuickAccentColor(string hex)
    {
        EditAccentColor = hex;
    }

    /// <summary>
    /// Re-raises change notifications for the preview brushes and the pickers. Preview and picker
    /// values are computed, so bindings only re-read them when told to.
    /// </summary>
    private void RefreshPreviewBrushes()
    {
        OnPropertyChanged(nameof(PreviewDownloadBrush));
        OnPropertyChanged(nameof(PreviewUploadBrush));
        OnPropertyChanged(nameof(PreviewAccentBrush));
        OnPropertyChanged(nameof(PreviewBackgroundBrush));
        OnPropertyChanged(nameof(PreviewCardBackgroundBrush));
        OnPropertyChanged(nameof(PreviewCardAltBrush));
        OnPropertyChanged(nameof(PreviewForegroundBrush));
        OnPropertyChanged(nameof(PreviewMutedForegroundBrush));
        OnPropertyChanged(nameof(PreviewBorderBrush));
        OnPropertyChanged(nameof(PreviewCpuBrush));
        OnPropertyChanged(nameof(PreviewMemoryBrush));
        OnPropertyChanged(nameof(PreviewGpuBrush));

        OnPropertyChanged(nameof(EditDownloadColorPicker));
        OnPropertyChanged(nameof(EditUploadColorPicker));
        OnPropertyChanged(nameof(EditCpuColorPicker));
        OnPropertyChanged(nameof(EditMemoryColorPicker));
        OnPropertyChanged(nameof(EditGpuColorPicker));
        OnPropertyChanged(nameof(EditAccentColorPicker));
        OnPropertyChanged(nameof(EditBackgroundColorPicker));
        OnPropertyChanged(nameof(EditCardBackgroundColorPicker));
        OnPropertyChanged(nameof(EditCardAltColorPicker));
        OnPropertyChanged(nameof(EditForegroundColorPicker));
        OnPropertyChanged(nameof(EditMutedForegroundColorPicker));
        OnPropertyChanged(nameof(EditBorderColorPicker));
        OnPropertyChanged(nameof(EditSuccessColorPicker));
        OnPropertyChanged(nameof(EditWarningColorPicker));
        OnPropertyChanged(nameof(EditDangerColorPicker));
    }

    /// <summary>
    /// CreateDirectory has no effect when the folder already exists, so opening never fails just
    /// because the folder is missing. UseShellExecute hands the folder path to the OS shell to
    /// open. Any exception is reported in the status message and is not thrown.
    /// </summary>
    [RelayCommand]
    public void OpenThemesFolder()
    {
        try
        {
            var dir = ThemeService.ThemesDirectory;
            System.IO.Directory.CreateDirectory(dir);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = dir,
                UseShellExecute = true,
                Verb = "open"
            });
            StatusMessage = $"Opened themes directory in File Explorer.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error opening folder: {ex.Message}";
        }
    }

    /// <summary>
    /// Same behavior as StartNewTheme, exposed under a second command name.
    /// </summary>
    [RelayCommand]
    public void CreateNewTheme()
    {
        StartNewTheme();
    }

    /// <summary>
    /// Null items and built-in themes are ignored. When the service reports that the delete failed,
    /// the list and the status message are left unchanged.
    /// </summary>
    [RelayCommand]
    public void DeleteTheme(ThemeItemViewModel? item)
    {
        if (item == null || item.IsBuiltIn) return;

        if (ThemeService.Instance.DeleteCustomTheme(item.Id))
        {
            LoadThemes();
            StatusMessage = $"Deleted custom theme: {item.Name}";
        }
    }

    /// <summary>
    /// Opens the help page through the OS shell. Every exception is swallowed, and no status
    /// message is set either way.
    /// </summary>
    [RelayCommand]
    public void OpenHelpPage()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://help.example/kb",
                UseShellExecute = true
            });
        }
        catch { }
    }
}
