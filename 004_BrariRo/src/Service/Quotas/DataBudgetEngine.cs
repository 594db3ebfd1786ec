/*
 * Keeps per-binary data budgets in memory, counts reported transfer bytes against them and, once a
 * budget's allowance is reached, asks the process firewall service for a permanent rule on that
 * binary, writes an audit event, persists the rule set and can stream an alert. The constructor
 * loads saved rules from the store and reconciles them: rules whose period elapsed are reset and
 * unblocked, and blocks still inside their period are put back. Transfer tracking, period resets,
 * applying, removing and the two overrides all change rules under one lock, and they save the
 * whole rule set when blocks or settings change. Alerts go to bounded per-subscriber channels
 * created by SubscribeAlerts.
 */
using BrariRo.Grpc;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace BrariRo.Service.Quotas;

public sealed class DataBudgetEngine
{
    private readonly ILogger<DataBudgetEngine> _logger;
    private readonly BudgetStore _store;
    private readonly Services.ProcessFirewallService _firewall;
    private readonly Services.ServiceLicenseManager _licenseManager;

    // In-memory hot tracking registry: RuleId -> DataBudgetRule
    private readonly ConcurrentDictionary<string, DataBudgetRule> _budgetsById = new();
    // Secondary index: NormalizedBinaryPath -> DataBudgetRule
    private readonly ConcurrentDictionary<string, DataBudgetRule> _budgetsByPath = new(StringComparer.OrdinalIgnoreCase);
    // Fast-path existence filter for the transfer tracking hot loop. Contains normalized
    // binary paths AND normalized basenames for all active budgets.
    // TrackProcessTransfer returns after one lock+HashSet probe when the process name
    // is not in this set.
    private readonly HashSet<string> _activeBudgetKeys = new(StringComparer.OrdinalIgnoreCase);
    // Rule ids granted an allow-once override: not blocked again until the service restarts.
    private readonly HashSet<string> _allowedOnce = new();
    /// <summary>
    /// Guards every read and write of rule fields and of the two HashSets, which are not
    /// thread-safe. The concurrent dictionaries are also changed only under it, so both indexes and
    /// the key set move together.
    /// </summary>
    private readonly object _budgetLock = new();

    // Alert streaming subscribers
    private readonly List<Channel<BudgetAlert>> _alertSubscribers = new();
    /// <summary>
    /// Guards _alertSubscribers only. BroadcastAlert can take it while _budgetLock is already held,
    /// and no code holding this lock takes _budgetLock, so the two locks are always taken in that
    /// order.
    /// </summary>
    private readonly object _subscriberLock = new();

    public DataBudgetEngine(
        ILogger<DataBudgetEngine> logger,
        BudgetStore store,
        Services.ProcessFirewallService firewall,
        Services.ServiceLicenseManager licenseManager)
    {
        _logger = logger;
        _store = store;
        _firewall = firewall;
        _licenseManager = licenseManager;

        // Reconciliation runs synchronously here, so saved rules are loaded before any caller can
        // track transfers or apply budgets.
        InitializeAndReconcile();
    }

