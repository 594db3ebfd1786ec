/*
 * Holds the fields shown in a detail view for one selected connection row, copied from that row
 * and kept in step through RefreshStats. The constructor starts an IP-information request for the
 * remote address without awaiting it; while it runs the placeholders stay visible and
 * IsLoadingIpInfo stays true. When the request finishes, FetchIpInfoAsync fills the lookup fields
 * or an error message, and in every case clears the loading flag. A map link is set only for a
 * public address with non-zero coordinates, and OpenMap acts only once that link exists.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BrariRo.Desktop.Services;
using BrariRo.Shared.Models;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace BrariRo.Desktop.ViewModels
{
    /// <summary>
    /// Detail popover for the selected connection row. IP-reputation lookup
    /// is fetched lazily when the popover opens — keeps the live grid render
    /// path off the gRPC round-trip.
    /// </summary>
    public sealed partial class ConnectionDetailViewModel : ObservableObject
    {
        // ── Connection metadata (set at construction, updated as stats refresh) ──
        public string ConnectionId { get; }

        [ObservableProperty]
        private string _protocol;

        [ObservableProperty]
        private string _local;

        [ObservableProperty]
        private string _remote;

        [ObservableProperty]
        private string _state;

        [ObservableProperty]
        private string _processName;

        [ObservableProperty]
        private string _processPath;

        [ObservableProperty]
        private string _direction;

        [ObservableProperty]
        private string _bytesSent;

        [ObservableProperty]
        private string _bytesReceived;

        [ObservableProperty]
        private uint _pid;

        // ── IP reputation (lazy-loaded) ──
        [ObservableProperty]
        private bool _isLoadingIpInfo = true;

        [ObservableProperty]
        private string _ipCountry = "…";

        [ObservableProperty]
        private string _ipCity = "…";

        [ObservableProperty]
        private string _ipIsp = "…";

        [ObservableProperty]
        private string _ipOrg = "…";

        [ObservableProperty]
        private string _ipHostname = "…";

        [ObservableProperty]
        private string _ipAsNumber = "…";

        [ObservableProperty]
        private bool _isPrivateIp;

        [ObservableProperty]
        private string _ipError = "";

        [ObservableProperty]
        private string _mapUrl = "";

        [ObservableProperty]
        private bool _hasMapLink;

        public ConnectionDetailViewModel(ConnectionRowViewModel conn, GrpcTelemetryClient grpc)
        {
            // Backing fields are assigned directly, so no change notifications fire before
            // anything can be bound.
            ConnectionId  = conn.Id;
            _protocol     = conn.Protocol;
            _local        = conn.Local;
            _remote       = conn.Remote;
            _state        = conn.State;
            _processName  = conn.ProcessName;
            _processPath  = conn.ProcessPath;
            _direction    = conn.Direction;
            _bytesSent    = conn.BytesSent;
            _bytesReceived = conn.BytesReceived;
            _pid          = conn.Pid;

            // The task is discarded because a constructor cannot await, and FetchIpInfoAsync
            // catches its own exceptions. Without a client or a remote address there is nothing to
            // look up, so the loading flag is cleared at once.
            if (grpc != null && !string.IsNullOrEmpty(conn.RemoteAddress))
                _ = FetchIpInfoAsync(conn.RemoteAddress, grpc);
            else
                IsLoadingIpInfo = false;
        }

        /// <summary>
        /// Refreshes byte counters and state from a fresh snapshot row.
        /// </summary>
        public void RefreshStats(ConnectionRowViewModel conn)
        {
            // Each generated setter raises PropertyChanged only when the value differs, so an
            // unchanged snapshot causes no redraw; ConnectionId is get-only and stays fixed.
            Protocol      = conn.Protocol;
            Local         = conn.Local;
            Remote        = conn.Remote;
            State         = conn.State;
            ProcessName   = conn.ProcessName;
            ProcessPath   = conn.ProcessPath;
            Direction     = conn.Direction;
            BytesSent     = conn.BytesSent;
            BytesReceived = conn.BytesReceived;
            Pid           = conn.Pid;
        }

        public void OpenMap()
        {
            if (!HasMapLink) return;
            // UseShellExecute makes the operating system open the URL with its default handler
            // instead of trying to run it as an executable.
            try { Process.Start(new ProcessStartInfo(MapUrl) { UseShellExecute = true }); } catch { }
        }

        private async Task FetchIpInfoAsync(string ip, GrpcTelemetryClient grpc)
        {
            try
            {
                var info = await grpc.GetIpInfoAsync(ip);
                if (info == null)
                {
                    // The lookup fields keep their ellipsis placeholders; the finally block still
                    // clears the loading flag.
                    IpError = "IP info unavailable";
                    return;
                }

                IsPrivateIp = info.IsPrivate;

                if (info.IsPrivate)
                {
                    IpCountry   = "Private / LAN";
                    IpCity      = "—";
                    IpIsp       = "—";
                    IpOrg       = "—";
                    // Private addresses get no map link, and an empty hostname falls back to a
                    // dash, not to the address as in the public branch.
                    IpHostname  = info.Hostname.Length > 0 ? info.Hostname : "—";
                    IpAsNumber  = "—";
                }
                else
                {
                    IpCountry  = $"{info.Country} ({info.CountryCode})";
                    // City "Lyon" with region "Auvergne" gives "Lyon, Auvergne"; an empty city
                    // shows the region alone.
                    IpCity     = info.City.Length > 0 ? $"{info.City}, {info.Region}" : info.Region;
                    IpIsp      = info.Isp;
                    IpOrg      = info.Org;
                    IpHostname = info.Hostname.Length > 0 ? info.Hostname : ip;
                    IpAsNumber = info.AsNumber;

                    // Coordinates of exactly 0,0 are taken to mean no location. Invariant
                    // formatting keeps a dot decimal separator, so 48.85 and 2.35 become
                    // q=48.85,2.35 even under a culture that writes 48,85.
                    if (info.Lat != 0 || info.Lon != 0)
                    {
                        MapUrl = FormattableString.Invariant($"https://www.google.com/maps?q={info.Lat},{info.Lon}");
                        HasMapLink = true;
                    }
                }
            }
            catch (Exception ex)
            {
                IpError = ex.Message;
            }
            finally
            {
                IsLoadingIpInfo = false;
            }
        }
    }
}
