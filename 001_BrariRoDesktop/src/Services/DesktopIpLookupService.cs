/*
 * Looks up IP address details through the gRPC client without blocking callers, and caches the
 * results. GetCached answers from the cache. Otherwise, once Initialize has supplied a client, it
 * starts one background lookup for the address and returns null. When a lookup succeeds, the
 * result is cached and IpResolved is raised, so callers can update from the event or query again.
 * Blank, loopback and unspecified addresses are never looked up.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

using BrariRo.Shared.Models;

namespace BrariRo.Desktop.Services
{
    public sealed class DesktopIpLookupService
    {
        public static DesktopIpLookupService Instance { get; } = new DesktopIpLookupService();

        private GrpcTelemetryClient? _grpc;
        private readonly ConcurrentDictionary<string, IpInfo> _cache = new();
        /// <summary>
        /// Holds the addresses with a lookup in progress. TryAdd fails for a second caller, so
        /// concurrent GetCached calls start only one request per address.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _inFlight = new();

        private DesktopIpLookupService() { }

        public void Initialize(GrpcTelemetryClient grpc)
        {
            _grpc = grpc;
        }

        public IpInfo? GetCached(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip) || ip == "0.0.0.0" || ip == "127.0.0.1" || ip == "::1")
                return null;

            if (_cache.TryGetValue(ip, out var info))
                return info;

            if (_grpc != null && _inFlight.TryAdd(ip, 0))
            {
                // The task is not awaited, so GetCached returns null immediately while the lookup
                // runs.
                _ = ResolveInBackgroundAsync(ip);
            }

            return null;
        }

        public event Action<string, IpInfo>? IpResolved;

        private async Task ResolveInBackgroundAsync(string ip)
        {
            try
            {
                if (_grpc == null) return;

                IpInfo? infoResult = await _grpc.GetIpInfoAsync(ip);

                // Null results and exceptions are not cached, and the finally block clears the
                // in-flight entry, so a later GetCached call retries the lookup.
                if (infoResult != null)
                {
                    _cache[ip] = infoResult;
                    IpResolved?.Invoke(ip, infoResult);
                }
            }
            catch { }
            finally
            {
                _inFlight.TryRemove(ip, out _);
            }
        }

        public static string GetCountryFlag(string? code)
        {
            if (string.IsNullOrWhiteSpace(code) || code.Length != 2)
                return "🌐";
            code = code.ToUpperInvariant();
            if (code[0] < 'A' || code[0] > 'Z' || code[1] < 'A' || code[1] > 'Z')
                return "🌐";
            // Each letter maps to a Unicode regional indicator symbol, counting up from U+1F1E6
            // for A: "us" becomes U+1F1FA U+1F1F8, which renders as a flag where supported.
            int first = 0x1F1E6 + (code[0] - 'A');
            int second = 0x1F1E6 + (code[1] - 'A');
            return char.ConvertFromUtf32(first) + char.ConvertFromUtf32(second);
        }
    }
}
