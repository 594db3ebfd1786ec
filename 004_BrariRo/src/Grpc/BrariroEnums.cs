/*
 * Declares the enum types carried in the service's gRPC messages; each OriginalName attribute ties
 * a C# member to its name in the proto schema, which Google.Protobuf uses when mapping values by
 * name, as in JSON. The numbers are the wire values, so changing one changes what existing peers
 * read.
 */
namespace BrariRo.Grpc
{
    /// <summary>
    /// Zero is LatencyUnknown, so in proto3 a message whose latency field is unset reads as unknown
    /// rather than as a measured mode.
    /// </summary>
    public enum LatencyModeProto
    {
        [global::Google.Protobuf.Reflection.OriginalName("LATENCY_UNKNOWN")]
        LatencyUnknown = 0,

        [global::Google.Protobuf.Reflection.OriginalName("LATENCY_FULL")]
        LatencyFull = 1,

        [global::Google.Protobuf.Reflection.OriginalName("LATENCY_HANDSHAKE_ONLY")]
        LatencyHandshakeOnly = 2,

        [global::Google.Protobuf.Reflection.OriginalName("LATENCY_UNAVAILABLE")]
        LatencyUnavailable = 3,
    }

    /// <summary>
    /// Permanent holds zero, so a rule message that never sets its scope is read as permanent.
    /// </summary>
    public enum RuleScopeProto
    {
        [global::Google.Protobuf.Reflection.OriginalName("PERMANENT")]
        Permanent = 0,

        [global::Google.Protobuf.Reflection.OriginalName("UNTIL_RESTART")]
        UntilRestart = 1,

        [global::Google.Protobuf.Reflection.OriginalName("UNTIL_APP_QUITS")]
        UntilAppQuits = 2,
    }

    public enum BudgetPeriodProto
    {
        [global::Google.Protobuf.Reflection.OriginalName("BUDGET_PERIOD_UNSPECIFIED")]
        BudgetPeriodUnspecified = 0,

        [global::Google.Protobuf.Reflection.OriginalName("HOURLY")]
        Hourly = 1,

        [global::Google.Protobuf.Reflection.OriginalName("DAILY")]
        Daily = 2,

        [global::Google.Protobuf.Reflection.OriginalName("MONTHLY")]
        Monthly = 3,
    }

    /// <summary>
    /// The permissive allow-by-default mode is zero, so an unset behavior field reads as
    /// permissive, not as interactive blocking.
    /// </summary>
    public enum DefaultFirewallBehaviorProto
    {
        [global::Google.Protobuf.Reflection.OriginalName("PERMISSIVE_ALLOW_BY_DEFAULT")]
        PermissiveAllowByDefault = 0,

        [global::Google.Protobuf.Reflection.OriginalName("INTERACTIVE_BLOCK_BY_DEFAULT")]
        InteractiveBlockByDefault = 1,
    }

    /// <summary>
    /// Values run 0 to 7 in sequence rather than as powers of two, so two flags cannot be
    /// OR-combined into one value; DnsFlagNone is the unset default.
    /// </summary>
    public enum DnsFlagProto
    {
        [global::Google.Protobuf.Reflection.OriginalName("DNS_FLAG_NONE")]
        DnsFlagNone = 0,

        [global::Google.Protobuf.Reflection.OriginalName("DNS_FLAG_HIGH_ENTROPY")]
        DnsFlagHighEntropy = 1,

        [global::Google.Protobuf.Reflection.OriginalName("DNS_FLAG_TXT_VOLUME")]
        DnsFlagTxtVolume = 2,

        [global::Google.Protobuf.Reflection.OriginalName("DNS_FLAG_NXDOMAIN_BURST")]
        DnsFlagNxdomainBurst = 3,

        [global::Google.Protobuf.Reflection.OriginalName("DNS_FLAG_LONG_LABEL")]
        DnsFlagLongLabel = 4,

        [global::Google.Protobuf.Reflection.OriginalName("DNS_FLAG_FIRST_SEEN_DOMAIN")]
        DnsFlagFirstSeenDomain = 5,

        [global::Google.Protobuf.Reflection.OriginalName("DNS_FLAG_TRACKER_DOMAIN")]
        DnsFlagTrackerDomain = 6,

        [global::Google.Protobuf.Reflection.OriginalName("DNS_FLAG_DGA_PATTERN")]
        DnsFlagDgaPattern = 7,
    }

    /// <summary>
    /// FwDefault is the highest value, 5, while the unset zero value is EnableAll.
    /// </summary>
    public enum AppFirewallModeProto
    {
        [global::Google.Protobuf.Reflection.OriginalName("ENABLE_ALL")]
        EnableAll = 0,

        [global::Google.Protobuf.Reflection.OriginalName("DISABLE_ALL")]
        DisableAll = 1,

        [global::Google.Protobuf.Reflection.OriginalName("INCOMING_ONLY")]
        IncomingOnly = 2,

        [global::Google.Protobuf.Reflection.OriginalName("OUTGOING_ONLY")]
        OutgoingOnly = 3,

        [global::Google.Protobuf.Reflection.OriginalName("LAN_ONLY")]
        LanOnly = 4,

        [global::Google.Protobuf.Reflection.OriginalName("FW_DEFAULT")]
        FwDefault = 5,
    }

    /// <summary>
    /// An unset quick mode reads as FwNormal, the zero value.
    /// </summary>
    public enum FirewallQuickModeProto
    {
        [global::Google.Protobuf.Reflection.OriginalName("FW_NORMAL")]
        FwNormal = 0,

        [global::Google.Protobuf.Reflection.OriginalName("FW_KILL_ALL")]
        FwKillAll = 1,

        [global::Google.Protobuf.Reflection.OriginalName("FW_ALLOW_ALL")]
        FwAllowAll = 2,

        [global::Google.Protobuf.Reflection.OriginalName("FW_KILL_ALL_EXTERNAL")]
        FwKillAllExternal = 3,
    }
}
