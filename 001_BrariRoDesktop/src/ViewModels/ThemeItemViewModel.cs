using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using BrariRo.Desktop.Models;

namespace BrariRo.Desktop.ViewModels;

/// <summary>
/// One card of the theme manager: the theme, whether it is the active one, and its palette as
/// brushes for the swatches.
/// </summary>
public sealed partial class ThemeItemViewModel : ObservableObject
{
    public ThemeItemViewModel(BrariRoTheme model, bool isActive)
    {
        Model = model;
        _isActive = isActive;
    }

    public BrariRoTheme Model { get; }
    public string Id => Model.Id;
    public string Name => Model.Name;
    public string Description => Model.Description;
    public string Author => Model.Author;
    public bool IsBuiltIn => Model.IsBuiltIn;
    public string BadgeText => IsBuiltIn ? "BUILT-IN" : "CUSTOM";

    [ObservableProperty] private bool _isActive;

    public IBrush BackgroundBrush => ToBrush(Model.BackgroundColor);
    public IBrush CardBrush => ToBrush(Model.CardBackgroundColor);
    public IBrush SurfaceBrush => ToBrush(Model.CardAltColor);
    public IBrush AccentBrush => ToBrush(Model.AccentColor);
    public IBrush DownloadBrush => ToBrush(Model.DownloadColor);
    public IBrush UploadBrush => ToBrush(Model.UploadColor);
    public IBrush CpuBrush => ToBrush(Model.CpuColor);
    public IBrush MemoryBrush => ToBrush(Model.MemoryColor);
    public IBrush GpuBrush => ToBrush(Model.GpuColor);

    // A missing or unparsable colour leaves its swatch transparent.
    private static IBrush ToBrush(string? hex) =>
        !string.IsNullOrWhiteSpace(hex) && Color.TryParse(hex.Trim(), out var color) ? new SolidColorBrush(color) : Brushes.Transparent;
}
