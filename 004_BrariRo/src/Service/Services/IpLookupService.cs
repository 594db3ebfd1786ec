using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using BrariRo.Shared.Models;

namespace BrariRo.Service.Services;

/// <summary>
/// Describes an address: private/loopback detection, reverse DNS, and for public addresses the
/// geolocation fields from the HTTP lookup service named by the setting IpLookup:Url (a URL with
/// "{ip}" in it that answers the IpInfo JSON). When the lookup service cannot be reached, those
/// fields stay empty and the rest is still filled. Complete answers are cached.
/// </summary>
public sealed class IpLookupService
{
    private static readonly TimeSpan ReverseDnsTimeout = TimeSpan.FromSeconds(2);
    private const int MaxCached = 4096;

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private readonly string _urlTemplate;
    private readonly ILogger<IpLookupService> _logger;
    private readonly ConcurrentDictionary<string, IpInfo> _cache = new();

    public IpLookupService(IConfiguration configuration, ILogger<IpLookupService> logger)
    {
        _urlTemplate = configuration.GetValue("IpLookup:Url", "");
        _logger = logger;
    }

    public async Task<IpInfo> LookupAsync(string ip)
    {
        if (_cache.TryGetValue(ip, out var cached)) return cached;

        var info = new IpInfo { Ip = ip };
        if (!IPAddress.TryParse(ip, out var address)) return info;

        info.IsPrivate = IsPrivate(address);
        info.Hostname = await ReverseLookupAsync(address);

        bool complete = true;
        if (!info.IsPrivate && !string.IsNullOrWhiteSpace(_urlTemplate))
        {
            try
            {
                var geo = await _http.GetFromJsonAsync<IpInfo>(_urlTemplate.Replace("{ip}", Uri.EscapeDataString(ip)));
                if (geo != null)
                {
                    info.Country = geo.Country; info.CountryCode = geo.CountryCode;
                    info.City = geo.City; info.Region = geo.Region;
                    info.Lat = geo.Lat; info.Lon = geo.Lon;
                    info.Isp = geo.Isp; info.Org = geo.Org;
                    info.AsNumber = geo.AsNumber; info.Timezone = geo.Timezone;
                }
            }
            catch (Exception ex)
            {
                // Not cached, so a later lookup tries the service again.
                complete = false;
                _logger.LogDebug(ex, "IP geolocation lookup failed for {Ip}", ip);
            }
        }

        if (complete && _cache.Count < MaxCached) _cache[ip] = info;
        return info;
    }

    /// <summary>Loopback, unspecified, RFC 1918, carrier-grade NAT, link-local and IPv6 local ranges.</summary>
    internal static bool IsPrivate(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
            return true;
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal || address.IsIPv6Multicast;

        var b = address.GetAddressBytes();
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
            || (b[0] == 169 && b[1] == 254)
            || b[0] >= 224;
    }

    private async Task<string> ReverseLookupAsync(IPAddress address)
    {
        try
        {
            var entry = await System.Net.Dns.GetHostEntryAsync(address).WaitAsync(ReverseDnsTimeout);
            return entry.HostName == address.ToString() ? "" : entry.HostName;
        }
        catch
        {
            return "";
        }
    }
}
