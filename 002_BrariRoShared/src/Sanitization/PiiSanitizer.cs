using System;
using System.Text.RegularExpressions;

namespace BrariRo.Shared.Sanitization
{
    /// <summary>
    /// BrariRo Evidence Sanitization Engine.
    /// Scrubs Personally Identifiable Information (PII) such as machine hardware identifiers,
    /// usernames, and raw network details while keeping actual network health and performance
    /// evidence diagnostic value intact.
    /// </summary>
    public static class PiiSanitizer
    {
        /// <summary>
        /// Read once when the class is first used, so a later change of user within the same
        /// process is not picked up.
        /// </summary>
        private static readonly string CurrentUser = Environment.UserName;
        private static readonly string UserProfileDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        
        // MAC address pattern (hex bytes separated by colons or hyphens)
        private static readonly Regex MacRegex = new Regex(@"([0-9A-Fa-f]{2}[:-]){5}([0-9A-Fa-f]{2})", RegexOptions.Compiled);

        /// <summary>
        /// Scrubs a raw log line or text descriptor, replacing sensitive profile paths and identifiers.
        /// </summary>
        public static string SanitizeText(string text, string salt = "brariro-evidence")
        {
            // Null and empty input come back unchanged rather than as an empty string.
            if (string.IsNullOrEmpty(text)) return text;

            string scrubbed = text;

            // 1. Replace user profile path with a generic path
            if (!string.IsNullOrEmpty(UserProfileDir))
            {
                // Profile path goes first so the full path collapses to one placeholder before the
                // bare username pass runs over it.
                scrubbed = scrubbed.Replace(UserProfileDir, @"C:\Users\[REDACTED_USER]", StringComparison.OrdinalIgnoreCase);
            }

            // 2. Replace raw Windows username if present
            if (!string.IsNullOrEmpty(CurrentUser) && CurrentUser.Length > 2)
            {
                // Only a name directly after "users\" or "users/" is replaced, so the same word
                // elsewhere in the text is left as it is.
                scrubbed = Regex.Replace(scrubbed, $@"(?i)(users[\\/]){Regex.Escape(CurrentUser)}([\\/]?)", "$1[REDACTED_USER]$2");
            }

            // 3. Replace any real MAC addresses with the shared anonymous placeholder.
            scrubbed = MacRegex.Replace(scrubbed, "00:00:00:[REDACTED_MAC]");

            return scrubbed;
        }

        /// <summary>
        /// Redacts raw IP addresses while preserving private/subnet identifiers.
        /// Private ranges (10.x.x.x, 172.16-31.x.x, 192.168.x.x) are masked as subnets,
        /// loopback and IPv6 link/site-local addresses are collapsed.
        /// Public IPs are returned unchanged.
        /// </summary>
        public static string SanitizeIpAddress(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip)) return ip;

            // Split IP from port if present (e.g. 192.168.0.1:443)
            string host = ip;
            string port = "";
            int portSep = ip.LastIndexOf(':');
            // A single colon marks IPv4 with a port; IPv6 text has several colons or brackets, so
            // it is parsed whole.
            if (portSep > 0 && !ip.Contains(']') && ip.IndexOf(':') == portSep) // IPv4 with port
            {
                host = ip.Substring(0, portSep);
                port = ip.Substring(portSep);
            }

            // Unparsable input, including bracketed IPv6 with a port, falls through and is
            // returned unchanged.
            if (System.Net.IPAddress.TryParse(host, out System.Net.IPAddress? addr))
            {
                if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    byte[] bytes = addr.GetAddressBytes();
                    if (bytes[0] == 10) return $"10.{bytes[1]}.0.0/16{port}";
                    if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return $"172.{bytes[1]}.0.0/16{port}";
                    if (bytes[0] == 192 && bytes[1] == 168) return $"192.168.{bytes[2]}.0/24{port}";
                    // Every 127.x address collapses to one value.
                    if (bytes[0] == 127) return "127.0.0.1" + port;
                }
                else if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    // Link-local and site-local both map to one placeholder, so the two cannot be
                    // told apart afterwards.
                    if (addr.IsIPv6LinkLocal || addr.IsIPv6SiteLocal) return "fe80::[redacted]" + port;
                }
            }
            return ip;
        }

        /// <summary>
        /// Hashes a machine hostname or hardware identifier with an anonymous salt
        /// to produce a stable, non-reversible fingerprint for correlation.
        /// </summary>
        public static string HashMachineIdentifier(string machineName, string salt = "brariro-evidence")
        {
            // Blank names share one fixed label, so they all correlate together.
            if (string.IsNullOrWhiteSpace(machineName)) return "BRARIRO-ANONYMOUS";
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            // The same name and salt always give the same output; changing the salt breaks
            // matching against earlier fingerprints.
            var bytes = System.Text.Encoding.UTF8.GetBytes(machineName + ":" + salt);
            var hash = sha256.ComputeHash(bytes);
            // Keeps 12 hex characters, which is 48 bits of the SHA-256 digest, as the part after
            // "LW-".
            return "LW-" + Convert.ToHexString(hash).Substring(0, 12);
        }
    }
}
