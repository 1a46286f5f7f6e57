/*
 * Keeps a per-address record of denied requests in memory and persists it to odmowy.json in the
 * cache directory. Record resolves the client address from proxy headers or the connection,
 * updates that address's entry and a per-day counter, marks the state dirty and starts a
 * ten-second timer that calls Flush. All static state sits behind Lk and is loaded lazily from
 * disk by EnsureLoaded on first use. Flush serialises a snapshot under Lk and writes it under
 * FileLock. ToJson builds a view sorted by most recent activity, with today, seven-day and
 * last-30-day summaries.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace TravelGallery
{
    // Rejestr odmów dostępu - kto zapytał o coś, do czego nie miał prawa, i o to co.
    // Jeden wpis na adres, nie na plik: pojedynczy podgląd generuje serię zapytań o obrazki,
    // więc liczenie plików zamiast odwiedzin śmieciłoby rejestr. Po adresie widać głośność,
    // powrót, pora i ostatnie ścieżki jakie próbował otworzyć.
    public static class AccessLog
    {
        public const int MaxIps = 500;     // adresów w rejestrze; najstarszy wypada
        public const int MaxPaths = 8;     // ścieżek przy adresie; najstarsza wypada
        /// <summary>
        /// Most user-agent strings kept per address; Record moves a repeated one to the end, so
        /// index 0 is the least recently seen and is dropped first.
        /// </summary>
        public const int MaxUa = 3;
        public const int KeepDays = 90;    // dzienne zliczenia starsze niż to znikają z pliku

        /// <summary>
        /// Guards every static field below; each public member takes it before touching state, and
        /// EnsureLoaded assumes the caller already holds it.
        /// </summary>
        static readonly object Lk = new object();
        static readonly object FileLock = new object();          // zapis pliku
        static readonly Dictionary<string, AccessIp> _ips = new Dictionary<string, AccessIp>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are yyyy-MM-dd strings, so ordinal order is chronological; ToJson and Flush rely on
        /// this for their range checks and for taking the last 30 keys.
        /// </summary>
        static readonly SortedDictionary<string, int> _days = new SortedDictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Counts every recorded denial since _since; evicting an address or pruning old days does
        /// not lower it, only Clear resets it.
        /// </summary>
        static long _total;
        /// <summary>
        /// Start of the counting period, replaced by the loaded value or reset by Clear.
        /// </summary>
        static DateTime _since = DateTime.Now;
        static bool _loaded, _dirty;
        static Timer _timer;

        /// <summary>
        /// Recomputed on each access from Cfg.CacheDir rather than cached.
        /// </summary>
        public static string FilePath { get { return Path.Combine(Cfg.CacheDir, "odmowy.json"); } }
        /// <summary>
        /// Reading the total can trigger the first load from disk.
        /// </summary>
        public static long Total { get { lock (Lk) { EnsureLoaded(); return _total; } } }

        // ---- rejestracja --------------------------------------------------
        public static void Record(HttpListenerRequest req, string why, string path)
        {
            // Any exception in recording is swallowed, so a failure here never reaches the request
            // handler.
            try
            {
                // Connection address; "?" when the endpoint is unavailable.
                string peer = req.RemoteEndPoint != null ? req.RemoteEndPoint.Address.ToString() : "?";
                string ip = ClientIp(req);
                if (string.IsNullOrEmpty(ip))
                    ip = peer;      // bez nagłówka zostaje adres połączenia
                string ua = req.UserAgent ?? "";
                if (ua.Length > 200) ua = ua.Substring(0, 200);
                if (path == null) path = "";
                // Paths longer than 120 characters are cut and marked with an ellipsis, keeping
                // the stored list bounded in size.
                if (path.Length > 120) path = path.Substring(0, 120) + "…";
                // The HTTP method is part of the stored path, so GET and HEAD on the same URL
                // count as separate entries in Paths.
                path = req.HttpMethod + " " + path;
                DateTime now = DateTime.Now;
                bool isNew;

                lock (Lk)
                {
                    EnsureLoaded();
                    // Addresses compare case-insensitively, so IPv6 strings differing only in
                    // letter case share one entry.
                    isNew = !_ips.TryGetValue(ip, out AccessIp a);
                    if (isNew)
                    {
                        // Making room before insertion keeps the dictionary at no more than MaxIps
                        // entries.
                        if (_ips.Count >= MaxIps) DropOldest();
                        a = new AccessIp();
                        a.Ip = ip;
                        a.First = now;
                        _ips[ip] = a;
                    }
                    a.Count++;
                    a.Last = now;
                    // Via is only overwritten when a header address differs from the connection; a
                    // later direct request keeps the earlier Via.
                    if (peer != ip) a.Via = peer;
                    if (ua.Length > 0)
                    {
                        // Remove then Add moves an existing string to the end, so the list stays
                        // ordered from least to most recently seen.
                        a.Ua.Remove(ua); a.Ua.Add(ua);
                        while (a.Ua.Count > MaxUa) a.Ua.RemoveAt(0);
                    }
                    // Reasons are kept once each, in the order first seen, with no cap.
                    if (!a.Why.Contains(why)) a.Why.Add(why);
                    a.Paths.Remove(path); a.Paths.Add(path);
                    while (a.Paths.Count > MaxPaths) a.Paths.RemoveAt(0);

                    // The day key uses local time, like First and Last.
                    string day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    _days.TryGetValue(day, out int dc);
                    _days[day] = dc + 1;
                    _total++;
                    _dirty = true;
                    // The timer is created once, on the first denial, and fires Flush every ten
                    // seconds after a ten-second delay; Flush returns at once when nothing
                    // changed.
                    if (_timer == null) _timer = new Timer(_ => Flush(), null, 10000, 10000);
                }

                // Only the first denial from an address is logged, which includes an address that
                // returns after eviction or after Clear.
                if (isNew)
                    Logger.Warn(peer != ip ? L.FU("odmowa dostepu ({0}) z {1} przez {2}: {3}", L.U(why), ip, peer, path)
                                           : L.FU("odmowa dostepu ({0}) z {1}: {2}", L.U(why), ip, path));
            }
            catch { }
        }

        // Adres gościa z nagłówka tunelu - pierwszy wpis z listy; brak nagłówka daje null.
        static string ClientIp(HttpListenerRequest req)
        {
            // Headers are tried in this fixed order and the first usable one wins.
            string[] keys = { "CF-Connecting-IP", "True-Client-IP", "X-Real-IP", "X-Forwarded-For" };
            foreach (string k in keys)
            {
                string v = req.Headers[k];
                if (string.IsNullOrEmpty(v)) continue;
                // For a comma-separated list, as in X-Forwarded-For, only the first entry is
                // taken.
                int cut = v.IndexOf(',');
                if (cut >= 0) v = v.Substring(0, cut);
                v = v.Trim();
                // An empty or over-64-character value is skipped and the next header is tried.
                if (v.Length > 0 && v.Length <= 64) return v;
            }
            return null;
        }

        /// <summary>
        /// Evicts the entry with the earliest Last, meaning the least recently seen address rather
        /// than the first recorded; ties keep the first one encountered. Called only under Lk.
        /// </summary>
        static void DropOldest()
        {
            AccessIp oldest = null;
            foreach (AccessIp a in _ips.Values)
                if (oldest == null || a.Last < oldest.Last) oldest = a;
            if (oldest != null) _ips.Remove(oldest.Ip);
        }

        public static void Clear()
        {
            lock (Lk)
            {
                EnsureLoaded();
                // EnsureLoaded runs first so a later lazy load cannot bring the cleared entries
                // back from disk.
                _ips.Clear(); _days.Clear(); _total = 0;
                _since = DateTime.Now;
                // Setting _dirty makes the following Flush write the empty state to disk.
                _dirty = true;
            }
            // The Flush call happens outside Lk, because Flush takes Lk itself before taking FileLock.
            Flush();
            Logger.Info(L.U("wyczyszczono liste odmow dostepu"));
        }

        static string Fmt(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }

        // ---- odczyt -------------------------------------------------------
        // Od najnowszego.
        public static string ToJson()
        {
            lock (Lk)
            {
                EnsureLoaded();
                DateTime now = DateTime.Now;
                string today = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // For the week figure, from is six days back, so today plus the six previous days
                // are counted; for example, if today were day 10, days 4 through 10 are included.
                string from = now.AddDays(-6).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                long todayCount = 0, week = 0;
                foreach (KeyValuePair<string, int> kv in _days)
                {
                    if (kv.Key == today) todayCount += kv.Value;
                    if (string.CompareOrdinal(kv.Key, from) >= 0) week += kv.Value;
                }
                List<AccessIp> all = new List<AccessIp>(_ips.Values);
                // Sorted by Last descending, so the most recently active address comes first.
                all.Sort(delegate(AccessIp a, AccessIp b) { return b.Last.CompareTo(a.Last); });

                JsonWriter w = new JsonWriter(8 * 1024);
                w.Obj();
                w.Prop("since", Fmt(_since));
                w.Prop("total", _total);
                w.Prop("today", todayCount);
                w.Prop("week", week);
                w.Prop("addresses", _ips.Count);
                w.ArrProp("days");
                List<string> keys = new List<string>(_days.Keys);
                // Emits at most the 30 latest days as [day, count] pairs; with 45 stored keys, i
                // starts at 15.
                for (int i = Math.Max(0, keys.Count - 30); i < keys.Count; i++)
                {
                    w.Arr(); w.Val(keys[i]); w.Val(_days[keys[i]]); w.EndArr();
                }
                w.EndArr();
                w.ArrProp("ips");
                foreach (AccessIp a in all)
                {
                    w.Obj();
                    w.Prop("ip", a.Ip);
                    w.Prop("via", a.Via);
                    w.Prop("n", a.Count);
                    w.Prop("first", Fmt(a.First));
                    w.Prop("last", Fmt(a.Last));
                    w.ArrProp("ua");
                    // Iterated backwards so the newest user agent is listed first.
                    for (int i = a.Ua.Count - 1; i >= 0; i--) w.Val(a.Ua[i]);
                    w.EndArr();
                    w.ArrProp("why");
                    // Reasons are stored as keys and passed through L.T only here, on output;
                    // Flush writes them unchanged.
                    foreach (string y in a.Why) w.Val(L.T(y));
                    w.EndArr();
                    w.ArrProp("paths");
                    for (int i = a.Paths.Count - 1; i >= 0; i--) w.Val(a.Paths[i]);
                    w.EndArr();
                    w.EndObj();
                }
                w.EndArr();
                w.EndObj();
                return w.ToString();
            }
        }

        // ---- zapis --------------------------------------------------------
        static void EnsureLoaded()
        {
            // _loaded is set before reading, so a missing or unreadable file is never retried and
            // anything parsed before an exception is kept.
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                Dictionary<string, object> o = Json.ParseObj(File.ReadAllText(FilePath, Encoding.UTF8));
                if (o == null) return;
                DateTime d;
                if (DateTime.TryParseExact(Json.GetStr(o, "since", ""), "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) _since = d;
                _total = (long)Json.GetNum(o, "total", 0);
                Dictionary<string, object> days = Json.GetObj(o, "days");
                if (days != null)
                    foreach (KeyValuePair<string, object> kv in days)
                        _days[kv.Key] = Convert.ToInt32(kv.Value, CultureInfo.InvariantCulture);
                foreach (Dictionary<string, object> e in Json.GetObjList(o, "ips"))
                {
                    AccessIp a = new AccessIp();
                    a.Ip = Json.GetStr(e, "ip", "");
                    // Entries with no address are skipped since the address is the dictionary key.
                    if (a.Ip.Length == 0) continue;
                    a.Via = Json.GetStr(e, "via", "");
                    a.Count = Json.GetInt(e, "n", 0);
                    // On a parse failure TryParseExact leaves DateTime.MinValue, so an entry with
                    // an unreadable last time is the first that DropOldest evicts.
                    DateTime.TryParseExact(Json.GetStr(e, "first", ""), "yyyy-MM-dd HH:mm:ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out a.First);
                    DateTime.TryParseExact(Json.GetStr(e, "last", ""), "yyyy-MM-dd HH:mm:ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out a.Last);
                    a.Ua = Json.GetStrList(e, "ua");
                    a.Why = Json.GetStrList(e, "why");
                    a.Paths = Json.GetStrList(e, "paths");
                    _ips[a.Ip] = a;
                }
            }
            catch (Exception ex) { Logger.Warn("odmowy.json: " + ex.Message); }
        }

        public static void Flush()
        {
            string s;
            lock (Lk)
            {
                // _dirty is only set after EnsureLoaded, so a flush never overwrites the file with
                // an unloaded, empty state.
                if (!_dirty) return;
                // Cleared before writing, so a failed write is not retried until the next change
                // sets the flag again.
                _dirty = false;
                DateTime now = DateTime.Now;
                // Days ordinally before the cut date are pruned; with KeepDays 90, the day exactly
                // 90 days back is kept.
                string cut = now.AddDays(-KeepDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                List<string> old = new List<string>();
                foreach (string k in _days.Keys)
                    if (string.CompareOrdinal(k, cut) < 0) old.Add(k);
                foreach (string k in old) _days.Remove(k);

                JsonWriter w = new JsonWriter(8 * 1024);
                w.Obj();
                w.Prop("since", Fmt(_since));
                w.Prop("total", _total);
                w.ObjProp("days");
                foreach (KeyValuePair<string, int> kv in _days) w.Prop(kv.Key, kv.Value);
                w.EndObj();
                w.ArrProp("ips");
                foreach (AccessIp a in _ips.Values)
                {
                    w.Obj();
                    w.Prop("ip", a.Ip);
                    w.Prop("via", a.Via);
                    w.Prop("n", a.Count);
                    w.Prop("first", Fmt(a.First));
                    w.Prop("last", Fmt(a.Last));
                    w.ArrProp("ua");
                    foreach (string u in a.Ua) w.Val(u);
                    w.EndArr();
                    w.ArrProp("why");
                    foreach (string y in a.Why) w.Val(y);
                    w.EndArr();
                    w.ArrProp("paths");
                    foreach (string p in a.Paths) w.Val(p);
                    w.EndArr();
                    w.EndObj();
                }
                w.EndArr();
                w.EndObj();
                s = w.ToString();
            }

            // The separate lock FileLock serialises file writes without holding Lk, so Record is not
            // blocked by disk I/O.
            lock (FileLock)
            {
                try
                {
                    Directory.CreateDirectory(Cfg.CacheDir);
                    string tmp = FilePath + ".tmp";
                    // Writing to a temporary file first means the full text is on disk before the
                    // old file is replaced.
                    File.WriteAllText(tmp, s, new UTF8Encoding(false));
                    if (File.Exists(FilePath)) File.Delete(FilePath);
                    File.Move(tmp, FilePath);
                }
                catch (Exception ex) { Logger.Warn("odmowy.json: " + ex.Message); }
            }
        }
    }

    /// <summary>
    /// Mutable per-address record shared by reference through the dictionary; it is read and
    /// changed only while Lk is held.
    /// </summary>
    public class AccessIp
    {
        public string Ip = "";
        public string Via = "";
        public int Count;
        public DateTime First, Last;
        public List<string> Ua = new List<string>();
        public List<string> Why = new List<string>();
        public List<string> Paths = new List<string>();
    }
}
