/*
 * Rewrites identifying details in diagnostic text: user profile paths, machine names, MAC
 * addresses and public IP addresses become placeholders, short hash prefixes or subnet-level
 * forms, while private and loopback addresses stay readable. It also produces a short random
 * report token and a SHA-256 hex digest of a JSON payload. The methods are static and hold no
 * state beyond the compiled regexes, so they can be called in any order.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BrariRo.Shared.Diagnostics
{
    public static class PrivacySanitizer
    {
        /// <summary>
        /// Matches a drive letter, then \Users\, then one more path segment, so
        /// "D:\Users\x\AppData\Local" becomes "%USERPROFILE%\AppData\Local"; a bare "C:\Users" is
        /// left unchanged.
        /// </summary>
        private static readonly Regex UserProfilePathRegex = new Regex(@"[A-Za-z]:\\Users\\[^\\]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex MacAddressRegex = new Regex(@"([0-9A-Fa-f]{2}[:-]){5}([0-9A-Fa-f]{2})", RegexOptions.Compiled);
        private static readonly Regex IPv4Regex = new Regex(@"\b(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\b", RegexOptions.Compiled);

        public static string SanitizePath(string rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath)) return string.Empty;
            return UserProfilePathRegex.Replace(rawPath, @"%USERPROFILE%");
        }

        public static string AnonymizeMachineName(string rawMachineName)
        {
            if (string.IsNullOrWhiteSpace(rawMachineName)) return "HOST-ANONYMOUS";
            using var sha256 = SHA256.Create();
            // Uppercasing first makes "pc-01" and "PC-01" give the same id; keeping only 8 hex
            // characters (4 digest bytes) means two different names can, rarely, collide.
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawMachineName.ToUpperInvariant()));
            var hex = Convert.ToHexString(bytes);
            return $"NODE-{hex.Substring(0, 8)}";
        }

        public static string AnonymizeMacAddress(string rawMac)
        {
            if (string.IsNullOrWhiteSpace(rawMac)) return string.Empty;
            // Each match is hashed exactly as written, so "aa:bb:cc:dd:ee:ff" and
            // "AA-BB-CC-DD-EE-FF" get different tags; the text around the address is kept.
            return MacAddressRegex.Replace(rawMac, match =>
            {
                using var sha256 = SHA256.Create();
                var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(match.Value));
                var hex = Convert.ToHexString(bytes);
                return $"MAC-REDACTED-{hex.Substring(0, 6)}";
            });
        }

        public static string SanitizeIpAddress(string ipString)
        {
            if (string.IsNullOrWhiteSpace(ipString)) return string.Empty;

            // Input that parses as a whole address is handled in this branch; only when parsing
            // fails does the regex pass below look for IPv4 addresses inside longer text.
            if (IPAddress.TryParse(ipString, out var ip))
            {
                if (IsPrivateOrLoopback(ip))
                {
                    return ip.ToString(); // Preserve LAN/loopback for troubleshooting
                }

                // Anonymize public IPv4
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    var bytes = ip.GetAddressBytes();
                    return $"{bytes[0]}.{bytes[1]}.{bytes[2]}.0/24"; // Subnet only
                }

                // Anonymize public IPv6
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    var bytes = ip.GetAddressBytes();
                    // Keeps the first four bytes as eight uppercase hex digits, so 2001:db8::1
                    // becomes "20010DB8:xxxx/32".
                    return $"{Convert.ToHexString(bytes[..4])}:xxxx/32"; // Prefix only
                }
            }

            // Fallback regex replacement for embedded strings
            return IPv4Regex.Replace(ipString, match =>
            {
                // Private and loopback matches are returned untouched, the same as in the
                // whole-string path.
                if (IPAddress.TryParse(match.Value, out var parsedIp) && !IsPrivateOrLoopback(parsedIp))
                {
                    var b = parsedIp.GetAddressBytes();
                    return $"{b[0]}.{b[1]}.{b[2]}.0/24";
                }
                return match.Value;
            });
        }

        public static bool IsPrivateOrLoopback(IPAddress ip)
        {
            if (IPAddress.IsLoopback(ip)) return true;

            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                var bytes = ip.GetAddressBytes();
                if (bytes[0] == 10) return true;
                if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
                if (bytes[0] == 192 && bytes[1] == 168) return true;
                if (bytes[0] == 169 && bytes[1] == 254) return true; // Link-local
            }
            else if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal)
                {
                    return true;
                }
            }

            return false;
        }

        public static string GenerateDiagnosticToken()
        {
            var random = new byte[4];
            RandomNumberGenerator.Fill(random);
            // A 16-bit value mod 900 plus 100 lies in 100..999, so each part is always three
            // digits.
            var part1 = (uint)(BitConverter.ToUInt16(random, 0) % 900 + 100);
            var part2 = (uint)(BitConverter.ToUInt16(random, 2) % 900 + 100);
            return $"LUCID-{part1}-{part2}";
        }

        public static string ComputeIntegrityHash(string jsonPayload)
        {
            using var sha256 = SHA256.Create();
            // The digest covers the exact UTF-8 bytes, so any change in spacing or key order of
            // otherwise equal JSON changes the 64-character uppercase hex result.
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(jsonPayload));
            return Convert.ToHexString(bytes);
        }
    }
}
