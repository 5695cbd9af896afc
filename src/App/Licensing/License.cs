using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AcadRibbon;
using Newtonsoft.Json.Linq;
using StringTables;

namespace App.Licensing
{
    /// <summary>
    /// Offline-first Gumroad license gate using a cached-receipt model.
    ///
    ///  1. Validating a new key checks its current usage with Gumroad, then registers a use. On
    ///     success an encrypted receipt is cached with the key, timestamps and the activation count.
    ///  2. A background timer re-verifies the cached key once the last successful check is 24h old.
    ///  3. When Gumroad cannot be reached the cached receipt stays valid for the offline grace
    ///     period (7 days) after the last successful check.
    ///  4. When Gumroad rejects the key, or reports a test purchase, the local receipt is removed.
    /// </summary>
    internal static class License
    {
        private const string ProductId = "YOUR_GUMROAD_PRODUCT_ID";

        public const string PurchaseUrl = "https://store.example/l/acad-mcp";

        private const string VerifyUrl = "https://api.gumroad.com/v2/licenses/verify";

        private static readonly TimeSpan VerificationInterval;

        /// <summary>
        /// How long the cached receipt stays valid without a successful online re-verify.
        /// </summary>
        public static readonly TimeSpan offlineGracePeriod;

        private const string ProtectionScope = "Ixrorix-AcadMcp-License-v1";

        private static readonly string ReceiptDir;
        private static readonly string LegacyReceiptPath;
        private static readonly string ReceiptPath;
        private static readonly byte[] Entropy;

        private static bool _activationVerificationIsPending;
        private static readonly HttpClient HttpClient;
        private static bool _isActivated;
        private static string _licenseKey;
        private static DateTime _activatedUtc;
        private static DateTime _lastCheckedUtc;
        private static int? _activationsUsed;
        private static int _checkInProgress;
        private static Timer _backgroundTimer;

        public static int OfflineGraceDays
        {
            get { return (int)offlineGracePeriod.TotalDays; }
        }

        /// <summary>
        /// True when the cached receipt says we're allowed to proceed (activated and still within
        /// the offline grace window). Callers should treat this as the gate before doing work that
        /// requires a paid license.
        /// </summary>
        public static bool IsActivated
        {
            get { return _isActivated && !GraceLapsed; }
        }

        /// <summary>
        /// True when a receipt exists but the offline grace window has lapsed, so the user has to
        /// go online for the key to be re-verified.
        /// </summary>
        public static bool NeedsOnlineCheck
        {
            get { return _isActivated && GraceLapsed; }
        }

        public static string State
        {
            get
            {
                if (_isActivated)
                {
                    return GraceLapsed
                        ? StringTable.Text283()
                        : StringTable.Text282();
                }
                return StringTable.Text284();
            }
        }
        public static int? ActivationsUsed { get { return _isActivated ? _activationsUsed : default(int?); } }
        public static int MaxActivations { get { return 5; } }
        public static DateTime LastCheckedUtc { get { return _lastCheckedUtc; } }

        /// <summary>
        /// Time left in the offline grace window from the last successful online verify, or
        /// 0 when the window already lapsed (NeedsOnlineCheck == true).
        /// Returns null when not activated at all.
        /// </summary>
        public static TimeSpan? OfflineTimeLeft
        {
            get
            {
                if (!_isActivated) return null;
                var elapsed = DateTime.UtcNow - _lastCheckedUtc;
                var left = offlineGracePeriod - elapsed;
                if (left < TimeSpan.Zero) return TimeSpan.Zero;
                return left > offlineGracePeriod ? offlineGracePeriod : left;
            }
        }

        /// <summary>
        /// Days elapsed since LastCheckedUtc, for cases where callers want the raw age
        /// rather than the friendlier "time left" presentation above. Null when not activated.
        /// </summary>
        public static int? DaysSinceLastCheck
        {
            get
            {
                if (!_isActivated) return null;
                return (int)Math.Max(0, Math.Floor((DateTime.UtcNow - _lastCheckedUtc).TotalDays));
            }
        }

