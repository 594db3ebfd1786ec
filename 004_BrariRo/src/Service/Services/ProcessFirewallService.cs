using System.Diagnostics;
using System.Text.Json;
using BrariRo.Service.Quotas;
using BrariRo.Service.Security;
using BrariRo.Shared.Models;

namespace BrariRo.Service.Services;

/// <summary>
/// Per-application firewall rules, the default behaviour for applications without one, and the
/// prompts that the interactive default raises. Rules and behaviour are kept in
/// firewall_rules.json in the data folder and enforced through the Windows Firewall command line
/// (netsh advfirewall), one named rule set "BrariRo-{id}" per application.
/// </summary>
public sealed class ProcessFirewallService
{
    private const string RulePrefix = "BrariRo-";
    private const int MaxPrompts = 100;

    /// <summary>
    /// Every IPv4 address outside the loopback, private, carrier-grade NAT, link-local and
    /// multicast ranges: what a LAN-only application is blocked from.
    /// </summary>
    internal const string InternetRanges =
        "1.0.0.0-9.255.255.255,11.0.0.0-100.63.255.255,100.128.0.0-126.255.255.255,128.0.0.0-169.253.255.255," +
        "169.255.0.0-172.15.255.255,172.32.0.0-192.167.255.255,192.169.0.0-223.255.255.255";

    private sealed class StateFile
    {
        public DefaultFirewallBehavior DefaultBehavior { get; set; }
        public List<ProcessFirewallRule> Rules { get; set; } = new();
    }

    private readonly ILogger<ProcessFirewallService> _logger;
    private readonly string _statePath = Path.Combine(ServicePaths.CommonDataRoot, "BrariRo", "firewall_rules.json");
    private readonly object _lock = new();
    private readonly List<ProcessFirewallRule> _rules = new();
    private readonly List<PendingFirewallPrompt> _prompts = new();
    private DefaultFirewallBehavior _defaultBehavior;

    public ProcessFirewallService(ILogger<ProcessFirewallService> logger, IHostApplicationLifetime? lifetime = null)
    {
        _logger = logger;
        Load();

        // Rules scoped to the machine's uptime die with a reboot, rules scoped to the program with
        // its previous run; their Windows Firewall rules outlive both, so they are removed here.
        long bootUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Environment.TickCount64;
        var expired = _rules.Where(r => r.Scope == RuleScope.UntilAppQuits ||
                                        (r.Scope == RuleScope.UntilRestart && r.CreatedUtcMs < bootUtcMs)).ToList();
        if (expired.Count > 0)
        {
            _rules.RemoveAll(expired.Contains);
            Save();
            _ = Task.Run(async () => { foreach (var r in expired) await RemoveEnforcementAsync(r.Id); });
        }

        lifetime?.ApplicationStopping.Register(() => RevokeAppScopedRulesAsync().Wait(TimeSpan.FromSeconds(10)));
    }

    public DefaultFirewallBehavior DefaultBehavior
    {
        get { lock (_lock) return _defaultBehavior; }
        set
        {
            lock (_lock)
            {
                _defaultBehavior = value;
                if (value != DefaultFirewallBehavior.Interactive) _prompts.Clear();
                Save();
            }
            _ = ApplyDefaultPolicyAsync();
        }
    }

    public List<ProcessFirewallRule> GetRules()
    {
        lock (_lock) return _rules.ToList();
    }

    public List<PendingFirewallPrompt> GetPendingPrompts()
    {
        lock (_lock) return _prompts.ToList();
    }

    /// <summary>The rule for an application: by path where both have one, else by name (".exe" aside).</summary>
    public static ProcessFirewallRule? FindRule(IEnumerable<ProcessFirewallRule> rules, string processName, string processPath)
    {
        if (!string.IsNullOrEmpty(processPath))
        {
            var byPath = rules.FirstOrDefault(r => string.Equals(r.ProcessPath, processPath, StringComparison.OrdinalIgnoreCase));
            if (byPath != null) return byPath;
        }
        var name = BaseName(processName);
        return string.IsNullOrEmpty(name) ? null : rules.FirstOrDefault(r =>
            string.Equals(BaseName(r.ProcessName), name, StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrEmpty(r.ProcessPath) || string.IsNullOrEmpty(processPath)));
    }

