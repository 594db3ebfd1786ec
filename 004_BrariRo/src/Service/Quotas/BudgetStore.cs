/*
 * Persists data-budget rules and travel profiles as indented JSON files under one data folder, and
 * appends decision events to a text audit log that is rotated by size. Callers pass and receive
 * the gRPC message types. Private DTO classes carry the fields to and from JSON, and loads fill in
 * defaults for missing ids and names. One lock object serializes every load, save and audit write,
 * so a single instance can be shared between threads. Failures are logged and never thrown: loads
 * fall back to an empty list, and failed saves and audit writes are dropped.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BrariRo.Grpc;
using Microsoft.Extensions.Logging;

namespace BrariRo.Service.Quotas;

public sealed class BudgetStore
{
    private readonly ILogger<BudgetStore> _logger;
    /// <summary>
    /// The paths are static and fixed, so every instance reads and writes the same files.
    /// </summary>
    private static readonly string DataDir = Path.Combine(
        ServicePaths.CommonDataRoot,
        "BrariRo");

    private static readonly string BudgetsPath = Path.Combine(DataDir, "data_budgets.json");
    private static readonly string ProfilesPath = Path.Combine(DataDir, "travel_profiles.json");
    private static readonly string AuditDir = Path.Combine(DataDir, "audit");
    private static readonly string AuditLogPath = Path.Combine(AuditDir, "budgets.log");

    /// <summary>
    /// Guards the budget file, the profile file and the audit log together. Monitor locks are
    /// reentrant, which LoadTravelProfiles relies on when it calls SaveTravelProfiles while already
    /// holding this lock.
    /// </summary>
    private readonly object _lock = new();

    public BudgetStore(ILogger<BudgetStore> logger)
    {
        _logger = logger;
        // A failure here is only logged and the instance is still constructed; later reads and
        // writes under these folders then fail and log their own errors.
        try
        {
            Directory.CreateDirectory(DataDir);
            Directory.CreateDirectory(AuditDir);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create directory structure for BudgetStore at {Path}", DataDir);
        }
    }

    // --- Budgets JSON Serialization ---

    private sealed class BudgetRuleDto
    {
        public string? RuleId { get; set; }
        public string? BinaryPath { get; set; }
        public ulong ByteAllowance { get; set; }
        /// <summary>
        /// Holds the integer value of BudgetPeriodProto, so the JSON stays readable without enum
        /// names.
        /// </summary>
        public int Period { get; set; }
        public long PeriodAnchorEpoch { get; set; }
        public ulong ConsumedBytes { get; set; }
        public bool NotifyOnExceed { get; set; }
        public bool CurrentlyBlocked { get; set; }
        /// <summary>
        /// Stamped with the save time in Unix milliseconds; LoadBudgets does not read it back.
        /// </summary>
        public long UpdatedEpoch { get; set; }
    }

    public List<DataBudgetRule> LoadBudgets()
    {
        lock (_lock)
        {
            try
            {
                // A missing file means no rules have been saved yet, which is not treated as an
                // error.
                if (!File.Exists(BudgetsPath))
                {
                    return new List<DataBudgetRule>();
                }

                string json = File.ReadAllText(BudgetsPath);
                var dtos = JsonSerializer.Deserialize<List<BudgetRuleDto>>(json);
                // A file holding the JSON literal null deserializes to null and also yields an
                // empty list.
                if (dtos == null) return new List<DataBudgetRule>();

                // A rule with no id gets a fresh 32-hex-digit GUID, which differs on each load
                // until the rules are saved. AppIdBlob is rebuilt as the UTF-8 bytes of the path,
                // so "a.exe" gives 5 bytes. Period is cast without a range check, so an unknown
                // integer passes through as an unnamed enum value.
                return dtos.Select(d => new DataBudgetRule
                {
                    RuleId = d.RuleId ?? Guid.NewGuid().ToString("N"),
                    BinaryPath = d.BinaryPath ?? "",
                    ByteAllowance = d.ByteAllowance,
                    Period = (BudgetPeriodProto)d.Period,
                    PeriodAnchorEpoch = d.PeriodAnchorEpoch,
                    ConsumedBytes = d.ConsumedBytes,
                    NotifyOnExceed = d.NotifyOnExceed,
                    CurrentlyBlocked = d.CurrentlyBlocked,
                    AppIdBlob = Google.Protobuf.ByteString.CopyFromUtf8(d.BinaryPath ?? "")
                }).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load data budgets from {Path}", BudgetsPath);
                // Malformed JSON or an unreadable file ends up here, so callers cannot tell a
                // corrupt file from an empty one.
                return new List<DataBudgetRule>();
            }
        }
    }

    public void SaveBudgets(IEnumerable<DataBudgetRule> budgets)
    {
        lock (_lock)
        {
            try
            {
                // Every rule in one save gets nearly the same UpdatedEpoch, because the clock is
                // read per rule inside the Select.
                var dtos = budgets.Select(b => new BudgetRuleDto
                {
                    RuleId = b.RuleId,
                    BinaryPath = b.BinaryPath,
                    ByteAllowance = b.ByteAllowance,
                    Period = (int)b.Period,
                    PeriodAnchorEpoch = b.PeriodAnchorEpoch,
                    ConsumedBytes = b.ConsumedBytes,
                    NotifyOnExceed = b.NotifyOnExceed,
                    CurrentlyBlocked = b.CurrentlyBlocked,
                    UpdatedEpoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                }).ToList();

                string json = JsonSerializer.Serialize(dtos, new JsonSerializerOptions { WriteIndented = true });
                // The file is first written to a sibling .tmp file and then moved over the real
                // one. If the write fails, the previous file is left untouched instead of
                // half-written.
                string tempPath = BudgetsPath + ".tmp";
                File.WriteAllText(tempPath, json);
                File.Move(tempPath, BudgetsPath, overwrite: true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save data budgets to {Path}", BudgetsPath);
            }
        }
    }

    // --- Travel Profiles JSON Serialization ---

    private sealed class TravelProfileDto
    {
        public string? ProfileId { get; set; }
        public string? DisplayName { get; set; }
        public bool AutoActivateOnMetered { get; set; }
        public bool IsActive { get; set; }
        public List<string>? AllowlistedPaths { get; set; }
    }

    public List<TravelProfile> LoadTravelProfiles()
    {
        lock (_lock)
        {
            try
            {
                // On the first load, with no file present, a default profile is built, persisted
                // and returned. It starts inactive but may turn on automatically on metered
                // networks.
                if (!File.Exists(ProfilesPath))
                {
                    // Create default tethering travel profile on first boot
                    var defaultProfile = new TravelProfile
                    {
                        ProfileId = "default-tethering",
                        DisplayName = "Tethering / Mobile Hotspot",
                        AutoActivateOnMetered = true,
                        IsActive = false
                    };
                    defaultProfile.AllowlistedPaths.Add("chrome.exe");
                    defaultProfile.AllowlistedPaths.Add("msedge.exe");
                    defaultProfile.AllowlistedPaths.Add("firefox.exe");
                    defaultProfile.AllowlistedPaths.Add("slack.exe");
                    defaultProfile.AllowlistedPaths.Add("teams.exe");

                    // Saving here means the next load reads the file rather than building the
                    // default again.
                    SaveTravelProfiles(new[] { defaultProfile });
                    return new List<TravelProfile> { defaultProfile };
                }

                string json = File.ReadAllText(ProfilesPath);
                var dtos = JsonSerializer.Deserialize<List<TravelProfileDto>>(json);
                // The JSON literal null yields no profiles, and no default is recreated because
                // the file exists.
                if (dtos == null) return new List<TravelProfile>();

                return dtos.Select(d =>
                {
                    var p = new TravelProfile
                    {
                        ProfileId = d.ProfileId ?? Guid.NewGuid().ToString("N"),
                        DisplayName = d.DisplayName ?? "Travel Profile",
                        AutoActivateOnMetered = d.AutoActivateOnMetered,
                        IsActive = d.IsActive
                    };
                    // Entries are copied into the profile's existing list; a missing list leaves
                    // it empty.
                    if (d.AllowlistedPaths != null)
                    {
                        p.AllowlistedPaths.AddRange(d.AllowlistedPaths);
                    }
                    return p;
                }).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load travel profiles from {Path}", ProfilesPath);
                return new List<TravelProfile>();
            }
        }
    }

    public void SaveTravelProfiles(IEnumerable<TravelProfile> profiles)
    {
        lock (_lock)
        {
            try
            {
                var dtos = profiles.Select(p => new TravelProfileDto
                {
                    ProfileId = p.ProfileId,
                    DisplayName = p.DisplayName,
                    AutoActivateOnMetered = p.AutoActivateOnMetered,
                    IsActive = p.IsActive,
                    AllowlistedPaths = p.AllowlistedPaths.ToList()
                }).ToList();

                string json = JsonSerializer.Serialize(dtos, new JsonSerializerOptions { WriteIndented = true });
                string tempPath = ProfilesPath + ".tmp";
                File.WriteAllText(tempPath, json);
                File.Move(tempPath, ProfilesPath, overwrite: true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save travel profiles to {Path}", ProfilesPath);
            }
        }
    }

    // --- Decision Audit Logging ---

    private const long MaxAuditLogSizeBytes = 10 * 1024 * 1024; // 10 MB rotation threshold

    /// <summary>
    /// Writes one line per event, for example action "block" becomes "[... UTC] [BLOCK] Process:
    /// path | Details: text". The timestamp is UTC with milliseconds.
    /// </summary>
    public void LogAuditEvent(string action, string processPath, string details)
    {
        lock (_lock)
        {
            try
            {
                // Rotation runs before the append. The write that pushes the file past the limit
                // stays in the current log, and the next write moves that log aside.
                RotateAuditLogIfNeeded();

                string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff 'UTC'");
                string entry = $"[{timestamp}] [{action.ToUpperInvariant()}] Process: {processPath} | Details: {details}{Environment.NewLine}";
                File.AppendAllText(AuditLogPath, entry);
            }
            catch (Exception ex)
            {
                // Audit failures are logged at warning level only, so a full disk or a locked file
                // never stops the caller's decision.
                _logger.LogWarning(ex, "Failed to write audit log event for {Process}", processPath);
            }
        }
    }

    /// <summary>
    /// Takes no lock itself and depends on LogAuditEvent holding _lock. Its errors are swallowed so
    /// that the append still goes ahead.
    /// </summary>
    private void RotateAuditLogIfNeeded()
    {
        try
        {
            if (File.Exists(AuditLogPath))
            {
                var info = new FileInfo(AuditLogPath);
                // Triggers only when the size is strictly above 10,485,760 bytes.
                if (info.Length > MaxAuditLogSizeBytes)
                {
                    // Only one archive generation is kept; the previous .old file is deleted
                    // before the move.
                    string archive = AuditLogPath + ".old";
                    if (File.Exists(archive))
                    {
                        File.Delete(archive);
                    }
                    File.Move(AuditLogPath, archive);
                }
            }
        }
        catch { }
    }
}