        /// <summary>
        /// The grace window has lapsed, or the last check lies more than an hour in the future
        /// (clock turned back).
        /// </summary>
        private static bool GraceLapsed
        {
            get
            {
                var elapsed = DateTime.UtcNow - _lastCheckedUtc;
                return elapsed > offlineGracePeriod || elapsed < TimeSpan.FromHours(-1);
            }
        }

        /// <summary>Starts a background re-verify of the cached key without waiting for it.</summary>
        public static Task Refresh()
        {
            return RunBackgroundCheckAsync();
        }

        /// <summary>Re-verifies the cached key and then reports whether the license is active.</summary>
        public static async Task<bool> IsActivatedAsync()
        {
            await RunBackgroundCheckAsync();
            return IsActivated;
        }

        static License()
        {
            VerificationInterval = TimeSpan.FromHours(24);
            offlineGracePeriod = TimeSpan.FromDays(7);
            ReceiptDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.Text285(), StringTable.Text286());
            LegacyReceiptPath = Path.Combine(ReceiptDir, StringTable.Text287());
            ReceiptPath = Path.Combine(ReceiptDir, StringTable.Text288());
            Entropy = Encoding.UTF8.GetBytes(StringTable.Text289());
            HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

            LoadCache();

            // First check ~10s after startup, then every 30 minutes; a re-verify only runs once
            // the last successful check is older than VerificationInterval.
            _backgroundTimer = new Timer(
                delegate
                {
                    if (_isActivated && (DateTime.UtcNow - _lastCheckedUtc) >= VerificationInterval)
                        _ = RunBackgroundCheckAsync();
                },
                null,
                TimeSpan.FromSeconds(10),
                TimeSpan.FromMinutes(30));
        }

        /// <summary>
        /// Loads the encrypted receipt, or else migrates a legacy plaintext receipt whose key hash
        /// matches and schedules a re-verify for it.
        /// </summary>
        public static void LoadCache()
        {
            try
            {
                if (File.Exists(ReceiptPath))
                {
                    var receipt = JObject.Parse(Encoding.UTF8.GetString(DataProtector.Unprotect(File.ReadAllBytes(ReceiptPath), Entropy)));
                    var key = receipt[StringTable.Text290()]?.Value<string>();
                    var activatedUtc = receipt[StringTable.Text291()]?.Value<DateTime?>();
                    var lastCheckedUtc = receipt[StringTable.Text292()]?.Value<DateTime?>();
                    if (string.IsNullOrEmpty(key) || !activatedUtc.HasValue)
                    {
                        DiagnosticLog.LogInfo(StringTable.Text293());
                        return;
                    }
                    _licenseKey = key;
                    _activatedUtc = activatedUtc.Value;
                    _lastCheckedUtc = lastCheckedUtc ?? activatedUtc.Value;
                    _activationsUsed = (int?)receipt[StringTable.Text294()];
                    _isActivated = true;
                    DiagnosticLog.LogInfo(GraceLapsed ? string.Format(StringTable.Text296(), OfflineGraceDays) : StringTable.Text295());
                    return;
                }

                if (File.Exists(LegacyReceiptPath))
                {
                    var legacy = JObject.Parse(File.ReadAllText(LegacyReceiptPath));
                    var key = legacy[StringTable.Text290()]?.Value<string>();
                    var hash = legacy[StringTable.Text297()]?.Value<string>();
                    var activatedUtc = legacy[StringTable.Text291()]?.Value<DateTime?>();
                    var lastCheckedUtc = legacy[StringTable.Text292()]?.Value<DateTime?>();
                    if (string.IsNullOrEmpty(key) || hash != Sha256Hex(key) || !activatedUtc.HasValue)
                    {
                        DiagnosticLog.LogInfo(StringTable.Text298());
                        return;
                    }
                    _licenseKey = key;
                    _activatedUtc = activatedUtc.Value;
                    _lastCheckedUtc = lastCheckedUtc ?? activatedUtc.Value;
                    _isActivated = true;
                    _activationVerificationIsPending = true;
                    DiagnosticLog.LogInfo(StringTable.Text299());
                    _ = RunBackgroundCheckAsync();
                }
            }
            catch (CryptographicException)
            {
                DiagnosticLog.LogInfo(StringTable.Text300());
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogError(StringTable.Text301(), ex);
            }
        }

