/*
 * Holds the display state for one network adapter card. ApplySnapshot copies an AdapterSnapshot
 * into observable properties, putting placeholders in for empty values, and the generated setters
 * notify bound views. Equality depends only on Index, so two cards for the same adapter compare
 * equal whatever they show.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using BrariRo.Desktop.Services;
using BrariRo.Shared.Models;

namespace BrariRo.Desktop.ViewModels;

public sealed partial class AdapterCardViewModel : ObservableObject
{
    /// <summary>
    /// Index alone drives Equals and GetHashCode.
    /// </summary>
    public uint Index       { get; init; }
    public string Name      { get; init; } = "";
    public string Description { get; init; } = "";

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _statusColor = "#808080";
    [ObservableProperty] private string _downRate = "0 B/s";
    [ObservableProperty] private string _upRate = "0 B/s";
    [ObservableProperty] private string _linkSpeed = "";
    [ObservableProperty] private double _transmitUtilization;
    [ObservableProperty] private double _receiveUtilization;

    /// <summary>
    /// These placeholders show before the first snapshot and whenever a snapshot field is null or
    /// empty.
    /// </summary>
    [ObservableProperty] private string _macAddress = "—";
    [ObservableProperty] private string _ipv4Address = "—";
    [ObservableProperty] private string _ipv6Address = "—";
    [ObservableProperty] private string _gateway = "—";
    [ObservableProperty] private string _dnsServers = "—";
    [ObservableProperty] private string _mediaType = "Network";
    [ObservableProperty] private string _mtu = "1500";
    [ObservableProperty] private string _packetsSummary = "—";
    [ObservableProperty] private string _errorSummary = "0 errors";
    [ObservableProperty] private string _totalTraffic = "0 B";

    public void ApplySnapshot(AdapterSnapshot a,
        Func<long, string> formatLinkSpeed,
        Func<double, string> formatBytes,
        UnitFormatService unitFmt)
    {
        // Only an exact, case-sensitive "Up" gets the green colour; every other status is grey.
        var isUp = a.OperStatus == "Up";
        Status = a.OperStatus;
        StatusColor = isUp ? "#4CAF50" : "#808080";
        // Rates are formatted by unitFmt, while link speed and total traffic use the delegates
        // passed in.
        DownRate = unitFmt.FormatRate(a.InBytesPerSec);
        UpRate = unitFmt.FormatRate(a.OutBytesPerSec);
        LinkSpeed = formatLinkSpeed(a.TransmitLinkSpeed);
        TransmitUtilization = a.TransmitUtilization;
        ReceiveUtilization = a.ReceiveUtilization;

        MacAddress = string.IsNullOrEmpty(a.MacAddress) ? "—" : a.MacAddress;
        Ipv4Address = string.IsNullOrEmpty(a.Ipv4Address) ? "—" : a.Ipv4Address;
        Ipv6Address = string.IsNullOrEmpty(a.Ipv6Address) ? "—" : a.Ipv6Address;
        Gateway = string.IsNullOrEmpty(a.Gateway) ? "—" : a.Gateway;
        DnsServers = string.IsNullOrEmpty(a.DnsServers) ? "—" : a.DnsServers;
        MediaType = string.IsNullOrEmpty(a.MediaType) ? "Network" : a.MediaType;
        // A zero or negative MTU falls back to "1500 bytes"; the field's initial "1500" has no
        // unit until the first call.
        Mtu = a.Mtu > 0 ? $"{a.Mtu} bytes" : "1500 bytes";

        PacketsSummary = $"↓ {a.InUcastPkts:N0} pkts  ·  ↑ {a.OutUcastPkts:N0} pkts";
        // Example: InErrors 2, OutErrors 0, InDiscards 1, OutDiscards 2 gives "Errors: 2 ·
        // Discards: 3".
        var hasErrors = a.InErrors + a.OutErrors + a.InDiscards + a.OutDiscards > 0;
        ErrorSummary = hasErrors
            ? $"Errors: {a.InErrors + a.OutErrors:N0} · Discards: {a.InDiscards + a.OutDiscards:N0}"
            : "0 errors · 0 discards";
        // The octet counts are summed first and converted to double afterwards.
        TotalTraffic = formatBytes((double)(a.InOctets + a.OutOctets));
    }

    public override bool Equals(object? obj) => obj is AdapterCardViewModel other && Index == other.Index;
    public override int GetHashCode() => Index.GetHashCode();
}
