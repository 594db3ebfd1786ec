/*
 * Presents one data budget rule as a bindable row. UpdateFrom copies the rule's fields and derives
 * the percentage, byte text and status colors from them, and it can be called again to refresh the
 * same row in place. The three commands forward RuleId, plus BinaryPath for removal, to the parent
 * DataBudgetsViewModel, which carries out the action.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Grpc;

namespace BrariRo.Desktop.ViewModels
{
    public sealed partial class DataBudgetItemViewModel : ObservableObject
    {
        [ObservableProperty]
        private string _ruleId = "";

        [ObservableProperty]
        private string _binaryPath = "";

        [ObservableProperty]
        private string _processName = "";

        [ObservableProperty]
        private ulong _consumedBytes;

        [ObservableProperty]
        private ulong _byteAllowance;

        [ObservableProperty]
        private string _periodDisplay = "";

        [ObservableProperty]
        private double _usagePercentage;

        [ObservableProperty]
        private string _progressBarColor = "#10B981"; // default: emerald green

        [ObservableProperty]
        private string _statusDisplay = "Normal";

        [ObservableProperty]
        private string _statusColor = "#10B981";

        [ObservableProperty]
        private bool _isBlocked;

        [ObservableProperty]
        private string _consumedDisplay = "";

        /// <summary>
        /// Parent view model that receives every command from this row.
        /// </summary>
        private readonly DataBudgetsViewModel _parent;

        public DataBudgetItemViewModel(DataBudgetRule rule, DataBudgetsViewModel parent)
        {
            _parent = parent;
            UpdateFrom(rule);
        }

        /// <summary>
        /// Order matters here: ConsumedBytes and ByteAllowance must be set before the percentage,
        /// and the percentage before ConsumedDisplay and the status branch that read it.
        /// </summary>
        public void UpdateFrom(DataBudgetRule rule)
        {
            RuleId = rule.RuleId;
            BinaryPath = rule.BinaryPath;
            // GetFileName yields an empty string for a path ending in a separator, so the check
            // below falls back to the full path as the shown name.
            ProcessName = System.IO.Path.GetFileName(rule.BinaryPath);
            if (string.IsNullOrWhiteSpace(ProcessName))
            {
                ProcessName = rule.BinaryPath;
            }

            ConsumedBytes = rule.ConsumedBytes;
            ByteAllowance = rule.ByteAllowance;
            IsBlocked = rule.CurrentlyBlocked;

            // Period display
            PeriodDisplay = rule.Period switch
            {
                BudgetPeriodProto.Hourly => "Hourly",
                BudgetPeriodProto.Daily => "Daily",
                BudgetPeriodProto.Monthly => "Monthly",
                _ => "Monthly"
            };

            // Usage percentage
            UsagePercentage = ByteAllowance > 0
                ? Math.Min(100.0, (double)ConsumedBytes / ByteAllowance * 100.0)
                : 0;

            // Example: 4 GiB consumed of a 5 GiB allowance gives 80.0, shown as "4.0 GB / 5.0 GB
            // (80%)", and the branch below marks it "Near Cap". A zero allowance gives 0%, so such
            // a row reads "Active" unless the rule is blocked.
            ConsumedDisplay = $"{FormatBytes(ConsumedBytes)} / {FormatBytes(ByteAllowance)} ({UsagePercentage:F0}%)";

            // Status and colors
            if (IsBlocked || UsagePercentage >= 100.0)
            {
                // The rule's blocked flag wins even below 100%, and reaching the cap also shows
                // BLOCKED.
                StatusDisplay = "BLOCKED";
                StatusColor = "#EF4444"; // red
                ProgressBarColor = "#EF4444";
            }
            else if (UsagePercentage >= 80.0)
            {
                StatusDisplay = "Near Cap";
                StatusColor = "#F59E0B"; // amber
                ProgressBarColor = "#F59E0B";
            }
            else
            {
                StatusDisplay = "Active";
                StatusColor = "#10B981"; // emerald
                ProgressBarColor = "#10B981";
            }
        }

        [RelayCommand]
        private async Task AllowOnceAsync()
        {
            await _parent.AllowOnceAsync(RuleId);
        }

        /// <summary>
        /// The 5UL literal keeps the product in ulong, since 5 × 1024³ = 5,368,709,120 exceeds the
        /// int range.
        /// </summary>
        [RelayCommand]
        private async Task Add5GbAsync()
        {
            // 5 GB in bytes
            await _parent.AddAllowanceAsync(RuleId, 5UL * 1024 * 1024 * 1024);
        }

        [RelayCommand]
        private async Task RemoveAsync()
        {
            await _parent.RemoveBudgetAsync(RuleId, BinaryPath);
        }

        /// <summary>
        /// Uses 1024-based units with one decimal, so 1536 gives "1.5 KB". Values under 1024 print
        /// as whole bytes.
        /// </summary>
        private static string FormatBytes(ulong bytes)
        {
            if (bytes >= 1024UL * 1024 * 1024)
                return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
            if (bytes >= 1024UL * 1024)
                return $"{bytes / (1024.0 * 1024):F1} MB";
            if (bytes >= 1024)
                return $"{bytes / 1024.0:F1} KB";
            return $"{bytes} B";
        }
    }
}
