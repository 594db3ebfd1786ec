/*
 * Wraps one DNS query record from the telemetry service as read-only display values for a list
 * row. The timestamp is formatted once in the constructor. All other properties are computed from
 * Raw each time they are read. Numeric record types and flag enums become labels, and status and
 * attribution become colour strings.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BrariRo.Grpc;

namespace BrariRo.Desktop.ViewModels;

public sealed partial class DnsQueryItemViewModel : ObservableObject
{
    public DnsQueryProto Raw { get; }

    public string TimestampDisplay { get; }
    public string QueryName => Raw.QueryName;
    /// <summary>
    /// Standard DNS record type codes are mapped to names; any other code shows as its number, e.g.
    /// 33 becomes "33".
    /// </summary>
    public string QueryTypeDisplay => Raw.QueryType switch
    {
        1 => "A",
        28 => "AAAA",
        16 => "TXT",
        15 => "MX",
        5 => "CNAME",
        12 => "PTR",
        _ => Raw.QueryType.ToString()
    };
    
    public string ProcessDisplay
    {
        get
        {
            // A blank process name falls back to the PID, e.g. "PID 4321", or to "System Resolver"
            // when the PID is 0 or less.
            if (string.IsNullOrWhiteSpace(Raw.ProcessName))
                return Raw.Pid > 0 ? $"PID {Raw.Pid}" : "System Resolver";
            return Raw.ProcessName;
        }
    }

    public string ProcessName => Raw.ProcessName ?? "";
    public int Pid => Raw.Pid;
    
    public string StatusDisplay => Raw.Nxdomain ? "NXDOMAIN" : "NOERROR";
    public string StatusColor => Raw.Nxdomain ? "#EF4444" : "#10B981";

    public string AttributionDisplay => Raw.PidCorrelated ? "Direct / Inferred" : "System Resolver";
    public string AttributionColor => Raw.PidCorrelated ? "#3B82F6" : "#64748B";

    public bool HasFlags => Raw.Flags.Count > 0;
    
    public string FlagsDisplay
    {
        get
        {
            // Each flag is turned into a label and joined, e.g. high entropy plus tracker gives
            // "High Entropy, Tracker".
            return string.Join(", ", Raw.Flags.Select(FormatFlag));
        }
    }

    public string FlagReason => Raw.FlagReason ?? "";

    public string AnswerIpsDisplay
    {
        get
        {
            if (Raw.AnswerIps.Count > 0)
                return string.Join(", ", Raw.AnswerIps);
            // With no answers, a failed lookup shows a dash, while a successful one shows "Pending
            // / None".
            return Raw.Nxdomain ? "—" : "Pending / None";
        }
    }

    public DnsQueryItemViewModel(DnsQueryProto raw)
    {
        Raw = raw;
        // The timestamp is milliseconds since the Unix epoch, converted to local time and shown
        // with milliseconds, e.g. "14:03:07.250".
        var dto = DateTimeOffset.FromUnixTimeMilliseconds(raw.TimestampUtcMs).ToLocalTime();
        TimestampDisplay = dto.ToString("HH:mm:ss.fff");
    }

    private static string FormatFlag(DnsFlagProto flag) => flag switch
    {
        DnsFlagProto.DnsFlagHighEntropy => "High Entropy",
        DnsFlagProto.DnsFlagTxtVolume => "TXT Tunneling",
        DnsFlagProto.DnsFlagNxdomainBurst => "NXDOMAIN Burst",
        DnsFlagProto.DnsFlagLongLabel => "Long Label",
        DnsFlagProto.DnsFlagFirstSeenDomain => "First-Seen",
        DnsFlagProto.DnsFlagTrackerDomain => "Tracker",
        DnsFlagProto.DnsFlagDgaPattern => "DGA Pattern",
        _ => "Flagged"
    };
}
