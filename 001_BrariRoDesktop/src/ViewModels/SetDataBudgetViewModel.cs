/*
 * Edits a per-process data budget through a gRPC telemetry client. The constructor starts an
 * unawaited load that looks for an existing rule for this binary path or process name. If one is
 * found, the load copies its period, notify flag and allowance into the bound preset and custom
 * fields. Apply turns those fields back into a byte count and period, sends a rule carrying the
 * loaded rule id, and closes the dialog on success. Remove sends that id with the path. Both
 * commands set IsBusy and StatusMessage around the call.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;
using BrariRo.Grpc;

namespace BrariRo.Desktop.ViewModels;

public sealed partial class SetDataBudgetViewModel : ObservableObject
{
    private readonly GrpcTelemetryClient _client;
    /// <summary>
    /// Invoked after a successful apply or remove and by Cancel; when null the dialog is never
    /// closed from here.
    /// </summary>
    private readonly Action? _closeAction;

    [ObservableProperty] private string _processName = "";
    [ObservableProperty] private string _binaryPath = "";

    // Preset Selection
    [ObservableProperty] private bool _preset100Mb;
    [ObservableProperty] private bool _preset1Gb;
    /// <summary>
    /// ComputeAllowanceBytes checks the preset flags in order, so the first true flag decides the
    /// allowance.
    /// </summary>
    [ObservableProperty] private bool _preset10Gb = true;
    [ObservableProperty] private bool _preset50Gb;
    [ObservableProperty] private bool _presetCustom;

    // Custom input settings
    [ObservableProperty] private string _customAllowanceValue = "5";
    [ObservableProperty] private string _customUnit = "GB";

    // Period Selection
    [ObservableProperty] private bool _periodHourly;
    [ObservableProperty] private bool _periodDaily;
    [ObservableProperty] private bool _periodMonthly = true;

    [ObservableProperty] private bool _notifyOnExceed = true;
    [ObservableProperty] private bool _hasExistingBudget;
    [ObservableProperty] private string _currentConsumptionDisplay = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusMessage = "";

    /// <summary>
    /// Stays empty unless the load finds a matching rule; apply and remove then send the empty id.
    /// </summary>
    private string _ruleId = "";

    public SetDataBudgetViewModel(string processName, string binaryPath, GrpcTelemetryClient client, Action? closeAction = null)
    {
        // Assigns backing fields directly, so no property-change notifications are raised during
        // construction.
        _processName = processName;
        _binaryPath = binaryPath;
        _client = client;
        _closeAction = closeAction;

        // Not awaited, so loaded values can arrive after the view binds, and a command run before
        // the load finishes uses the defaults and an empty rule id.
        _ = LoadExistingBudgetAsync();
    }

    private async Task LoadExistingBudgetAsync()
    {
        try
        {
            var rules = await _client.GetDataBudgetsAsync();
            // Find returns the first rule whose non-empty path equals BinaryPath, or whose file
            // name equals ProcessName, both ignoring case; for example, a rule path ending in
            // "foo.exe" matches ProcessName "FOO.EXE".
            var existing = rules.Find(r => (!string.IsNullOrEmpty(r.BinaryPath) && r.BinaryPath.Equals(BinaryPath, StringComparison.OrdinalIgnoreCase)) ||
                                           System.IO.Path.GetFileName(r.BinaryPath).Equals(ProcessName, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                HasExistingBudget = true;
                _ruleId = existing.RuleId;
                NotifyOnExceed = existing.NotifyOnExceed;

                PeriodHourly = existing.Period == BudgetPeriodProto.Hourly;
                PeriodDaily = existing.Period == BudgetPeriodProto.Daily;
                PeriodMonthly = existing.Period == BudgetPeriodProto.Monthly;

                CurrentConsumptionDisplay = $"Current Period: {FormatBytes(existing.ConsumedBytes)} of {FormatBytes(existing.ByteAllowance)} consumed";

                const ulong mb = 1024 * 1024;
                const ulong gb = mb * 1024;

                // Clears the default preset first; the other preset flags start false, so only the
                // matched one is set.
                Preset10Gb = false;
                if (existing.ByteAllowance == 100 * mb)
                {
                    Preset100Mb = true;
                }
                else if (existing.ByteAllowance == gb)
                {
                    Preset1Gb = true;
                }
                else if (existing.ByteAllowance == 10 * gb)
                {
                    Preset10Gb = true;
                }
                else if (existing.ByteAllowance == 50 * gb)
                {
                    Preset50Gb = true;
                }
                else
                {
                    PresetCustom = true;
                    // Allowances of 1 GB or more show in GB with one decimal, so 5.5 GB shows
                    // "5.5". Smaller ones show in whole MB. Values that aren't whole units are
                    // rounded for display, so reapplying can change the stored byte count.
                    if (existing.ByteAllowance >= gb)
                    {
                        CustomAllowanceValue = ((double)existing.ByteAllowance / gb).ToString("F1");
                        CustomUnit = "GB";
                    }
                    else
                    {
                        CustomAllowanceValue = ((double)existing.ByteAllowance / mb).ToString("F0");
                        CustomUnit = "MB";
                    }
                }
            }
        }
        catch
        {
            // Treat failures non-fatally
        }
    }

    [RelayCommand]
    private async Task ApplyBudgetAsync()
    {
        IsBusy = true;
        StatusMessage = "Applying data budget...";

        try
        {
            ulong allowanceBytes = ComputeAllowanceBytes();
            // Zero arises only from a positive custom value below one byte, such as "0.0000001"
            // MB; unparsable input falls back to 10 GB instead.
            if (allowanceBytes == 0)
            {
                StatusMessage = "Invalid allowance value.";
                IsBusy = false;
                return;
            }

            // Hourly wins over Daily, and Monthly is used when neither is set.
            var period = PeriodHourly ? BudgetPeriodProto.Hourly :
                         PeriodDaily ? BudgetPeriodProto.Daily :
                         BudgetPeriodProto.Monthly;

            // A blank BinaryPath is replaced by ProcessName, so the rule always names a target.
            var ruleProto = new DataBudgetRule
            {
                RuleId = _ruleId,
                BinaryPath = string.IsNullOrWhiteSpace(BinaryPath) ? ProcessName : BinaryPath,
                ByteAllowance = allowanceBytes,
                Period = period,
                NotifyOnExceed = NotifyOnExceed
            };

            var applied = await _client.ApplyDataBudgetAsync(ruleProto);
            // A null reply is reported as a failure rather than an exception.
            if (applied != null)
            {
                StatusMessage = "Data budget successfully saved!";
                // The short pause lets the success message show before the dialog closes.
                await Task.Delay(400);
                _closeAction?.Invoke();
            }
            else
            {
                StatusMessage = "Failed to apply data budget (is process protected?).";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Error: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RemoveBudgetAsync()
    {
        IsBusy = true;
        StatusMessage = "Removing budget...";

        try
        {
            // Unlike apply, this passes BinaryPath as is, with no fallback to ProcessName.
            var success = await _client.RemoveDataBudgetAsync(_ruleId, BinaryPath);
            if (success)
            {
                StatusMessage = "Budget removed.";
                await Task.Delay(300);
                _closeAction?.Invoke();
            }
            else
            {
                StatusMessage = "Failed to remove budget.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Error: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        _closeAction?.Invoke();
    }

    private ulong ComputeAllowanceBytes()
    {
        const ulong mb = 1024 * 1024;
        const ulong gb = mb * 1024;

        if (Preset100Mb) return 100 * mb;
        if (Preset1Gb) return gb;
        if (Preset10Gb) return 10 * gb;
        if (Preset50Gb) return 50 * gb;

        // Parses with the current culture. For example, "2.5" with unit GB gives 2.5 × 1073741824
        // = 2684354560 bytes; the cast truncates any fraction.
        if (double.TryParse(CustomAllowanceValue, out var parsed) && parsed > 0)
        {
            // Any unit other than exactly "GB" is treated as MB.
            return CustomUnit == "GB" ? (ulong)(parsed * gb) : (ulong)(parsed * mb);
        }
        return 10 * gb;
    }

    /// <summary>
    /// Uses 1024-based thresholds: 1536 becomes "1.5 KB", and anything under 1024 shows as whole
    /// bytes, such as "512 B".
    /// </summary>
    private static string FormatBytes(ulong bytes)
    {
        if (bytes >= 1024UL * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
        if (bytes >= 1024UL * 1024)
            return $"{bytes / (1024.0 * 1024):F1} MB";
        if (bytes >= 1024UL)
            return $"{bytes / 1024.0:F1} KB";
        return bytes + " B";
    }
}
