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
