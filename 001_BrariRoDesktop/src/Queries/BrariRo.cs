using Google.Protobuf.Reflection;

namespace BrariRo.Desktop.Queries
{
    public enum QueryAggregation
    {
        Sum = 0,
        Max = 1,
        Timeseries = 2,
    }

    public enum QueryIntent
    {
        TopTalkers = 0,
        ProcessTotal = 1,
        Timeline = 2,
        Unknown = 3,
    }

    public enum QueryMetric
    {
        Upload = 0,
        Download = 1,
        Total = 2,
    }

    public enum TimePreset
    {
        Last5m = 0,
        LastHour = 1,
        Today = 2,
        Yesterday = 3,
        Last7d = 4,
    }

    public enum TimeRangeKind
    {
        Preset = 0,
        Absolute = 1,
    }
}

namespace BrariRo.Grpc
{
    /// <summary>
    /// The numbers are the protobuf wire values shared with the background service, so renumbering
    /// or reusing one breaks messages exchanged between the two; add new members with new numbers
    /// instead.
    /// </summary>
    public enum AppFirewallModeProto
    {
        /// <summary>
        /// The OriginalName strings are the protobuf identifiers that Google.Protobuf uses for JSON
        /// and reflection, so they must keep matching the service's names.
        /// </summary>
        [OriginalName("ENABLE_ALL")] EnableAll = 0,
        [OriginalName("DISABLE_ALL")] DisableAll = 1,
        [OriginalName("INCOMING_ONLY")] IncomingOnly = 2,
        [OriginalName("OUTGOING_ONLY")] OutgoingOnly = 3,
        [OriginalName("LAN_ONLY")] LanOnly = 4,
        [OriginalName("FW_DEFAULT")] FwDefault = 5,
    }

    public enum BudgetPeriodProto
    {
        /// <summary>
        /// In proto3, a field that was never set reads as its zero value, so zero here means no
        /// budget period was chosen.
        /// </summary>
        [OriginalName("BUDGET_PERIOD_UNSPECIFIED")] BudgetPeriodUnspecified = 0,
        [OriginalName("HOURLY")] Hourly = 1,
        [OriginalName("DAILY")] Daily = 2,
        [OriginalName("MONTHLY")] Monthly = 3,
    }

    public enum DefaultFirewallBehaviorProto
    {
        /// <summary>
        /// Being zero, permissive allow-by-default is also what an unset behaviour field decodes
        /// to.
        /// </summary>
        [OriginalName("PERMISSIVE_ALLOW_BY_DEFAULT")] PermissiveAllowByDefault = 0,
        [OriginalName("INTERACTIVE_BLOCK_BY_DEFAULT")] InteractiveBlockByDefault = 1,
    }

    public enum DnsFlagProto
    {
        /// <summary>
        /// Zero means no DNS warning, so a message without a flag decodes as none.
        /// </summary>
        [OriginalName("DNS_FLAG_NONE")] DnsFlagNone = 0,
        [OriginalName("DNS_FLAG_HIGH_ENTROPY")] DnsFlagHighEntropy = 1,
        [OriginalName("DNS_FLAG_TXT_VOLUME")] DnsFlagTxtVolume = 2,
        [OriginalName("DNS_FLAG_NXDOMAIN_BURST")] DnsFlagNxdomainBurst = 3,
        [OriginalName("DNS_FLAG_LONG_LABEL")] DnsFlagLongLabel = 4,
        [OriginalName("DNS_FLAG_FIRST_SEEN_DOMAIN")] DnsFlagFirstSeenDomain = 5,
        [OriginalName("DNS_FLAG_TRACKER_DOMAIN")] DnsFlagTrackerDomain = 6,
        [OriginalName("DNS_FLAG_DGA_PATTERN")] DnsFlagDgaPattern = 7,
    }

    public enum FirewallQuickModeProto
    {
        [OriginalName("FW_NORMAL")] FwNormal = 0,
        [OriginalName("FW_KILL_ALL")] FwKillAll = 1,
        [OriginalName("FW_ALLOW_ALL")] FwAllowAll = 2,
        [OriginalName("FW_KILL_ALL_EXTERNAL")] FwKillAllExternal = 3,
    }

    public enum LatencyModeProto
    {
        /// <summary>
        /// Zero is unknown, so a missing latency mode never reads as a measured one.
        /// </summary>
        [OriginalName("LATENCY_UNKNOWN")] LatencyUnknown = 0,
        [OriginalName("LATENCY_FULL")] LatencyFull = 1,
        [OriginalName("LATENCY_HANDSHAKE_ONLY")] LatencyHandshakeOnly = 2,
        [OriginalName("LATENCY_UNAVAILABLE")] LatencyUnavailable = 3,
    }

    public enum RuleScopeProto
    {
        /// <summary>
        /// Zero makes permanent the scope of any rule whose scope field is unset.
        /// </summary>
        [OriginalName("PERMANENT")] Permanent = 0,
        [OriginalName("UNTIL_RESTART")] UntilRestart = 1,
        [OriginalName("UNTIL_APP_QUITS")] UntilAppQuits = 2,
    }
}