    /// <summary>
    /// Rebuilds all in-memory indexes from the store. Any exception, including one from
    /// LoadBudgets, is only logged, and the engine then runs with whatever rules were registered
    /// before the failure.
    /// </summary>
    private void InitializeAndReconcile()
    {
        try
        {
            var savedBudgets = _store.LoadBudgets();
            var now = DateTime.UtcNow;

            lock (_budgetLock)
            {
                _budgetsById.Clear();
                _budgetsByPath.Clear();
                _activeBudgetKeys.Clear();

                foreach (var b in savedBudgets)
                {
                    // The anchor is stored as Unix milliseconds and compared in UTC, the same base
                    // that EvaluatePeriodResets uses.
                    var anchorDt = DateTimeOffset.FromUnixTimeMilliseconds(b.PeriodAnchorEpoch).UtcDateTime;
                    var hasRolledOver = HasPeriodRolledOver(anchorDt, b.Period, now);

                    if (hasRolledOver)
                    {
                        // Reconciliation: period elapsed while service was offline
                        b.ConsumedBytes = 0;
                        // The new period starts at reconcile time, not at the boundary that was
                        // crossed. For example, a Daily rule found rolled over at 09:00 is
                        // anchored at 09:00, and it still also rolls over at the next UTC date
                        // change.
                        b.PeriodAnchorEpoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        if (b.CurrentlyBlocked)
                        {
                            b.CurrentlyBlocked = false;
                            _logger.LogInformation("Reconciliation: Stale block cleared for {Binary} (period rolled over while offline).", b.BinaryPath);
                            _store.LogAuditEvent("PERIOD_RESET_RECONCILE", b.BinaryPath, "Stale block cleared on startup");
                            // The task is discarded rather than awaited because await cannot
                            // appear inside a lock. The rule is addressed by basename and full
                            // path, with the empty first argument that every call in this class
                            // passes.
                            _ = _firewall.DeleteRuleAsync("", Path.GetFileName(b.BinaryPath), b.BinaryPath);
                        }
                    }
                    else
                    {
                        // Reconciliation: re-assert block if service crashed mid-block
                        if (b.CurrentlyBlocked)
                        {
                            _logger.LogInformation("Reconciliation: Re-asserting active block for {Binary}.", b.BinaryPath);
                            // Uses the same rule shape as the one applied when a budget is
                            // exceeded, so a block from before the restart is restored without
                            // waiting for new traffic.
                            _ = _firewall.SetRuleAsync(new Shared.Models.ProcessFirewallRule
                            {
                                ProcessName = Path.GetFileName(b.BinaryPath),
                                ProcessPath = b.BinaryPath,
                                Mode = Shared.Models.AppFirewallMode.IncomingOnly,
                                Scope = Shared.Models.RuleScope.Permanent
                            });
                        }
                    }

                    // Registered whether or not it was reset, so every saved rule is active after
                    // startup.
                    RegisterBudgetInMemory(b);
                }
            }

            // Save any reconciled state back to disk
            _store.SaveBudgets(_budgetsById.Values);
            _logger.LogInformation("DataBudgetEngine initialized with {Count} active rules.", _budgetsById.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize DataBudgetEngine");
        }
    }

    /// <summary>
    /// Stores the rule under its id and under two lowercase keys, the full path and the basename,
    /// in both the path index and the fast-path set. A basename shared by two rules points at
    /// whichever was registered last. Registering the same RuleId again replaces the id entry.
    /// </summary>
    private void RegisterBudgetInMemory(DataBudgetRule budget)
    {
        _budgetsById[budget.RuleId] = budget;
        var normalized = NormalizeKey(budget.BinaryPath);
        if (!string.IsNullOrEmpty(normalized))
        {
            _budgetsByPath[normalized] = budget;
            _activeBudgetKeys.Add(normalized);
        }

        // Also register by just the file name (e.g. "Chrome.exe") for PID-based lookups
        var nameOnly = NormalizeKey(Path.GetFileName(budget.BinaryPath));
        if (!string.IsNullOrEmpty(nameOnly))
        {
            _budgetsByPath[nameOnly] = budget;
            _activeBudgetKeys.Add(nameOnly);
        }
    }

    /// <summary>
    /// Removes the id entry and both derived keys; an unknown id changes nothing.
    /// </summary>
    private void UnregisterBudgetInMemory(string ruleId)
    {
        if (_budgetsById.TryRemove(ruleId, out var budget))
        {
            var normalized = NormalizeKey(budget.BinaryPath);
            var nameOnly = NormalizeKey(Path.GetFileName(budget.BinaryPath));
            if (!string.IsNullOrEmpty(normalized))
            {
                _budgetsByPath.TryRemove(normalized, out _);
                _activeBudgetKeys.Remove(normalized);
            }
            if (!string.IsNullOrEmpty(nameOnly))
            {
                _budgetsByPath.TryRemove(nameOnly, out _);
                _activeBudgetKeys.Remove(nameOnly);
            }
        }
    }

    /// <summary>
    /// Null, empty or whitespace-only input becomes an empty string, which RegisterBudgetInMemory
    /// never stores, so such keys never match. Otherwise " C:\Apps\Tool.EXE " becomes
    /// "c:\apps\tool.exe".
    /// </summary>
    private static string NormalizeKey(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        return raw.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Called for each measured transfer. It looks the process up by full path first and by
    /// basename second, adds the bytes and, the first time the total reaches the allowance,
    /// enforces the block. Zero-byte reports return before taking the lock.
    /// </summary>
    public void TrackProcessTransfer(string? processName, string? processPath, ulong bytesTransferred)
    {
        if (bytesTransferred == 0) return;

        var nameOnly = NormalizeKey(processName);
        var normalizedPath = NormalizeKey(processPath);

        DataBudgetRule? matchedBudget = null;
        lock (_budgetLock)
        {
            // Fast path: single lock + HashSet probe.
            if (!_activeBudgetKeys.Contains(normalizedPath) && !_activeBudgetKeys.Contains(nameOnly))
                return;

            // A path match wins over a name match, so a rule registered for this exact path is
            // charged even when another rule holds the same basename key.
            if (!_budgetsByPath.TryGetValue(normalizedPath, out matchedBudget) &&
                !_budgetsByPath.TryGetValue(nameOnly, out matchedBudget))
                return;

            // Bytes are counted even while the rule is blocked or overridden. Only the crossing
            // into a block is persisted below, so ordinary increments reach disk on the next save
            // made elsewhere.
            matchedBudget.ConsumedBytes += bytesTransferred;

            // Blocks once per crossing. With allowance 1000 and consumed 900, a 150-byte report
            // makes 1050 and blocks; later reports add bytes but skip this branch because
            // CurrentlyBlocked is already true. A rule in _allowedOnce is never blocked here.
            if (matchedBudget.ConsumedBytes >= matchedBudget.ByteAllowance && !matchedBudget.CurrentlyBlocked && !_allowedOnce.Contains(matchedBudget.RuleId))
            {
                // Budget exhausted -> enforce WFP block automatically
                matchedBudget.CurrentlyBlocked = true;
                _logger.LogWarning("DATA BUDGET EXCEEDED: {Process} consumed {Consumed} of {Allowance} bytes. Applying WFP block.", processName, matchedBudget.ConsumedBytes, matchedBudget.ByteAllowance);

                _store.LogAuditEvent("EXCEEDED", matchedBudget.BinaryPath, $"Consumed: {matchedBudget.ConsumedBytes}, Allowance: {matchedBudget.ByteAllowance}. Block applied.");

                _ = _firewall.SetRuleAsync(new Shared.Models.ProcessFirewallRule
                {
                    ProcessName = Path.GetFileName(matchedBudget.BinaryPath),
                    ProcessPath = matchedBudget.BinaryPath,
                    Mode = Shared.Models.AppFirewallMode.IncomingOnly,
                    Scope = Shared.Models.RuleScope.Permanent
                });

                if (matchedBudget.NotifyOnExceed)
                {
                    // Runs while _budgetLock is held. TryWrite does not wait, so slow subscribers
                    // do not hold up transfer tracking.
                    BroadcastAlert(new BudgetAlert
                    {
                        Kind = BudgetAlert.Types.Kind.Exceeded,
                        BinaryPath = matchedBudget.BinaryPath,
                        ConsumedBytes = matchedBudget.ConsumedBytes,
                        ByteAllowance = matchedBudget.ByteAllowance,
                        EventEpoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        Message = $"{processName} exceeded its data budget ({FormatBytes(matchedBudget.ByteAllowance)}) and was stopped."
                    });
                }

                _store.SaveBudgets(_budgetsById.Values);
            }
        }
    }

    /// <summary>
    /// Resets every rule whose period has elapsed, lifts the blocks on those that were blocked, and
    /// writes the rule set once if anything was reset. The metered connection monitor calls this on
    /// each polling tick.
    /// </summary>
    public void EvaluatePeriodResets()
    {
        var now = DateTime.UtcNow;
        bool changed = false;

        lock (_budgetLock)
        {
            foreach (var budget in _budgetsById.Values)
            {
                var anchorDt = DateTimeOffset.FromUnixTimeMilliseconds(budget.PeriodAnchorEpoch).UtcDateTime;
                var hasRolledOver = HasPeriodRolledOver(anchorDt, budget.Period, now);

                // Consumption resets even for rules that are not blocked. The PeriodReset alert
                // and audit event are produced only for rules that were blocked. Entries in
                // _allowedOnce are not cleared here.
                if (hasRolledOver)
                {
                    _logger.LogInformation("Data budget period rollover for {Binary} ({Period}). Consumed bytes reset from {Consumed} to 0.",
                        budget.BinaryPath, budget.Period, budget.ConsumedBytes);

                    budget.ConsumedBytes = 0;
                    budget.PeriodAnchorEpoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    changed = true;

                    if (budget.CurrentlyBlocked)
                    {
                        budget.CurrentlyBlocked = false;
                        _logger.LogInformation("Unblocking {Binary} on period rollover.", budget.BinaryPath);
                        _ = _firewall.DeleteRuleAsync(
                            "",
                            Path.GetFileName(budget.BinaryPath),
                            budget.BinaryPath);

                        BroadcastAlert(new BudgetAlert
                        {
                            Kind = BudgetAlert.Types.Kind.PeriodReset,
                            BinaryPath = budget.BinaryPath,
                            ConsumedBytes = 0,
                            ByteAllowance = budget.ByteAllowance,
                            EventEpoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            Message = "Data budget period reset for " + Path.GetFileName(budget.BinaryPath) + ". Network access unblocked."
                        });

                        _store.LogAuditEvent("PERIOD_RESET", budget.BinaryPath, "Rollover completed; unblocked.");
                    }
                }
            }

            if (changed)
            {
                _store.SaveBudgets(_budgetsById.Values);
            }
        }
    }

    /// <summary>
    /// Hourly rolls over once an hour has elapsed. Daily rolls over after 24 hours or on a UTC date
    /// change, so an anchor at 23:50 rolls over at 00:00 the next day. Monthly rolls over when the
    /// calendar month or year advances, so an anchor on a month's last day rolls over on the next
    /// day, while one on the first lasts the whole month. Any other value, including unspecified,
    /// rolls over after 30 days.
    /// </summary>
    private static bool HasPeriodRolledOver(DateTime anchorUtc, BudgetPeriodProto period, DateTime nowUtc)
    {
        switch (period)
        {
            case BudgetPeriodProto.Hourly:
                return (nowUtc - anchorUtc).TotalHours >= 1.0;
            case BudgetPeriodProto.Daily:
                return (nowUtc - anchorUtc).TotalDays >= 1.0 || nowUtc.Date > anchorUtc.Date;
            case BudgetPeriodProto.Monthly:
                return nowUtc.Year > anchorUtc.Year || (nowUtc.Year == anchorUtc.Year && nowUtc.Month > anchorUtc.Month);
            default:
                return (nowUtc - anchorUtc).TotalDays >= 30.0;
        }
    }

    public IReadOnlyList<DataBudgetRule> GetAllBudgets()
    {
        lock (_budgetLock)
        {
            // Builds a new DataBudgetRule from each entry while holding the lock, so the list
            // reflects one consistent state of all rules.
            return _budgetsById.Values.Select(b => new DataBudgetRule(b)).ToList();
        }
    }

    /// <summary>
    /// Validates a rule and stores it, merging with an existing rule for the same path when no
    /// RuleId is given. The checks run in order (empty path, protected process, zero allowance),
    /// and each failure returns a message without changing anything. An unspecified period becomes
    /// Monthly.
    /// </summary>
    public (bool Success, string ErrorMessage, DataBudgetRule? Rule) ApplyBudget(DataBudgetRule rule)
    {
        if (string.IsNullOrWhiteSpace(rule.BinaryPath))
            return (false, "Binary path cannot be empty.", null);

        var fileName = Path.GetFileName(rule.BinaryPath);
        if (ProtectedProcesses.IsProtected(fileName, rule.BinaryPath, out var reason))
        {
            _logger.LogWarning("Refused budget creation for protected process {Binary}: {Reason}",
                rule.BinaryPath, reason);
            return (false, reason, null);
        }

        if (rule.ByteAllowance == 0)
            return (false, "Byte allowance must be greater than zero.", null);

        if (rule.Period == BudgetPeriodProto.BudgetPeriodUnspecified)
            rule.Period = BudgetPeriodProto.Monthly;

        lock (_budgetLock)
        {
            // When a RuleId is supplied, the caller's ConsumedBytes and PeriodAnchorEpoch are kept
            // as given, and any rule with that id is replaced.
            if (string.IsNullOrWhiteSpace(rule.RuleId))
            {
                // Check if one already exists for this binary to overwrite/extend it
                var normalized = NormalizeKey(rule.BinaryPath);
                // The path index also holds basename keys, so a bare file name here matches the
                // rule registered under that name.
                if (_budgetsByPath.TryGetValue(normalized, out var existing))
                {
                    rule.RuleId = existing.RuleId;
                    rule.ConsumedBytes = existing.ConsumedBytes; // Preserve used bytes on renewal
                    rule.PeriodAnchorEpoch = existing.PeriodAnchorEpoch;
                }
                else
                {
                    rule.RuleId = Guid.NewGuid().ToString("N");
                    rule.ConsumedBytes = 0;
                    rule.PeriodAnchorEpoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
            }

            // If data already exceeds allowance when creating (e.g. client user lowers allowance), block immediately
            var wasBlocked = _budgetsById.TryGetValue(rule.RuleId, out var prior) && prior.CurrentlyBlocked;
            // Block state is recomputed from the merged values. For example, consumed 800 with the
            // allowance lowered from 2000 to 500 blocks at once, while raising the allowance above
            // consumption on a blocked rule removes its firewall rule just below. _allowedOnce is
            // not consulted here.
            rule.CurrentlyBlocked = rule.ConsumedBytes >= rule.ByteAllowance;
            if (!rule.CurrentlyBlocked && wasBlocked)
            {
                _ = _firewall.DeleteRuleAsync("", Path.GetFileName(rule.BinaryPath), rule.BinaryPath);
            }
            if (rule.CurrentlyBlocked)
            {
                _ = _firewall.SetRuleAsync(new Shared.Models.ProcessFirewallRule
                {
                    ProcessName = Path.GetFileName(rule.BinaryPath),
                    ProcessPath = rule.BinaryPath,
                    Mode = Shared.Models.AppFirewallMode.IncomingOnly,
                    Scope = Shared.Models.RuleScope.Permanent
                });
            }

            // Update Blob bytes
            rule.AppIdBlob = Google.Protobuf.ByteString.CopyFromUtf8(rule.BinaryPath);

            // Replaces any earlier entry with the same id and keys before the whole set is saved.
            RegisterBudgetInMemory(rule);
            _store.SaveBudgets(_budgetsById.Values);
            _store.LogAuditEvent("APPLY", rule.BinaryPath, $"Allowance: {rule.ByteAllowance}, Period: {rule.Period}");
        }

        _logger.LogInformation("Applied data budget for {Binary}: {Allowance} bytes ({Period})", rule.BinaryPath, rule.ByteAllowance, rule.Period);
        return (true, "", rule);
    }

    /// <summary>
    /// Looks the rule up by id first. The path, normalized and matched against full-path or
    /// basename keys, is used only when the id is blank or unknown. Returns false when neither
    /// finds a rule, and in that case nothing is saved or logged.
    /// </summary>
    public bool RemoveBudget(string? ruleId, string? binaryPath)
    {
        lock (_budgetLock)
        {
            DataBudgetRule? target = null;
            if (!string.IsNullOrWhiteSpace(ruleId) && _budgetsById.TryGetValue(ruleId, out var b))
            {
                target = b;
                UnregisterBudgetInMemory(ruleId);
            }
            else if (!string.IsNullOrWhiteSpace(binaryPath))
            {
                var normalized = NormalizeKey(binaryPath);
                if (_budgetsByPath.TryGetValue(normalized, out var b2))
                {
                    target = b2;
                    UnregisterBudgetInMemory(target.RuleId);
                }
            }

            if (target != null)
            {
                // Only blocked rules have a firewall rule to delete.
                if (target.CurrentlyBlocked)
                {
                    _ = _firewall.DeleteRuleAsync("", Path.GetFileName(target.BinaryPath), target.BinaryPath);
                }

                _store.SaveBudgets(_budgetsById.Values);
                _store.LogAuditEvent("REMOVE", target.BinaryPath, "Budget deleted by user.");
                _logger.LogInformation("Removed data budget for {Binary}.", target.BinaryPath);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Clears the block without touching consumption. The rule is remembered, so later transfers
    /// do not re-block the binary until the service restarts.
    /// </summary>
    public (bool Success, string Message) OverrideAllowOnce(string ruleId)
    {
        // An unknown id returns failure with no change. Consumption stays at or above the
        // allowance, so the rule reads as over budget while unblocked. A period reset does not
        // remove the id from _allowedOnce.
        lock (_budgetLock)
        {
            if (!_budgetsById.TryGetValue(ruleId, out var b))
                return (false, "Budget rule not found.");

            b.CurrentlyBlocked = false;
            _allowedOnce.Add(ruleId);
            _ = _firewall.DeleteRuleAsync("", Path.GetFileName(b.BinaryPath), b.BinaryPath);
            _store.LogAuditEvent("OVERRIDE_ALLOW_ONCE", b.BinaryPath, "Temporary override applied; unblocked until restart.");
            _store.SaveBudgets(_budgetsById.Values);
            return (true, $"Temporary override granted for {Path.GetFileName(b.BinaryPath)}.");
        }
    }

    /// <summary>
    /// Raises the allowance and lifts the block only if consumption is now below it. With consumed
    /// 1200 and allowance 1000, adding 500 gives 1500 and unblocks; adding 100 gives 1100 and the
    /// rule stays blocked. The result is saved either way.
    /// </summary>
    public (bool Success, string Message) OverrideAddAllowance(string ruleId, ulong additionalBytes)
    {
        lock (_budgetLock)
        {
            if (!_budgetsById.TryGetValue(ruleId, out var b))
                return (false, "Budget rule not found.");

            b.ByteAllowance += additionalBytes;

            if (b.ConsumedBytes < b.ByteAllowance && b.CurrentlyBlocked)
            {
                // Only lift this specific rule.
                b.CurrentlyBlocked = false;
                _ = _firewall.DeleteRuleAsync("", Path.GetFileName(b.BinaryPath), b.BinaryPath);
            }

            _store.LogAuditEvent("OVERRIDE_ADD_ALLOWANCE", b.BinaryPath, $"Added {additionalBytes} bytes. New allowance: {b.ByteAllowance}");
            _store.SaveBudgets(_budgetsById.Values);
            return (true, $"Added {FormatBytes(additionalBytes)} to {Path.GetFileName(b.BinaryPath)}.");
        }
    }

    /// <summary>
    /// Each subscriber channel is bounded with DropOldest, so TryWrite does not fail on a full
    /// channel and a slow reader loses its oldest alerts instead. Writes to a channel already
    /// completed by cancellation are ignored.
    /// </summary>
    public void BroadcastAlert(BudgetAlert alert)
    {
        lock (_subscriberLock)
        {
            for (int i = _alertSubscribers.Count - 1; i >= 0; i--)
            {
                var subscriber = _alertSubscribers[i];
                subscriber.Writer.TryWrite(alert);
            }
        }
    }

    /// <summary>
    /// Creates a per-caller channel that holds up to 128 alerts and registers it. When the token is
    /// cancelled, the channel is removed from the list and completed, which ends the reader's
    /// enumeration. A token that is already cancelled runs this cleanup immediately.
    /// </summary>
    public ChannelReader<BudgetAlert> SubscribeAlerts(CancellationToken ct)
    {
        var channel = Channel.CreateBounded<BudgetAlert>(new BoundedChannelOptions(128)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });

        lock (_subscriberLock)
        {
            _alertSubscribers.Add(channel);
        }

        ct.Register(() =>
        {
            lock (_subscriberLock)
            {
                _alertSubscribers.Remove(channel);
            }
            channel.Writer.TryComplete();
        });

        return channel.Reader;
    }

    /// <summary>
    /// Uses binary units with one decimal place: 1536 gives "1.5 KB", 1572864 gives "1.5 MB", and
    /// values under 1024 print as whole bytes.
    /// </summary>
    private static string FormatBytes(ulong bytes)
    {
        if (bytes >= 1024UL * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
        if (bytes >= 1024UL * 1024)
            return $"{bytes / (1024.0 * 1024):F1} MB";
        if (bytes >= 1024UL)
            return $"{bytes / 1024.0:F1} KB";
        return $"{bytes} B";
    }
}