    /// <summary>
    /// Sets the application's mode: replaces its Windows Firewall rules with those of the mode,
    /// then stores the rule and drops the application's prompts. Protected system and BrariRo
    /// processes are refused, and so is an application whose executable cannot be found.
    /// </summary>
    public async Task<(bool Success, string? Error)> SetRuleAsync(ProcessFirewallRule rule)
    {
        if (ProtectedProcesses.IsProtected(rule.ProcessName, rule.ProcessPath, out var reason))
            return (false, reason);

        var path = string.IsNullOrWhiteSpace(rule.ProcessPath) ? FindExecutable(rule.ProcessName, rule.Pid) : rule.ProcessPath;
        if (string.IsNullOrEmpty(path))
            return (false, $"The executable of {rule.ProcessName} could not be found.");
        var name = string.IsNullOrWhiteSpace(rule.ProcessName) ? Path.GetFileName(path) : rule.ProcessName;

        string id;
        lock (_lock)
        {
            id = FindRule(_rules, name, path)?.Id ?? (string.IsNullOrWhiteSpace(rule.Id) ? Guid.NewGuid().ToString("N") : rule.Id);
        }

        await RemoveEnforcementAsync(id);
        foreach (var (dir, action, remoteIp) in FirewallRulesFor(rule.Mode))
        {
            var args = new List<string> { "advfirewall", "firewall", "add", "rule", $"name={RulePrefix}{id}",
                $"dir={dir}", $"action={action}", $"program={path}", "enable=yes" };
            if (remoteIp != null) args.Add($"remoteip={remoteIp}");
            var (ok, error) = await RunNetshAsync(args.ToArray());
            if (!ok)
            {
                await RemoveEnforcementAsync(id);
                return (false, error);
            }
        }

        lock (_lock)
        {
            _rules.RemoveAll(r => r.Id == id);
            _rules.Add(new ProcessFirewallRule
            {
                Id = id,
                ProcessName = name,
                ProcessPath = path,
                Mode = rule.Mode,
                Scope = rule.Scope,
                CreatedUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Notes = rule.Notes,
                Pid = rule.Pid
            });
            _prompts.RemoveAll(p => FindRule(_rules, p.ProcessName, p.ProcessPath)?.Id == id);
            Save();
        }
        _logger.LogInformation("Firewall rule {Id}: {Process} set to {Mode} ({Scope})", id, name, rule.Mode, rule.Scope);
        return (true, null);
    }

    /// <summary>Removes the rule with this id, or else the application's rule, and its Windows Firewall rules.</summary>
    public async Task DeleteRuleAsync(string ruleId, string processName, string processPath)
    {
        ProcessFirewallRule? target;
        lock (_lock)
        {
            target = string.IsNullOrEmpty(ruleId) ? null : _rules.FirstOrDefault(r => r.Id == ruleId);
            target ??= FindRule(_rules, processName, processPath);
            if (target == null) return;
            _rules.Remove(target);
            Save();
        }
        await RemoveEnforcementAsync(target.Id);
        _logger.LogInformation("Firewall rule {Id} for {Process} deleted", target.Id, target.ProcessName);
    }

    /// <summary>
    /// Under the interactive default, raises one prompt per application that makes a connection
    /// (other than to this machine) and has neither a rule nor a prompt yet.
    /// </summary>
    public void ObserveConnections(IReadOnlyList<ConnectionSnapshot> connections)
    {
        if (DefaultBehavior != DefaultFirewallBehavior.Interactive) return;
        foreach (var c in connections)
        {
            if (c.Pid <= 4 || c.State == "LISTENING" || c.RemoteAddress is "" or "*" or "0.0.0.0" or "::" ||
                (System.Net.IPAddress.TryParse(c.RemoteAddress, out var ip) && System.Net.IPAddress.IsLoopback(ip)))
                continue;
            lock (_lock)
            {
                if (_prompts.Count >= MaxPrompts || FindRule(_rules, c.ProcessName, c.ProcessPath) != null ||
                    _prompts.Any(p => p.ProcessPath == c.ProcessPath && BaseName(p.ProcessName) == BaseName(c.ProcessName)))
                    continue;
            }

            var signature = AuthenticodeVerifier.Verify(c.ProcessPath, c.ProcessName);
            lock (_lock)
            {
                _prompts.Add(new PendingFirewallPrompt
                {
                    PromptId = Guid.NewGuid().ToString("N"),
                    ProcessName = c.ProcessName,
                    ProcessPath = c.ProcessPath,
                    Pid = c.Pid,
                    RemoteAddress = c.RemoteAddress,
                    RemotePort = c.RemotePort,
                    Protocol = c.Protocol,
                    Direction = c.Direction,
                    TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    IsSigned = signature.Status == "Signed",
                    SignerName = signature.SignerName
                });
            }
        }
    }

