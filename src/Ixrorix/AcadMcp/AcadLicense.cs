/*
 * Keeps the add-in's activation state in static fields, filled either from a cached license.json
 * or by an online activation through Gumroad's license verify endpoint. The static constructor
 * loads the cache once. If the last online check is a week old or more, it starts a background
 * recheck that either refreshes the last-checked time or revokes the activation and deletes the
 * file. ActivateAsync runs a verify that does not consume a use, then one that does, and only when
 * both pass does it write the cache and set the flags. Every cached file carries a hash of the key
 * plus a salt, which the loader compares before trusting it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using AcadRibbon;

namespace Ixrorix.AcadMcp
{
    internal static class AcadLicense
    {
        /// <summary>
        /// Sent as product_id with every verify request built in VerifyAsync.
        /// </summary>
        private const string GumroadProductId = "YOUR_GUMROAD_PRODUCT_ID";
        private const string VerifyUrl = "https://api.gumroad.com/v2/licenses/verify";
        /// <summary>
        /// Age of the last successful online check at which LoadCachedActivation starts a recheck;
        /// the test is &gt;=, so a check 6 days old is left alone and one exactly 7 days old
        /// triggers it.
        /// </summary>
        private static readonly TimeSpan RevalidationInterval = TimeSpan.FromDays(7);
        /// <summary>
        /// Appended to the key before hashing in ComputeCheck, so changing it makes every existing
        /// license.json fail the integrity check and be ignored.
        /// </summary>
        private const string IntegritySalt = "YOUR_INTEGRITY_SALT";

        /// <summary>
        /// Lives under the per-user local app data folder, so each Windows user on the machine has
        /// their own activation file.
        /// </summary>
        private static readonly string LicensePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ixrorix", "AcadMcp", "license.json");

        /// <summary>
        /// One shared client serves all verify calls. A request lasting over 10 seconds throws,
        /// which ActivateAsync reports as NetworkError and the background recheck treats as
        /// unreachable.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private static bool _isActivated;
        private static string _licenseKey;
        private static DateTime _activatedUtc;

        public static bool IsActivated => _isActivated;

        /// <summary>
        /// Runs before any member is first used, so IsActivated already reflects the cached file
        /// when it is first read.
        /// </summary>
        static AcadLicense()
        {
            LoadCachedActivation();
        }

        public static void LoadCachedActivation()
        {
            try
            {
                // A missing file means never activated or already revoked, and the state stays
                // inactive.
                if (!File.Exists(LicensePath)) return;

                JObject cached = JObject.Parse(File.ReadAllText(LicensePath));
                // The ?. operators turn a missing field into null instead of throwing, so the
                // check below can reject incomplete files.
                string licenseKey = cached["license_key"]?.Value<string>();
                string check = cached["check"]?.Value<string>();
                DateTime? activatedUtc = cached["activated_utc"]?.Value<DateTime?>();
                DateTime? lastChecked = cached["last_checked_utc"]?.Value<DateTime?>();

                // All three must hold: a key, a check equal to the hash recomputed for that key,
                // and an activation time; last_checked_utc is optional.
                if (string.IsNullOrEmpty(licenseKey) || check != ComputeCheck(licenseKey) || activatedUtc == null)
                {
                    DiagnosticLog.LogInfo("license.json present but failed integrity check; ignoring.");
                    return;
                }

                _licenseKey = licenseKey;
                _activatedUtc = activatedUtc.Value;
                _isActivated = true;
                DiagnosticLog.LogInfo("Loaded cached license activation.");

                // A file without last_checked_utc falls back to the activation time; activated 10
                // days ago with no later check gives 10 days >= 7, so a recheck starts.
                DateTime referenceUtc = lastChecked ?? activatedUtc.Value;
                if (DateTime.UtcNow - referenceUtc >= RevalidationInterval)
                {
                    // Not awaited, so startup does not wait for the network and the activation is
                    // already granted while the recheck runs; the recheck catches its own
                    // exceptions.
                    _ = RevalidateInBackgroundAsync();
                }
            }
            catch (Exception ex)
            {
                // Any read or parse failure is logged and swallowed, so the static constructor
                // never throws.
                DiagnosticLog.LogError("Failed to load cached license.", ex);
            }
        }

        /// <summary>UI-thread entry: validates a license key against Gumroad, caches it on success.</summary>
        public static async Task<ActivationResult> ActivateAsync(string licenseKey)
        {
            // Null becomes empty and surrounding whitespace is removed before anything is sent.
            licenseKey = (licenseKey ?? "").Trim();
            if (licenseKey.Length == 0) return ActivationResult.InvalidKey;

            try
            {
                // First check without consuming a use — a key already used on another machine is rejected
                // WITHOUT burning an extra use on this one.
                JObject first = await VerifyAsync(licenseKey, incrementUses: false);
                if (first == null || !(first["success"]?.Value<bool>() ?? false))
                {
                    DiagnosticLog.LogInfo("Gumroad verify rejected key: " + (first?["message"]?.Value<string>() ?? "(no response body)"));
                    return ActivationResult.InvalidKey;
                }

                // A missing uses field counts as 0, so a reply without it is treated as an unused
                // key.
                int usesBefore = first["uses"]?.Value<int>() ?? 0;
                if (usesBefore > 0) return ActivationResult.AlreadyUsedElsewhere;

                // Safe to consume the one allowed use now.
                JObject confirm = await VerifyAsync(licenseKey, incrementUses: true);
                if (confirm == null || !(confirm["success"]?.Value<bool>() ?? false))
                {
                    DiagnosticLog.LogInfo("Gumroad verify (confirm step) rejected key: " + (confirm?["message"]?.Value<string>() ?? "(no response body)"));
                    return ActivationResult.InvalidKey;
                }

                // After incrementing, 1 means this call took the only use; 2 or more means another
                // activation also counted a use between the two requests.
                int usesAfter = confirm["uses"]?.Value<int>() ?? 0;
                if (usesAfter > 1) return ActivationResult.AlreadyUsedElsewhere;

                // The cache is written before the flags are set. If SaveState throws, the catch
                // returns NetworkError and the in-memory state stays inactive.
                DateTime now = DateTime.UtcNow;
                SaveState(licenseKey, now, now);
                _licenseKey = licenseKey;
                _activatedUtc = now;
                _isActivated = true;
                DiagnosticLog.LogInfo("License activated successfully.");
                return ActivationResult.Success;
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogError("License activation request failed.", ex);
                return ActivationResult.NetworkError;
            }
        }

        /// <summary>
        /// Called only from LoadCachedActivation; it verifies without incrementing, so a weekly
        /// recheck never adds to the uses count.
        /// </summary>
        private static async Task RevalidateInBackgroundAsync()
        {
            try
            {
                string licenseKey = _licenseKey;
                if (string.IsNullOrEmpty(licenseKey)) return;

                JObject res = await VerifyAsync(licenseKey, incrementUses: false);

                // An explicit rejection revokes at once. A thrown exception instead keeps the
                // activation, as the catch below shows.
                if (res == null || !(res["success"]?.Value<bool>() ?? false))
                {
                    DiagnosticLog.LogInfo("License revalidation: key no longer valid (" + (res?["message"]?.Value<string>() ?? "no response") + "). Revoking.");
                    Revoke();
                    return;
                }

                if (!IsPurchaseStillActive(res))
                {
                    DiagnosticLog.LogInfo("License revalidation: subscription ended/refunded/disputed. Revoking.");
                    Revoke();
                    return;
                }

                DateTime now = DateTime.UtcNow;
                // Keeps the original activation time and moves only last_checked_utc forward,
                // which restarts the 7-day window.
                SaveState(licenseKey, _activatedUtc, now);
                DiagnosticLog.LogInfo("License revalidation OK; still active.");
            }
            catch (Exception ex)
            {
                // Failing open: a transient network error at startup must never lock the user out.
                DiagnosticLog.LogInfo("License revalidation could not reach Gumroad, keeping cached activation: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the purchase object from a successful verify. An end date, a refund or a dispute
        /// each means access has lapsed.
        /// </summary>
        private static bool IsPurchaseStillActive(JObject verifyResponse)
        {
            JObject purchase = verifyResponse["purchase"] as JObject;
            if (purchase == null) return true; // can't confirm a lapse; keep access (fail open)

            // Counts as ended only when the field is present and not JSON null; for example,
            // "subscription_ended_at": null stays active.
            bool subscriptionEnded = purchase["subscription_ended_at"] != null && purchase["subscription_ended_at"].Type != JTokenType.Null;
            bool refunded = purchase["refunded"]?.Value<bool>() ?? false;
            bool disputed = purchase["disputed"]?.Value<bool>() ?? false;
            return !subscriptionEnded && !refunded && !disputed;
        }

        /// <summary>
        /// Memory is cleared first, so IsActivated turns false even if the delete fails; a leftover
        /// file would be loaded again on the next start.
        /// </summary>
        private static void Revoke()
        {
            _isActivated = false;
            _licenseKey = null;
            try
            {
                if (File.Exists(LicensePath)) File.Delete(LicensePath);
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogError("Failed to delete revoked license.json.", ex);
            }
        }

        /// <summary>
        /// Posts a form-encoded request and parses the body whatever the HTTP status, so an error
        /// status with a JSON body reaches callers like a normal reply. A non-JSON body throws.
        /// </summary>
        private static async Task<JObject> VerifyAsync(string licenseKey, bool incrementUses)
        {
            var fields = new System.Collections.Generic.Dictionary<string, string>
            {
                ["product_id"] = GumroadProductId,
                ["license_key"] = licenseKey,
                ["increment_uses_count"] = incrementUses ? "true" : "false",
            };

            using (var content = new FormUrlEncodedContent(fields))
            using (var response = await Http.PostAsync(VerifyUrl, content))
            {
                string body = await response.Content.ReadAsStringAsync();
                return JObject.Parse(body);
            }
        }

        private static void SaveState(string licenseKey, DateTime activatedUtc, DateTime lastCheckedUtc)
        {
            // Creates the Ixrorix\AcadMcp folders on first save; it does nothing when they
            // already exist.
            Directory.CreateDirectory(Path.GetDirectoryName(LicensePath));
            JObject state = new JObject
            {
                ["license_key"] = licenseKey,
                ["check"] = ComputeCheck(licenseKey),
                ["activated_utc"] = activatedUtc.ToString("o"),
                ["last_checked_utc"] = lastCheckedUtc.ToString("o"),
            };
            // Replaces any earlier state in full with the four fields above.
            File.WriteAllText(LicensePath, state.ToString());
        }

        /// <summary>
        /// Cheap tamper-detection, not real security: a user with admin access could bypass the whole
        /// plug-in regardless (patch the DLL outright), so a fancier scheme would only add friction for
        /// legitimate customers.
        /// </summary>
        private static string ComputeCheck(string licenseKey)
        {
            using (var sha = SHA256.Create())
            {
                // Hashes the UTF-8 key followed by the salt; the 32-byte SHA-256 digest becomes a
                // 44-character Base64 string stored as check.
                byte[] bytes = Encoding.UTF8.GetBytes(licenseKey + IntegritySalt);
                return Convert.ToBase64String(sha.ComputeHash(bytes));
            }
        }

        /// <summary>
        /// The dialog maps these outcomes to messages. NetworkError also covers any other exception
        /// in ActivateAsync, including a failed file write.
        /// </summary>
        public enum ActivationResult
        {
            Success,
            InvalidKey,
            AlreadyUsedElsewhere,
            NetworkError,
        }
    }
}
