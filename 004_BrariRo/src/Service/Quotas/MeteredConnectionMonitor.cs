/*
 * Runs a background loop every five seconds that first lets the budget engine reset elapsed
 * periods, then checks whether the current internet connection is metered. A reading must hold for
 * 30 seconds before the loop acts on it. A metered reading activates the first profile flagged for
 * auto-activation and blocks each running process that is neither protected nor allowlisted, by
 * name; an unmetered reading clears every profile's active flag and removes those blocks. Blocked
 * names are kept in a shared list so that a restore knows what to undo. Profiles are held in
 * memory by id and written through the store on each change, and activations and restores are
 * broadcast through the engine's alert channels.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using BrariRo.Grpc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Windows.Networking.Connectivity;

namespace BrariRo.Service.Quotas;

public sealed class MeteredConnectionMonitor : BackgroundService
{
    private readonly ILogger<MeteredConnectionMonitor> _logger;
    private readonly BudgetStore _store;
    private readonly DataBudgetEngine _budgetEngine;
    private readonly Services.ProcessFirewallService _firewall;

    /// <summary>
    /// Holds the previous reading; any change restarts the 30-second window.
    /// _currentlyEnforcingMetered records that the loop itself activated a profile, so each stable
    /// transition acts only once.
    /// </summary>
    private bool _lastSampledMetered;
    private bool _currentlyEnforcingMetered;

    private readonly ConcurrentDictionary<string, TravelProfile> _profiles = new();
    /// <summary>
    /// Process names blocked by profile enforcement, deduplicated without regard to case and
    /// touched only under _stateLock.
    /// </summary>
    private readonly List<string> _activeBlockedProcesses = new();
    private readonly object _stateLock = new();

    /// <summary>
    /// Start of the current reading's stability window. Because it is set at construction, an
    /// initial non-metered reading counts from that moment.
    /// </summary>
    private DateTime _meteredStateSinceUtc = DateTime.UtcNow;

    public MeteredConnectionMonitor(
        ILogger<MeteredConnectionMonitor> logger,
        BudgetStore store,
        DataBudgetEngine budgetEngine,
        Services.ProcessFirewallService firewall)
    {
        _logger = logger;
        _store = store;
        _budgetEngine = budgetEngine;
        _firewall = firewall;
        // Profiles load once here; a load failure is logged and the monitor starts with none.
        LoadProfiles();
    }

    private void LoadProfiles()
    {
        try
        {
            var loaded = _store.LoadTravelProfiles();
            _profiles.Clear();
            foreach (var p in loaded)
            {
                _profiles[p.ProfileId] = p;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load travel profiles in MeteredConnectionMonitor");
        }
    }

    public IReadOnlyList<TravelProfile> GetProfiles() => _profiles.Values.ToList();

    /// <summary>
    /// Assigns a new id when none is given, otherwise replaces the profile that has the same id,
    /// then persists the whole set.
    /// </summary>
    public TravelProfile SaveProfile(TravelProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.ProfileId))
            profile.ProfileId = Guid.NewGuid().ToString("N");

        _profiles[profile.ProfileId] = profile;
        _store.SaveTravelProfiles(_profiles.Values);
        _store.LogAuditEvent("PROFILE_SAVED", profile.DisplayName, $"AutoActivate: {profile.AutoActivateOnMetered}, Allowlisted: {profile.AllowlistedPaths.Count}");

        return profile;
    }

    /// <summary>
    /// Unknown ids return false. Manual activation does not set _currentlyEnforcingMetered, so the
    /// loop will not auto-restore a manually activated profile. Deactivation restores every tracked
    /// block, not only the blocks this profile added.
    /// </summary>
    public async Task<bool> SetProfileActiveAsync(string profileId, bool active)
    {
        if (!_profiles.TryGetValue(profileId, out var profile)) return false;

        profile.IsActive = active;
        _store.SaveTravelProfiles(_profiles.Values);

        if (active)
        {
            await EnforceProfileAsync(profile);
        }
        else
        {
            await RestoreProfileAsync();
        }

        return true;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("MeteredConnectionMonitor started with 30s hysteresis.");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Runs before the metered check on every tick, so period resets happen about every
                // five seconds even off Windows, where the check always reports unmetered.
                _budgetEngine.EvaluatePeriodResets();

                bool isMetered = CheckIsMeteredConnection();
                var now = DateTime.UtcNow;

                // Update state tracker
                if (isMetered != _lastSampledMetered)
                {
                    _lastSampledMetered = isMetered;
                    _meteredStateSinceUtc = now;
                    _logger.LogDebug("Metered connection state transitioned to {State}; starting 30s hysteresis window.", isMetered);
                }
                else
                {
                    // For example, a metered reading at t=0 starts the window, readings from t=5
                    // to t=25 keep it, and at t=30 the profile activates. A flip back at t=20
                    // restarts the window, so brief changes never act.
                    var secondsInState = (now - _meteredStateSinceUtc).TotalSeconds;
                    if (secondsInState >= 30.0)
                    {
                        if (isMetered && !_currentlyEnforcingMetered)
                        {
                            // Only the first flagged profile that the dictionary yields is used.
                            // If no profile is flagged, nothing happens and the check repeats on
                            // later ticks.
                            var autoProfile = _profiles.Values.FirstOrDefault(p => p.AutoActivateOnMetered);
                            if (autoProfile != null)
                            {
                                _logger.LogInformation("Metered connection verified stable for 30s. Auto-activating travel profile: {Name}", autoProfile.DisplayName);
                                _currentlyEnforcingMetered = true;
                                autoProfile.IsActive = true;
                                _store.SaveTravelProfiles(_profiles.Values);
                                await EnforceProfileAsync(autoProfile);
                            }
                        }
                        else if (!isMetered && _currentlyEnforcingMetered)
                        {
                            _logger.LogInformation("Unmetered connection verified stable for 30s. Auto-restoring standard networking.");
                            _currentlyEnforcingMetered = false;
                            // Deactivates every profile, including ones activated manually.
                            foreach (var p in _profiles.Values)
                            {
                                p.IsActive = false;
                            }
                            _store.SaveTravelProfiles(_profiles.Values);
                            await RestoreProfileAsync();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error in MeteredConnectionMonitor polling loop");
            }

            try
            {
                // Cancellation during the delay ends the loop, while errors inside a tick are
                // logged and the next tick still runs.
                await Task.Delay(5000, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Adds to the tracked list, so names blocked by an earlier activation stay tracked and are
    /// restored by RestoreProfileAsync too.
    /// </summary>
    private async Task EnforceProfileAsync(TravelProfile profile)
    {
        // Allowlist entries match a process name with or without ".exe", ignoring case, because
        // Process.ProcessName carries no extension.
        var allowlist = new HashSet<string>(profile.AllowlistedPaths, StringComparer.OrdinalIgnoreCase);
        // Only processes running at this moment are covered; anything started later is not blocked
        // by this call.
        var processes = Process.GetProcesses();
        int blockedCount = 0;

        foreach (var proc in processes)
        {
            // Any exception for one process, such as the process having exited, skips that process
            // and continues with the rest.
            try
            {
                var name = proc.ProcessName;

                // Safety check: never block critical OS or BrariRo processes
                if (ProtectedProcesses.IsProtected(name, null, out _)) continue;

                if (!allowlist.Contains(name) && !allowlist.Contains(name + ".exe"))
                {
                    lock (_stateLock)
                    {
                        if (!_activeBlockedProcesses.Contains(name, StringComparer.OrdinalIgnoreCase))
                            _activeBlockedProcesses.Add(name);
                    }

                    // Block outbound traffic only.
                    await _firewall.SetRuleAsync(new Shared.Models.ProcessFirewallRule
                    {
                        ProcessName = name,
                        ProcessPath = "",
                        Mode = Shared.Models.AppFirewallMode.IncomingOnly,
                        Scope = Shared.Models.RuleScope.Permanent
                    });
                    // Counts each process instance, so two instances of one name count twice and
                    // each sends its own awaited firewall rule, while the tracked list holds the
                    // name once.
                    blockedCount++;
                }
            }
            catch { }
        }

        _logger.LogInformation("Travel Profile '{Profile}' enforced: blocked {Count} non-allowlisted processes.", profile.DisplayName, blockedCount);
        _store.LogAuditEvent("PROFILE_ACTIVATED", profile.DisplayName, $"Blocked {blockedCount} non-allowlisted background processes.");

        _budgetEngine.BroadcastAlert(new BudgetAlert
        {
            Kind = BudgetAlert.Types.Kind.ProfileActivated,
            BinaryPath = profile.DisplayName,
            EventEpoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Message = $"Travel Profile '{profile.DisplayName}' activated. Blocked {blockedCount} non-allowlisted apps to protect mobile data."
        });
    }

    /// <summary>
    /// Takes and clears the tracked names under the lock, then awaits each removal outside it,
    /// since await cannot run inside a lock. A name whose removal fails is logged and is not
    /// tracked again.
    /// </summary>
    private async Task RestoreProfileAsync()
    {
        List<string> procsToUnblock;
        lock (_stateLock)
        {
            procsToUnblock = _activeBlockedProcesses.ToList();
            _activeBlockedProcesses.Clear();
        }

        foreach (var proc in procsToUnblock)
        {
            try
            {
                // Removal goes by process name only, matching the name-only rules that
                // EnforceProfileAsync creates.
                await _firewall.DeleteRuleAsync("", proc, "");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to unblock process {Proc} on profile restore", proc);
            }
        }

        _logger.LogInformation("Travel Profile restored: unblocked {Count} processes.", procsToUnblock.Count);
        _store.LogAuditEvent("PROFILE_RESTORED", "All", $"Unblocked {procsToUnblock.Count} processes.");

        _budgetEngine.BroadcastAlert(new BudgetAlert
        {
            Kind = BudgetAlert.Types.Kind.ProfileRestored,
            BinaryPath = "Travel Profile",
            EventEpoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Message = $"Standard networking restored. All travel profile restrictions removed."
        });
    }

    private static bool CheckIsMeteredConnection()
    {
        // WinRT exists only on Windows; elsewhere a failed call leaves a WinRT module whose
        // finalizer crashes the process, so the call is not made.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // With no internet profile the result is false. Fixed and Variable cost types count as
            // metered; any other cost type does not.
            var profile = NetworkInformation.GetInternetConnectionProfile();
            if (profile != null)
            {
                var cost = profile.GetConnectionCost();
                if (cost != null)
                {
                    return cost.NetworkCostType == NetworkCostType.Fixed ||
                           cost.NetworkCostType == NetworkCostType.Variable;
                }
            }
        }
        catch { }
        // Any WinRT failure also reports unmetered, so failures never activate a profile.
        return false;
    }
}
