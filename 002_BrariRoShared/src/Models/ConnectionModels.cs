namespace BrariRo.Shared.Models;

/// <summary>
/// Defines how long a firewall rule remains in effect.
/// </summary>
public enum RuleScope
{
    /// <summary>
    /// Rule persists and survives reboots.
    /// </summary>
    Permanent = 0,
    /// <summary>
    /// Rule lasts until Windows shuts down or reboots.
    /// </summary>
    UntilRestart = 1,
    /// <summary>
    /// Rule is automatically revoked when BrariRo is closed.
    /// </summary>
    UntilAppQuits = 2
}

/// <summary>
/// Firewall mode applied to an application.
/// </summary>
public enum AppFirewallMode
{
    /// <summary>
    /// None is 5, not 0, so an unset Mode, such as on a new ProcessFirewallRule, reads as
    /// EnableAll.
    /// </summary>
    EnableAll = 0,
    DisableAll = 1,
    IncomingOnly = 2,
    OutgoingOnly = 3,
    LanOnly = 4,
    None = 5
}

/// <summary>
/// Default handling of applications that have no explicit rule.
/// </summary>
public enum DefaultFirewallBehavior
{
    /// <summary>
    /// Unknown apps are allowed automatically without alerting the user.
    /// </summary>
    Permissive = 0,
    /// <summary>
    /// Unknown applications are blocked and prompt the user first.
    /// </summary>
    Interactive = 1
}

/// <summary>
/// One TCP connection or UDP endpoint with its owning process; the same shape as ConnectionSnapshotProto.
/// </summary>
public sealed class ConnectionSnapshot
{
    public string Id { get; set; } = "";
    public string Protocol { get; set; } = "";
    public string LocalAddress { get; set; } = "";
    /// <summary>
    /// Ports are ushort here but PendingFirewallPrompt.RemotePort is uint. Copying a prompt port
    /// into this type needs a check against 65535.
    /// </summary>
    public ushort LocalPort { get; set; }
    public string RemoteAddress { get; set; } = "";
    public ushort RemotePort { get; set; }
    public string State { get; set; } = "";
    public uint Pid { get; set; }
    public string ProcessName { get; set; } = "";
    public string ProcessPath { get; set; } = "";
    public string Direction { get; set; } = "";
    public long BytesSent { get; set; }
    public long BytesReceived { get; set; }
}

/// <summary>
/// A connection of an application without a rule, waiting for the user's decision; the same shape as PendingPromptProto.
/// </summary>
public sealed class PendingFirewallPrompt
{
    public string PromptId { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public string ProcessPath { get; set; } = "";
    public uint Pid { get; set; }
    public string RemoteAddress { get; set; } = "";
    public uint RemotePort { get; set; }
    public string Protocol { get; set; } = "";
    public string Direction { get; set; } = "";
    public long TimestampMs { get; set; }
    public bool IsSigned { get; set; }
    public string SignerName { get; set; } = "";
}

/// <summary>
/// Per-application firewall rule; the same shape as FirewallRuleProto.
/// </summary>
public sealed class ProcessFirewallRule
{
    public string Id { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public string ProcessPath { get; set; } = "";
    public AppFirewallMode Mode { get; set; }
    /// <summary>
    /// An unset Scope is Permanent, the zero value.
    /// </summary>
    public RuleScope Scope { get; set; }
    public long CreatedUtcMs { get; set; }
    public string Notes { get; set; } = "";
    public uint Pid { get; set; }
}