        /// <summary>
        /// Validate a license key the user entered. Re-entering the cached key only refreshes its
        /// receipt; a new key is checked against the activation limit, registered as a use and
        /// cached on success.
        /// </summary>
        /// <param name="key">The Gumroad license key the user pasted. Whitespace is trimmed.</param>
        public static async Task<ValidationResult> ValidateKeyAsync(string key)
        {
            key = (key ?? StringTable.Text91()).Trim();
            if (key.Length == 0) return ValidationResult.Inactive;

            try
            {
                if (_licenseKey != null && string.Equals(_licenseKey, key, StringComparison.Ordinal))
                {
                    var current = await GumroadVerifyAsync(key, false);
                    if (current == null || current[StringTable.CachedText759()]?.Value<bool>() != true || !IsVerificationBindingEnabled(current))
                        return ValidationResult.Inactive;

                    var uses = (int?)current[StringTable.Text294()];
                    WriteReceipt(key, _activatedUtc, DateTime.UtcNow, uses.HasValue ? uses : _activationsUsed);
                    _isActivated = true;
                    DiagnosticLog.LogInfo(StringTable.CachedText760());
                    return ValidationResult.Active;
                }

                var status = await GumroadVerifyAsync(key, false);
                if (status == null || status[StringTable.CachedText759()]?.Value<bool>() != true)
                {
                    DiagnosticLog.LogInfo(StringTable.CachedText761() + (status?[StringTable.CachedText762()]?.Value<string>() ?? StringTable.CachedText763()));
                    return ValidationResult.Inactive;
                }
                var usedBefore = status[StringTable.Text294()]?.Value<int>() ?? 0;
                if (!ThresholdChecks.IsBelowThreshold(usedBefore))
                    return ValidationResult.LimitReached;

                var activation = await GumroadVerifyAsync(key, true);
                if (activation == null || activation[StringTable.CachedText759()]?.Value<bool>() != true)
                {
                    DiagnosticLog.LogInfo(StringTable.CachedText764() + (activation?[StringTable.CachedText762()]?.Value<string>() ?? StringTable.CachedText763()));
                    return ValidationResult.Inactive;
                }
                var usedAfter = activation[StringTable.Text294()]?.Value<int>() ?? 0;
                if (ThresholdChecks.IsAboveThreshold(usedAfter))
                    return ValidationResult.LimitReached;

                var now = DateTime.UtcNow;
                WriteReceipt(key, now, now, usedAfter);
                _licenseKey = key;
                _activatedUtc = now;
                _isActivated = true;
                DiagnosticLog.LogInfo(StringTable.CachedText765());
                return ValidationResult.Active;
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogError(StringTable.CachedText766(), ex);
                return ValidationResult.Failed;
            }
        }

        #region Internals

        /// <summary>
        /// Re-verify the cached key against Gumroad and refresh the receipt. Concurrent calls are
        /// skipped while a check is running. A rejected key clears the local receipt; a network
        /// failure keeps it so the offline grace window applies.
        /// </summary>
        private static async Task RunBackgroundCheckAsync()
        {
            var key = _licenseKey;
            if (string.IsNullOrEmpty(key)) return;
            if (Interlocked.Exchange(ref _checkInProgress, 1) == 1) return;

            try
            {
                try
                {
                    var response = await GumroadVerifyAsync(key, false);
                    if (response == null || response[StringTable.CachedText759()]?.Value<bool>() != true)
                    {
                        DiagnosticLog.LogInfo(string.Concat(
                            StringTable.CachedText767(),
                            response?[StringTable.CachedText762()]?.Value<string>() ?? StringTable.CachedText768(),
                            StringTable.CachedText769()));
                        ClearLocalCredit();
                        return;
                    }

                    if (!IsVerificationBindingEnabled(response))
                    {
                        DiagnosticLog.LogInfo(StringTable.CachedText770());
                        ClearLocalCredit();
                        return;
                    }

                    var now = DateTime.UtcNow;
                    var uses = (int?)response[StringTable.Text294()];
                    WriteReceipt(key, _activatedUtc, now, uses.HasValue ? uses : _activationsUsed);
                    DiagnosticLog.LogInfo(StringTable.CachedText771());
                }
                catch (Exception ex)
                {
                    DiagnosticLog.LogInfo(string.Format(StringTable.CachedText772(), ex.Message, OfflineGraceDays));
                }
            }
            finally
            {
                Interlocked.Exchange(ref _checkInProgress, 0);
            }
        }

