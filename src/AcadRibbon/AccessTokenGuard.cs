/*
 * Holds a per-user access token and the checks that gate a local HTTP listener. EnsureToken must
 * run first: it loads the token from a file under local application data, or generates and stores
 * a new one, and IsTokenValid compares callers against that in-memory value. IsLocalRequest and
 * IsLocalHostHeader are independent checks on a listener request. The first tests the socket
 * endpoints, and the second tests the Host header text against the listening port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace AcadRibbon
{
    // Per-user API key for the local MCP/HTTP surface. Stored under LocalApplicationData only.
    internal static class AccessTokenGuard
    {
        /// <summary>
        /// The directory and file name come from the string table, and EnsureToken creates the
        /// directory only when it writes a new token.
        /// </summary>
        public static readonly string TokenFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            StringTables.StringTable.Text285(), StringTables.StringTable.Text286(), StringTables.StringTable.GetString657());

        public const string TokenHeaderName = "X-Ixrorix-Token";

        /// <summary>
        /// Shared by EnsureToken and IsTokenValid, and reset to this initial value whenever
        /// EnsureToken fails.
        /// </summary>
        private static string token = StringTables.StringTable.Text91();

        // ================= Key =============================================

        public static void EnsureToken()
        {
            try
            {
                if (File.Exists(TokenFilePath))
                {
                    string existing = File.ReadAllText(TokenFilePath).Trim();
                    // A stored token shorter than 32 characters is treated as unusable and
                    // replaced by a freshly generated one.
                    if (existing.Length >= 32) { token = existing; return; }
                }
                var bytes = new byte[32];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                // Each of the 32 random bytes is formatted with the same string-table format and
                // the pieces are joined, so the token length is 32 times the width of one
                // formatted byte.
                token = string.Concat(bytes.Select(b => b.ToString(StringTables.StringTable.GetString456())));
                Directory.CreateDirectory(Path.GetDirectoryName(TokenFilePath));
                File.WriteAllText(TokenFilePath, token);
                DiagnosticLog.LogInfo(StringTables.StringTable.GetString652());
            }
            catch (Exception ex)
            {
                // Any failure, including a failed write after a new token was generated, discards
                // the in-memory token and resets it to its initial value.
                token = StringTables.StringTable.Text91();
                DiagnosticLog.LogError(StringTables.StringTable.GetString653(), ex);
            }
        }

        // Constant-time comparison so the token check does not leak via timing.
        public static bool IsTokenValid(string provided)
        {
            // An empty stored token or an empty supplied value fails at once, before any
            // comparison.
            if (token.Length == 0 || string.IsNullOrEmpty(provided)) return false;
            return ConstantTimeEquals(token, provided);
        }

        private static bool ConstantTimeEquals(string x, string y)
        {
            byte[] xb = Encoding.UTF8.GetBytes(x);
            byte[] yb = Encoding.UTF8.GetBytes(y);
            // A length mismatch is folded into diff instead of returned early. For example, 64
            // against 63 bytes gives 64 ^ 63 = 127, so the result is false whatever the bytes are.
            int diff = xb.Length ^ yb.Length;
            // Bytes are compared only up to the shorter length, and each XOR is OR-ed in, so any
            // single differing byte leaves diff non-zero.
            for (int i = 0; i < xb.Length && i < yb.Length; i++) diff |= xb[i] ^ yb[i];
            return diff == 0;
        }

        // ================= Loopback-only =====================================

        // Refuse anything not from a loopback address.
        public static bool IsLocalRequest(HttpListenerRequest request)
        {
            if (!IsLoopbackAddress(request.RemoteEndPoint?.Address)) return false;
            // Also require the bound local endpoint to be loopback (belt and braces).
            return IsLoopbackAddress(request.LocalEndPoint?.Address);
        }

        private static bool IsLoopbackAddress(IPAddress ip)
        {
            if (ip == null) return false;
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            return IPAddress.IsLoopback(ip);
        }

        // DNS rebinding: a TCP peer on 127.0.0.1 can still carry a foreign Host.
        // Accept only the Host values a legitimate local caller can use.
        public static bool IsLocalHostHeader(string hostHeader, int port)
        {
            if (string.IsNullOrEmpty(hostHeader)) return false;
            // After trimming and lower-casing, the match is exact. The port must match too, and
            // any extra text rejects the header.
            var host = hostHeader.Trim().ToLowerInvariant();
            return host == string.Format(StringTables.StringTable.GetString654(), port)
                || host == string.Format(StringTables.StringTable.GetString655(), port)
                || host == string.Format(StringTables.StringTable.GetString656(), port);
        }
    }
}
