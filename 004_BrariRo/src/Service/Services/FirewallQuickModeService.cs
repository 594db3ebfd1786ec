using BrariRo.Service.State;

namespace BrariRo.Service.Services;

/// <summary>
/// Machine-wide firewall modes on top of the per-application rules, through the same Windows
/// Firewall command line: "KillAll" blocks all traffic, "KillAllExternal" all traffic beyond the
/// local ranges, "AllowAll" turns the firewall off, "Normal" lifts all of them. The mode is kept in
/// firewall_quickmode.txt in the data folder and shown in the snapshot.
/// </summary>
public sealed class FirewallQuickModeService
{
    private const string QuickModeRule = "name=BrariRo-QuickMode";
    private static readonly string[] Modes = ["Normal", "KillAll", "AllowAll", "KillAllExternal"];

    private readonly ProcessFirewallService _firewall;
    private readonly StateCache _cache;
    private readonly ILogger<FirewallQuickModeService> _logger;
    private readonly string _statePath = Path.Combine(ServicePaths.CommonDataRoot, "BrariRo", "firewall_quickmode.txt");
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string _mode = "Normal";

    public FirewallQuickModeService(ProcessFirewallService firewall, StateCache cache, ILogger<FirewallQuickModeService> logger)
    {
        _firewall = firewall;
        _cache = cache;
        _logger = logger;
        try
        {
            var saved = File.Exists(_statePath) ? File.ReadAllText(_statePath).Trim() : "";
            if (Modes.Contains(saved)) _mode = saved;
        }
        catch { }
        _cache.FirewallQuickMode = _mode;
    }

    public string GetCurrentMode() => _mode;

    public async Task<(bool Success, string? Error)> SetModeAsync(string mode)
    {
        if (!Modes.Contains(mode)) return (false, $"Unknown firewall mode '{mode}'.");

        string[][] steps = mode switch
        {
            "KillAll" => [["advfirewall", "firewall", "add", "rule", QuickModeRule, "dir=out", "action=block"],
                          ["advfirewall", "firewall", "add", "rule", QuickModeRule, "dir=in", "action=block"]],
            "KillAllExternal" => [["advfirewall", "firewall", "add", "rule", QuickModeRule, "dir=out", "action=block", $"remoteip={ProcessFirewallService.InternetRanges}"],
                                  ["advfirewall", "firewall", "add", "rule", QuickModeRule, "dir=in", "action=block", $"remoteip={ProcessFirewallService.InternetRanges}"]],
            "AllowAll" => [["advfirewall", "set", "allprofiles", "state", "off"]],
            _ => []
        };

        await _gate.WaitAsync();
        try
        {
            // Leave the previous mode first; the delete fails harmlessly when no quick-mode rule exists.
            await _firewall.RunNetshAsync("advfirewall", "firewall", "delete", "rule", QuickModeRule);
            var (ok, error) = await _firewall.RunNetshAsync("advfirewall", "set", "allprofiles", "state", "on");
            if (!ok) return (false, error);
            foreach (var step in steps)
            {
                (ok, error) = await _firewall.RunNetshAsync(step);
                if (!ok) return (false, error);
            }

            _mode = mode;
            _cache.FirewallQuickMode = mode;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
                File.WriteAllText(_statePath, mode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not save the firewall quick mode");
            }
            _logger.LogInformation("Firewall quick mode set to {Mode}", mode);
            return (true, null);
        }
        finally
        {
            _gate.Release();
        }
    }
}
