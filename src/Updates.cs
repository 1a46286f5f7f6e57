/*
 * Checks a web site for a newer release in the background. Start loads settings and starts a timer
 * that first fires after 90 seconds and then hourly. Tick calls Check only when checks are
 * enabled, the build is a release, no check is running and 24 hours have passed. Check fetches a
 * JSON info document, stores its version, saves the check time, and raises NewVersion when it is
 * newer than the running version. Latest, Error, Checking and LastCheck are static state shared
 * between threads.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace TravelGallery
{
    public static class Updates
    {
        public const string DefaultSite = "https://gallery.example";
        /// <summary>
        /// Replaced by the configured site when it is non-empty.
        /// </summary>
        public static string Site       = DefaultSite;
        public static bool Enabled      = true;

        /// <summary>
        /// Version text without a leading v. It stays null until a check succeeds.
        /// </summary>
        public static string Latest;
        public static string Error;
        public static volatile bool Checking;
        private static readonly object Sync = new object();
        /// <summary>
        /// UTC time. MinValue means no check has been recorded, so the first eligible tick checks.
        /// </summary>
        public static DateTime LastCheck = DateTime.MinValue;
        private static readonly TimeSpan Every = TimeSpan.FromHours(24);

        public static event Action<string, bool> NewVersion;
        /// <summary>
        /// Non-null once started, so repeat calls to Start do nothing. The static field also keeps
        /// the timer referenced.
        /// </summary>
        private static Timer _timer;

        public static void Start()
        {
            if (Program.ExePath == null || _timer != null) return;

            var c = AppConfig.Load();
            if (c != null)
            {
                Enabled = c.UpdateCheck;
                if (!string.IsNullOrEmpty(c.Site)) Site = c.Site;
                DateTime lc;
                // An unparseable saved time leaves LastCheck unchanged.
                if (DateTime.TryParse(c.LastUpdateCheck, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out lc))
                    LastCheck = lc.ToUniversalTime();
            }

            _timer = new Timer(delegate { Tick(); }, null,
                TimeSpan.FromSeconds(90), TimeSpan.FromHours(1));
        }

        private static void Tick()
        {
            // Manual checks through CheckAsync skip these gates. Since ticks are hourly, a check
            // can run up to an hour after the 24 hours have passed.
            if (!Enabled || !AppVersion.IsRelease) return;
            if (Checking) return;
            if (DateTime.UtcNow - LastCheck < Every) return;
            Check(false);
        }

        /// <summary>
        /// The in-memory flag changes even when the config is missing or saving fails.
        /// </summary>
        public static void SetEnabled(bool on)
        {
            Enabled = on;
            var c = AppConfig.Load();
            if (c == null) return;
            c.UpdateCheck = on;
            try { c.Save(); } catch (Exception ex) { Logger.Warn(L.FU("aktualizacje: nie udalo sie zapisac ustawienia: {0}", ex.Message)); }
            Logger.Info(on ? L.U("sprawdzanie aktualizacji: wlaczone") : L.U("sprawdzanie aktualizacji: wylaczone"));
        }

        public static void CheckAsync(bool manual)
        {
            // Checking is tested without a lock, so two callers can both pass; Check tests and
            // sets it under a lock, so only one of them fetches.
            if (Checking) return;
            // A background thread, so it does not keep the process alive.
            var t = new Thread(delegate() { Check(manual); });
            t.IsBackground = true;
            t.Start();
        }

        private static void Check(bool manual)
        {
            // The lock covers only test-and-set. The flag is cleared in finally, so any failure
            // releases it.
            lock (Sync) { if (Checking) return; Checking = true; }
            try
            {
                string json = Fetch(InfoUrl);
                var o = Json.ParseObj(json);
                string v = o == null ? null : Json.GetStr(o, "version", null);
                // A missing version goes to the catch block. LastCheck is not updated, so the next
                // tick retries.
                if (string.IsNullOrEmpty(v))
                    throw new Exception(L.U("strona nie podala wersji"));

                // "v1.2.3 " becomes "1.2.3".
                Latest = v.Trim().TrimStart('v', 'V');
                Error = null;
                LastCheck = DateTime.UtcNow;
                SaveLastCheck();

                if (UpdateAvailable)
                {
                    Logger.Info(L.FU("dostepna nowa wersja: {0} (masz {1}) - {2}", Latest, AppVersion.Current, PageUrl));
                    // Copied to a local so an unsubscribe between the null test and the call
                    // cannot raise NullReferenceException. An exception thrown by a handler is
                    // recorded in Error.
                    var handler = NewVersion;
                    if (handler != null) handler(Latest, manual);
                }
                else if (manual)
                    Logger.Info(L.FU("aktualizacje: masz najnowsza wersje ({0})", AppVersion.Current));
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                if (manual) Logger.Warn(L.FU("aktualizacje: nie udalo sie sprawdzic - {0}", ex.Message));
            }
            finally { Checking = false; }
        }

        private static void SaveLastCheck()
        {
            var c = AppConfig.Load();
            if (c == null) return;
            // Round-trip "o" format, which Start reads back with RoundtripKind.
            c.LastUpdateCheck = LastCheck.ToString("o", CultureInfo.InvariantCulture);
            try { c.Save(); } catch { }
        }

        /// <summary>
        /// Uses 20-second timeouts and reads at most 65536 characters, so a longer body is cut off.
        /// HTTP or network errors are thrown to Check.
        /// </summary>
        private static string Fetch(string url)
        {
            EnableTls12();
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 20000;
            req.ReadWriteTimeout = 20000;
            req.UserAgent = "TravelGallery/" + AppVersion.Current + " (Windows)";
            req.Accept = "application/json";
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var s = resp.GetResponseStream())
            using (var r = new StreamReader(s, Encoding.UTF8))
            {
                var buf = new char[65536];
                int n = r.ReadBlock(buf, 0, buf.Length);
                return new string(buf, 0, n);
            }
        }

        public static string InfoUrl { get { return Site.TrimEnd('/') + "/download.php?info=1"; } }
        public static string PageUrl { get { return Site.TrimEnd('/') + "/?lang=" + L.Ui + "#download"; } }
        public static bool UpdateAvailable { get { return Latest != null && Compare(Latest, AppVersion.Current) > 0; } }

        /// <summary>
        /// ORs the flags into the existing set. Each attempt has its own try, so one failing leaves
        /// the other in effect.
        /// </summary>
        public static void EnableTls12()
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            // TLS 1.3, where the runtime knows it
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13; } catch { }
        }

        /// <summary>
        /// Numeric parts are compared with missing ones as 0, so "1.2" equals "1.2.0". A version
        /// without a suffix ranks above one with a suffix, so "1.2.0" beats "1.2.0-beta". Two
        /// suffixes compare ordinally. The result is always -1, 0 or 1.
        /// </summary>
        public static int Compare(string a, string b)
        {
            string sa, sb;
            int[] pa = Parts(a, out sa);
            int[] pb = Parts(b, out sb);
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < pa.Length ? pa[i] : 0;
                int y = i < pb.Length ? pb[i] : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            if (sa.Length == 0 && sb.Length > 0) return 1;
            if (sa.Length > 0 && sb.Length == 0) return -1;
            return string.CompareOrdinal(sa, sb) < 0 ? -1 : (string.CompareOrdinal(sa, sb) > 0 ? 1 : 0);
        }

        /// <summary>
        /// "v2.10.1-rc1" gives [2,10,1] with suffix "rc1". The text splits at the first '-', '+' or
        /// space, and a non-numeric part becomes 0.
        /// </summary>
        private static int[] Parts(string v, out string suffix)
        {
            v = (v ?? "").Trim().TrimStart('v', 'V');
            int cut = v.IndexOfAny(new char[] { '-', '+', ' ' });
            suffix = cut >= 0 ? v.Substring(cut + 1) : "";
            if (cut >= 0) v = v.Substring(0, cut);
            string[] bits = v.Split('.');
            int[] nums = new int[bits.Length];
            for (int i = 0; i < bits.Length; i++) int.TryParse(bits[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out nums[i]);
            return nums;
        }
    }
}
