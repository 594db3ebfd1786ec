/*
 * Represents one custom alert sound as a list row whose Select command hands the row's sound id to
 * the parent view model's SetAlertSoundCommand.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrariRo.Desktop.ViewModels;

public sealed partial class CustomSoundItemViewModel : ObservableObject
{
    private readonly MainWindowViewModel _parent;

    public string FileName { get; }
    public string SoundId { get; }
    public bool IsSelected { get; }
    /// <summary>
    /// Selected rows start with a check mark and two spaces, others with four spaces; IsSelected
    /// has no setter, so showing a new selection needs new instances.
    /// </summary>
    public string DisplayText => IsSelected ? $"✓  {FileName}" : $"    {FileName}";

    public CustomSoundItemViewModel(string fileName, string soundId, bool isSelected, MainWindowViewModel parent)
    {
        FileName = fileName;
        SoundId = soundId;
        IsSelected = isSelected;
        _parent = parent;
    }

    [RelayCommand]
    private void Select()
    {
        _parent.SetAlertSoundCommand.Execute(SoundId);
    }
}
