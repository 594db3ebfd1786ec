/*
 * Shows the per-process firewall rules fetched over gRPC, with a text search and a category
 * filter, and lets each row change its mode or scope or delete its rule. The manager keeps every
 * fetched rule in _allRules and rebuilds FilteredRules from it when the search text or filter
 * changes or a load finishes. Each row wraps one ProcessFirewallRule and sends its edits to the
 * client, then calls back into the manager, which fetches all rules again. Rows and manager hold
 * the same rule objects, so a row edit also changes the matching entry in _allRules.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;
using BrariRo.Shared.Models;

namespace BrariRo.Desktop.ViewModels
{
    public sealed partial class FirewallRuleItemViewModel : ObservableObject
    {
        private readonly GrpcTelemetryClient _grpc;
        private readonly Action _onChanged;

        public FirewallRuleItemViewModel(ProcessFirewallRule rule, GrpcTelemetryClient grpc, Action onChanged)
        {
            Rule = rule;
            _grpc = grpc;
            _onChanged = onChanged;
            // The backing fields are set directly so building a row raises no change
            // notifications; the two setters below keep these copies and Rule in step.
            _mode = rule.Mode;
            _scope = rule.Scope;
        }

        public ProcessFirewallRule Rule { get; }
        public string Id => Rule.Id;
        public string ProcessName => Rule.ProcessName;
        public string ProcessPath => Rule.ProcessPath;
        public uint Pid => Rule.Pid;
        public string Notes => Rule.Notes;

        public string CreatedAtFormatted
        {
            get
            {
                // A zero or negative timestamp means the rule has no creation time; any other
                // value is shown in local time with the short "g" pattern.
                if (Rule.CreatedUtcMs <= 0) return "Unknown";
                return DateTimeOffset.FromUnixTimeMilliseconds(Rule.CreatedUtcMs).ToLocalTime().ToString("g");
            }
        }

        [ObservableProperty]
        private AppFirewallMode _mode;

        [ObservableProperty]
        private RuleScope _scope;

        /// <summary>
        /// ModeDisplay and ModeColor are computed from Mode but are not raised when Mode changes,
        /// so any code that sets Mode must raise both, as SetMode does.
        /// </summary>
        public string ModeDisplay => Mode switch
        {
            AppFirewallMode.EnableAll => "🟢 Allow All",
            AppFirewallMode.DisableAll => "🔴 Block All",
            AppFirewallMode.LanOnly => "🏠 LAN Only",
            AppFirewallMode.IncomingOnly => "⬇️ Incoming Only",
            AppFirewallMode.OutgoingOnly => "⬆️ Outgoing Only",
            _ => "⚪ Default"
        };

        public string ModeColor => Mode switch
        {
            AppFirewallMode.EnableAll => "#2ECC71",
            AppFirewallMode.DisableAll => "#E74C3C",
            AppFirewallMode.LanOnly => "#3498DB",
            AppFirewallMode.IncomingOnly => "#F39C12",
            AppFirewallMode.OutgoingOnly => "#9B59B6",
            _ => "#95A5A6"
        };

        public string ScopeDisplay => Scope switch
        {
            RuleScope.Permanent => "🔒 Permanent",
            RuleScope.UntilRestart => "⏳ Until Restart",
            RuleScope.UntilAppQuits => "⏱️ Until App Quits",
            _ => "Permanent"
        };

        [RelayCommand]
        public async Task SetMode(string modeStr)
        {
            // Parsing ignores case, and a string that names no mode makes the command do nothing.
            if (Enum.TryParse<AppFirewallMode>(modeStr, true, out var mode))
            {
                Mode = mode;
                // The local state changes before the service call, so if the call throws,
                // _onChanged is skipped and the row keeps the new value until the next load.
                Rule.Mode = mode;
                OnPropertyChanged(nameof(ModeDisplay));
                OnPropertyChanged(nameof(ModeColor));
                // The call sends the whole rule, so changing the mode also sends the current
                // scope, pid and notes unchanged.
                await _grpc.SetAppFirewallModeAsync(ProcessName, ProcessPath, mode, Scope, Pid, Notes);
                _onChanged();
            }
        }

        [RelayCommand]
        public async Task SetScope(string scopeStr)
        {
            if (Enum.TryParse<RuleScope>(scopeStr, true, out var scope))
            {
                Scope = scope;
                Rule.Scope = scope;
                OnPropertyChanged(nameof(ScopeDisplay));
                // A scope change goes through the same call as a mode change and passes the row's
                // current Mode.
                await _grpc.SetAppFirewallModeAsync(ProcessName, ProcessPath, Mode, scope, Pid, Notes);
                _onChanged();
            }
        }

        [RelayCommand]
        public async Task Delete()
        {
            // The row stays in the list until the load started by _onChanged rebuilds
            // FilteredRules.
            await _grpc.DeleteFirewallRuleAsync(Id, ProcessName, ProcessPath);
            _onChanged();
        }
    }

    public sealed partial class FirewallRulesManagerViewModel : ObservableObject
    {
        private readonly GrpcTelemetryClient _grpc;
        /// <summary>
        /// Holds the last fetched rules unfiltered; ApplyFilter is the only code that fills
        /// FilteredRules, and it rebuilds it from this list each time.
        /// </summary>
        private readonly List<ProcessFirewallRule> _allRules = new();

        /// <summary>
        /// These strings are the values ApplyFilter matches; any other value lets every rule
        /// through.
        /// </summary>
        public static readonly string[] FilterModes = new[] { "All", "Blocked", "Allowed", "LanOnly", "Directional", "Temporary" };

        [ObservableProperty]
        private string _searchText = "";

        public bool HasSearchText => !string.IsNullOrEmpty(SearchText);

        [ObservableProperty]
        private string _filterMode = "All";

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private int _totalRulesCount;

        public ObservableCollection<FirewallRuleItemViewModel> FilteredRules { get; } = new();

        public FirewallRulesManagerViewModel(GrpcTelemetryClient grpc)
        {
            _grpc = grpc;
            // The load starts without being awaited, so the constructor returns before the rules
            // arrive and an exception from the load is not seen here.
            LoadRulesAsync();
        }

        [RelayCommand]
        public void ClearSearch()
        {
            SearchText = "";
        }

        [RelayCommand]
        public async Task Refresh()
        {
            await LoadRulesAsync();
        }

        [RelayCommand]
        public async Task ClearAllRules()
        {
            // Rules are deleted one at a time in list order and the list is loaded once at the
            // end; if a delete throws, the loop stops and that load is skipped.
            foreach (var rule in _allRules)
            {
                await _grpc.DeleteFirewallRuleAsync(rule.Id, rule.ProcessName, rule.ProcessPath);
            }
            await LoadRulesAsync();
        }

        public async Task LoadRulesAsync()
        {
            // IsLoading is reset in the finally block so a failed fetch does not leave it set,
            // while the exception still reaches the caller.
            IsLoading = true;
            try
            {
                var rules = await _grpc.GetFirewallRulesAsync();
                _allRules.Clear();
                _allRules.AddRange(rules);
                TotalRulesCount = _allRules.Count;
                ApplyFilter();
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void ApplyFilter()
        {
            FilteredRules.Clear();

            IEnumerable<ProcessFirewallRule> filtered = _allRules;

            // A rule matches when its name, path or notes contain the text, ignoring case; text of
            // only whitespace counts as no search, though HasSearchText is still true for it.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                filtered = filtered.Where(r =>
                    r.ProcessName.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                    r.ProcessPath.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                    r.Notes.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
            }

            if (FilterMode != "All")
            {
                // The category is applied after the search, so search "chrome" with "Blocked"
                // keeps only DisableAll rules containing "chrome"; "Temporary" keeps every scope
                // other than Permanent.
                filtered = FilterMode switch
                {
                    "Blocked" => filtered.Where(r => r.Mode == AppFirewallMode.DisableAll),
                    "Allowed" => filtered.Where(r => r.Mode == AppFirewallMode.EnableAll),
                    "LanOnly" => filtered.Where(r => r.Mode == AppFirewallMode.LanOnly),
                    "Directional" => filtered.Where(r => r.Mode == AppFirewallMode.IncomingOnly || r.Mode == AppFirewallMode.OutgoingOnly),
                    "Temporary" => filtered.Where(r => r.Scope != RuleScope.Permanent),
                    _ => filtered
                };
            }

            // Rows are listed newest first, and each one gets a callback that starts a full load
            // without awaiting it.
            foreach (var r in filtered.OrderByDescending(r => r.CreatedUtcMs))
            {
                FilteredRules.Add(new FirewallRuleItemViewModel(r, _grpc, () => _ = LoadRulesAsync()));
            }
        }

        /// <summary>
        /// Each change to the search text rebuilds the rows from the cached rules without calling
        /// the service.
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            OnPropertyChanged(nameof(HasSearchText));
            ApplyFilter();
        }
        partial void OnFilterModeChanged(string value) => ApplyFilter();
    }
}
