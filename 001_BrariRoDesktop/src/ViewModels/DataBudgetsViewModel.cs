/*
 * Loads data budgets and travel profiles from the telemetry service and holds them as bindable
 * state for the budgets screen. RefreshDataAsync rebuilds both collections and keeps the profile
 * selection. It then copies the selected profile's settings into editable properties and reloads
 * the audit log. Edits to the allowlist and the auto-activate flag go back to the service through
 * SaveProfileSettingsAsync. Budget actions look up a rule in the cached Budgets list by id, send a
 * changed copy, then refresh everything so the screen shows what the service now holds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;
using BrariRo.Grpc;
using Microsoft.Win32;

namespace BrariRo.Desktop.ViewModels;

public sealed partial class DataBudgetsViewModel : ObservableObject
{
    private readonly GrpcTelemetryClient _client;

    [ObservableProperty]
    private ObservableCollection<DataBudgetItemViewModel> _budgets = new();

    [ObservableProperty]
    private ObservableCollection<TravelProfile> _profiles = new();

    [ObservableProperty]
    private TravelProfile? _selectedProfile;

    [ObservableProperty]
    private ObservableCollection<string> _allowlistedApps = new();

    [ObservableProperty]
    private string _newAllowlistAppName = "";

    [ObservableProperty]
    private bool _autoActivateOnMetered;

    [ObservableProperty]
    private bool _isProfileActive;

    [ObservableProperty]
    private string _meteredStatusText = "Checking connection cost...";

    [ObservableProperty]
    private string _meteredStatusColor = "#94A3B8";

    [ObservableProperty]
    private string _auditLogText = "";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _bannerMessage = "";

    public DataBudgetsViewModel(GrpcTelemetryClient client)
    {
        _client = client;
        // The first load is started but not awaited, so the constructor returns before any data
        // arrives; a failure shows up only through BannerMessage.
        _ = RefreshDataAsync();
    }

    [RelayCommand]
    public async Task RefreshDataAsync()
    {
        IsLoading = true;
        try
        {
            var budgets = await _client.GetDataBudgetsAsync();
            // Budgets is cleared before profiles are fetched, so if the profile call throws, the
            // budget list is already updated while the banner reports the failure.
            Budgets.Clear();
            foreach (var b in budgets)
            {
                // Each item gets a reference to this view model as well as its rule data.
                Budgets.Add(new DataBudgetItemViewModel(b, this));
            }

            var profiles = await _client.GetTravelProfilesAsync();
            var previousProfileId = SelectedProfile?.ProfileId;
            Profiles.Clear();
            foreach (var p in profiles) Profiles.Add(p);

            // Keeps the user's current choice across refreshes; only the first load picks the
            // first profile. After Profiles is rebuilt, the selection is re-pointed at the
            // freshly fetched profile with the same id.
            SelectedProfile = Profiles.FirstOrDefault(p => p.ProfileId == previousProfileId);
            if (SelectedProfile == null && Profiles.Count > 0)
            {
                SelectedProfile = Profiles[0];
            }
            
            // Called explicitly as well as through OnSelectedProfileChanged, because the generated
            // setter skips that hook when the new value equals the old one.
            UpdateSelectedProfileView();
            LoadAuditLog();
        }
        catch (Exception ex)
        {
            BannerMessage = $"Failed to load budgets: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Copies the selected profile into the editable properties; with no selection, the previous
    /// values stay as they are.
    /// </summary>
    private void UpdateSelectedProfileView()
    {
        if (SelectedProfile != null)
        {
            AutoActivateOnMetered = SelectedProfile.AutoActivateOnMetered;
            IsProfileActive = SelectedProfile.IsActive;
            
            AllowlistedApps.Clear();
            foreach (var app in SelectedProfile.AllowlistedPaths)
            {
                AllowlistedApps.Add(app);
            }
        }
    }

    partial void OnSelectedProfileChanged(TravelProfile? value)
    {
        UpdateSelectedProfileView();
    }

    [RelayCommand]
    public async Task SaveProfileSettingsAsync()
    {
        if (SelectedProfile == null) return;

        // The editable fields are written onto the profile object before sending it. IsActive is
        // not copied here, because it changes only through ToggleProfileActiveAsync.
        SelectedProfile.AutoActivateOnMetered = AutoActivateOnMetered;
        SelectedProfile.AllowlistedPaths.Clear();
        SelectedProfile.AllowlistedPaths.AddRange(AllowlistedApps);

        var saved = await _client.SaveTravelProfileAsync(SelectedProfile);
        if (saved != null)
        {
            BannerMessage = $"Travel Profile '{saved.DisplayName}' saved.";
            // A success message clears itself after two seconds; a failure message stays until
            // something else sets the banner.
            await Task.Delay(2000);
            BannerMessage = "";
        }
        else
        {
            BannerMessage = "Failed to save the Travel Profile.";
        }
    }

    [RelayCommand]
    public async Task ToggleProfileActiveAsync()
    {
        if (SelectedProfile == null) return;
        // The target state comes from the displayed flag. If the service call fails, nothing
        // changes and no banner is shown.
        bool targetState = !IsProfileActive;
        bool ok = await _client.SetTravelProfileActiveAsync(SelectedProfile.ProfileId, targetState);
        if (ok)
        {
            IsProfileActive = targetState;
            SelectedProfile.IsActive = targetState;
            BannerMessage = targetState 
                ? $"Travel Profile '{SelectedProfile.DisplayName}' activated."
                : $"Travel Profile '{SelectedProfile.DisplayName}' deactivated.";
            await RefreshDataAsync();
        }
    }

    [RelayCommand]
    public void AddAllowlistApp()
    {
        if (!string.IsNullOrWhiteSpace(NewAllowlistAppName))
        {
            var app = NewAllowlistAppName.Trim();
            // The duplicate check ignores case, so "App.exe" is skipped when "app.exe" is already
            // listed, and the typed text is left in the box.
            if (!AllowlistedApps.Contains(app, StringComparer.OrdinalIgnoreCase))
            {
                AllowlistedApps.Add(app);
                NewAllowlistAppName = "";
                // The save is not awaited, so the list updates at once while the service call
                // finishes in the background.
                _ = SaveProfileSettingsAsync();
            }
        }
    }

    [RelayCommand]
    public void RemoveAllowlistApp(string appName)
    {
        // Remove uses exact, case-sensitive string equality, unlike the case-insensitive check in
        // AddAllowlistApp.
        if (AllowlistedApps.Remove(appName))
        {
            _ = SaveProfileSettingsAsync();
        }
    }

    public async Task AllowOnceAsync(string ruleId)
    {
        // An unknown rule id does nothing, because the lookup only searches the cached Budgets
        // list.
        var budget = Budgets.FirstOrDefault(b => b.RuleId == ruleId);
        if (budget != null)
        {
            // Re-sends the rule with its current allowance unchanged, only clearing the blocked
            // flag.
            var rule = new DataBudgetRule
            {
                RuleId = budget.RuleId,
                BinaryPath = budget.BinaryPath,
                ByteAllowance = budget.ByteAllowance,
                CurrentlyBlocked = false
            };
            await _client.ApplyDataBudgetAsync(rule);
            await RefreshDataAsync();
        }
    }

    public async Task AddAllowanceAsync(string ruleId, ulong additionalBytes)
    {
        var budget = Budgets.FirstOrDefault(b => b.RuleId == ruleId);
        if (budget != null)
        {
            var rule = new DataBudgetRule
            {
                RuleId = budget.RuleId,
                BinaryPath = budget.BinaryPath,
                ByteAllowance = budget.ByteAllowance + additionalBytes,
                CurrentlyBlocked = false
            };
            await _client.ApplyDataBudgetAsync(rule);
            await RefreshDataAsync();
        }
    }

    public async Task RemoveBudgetAsync(string ruleId, string binaryPath)
    {
        var ok = await _client.RemoveDataBudgetAsync(ruleId, binaryPath);
        if (ok)
        {
            await RefreshDataAsync();
        }
    }

    private void LoadAuditLog()
    {
        try
        {
            // The log is read from the machine-wide application data folder, not from the service.
            var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrariRo", "audit", "budgets.log");
            if (File.Exists(logPath))
            {
                var lines = File.ReadAllLines(logPath);
                AuditLogText = string.Join(Environment.NewLine, lines.TakeLast(50).Reverse());
            }
            else
            {
                AuditLogText = "No audit log entries recorded yet.";
            }
        }
        catch (Exception ex)
        {
            // Read errors appear in the log text area, not in the banner.
            AuditLogText = $"Unable to read audit log: {ex.Message}";
        }
    }
}
