// Stand-in for the IP geolocation service that the service's IpLookupService asks
// (IpLookup:Url, http://localhost:9402/ip/{ip} by default): GET /ip/{ip} answers the IpInfo JSON
// of the first range in ip-ranges.csv (beside the program, or --IpRanges=<file>) that holds the
// address, and 404 for an address in none of them.
using System.Net;
using BrariRo.Shared.Models;

namespace BrariRo.StandIns;

public static class IpGeolocation
{
    private sealed record Range(IPNetwork Network, string[] Fields);

    public static void MapIpGeolocation(this WebApplication app, string table)
    {
        // network,countryCode,country,region,city,lat,lon,timezone,isp,org,asNumber
        var ranges = File.ReadLines(table)
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .Select(line => line.Split(','))
            .Select(f => new Range(IPNetwork.Parse(f[0]), f))
            .ToList();

        app.MapGet("/ip/{ip}", (string ip) =>
        {
            if (!IPAddress.TryParse(ip, out var address)) return Results.BadRequest("Not an IP address.");
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            var range = ranges.FirstOrDefault(r => r.Network.Contains(address));
            if (range == null) return Results.NotFound();
            var f = range.Fields;
            return Results.Json(new IpInfo
            {
                Ip = address.ToString(), CountryCode = f[1], Country = f[2], Region = f[3], City = f[4],
                Lat = double.Parse(f[5], System.Globalization.CultureInfo.InvariantCulture),
                Lon = double.Parse(f[6], System.Globalization.CultureInfo.InvariantCulture),
                Timezone = f[7], Isp = f[8], Org = f[9], AsNumber = f[10]
            });
        });
    }
}
