/*
 * Backs the interactive prompt raised for a process's pending connection. It exposes the prompt's
 * details for display, and each of its five mode commands goes through ApplyModeAsync. That method
 * builds a ProcessFirewallRule with the selected scope and sends it through the telemetry client
 * when one was supplied. On success it raises RuleSelected and then RequestClose. Dismiss raises
 * Dismissed and then RequestClose without applying anything. IsBusy lets only one mode request run
 * at a time.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;
using BrariRo.Shared.Models;

namespace BrariRo.Desktop.ViewModels;

public sealed partial class FirewallPromptViewModel : ObservableObject
{
    private readonly GrpcTelemetryClient? _grpc;

    public PendingFirewallPrompt Prompt { get; }

    /// <summary>
    /// Starts at default(RuleScope) unless the view changes it before a mode command runs.
    /// </summary>
    [ObservableProperty] private RuleScope _selectedScope;
    [ObservableProperty] private bool _isBusy;

    public string ProcessName => Prompt.ProcessName;
    public string ProcessPath => Prompt.ProcessPath;
    public uint Pid => Prompt.Pid;
    public string RemoteEndpoint => $"{Prompt.RemoteAddress}:{Prompt.RemotePort}";
    public string Protocol => Prompt.Protocol;
    public string Direction => Prompt.Direction;
    public bool IsSigned => Prompt.IsSigned;
    public string SignerName => Prompt.SignerName;

    /// <summary>
    /// Assigned before the service call, so it holds the last attempted rule even when that attempt
    /// was refused or threw.
    /// </summary>
    public ProcessFirewallRule? SelectedRule { get; private set; }

    public event Action<ProcessFirewallRule>? RuleSelected;
    public event Action? Dismissed;
    public event Action? RequestClose;

    public FirewallPromptViewModel(PendingFirewallPrompt prompt, GrpcTelemetryClient? grpc = null)
    {
        Prompt = prompt;
        _grpc = grpc;
    }

    [RelayCommand]
    private async Task AllowAll() => await ApplyModeAsync(AppFirewallMode.EnableAll);

    [RelayCommand]
    private async Task BlockAll() => await ApplyModeAsync(AppFirewallMode.DisableAll);

    [RelayCommand]
    private async Task LanOnly() => await ApplyModeAsync(AppFirewallMode.LanOnly);

    [RelayCommand]
    private async Task IncomingOnly() => await ApplyModeAsync(AppFirewallMode.IncomingOnly);

    [RelayCommand]
    private async Task OutgoingOnly() => await ApplyModeAsync(AppFirewallMode.OutgoingOnly);

    [RelayCommand]
    private void Dismiss()
    {
        Dismissed?.Invoke();
        // Listeners to Dismissed run before the close request.
        RequestClose?.Invoke();
    }

    /// <summary>
    /// Builds the rule from the prompt and the scope chosen at the moment of the click, then closes
    /// the prompt unless the service call failed or was refused.
    /// </summary>
    private async Task ApplyModeAsync(AppFirewallMode mode)
    {
        // Drops clicks that arrive while a request is in flight or after a rule was applied.
        if (IsBusy) return;
        IsBusy = true;

        var rule = new ProcessFirewallRule
        {
            ProcessName = Prompt.ProcessName,
            ProcessPath = Prompt.ProcessPath,
            Mode = mode,
            Scope = SelectedScope,
            Pid = Prompt.Pid,
            CreatedUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Notes = $"Set via interactive alert on {DateTime.Now:g}"
        };
        SelectedRule = rule;
        var applied = false;

        try
        {
            // Without a client, the rule counts as applied and only the events carry it onward.
            if (_grpc != null)
            {
                (applied, _) = await _grpc.SetAppFirewallModeAsync(rule.ProcessName, rule.ProcessPath, rule.Mode, rule.Scope, rule.Pid, rule.Notes);
            }
            else
            {
                applied = true;
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // Raised when the call succeeded or was skipped; IsBusy stays true
            // afterwards, so this prompt accepts only one choice.
            if (applied)
            {
                RuleSelected?.Invoke(rule);
                RequestClose?.Invoke();
            }
            else
            {
                // Nothing was applied; the prompt stays open for another choice or Dismiss.
                IsBusy = false;
            }
        }
    }
}
