/*
 * Enumerates the network interfaces that are up and sorts each into a virtual/VPN list or a
 * physical Ethernet/Wi-Fi list. Those lists, plus a default-gateway check, become findings on one
 * DiagnosticResult. If an exception is thrown during these checks, the remaining checks are
 * skipped and a single Warning finding is added; findings already added stay. The overall severity
 * is the highest finding severity, and the summary text follows from it. The work runs
 * synchronously and the method returns an already completed task.
 */
using System.Net;
using System.Net.NetworkInformation;
using BrariRo.Shared.Diagnostics;

namespace LucidDoc.Probes;

public class AdapterDriverProbe : ISystemProbe
{
    public ProbeCategory Category => ProbeCategory.NetworkAdapters;
    public string Name => "Network Adapters & Virtual/VPN Interfaces";
    public string Description => "Audits physical and virtual network interfaces, VPN TAP/TUN drivers, and link states.";

    /// <summary>
    /// Each keyword is tested as a plain substring of the lowercased name and description, so it
    /// matches anywhere in either text. Entries must stay lowercase because the text they are
    /// compared with is lowercased.
    /// </summary>
    private static readonly string[] KnownVirtualKeywords =
    [
        "tap", "tun", "wireguard", "tailscale", "zerotier", "hyper-v", "vethernet", "wsl",
        "vmware", "virtualbox", "nordlynx", "proton", "fortinet", "anyconnect"
    ];

    public Task<DiagnosticResult> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new DiagnosticResult { Category = Category, ProbeName = Name };

        try
        {
            // Only interfaces whose status is Up are kept, so down, dormant or unknown adapters
            // take no part in any later check, including the gateway check.
            var interfaces = NetworkInterface.GetAllNetworkInterfaces().Where(i => i.OperationalStatus == OperationalStatus.Up).ToList();
            var virtualActive = new List<string>();
            var physicalLinks = new List<string>();

            foreach (var adapter in interfaces)
            {
                // Name and description are joined with a space so a single keyword test covers
                // both.
                var descLower = (adapter.Description + " " + adapter.Name).ToLowerInvariant();
                // The keyword and Tunnel/PPP tests run before the type check below. An
                // Ethernet-typed adapter whose text contains a keyword, such as one named
                // "vEthernet (WSL)", is therefore counted as virtual, not physical.
                bool isVirtual = KnownVirtualKeywords.Any(k => descLower.Contains(k)) ||
                                 adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
                                 adapter.NetworkInterfaceType == NetworkInterfaceType.Ppp;

                if (isVirtual)
                {
                    // Speed is in bits per second and the division is integer, so 1000000000 shows
                    // as 1000 Mbps and 54500000 as 54 Mbps.
                    virtualActive.Add($"{adapter.Name} ({adapter.Description}) - {adapter.Speed / 1000000} Mbps");
                }
                else if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet || adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                {
                    // Only non-virtual adapters of Ethernet or Wi-Fi type reach this list; other
                    // types such as loopback end up in neither list.
                    physicalLinks.Add($"{adapter.Name} ({adapter.Description}) - {adapter.Speed / 1000000} Mbps");
                }
            }

            if (physicalLinks.Count > 0)
            {
                result.Findings.Add(new DiagnosticFinding
                {
                    Title = "Active Physical Adapters",
                    Severity = ProbeSeverity.Pass,
                    Description = $"Detected {physicalLinks.Count} active physical network interface(s).",
                    TechnicalDetails = string.Join("\n", physicalLinks)
                });
            }
            else
            {
                result.Findings.Add(new DiagnosticFinding
                {
                    Title = "No Active Physical Network Interface",
                    Severity = ProbeSeverity.Warning,
                    Description = "No primary physical Ethernet or Wi-Fi adapter is reported as Operational UP.",
                    RecommendedFix = "Verify Ethernet cable or Wi-Fi connection."
                });
            }

            // Info is used here so that active VPNs add a note without raising the summary
            // warning count.
            if (virtualActive.Count > 0)
            {
                result.Findings.Add(new DiagnosticFinding
                {
                    Title = "Virtual / VPN Network Adapters Active",
                    Severity = ProbeSeverity.Info,
                    Description = $"Found {virtualActive.Count} active VPN or virtual interface(s).",
                    TechnicalDetails = string.Join("\n", virtualActive) + "\n\nNote: Some VPNs (WireGuard, Tailscale) route traffic outside default NDIS hooks, which may affect per-process socket attribution.",
                    RecommendedFix = "If traffic rates appear missing for certain apps, verify if VPN split-tunneling is active."
                });
            }
            else
            {
                result.Findings.Add(new DiagnosticFinding
                {
                    Title = "Standard Interface Topology",
                    Severity = ProbeSeverity.Pass,
                    Description = "No competing virtual TAP/TUN or VPN network adapters detected."
                });
            }

            // Check default routing table
            var gatewayIfaces = interfaces.Where(i => i.GetIPProperties().GatewayAddresses.Any(g => g.Address != null && !g.Address.Equals(IPAddress.Any))).ToList();
            if (gatewayIfaces.Count > 0)
            {
                result.Findings.Add(new DiagnosticFinding
                {
                    Title = "Default Gateway Configured",
                    Severity = ProbeSeverity.Pass,
                    Description = $"Primary default gateway route resolved on {gatewayIfaces.First().Name}."
                });
            }
            else
            {
                result.Findings.Add(new DiagnosticFinding
                {
                    Title = "No Default Gateway Route",
                    Severity = ProbeSeverity.Warning,
                    Description = "None of the active network adapters report a default gateway. Internet reachability may be degraded."
                });
            }
        }
        catch (Exception ex)
        {
            // Reached when enumeration or any property read throws.
            result.Findings.Add(new DiagnosticFinding
            {
                Title = "Adapter Enumeration Error",
                Severity = ProbeSeverity.Warning,
                Description = "Unable to inspect network interfaces.",
                TechnicalDetails = ex.Message
            });
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        // Max picks the highest ProbeSeverity value, so the declared order of that enum decides
        // which finding sets the overall result.
        result.OverallSeverity = result.Findings.Count == 0 ? ProbeSeverity.Pass : result.Findings.Max(f => f.Severity);
        // Any overall severity other than Pass takes the second branch, which counts only findings
        // at Warning or above. If the worst finding is above Pass but below Warning, the text
        // reads "0 warning(s)".
        result.Summary = result.OverallSeverity == ProbeSeverity.Pass
            ? "Network interfaces and adapter configurations are healthy."
            : $"Adapter probe identified {result.Findings.Count(f => f.Severity >= ProbeSeverity.Warning)} warning(s).";

        // The result is built synchronously; the cancellation token is never consulted.
        return Task.FromResult(result);
    }
}