    /// <summary>Interactive blocks what no rule allows; permissive allows outbound traffic. Inbound stays blocked.</summary>
    internal Task<(bool Success, string? Error)> ApplyDefaultPolicyAsync()
        => RunNetshAsync("advfirewall", "set", "allprofiles", "firewallpolicy",
            DefaultBehavior == DefaultFirewallBehavior.Interactive ? "blockinbound,blockoutbound" : "blockinbound,allowoutbound");

    /// <summary>Runs netsh with these arguments; a non-zero exit is a failure with netsh's output as the error.</summary>
    internal async Task<(bool Success, string? Error)> RunNetshAsync(params string[] args)
    {
        var psi = new ProcessStartInfo("netsh")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(psi)!;
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode == 0) return (true, null);
            var error = ((await stdout) + (await stderr)).Trim();
            _logger.LogWarning("netsh {Args} failed: {Error}", string.Join(' ', args), error);
            return (false, error);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "netsh could not be run");
            return (false, $"netsh could not be run: {ex.Message}");
        }
    }

    /// <summary>Directions, actions and remote ranges of the Windows Firewall rules of a mode; none for None.</summary>
    private static IEnumerable<(string Dir, string Action, string? RemoteIp)> FirewallRulesFor(AppFirewallMode mode) => mode switch
    {
        AppFirewallMode.EnableAll => [("in", "allow", null), ("out", "allow", null)],
        AppFirewallMode.DisableAll => [("in", "block", null), ("out", "block", null)],
        AppFirewallMode.IncomingOnly => [("in", "allow", null), ("out", "block", null)],
        AppFirewallMode.OutgoingOnly => [("out", "allow", null), ("in", "block", null)],
        // Block wins over allow, so the application reaches the local ranges and nothing else.
        AppFirewallMode.LanOnly => [("in", "allow", null), ("out", "allow", null),
                                    ("in", "block", InternetRanges), ("out", "block", InternetRanges)],
        _ => []
    };

    private async Task RemoveEnforcementAsync(string id)
    {
        // netsh fails when no rule has the name; there is then nothing to remove.
        await RunNetshAsync("advfirewall", "firewall", "delete", "rule", $"name={RulePrefix}{id}");
    }

    private async Task RevokeAppScopedRulesAsync()
    {
        List<ProcessFirewallRule> scoped;
        lock (_lock)
        {
            scoped = _rules.Where(r => r.Scope == RuleScope.UntilAppQuits).ToList();
            if (scoped.Count == 0) return;
            _rules.RemoveAll(scoped.Contains);
            Save();
        }
        foreach (var r in scoped) await RemoveEnforcementAsync(r.Id);
    }

    private static string FindExecutable(string processName, uint pid)
    {
        try
        {
            if (pid > 4)
            {
                using var byPid = Process.GetProcessById((int)pid);
                if (BaseName(byPid.ProcessName) == BaseName(processName)) return byPid.MainModule?.FileName ?? "";
            }
            foreach (var process in Process.GetProcessesByName(BaseName(processName)))
            {
                using (process)
                {
                    try { if (process.MainModule?.FileName is { Length: > 0 } file) return file; } catch { }
                }
            }
        }
        catch { }
        return "";
    }

    private static string BaseName(string processName)
        => processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName[..^4] : processName;

    private void Load()
    {
        try
        {
            if (!File.Exists(_statePath)) return;
            var state = JsonSerializer.Deserialize<StateFile>(File.ReadAllText(_statePath));
            if (state == null) return;
            _defaultBehavior = state.DefaultBehavior;
            _rules.AddRange(state.Rules);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read firewall rules from {Path}", _statePath);
        }
    }

    /// <summary>Called under _lock; written to a temporary file and moved over the old one.</summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            var json = JsonSerializer.Serialize(new StateFile { DefaultBehavior = _defaultBehavior, Rules = _rules });
            File.WriteAllText(_statePath + ".tmp", json);
            File.Move(_statePath + ".tmp", _statePath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save firewall rules to {Path}", _statePath);
        }
    }
}