        /// <summary>
        /// Posts the key to Gumroad's verify endpoint and returns the parsed JSON response;
        /// increment selects whether Gumroad counts the call as a use.
        /// </summary>
        private static async Task<JObject> GumroadVerifyAsync(string key, bool increment)
        {
            var form = new Dictionary<string, string>
            {
                { StringTable.CachedText773(), StringTable.CachedText774()                          },
                { StringTable.Text290(),       key                                                   },
                { StringTable.CachedText775(), increment ? StringTable.GetString547() : StringTable.GetString549() }
            };

            using (var content = new FormUrlEncodedContent(form))
            using (var resp = await HttpClient.PostAsync(StringTable.CachedText776(), content))
            {
                var body = await resp.Content.ReadAsStringAsync();
                return JObject.Parse(body);
            }
        }

        /// <summary>False when Gumroad reports the purchase as a test purchase.</summary>
        private static bool IsVerificationBindingEnabled(JObject response)
        {
            var purchase = response[StringTable.Text302()] as JObject;
            if (purchase == null)
                return true;
            var dashed = purchase[StringTable.Text303()];
            var camel = purchase[StringTable.Text304()];
            var testDash = dashed != null &&
                           dashed.Type != JTokenType.Null;
            var testCamel = camel != null && camel.Value<bool>();
            var testFilled = purchase[StringTable.Text305()];
            var test = testFilled != null && testFilled.Value<bool>();
            return !testDash && !testCamel && !test;
        }

        private static void ClearLocalCredit()
        {
            _isActivated = false;
            _licenseKey = null;
            _activationVerificationIsPending = false;
            try
            {
                if (File.Exists(ReceiptPath)) File.Delete(ReceiptPath);
                if (File.Exists(LegacyReceiptPath)) File.Delete(LegacyReceiptPath);
            }
            catch (Exception ex) { DiagnosticLog.LogError(StringTable.Text306(), ex); }
        }

        private static void WriteReceipt(string key, DateTime activatedUtc, DateTime lastCheckedUtc, int? activationsUsed)
        {
            Directory.CreateDirectory(ReceiptDir);
            var payload = new JObject
            {
                [StringTable.Text290()] = key,
                [StringTable.Text291()] = activatedUtc.ToString(StringTable.Text307()),
                [StringTable.Text292()] = lastCheckedUtc.ToString(StringTable.Text307())
            };
            if (activationsUsed.HasValue) payload[StringTable.Text294()] = activationsUsed;
            var plain = Encoding.UTF8.GetBytes(payload.ToString());
            var cipher = DataProtector.Protect(plain, Entropy);
            File.WriteAllBytes(ReceiptPath, cipher);
            _lastCheckedUtc = lastCheckedUtc;
            _activationsUsed = activationsUsed;
            _activationVerificationIsPending = false;
            try
            {
                if (File.Exists(LegacyReceiptPath)) File.Delete(LegacyReceiptPath);
            }
            catch (Exception ex) { DiagnosticLog.LogError(StringTable.Text308(), ex); }
        }

        /// <summary>Salted hash of a license key, as stored in the legacy plaintext receipt.</summary>
        private static string Sha256Hex(string s)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(s + StringTable.Text309());
                return Convert.ToBase64String(sha.ComputeHash(bytes));
            }
        }

        #endregion

        public enum ValidationResult
        {
            Active = 0,
            Inactive = 1,
            LimitReached = 2,
            Failed = 3,
        }
    }
}
