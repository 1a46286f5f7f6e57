using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace TravelGallery
{
    /// <summary>
    /// Checks the site for a newer version at most once per 24 hours, or on demand.
    /// </summary>
    public static class Updates
    {
        public static event Action<string, bool> NewVersion;

        public static string Site = DefaultSite;
        public const string DefaultSite = "https://gallery.example";
        public static bool Enabled = true;
        public static DateTime LastCheck = DateTime.MinValue;
        static readonly TimeSpan Every = TimeSpan.FromHours(24);
        static Timer _timer;

        /// Pusty, gdy jeszcze nie sprawdzono.
        public static string Latest;
        public static string Error;
        public static volatile bool Checking;

        public static string InfoUrl { get { return Site.TrimEnd('/') + "/download.php?info=1"; } }
        public static string PageUrl { get { return Site.TrimEnd('/') + "/?lang=" + L.Ui + "#download"; } }
        /// <summary>
        /// False until a check succeeds, since Latest stays null before that.
        /// </summary>
        public static bool UpdateAvailable { get { return Latest != null && Compare(Latest, AppVersion.Short) > 0; } }

        #region Planowanie

        public static void Start()
        {
            // At most one timer; nothing is scheduled without ExePath.
            if (Program.ExePath == null || _timer != null) return;
            AppConfig c = AppConfig.Load();
            if (c != null)
            {
                Enabled = c.UpdateCheck;
                if (!string.IsNullOrEmpty(c.Site)) Site = c.Site;
                DateTime lc;
                // An unreadable saved time leaves LastCheck at MinValue, so the first tick checks.
                if (DateTime.TryParse(c.LastUpdateCheck, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out lc))
                    LastCheck = lc.ToUniversalTime();
            }
            // The first tick comes 90 s after start, then hourly. Tick checks whether 24 hours
            // have passed, so a due check runs within the hour.
            _timer = new Timer(delegate { Tick(); }, null, TimeSpan.FromSeconds(90), TimeSpan.FromHours(1));
        }

        static void Tick()
        {
            // Only release builds check automatically.
            if (!Enabled || !AppVersion.IsRelease || Checking) return;
            if (DateTime.UtcNow - LastCheck < Every) return;
            Check(false);
        }

        public static void SetEnabled(bool on)
        {
            Enabled = on;
            AppConfig c = AppConfig.Load();
            if (c == null) return;
            c.UpdateCheck = on;
            try { c.Save(); }
            catch (Exception e) { Logger.Warn(L.FU("aktualizacje: nie udalo sie zapisac ustawienia: {0}", e.Message)); }
            Logger.Info(on ? L.U("sprawdzanie aktualizacji: wlaczone") : L.U("sprawdzanie aktualizacji: wylaczone"));
        }

        #endregion

        #region Sprawdzanie

        /// manual - wtedy odpowiedź dostaje też ten, kto już to ma (zwykle kliknął "sprawdź" w menu).
        public static void CheckAsync(bool manual)
        {
            if (Checking) return;
            new Thread(delegate() { Check(manual); }) { IsBackground = true }.Start();
        }

        static void Check(bool manual)
        {
            if (Checking) return;
            Checking = true;
            try
            {
                string body = Fetch(InfoUrl);
                var o = Json.ParseObj(body);
                string v = o == null ? null : Json.GetStr(o, "version");
                if (string.IsNullOrEmpty(v)) throw new Exception(L.U("strona nie podala wersji"));
                // A leading "v" is stripped so "v1.4" compares as "1.4".
                Latest = v.Trim().TrimStart('v', 'V');
                Error = null;
                // Set only on success, so a failed check is retried on the next hourly tick.
                LastCheck = DateTime.UtcNow;
                SaveLastCheck();
                if (UpdateAvailable)
                {
                    Logger.Info(L.FU("dostepna nowa wersja: {0} (masz {1}) - {2}", Latest, AppVersion.Short, PageUrl));
                    // A local copy, so an unsubscribe between the test and the call cannot null
                    // it. Handlers run on the checking thread, not the UI thread.
                    var h = NewVersion;
                    if (h != null) h(Latest, manual);
                }
                else if (manual) Logger.Info(L.FU("aktualizacje: masz najnowsza wersje ({0})", AppVersion.Short));
            }
            catch (Exception e)
            {
                Error = e.Message;
                // Automatic failures only set Error and log nothing.
                if (manual) Logger.Warn(L.FU("aktualizacje: nie udalo sie sprawdzic - {0}", e.Message));
            }
            finally { Checking = false; }
        }

        static void SaveLastCheck()
        {
            AppConfig c = AppConfig.Load();
            if (c == null) return;
            // ISO 8601 w czasie UTC
            c.LastUpdateCheck = LastCheck.ToString("o", CultureInfo.InvariantCulture);
            // A save failure is ignored; the in-memory LastCheck still spaces checks until
            // restart.
            try { c.Save(); } catch { }
        }

        static string Fetch(string url)
        {
            EnableTls12();
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = 20000;
            r.ReadWriteTimeout = 20000;
            r.UserAgent = "TravelGallery/" + AppVersion.Short + " (Windows)";
            r.Accept = "application/json";
            string body;
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
            {
                // download.php?info=1 to jeden krótki JSON, więc nie trzeba czytania kawałkami
                char[] buf = new char[65536];
                int n = sr.ReadBlock(buf, 0, buf.Length);
                body = new string(buf, 0, n);
            }
            return body;
        }

        public static void EnableTls12()
        {
            // Each flag is added in its own try, so one unsupported value does not stop the other.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            try { ServicePointManager.SecurityProtocol |= (SecurityProtocolType)0x3000; } catch { }
        }

        #endregion

        #region Porównywanie wersji

        /// Liczby po kolei, potem znak wydania.
        public static int Compare(string a, string b)
        {
            string sa, sb;
            int[] pa = Parts(a, out sa), pb = Parts(b, out sb);
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < pa.Length ? pa[i] : 0, y = i < pb.Length ? pb[i] : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            if (sa.Length == 0 && sb.Length > 0) return 1;
            if (sa.Length > 0 && sb.Length == 0) return -1;
            return string.CompareOrdinal(sa, sb) < 0 ? -1 : (string.CompareOrdinal(sa, sb) > 0 ? 1 : 0);
        }

        static int[] Parts(string v, out string suffix)
        {
            v = (v ?? "").Trim().TrimStart('v', 'V');
            // Everything after the first '-', '+' or space is the suffix.
            int cut = v.IndexOfAny(new char[] { '-', '+', ' ' });
            suffix = cut >= 0 ? v.Substring(cut + 1) : "";
            if (cut >= 0) v = v.Substring(0, cut);
            string[] d = v.Split('.');
            int[] o = new int[d.Length];
            // A part that is not a number counts as 0.
            for (int i = 0; i < d.Length; i++) int.TryParse(d[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out o[i]);
            return o;
        }

        #endregion
    }
}
