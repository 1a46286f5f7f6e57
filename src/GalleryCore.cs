using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TravelGallery {
// ============================================================================
// Nazwy miejscowosci - odwrotne geokodowanie przez Nominatim (OpenStreetMap).
//
// Powstaje "kraj, miejscowosc". Miejsca sa pogrupowane w duze kratki (co pare kilometrow), wiec zdjęcia z jednego miasta sprowadzaja sie do jednego zapytania.
//   * ograniczenie osobnych zapytan do OSM to 1 na sekunde (osobno miasto i
//     osobno kraj - nie spieszymy sie)
//   * wyniki trzymane w geo.dat i nie pytamy o nie Nominatim ponownie
//   * po 8 nieudanych z rzedu przerywa, przyjmuje ze nie ma internetu i
//     zaczyna od nowa dopiero po 30 minutach albo wezwaniu z zewnatrz
// ============================================================================

public class GeoCell {
    public string Name;
    public string Region;
    public string Country;
    public string Cc;
    public long Ts;

    // Nazwa do pokazania: "kraj, miejscowosc", albo to z nich, co jest.
    public string Label {
        get {
            // When the name equals the country, for example a city-state, it is shown once rather
            // than "X, X".
            if (!string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(Country) && Name != Country)
                return Country + ", " + Name;
            if (!string.IsNullOrEmpty(Name)) return Name;
            if (!string.IsNullOrEmpty(Country)) return Country;
            return null;
        }
    }
}

/// <summary>
/// Readers poll this object while Work fills it. Each run replaces it with a fresh instance.
/// </summary>
public class GeoProgress {
    public string Phase = "gotowe";
    public int Done, Total, Failures;
    public bool Running;
    public string Error;
    public bool Cancel;
}

public static class Geo {

    // rozmiar kratek
    public const double CityGrid = 0.05;     // ok 5 km - miejscowosc
    public const double CountryGrid = 1.0;   // ok 111 km - kraj

    static readonly object Sync = new object();
    static Dictionary<string, GeoCell> Cache = new Dictionary<string, GeoCell>(StringComparer.Ordinal);
    public static GeoProgress Progress = new GeoProgress();
    /// <summary>
    /// Set to 1 only by StartAsync's compare-exchange and cleared in its finally block, so at most
    /// one Work runs at a time.
    /// </summary>
    static int _running;
    static DateTime _lastRequest = DateTime.MinValue;

    // Internet jest uzywany tylko do nazw miejscowosci i tylko dla zdjec ktore
    // maja wspolrzedne. Zdjecie bez geolokalizacji nie robi nic na zewnatrz.
    public static bool Enabled = true;
    // Adres serwera nazw miejsc; "nominatim" w gallery.json go zmienia (Boot, przy starcie).
    public static string Nominatim = "https://nominatim.openstreetmap.org";
    static DateTime _autoBlockedUntil = DateTime.MinValue;

    // klucz kratki
    public static string CityKey(double lat, double lon) { return Key("c", lat, lon, CityGrid); }
    public static string CountryKey(double lat, double lon) { return Key("k", lat, lon, CountryGrid); }

    /// <summary>
    /// Floor rather than a cast keeps negative coordinates in their own cells. Lat 52.23 on the
    /// 0.05 grid gives row 1044. Lat -0.01 gives row -1, not 0, so it does not share row 0 with
    /// +0.01.
    /// </summary>
    static string Key(string pfx, double lat, double lon, double grid) {
        int r = (int)Math.Floor(lat / grid);
        int c = (int)Math.Floor(lon / grid);
        return pfx + ":" + r.ToString(CultureInfo.InvariantCulture) + ":" + c.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// This reverses Key. Row 1044 on the 0.05 grid gives lat (1044 + 0.5) * 0.05 = 52.225. A key
    /// with fewer than three parts gives 0,0.
    /// </summary>
    static void CellCenter(string key, out double lat, out double lon) {
        lat = 0; lon = 0;
        string[] p = key.Split(':');
        if (p.Length < 3) return;
        double g = p[0] == "k" ? CountryGrid : CityGrid;
        int r, c;
        int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out r);
        int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out c);
        lat = (r + 0.5) * g;
        lon = (c + 0.5) * g;
    }

    /// <summary>
    /// Null means this cell has never been asked about. A cell that is stored but has a null Label
    /// was asked about and has no name, and it is not asked about again.
    /// </summary>
    public static GeoCell Lookup(string key) {
        lock (Sync) {
            GeoCell g;
            if (Cache.TryGetValue(key, out g)) return g;
            return null;
        }
    }

    public static GeoCell City(double lat, double lon) { return Lookup(CityKey(lat, lon)); }
    public static GeoCell Country(double lat, double lon) { return Lookup(CountryKey(lat, lon)); }

    /// <summary>
    /// The city name comes first. The country cell is used while the city is still unknown or has
    /// no name.
    /// </summary>
    public static string BestLabel(double lat, double lon) {
        GeoCell c = City(lat, lon);
        if (c != null && c.Label != null) return c.Label;
        GeoCell k = Country(lat, lon);
        if (k != null && k.Label != null) return k.Label;
        return null;
    }

    public static int Count { get { lock (Sync) return Cache.Count; } }

    // ------------------------------------------------------------------ dysk

    // Kiedy geo.dat zmienil sie na dysku (np. drugi skaner pobral nazwy dla
    // innego folderu), przed zapisaniem doczytujemy go do pamieci.
    static long _stamp;
    /// <summary>
    /// This returns 0 when the file is absent or cannot be read, so a missing file and a changed
    /// file compare differently from a real stamp.
    /// </summary>
    static long DiskStamp() {
        try { return File.Exists(Cfg.GeoFile) ? File.GetLastWriteTimeUtc(Cfg.GeoFile).Ticks : 0; }
        catch { return 0; }
    }

    public static void Load() {
        Dictionary<string, GeoCell> disk = ReadDisk();
        lock (Sync) { Cache = disk; _stamp = DiskStamp(); }
    }

    // Scala zmiany z dysku (inny skaner). True gdy doszlo cos nowego.
    public static bool ReloadIfChanged() {
        // The stamp is read outside the lock and before the file. A change that lands in between
        // is picked up on the next call.
        long stamp = DiskStamp();
        if (stamp == _stamp) return false;
        Dictionary<string, GeoCell> disk = ReadDisk();
        int added = 0;
        lock (Sync) {
            _stamp = stamp;
            foreach (KeyValuePair<string, GeoCell> kv in disk) {
                // Memory wins on a key conflict. Only cells this process does not have yet are
                // taken from disk.
                if (!Cache.ContainsKey(kv.Key)) { Cache[kv.Key] = kv.Value; added++; }
            }
        }
        return added > 0;
    }

    /// <summary>
    /// Any read or parse error gives what was read so far, or an empty map. Ts is not stored in the
    /// file, so loaded cells have 0.
    /// </summary>
    static Dictionary<string, GeoCell> ReadDisk() {
        Dictionary<string, GeoCell> d = new Dictionary<string, GeoCell>(StringComparer.Ordinal);
        try {
            if (!File.Exists(Cfg.GeoFile)) return d;
            Dictionary<string, object> root = Json.ParseObj(File.ReadAllText(Cfg.GeoFile, Encoding.UTF8));
            if (root == null) return d;
            Dictionary<string, object> cells = Json.GetObj(root, "cells");
            if (cells != null) {
                foreach (KeyValuePair<string, object> kv in cells) {
                    Dictionary<string, object> o = kv.Value as Dictionary<string, object>;
                    if (o == null) continue;
                    GeoCell g = new GeoCell();
                    g.Name = Json.GetStr(o, "n", null);
                    g.Region = Json.GetStr(o, "r", null);
                    g.Country = Json.GetStr(o, "k", null);
                    g.Cc = Json.GetStr(o, "cc", null);
                    d[kv.Key] = g;
                }
            }
        } catch { }
        return d;
    }

    public static void Save() {
        // na dysku moga byc miejsca pobrane przez drugi skaner.
        // Doczytujemy je PRZED zapisem, zeby nie zniknely (zapis nadpisuje
        // caly plik, nie dopisuje)
        ReloadIfChanged();

        lock (Sync) {
            try {
                JsonWriter j = new JsonWriter(131072);
                j.Obj();
                j.ObjProp("cells");
                foreach (KeyValuePair<string, GeoCell> kv in Cache) {
                    j.ObjProp(kv.Key);
                    if (kv.Value.Name != null) j.Prop("n", kv.Value.Name);
                    if (kv.Value.Region != null) j.Prop("r", kv.Value.Region);
                    if (kv.Value.Country != null) j.Prop("k", kv.Value.Country);
                    if (kv.Value.Cc != null) j.Prop("cc", kv.Value.Cc);
                    j.EndObj();
                }
                j.EndObj();
                j.EndObj();
                // The whole map is written to a temporary file first, so a failed write leaves the
                // old geo.dat in place. A failure anywhere is swallowed, and the cells then exist
                // only in memory until the next successful save.
                string tmp = Cfg.GeoFile + ".tmp";
                File.WriteAllText(tmp, j.ToString(), new UTF8Encoding(false));
                if (File.Exists(Cfg.GeoFile)) File.Delete(Cfg.GeoFile);
                File.Move(tmp, Cfg.GeoFile);
                // The stamp is refreshed after our own write, so ReloadIfChanged does not treat it
                // as a foreign change.
                _stamp = DiskStamp();
            } catch { }
        }
    }

    // --------------------------------------------------------------- praca

    public static bool IsRunning { get { return _running == 1; } }

    public static void Cancel() { Progress.Cancel = true; }

    // Uzupelnia luki po wszystkim, co moglo zostac przerwane: brak internetu,
    // zatrzymanie aplikacji w czasie pracy, wylaczony komputer, zdjecia
    // dodane pozniej do istniejacego folderu. Nie robi nic, gdy wszystkie
    // obszary juz sa w geo.dat.
    public static void KickIfNeeded() {
        // The 30-minute block applies only here. A direct StartAsync call ignores it.
        if (!Enabled || IsRunning || DateTime.UtcNow < _autoBlockedUntil) return;
        MediaIndex cur = Scanner.Current;
        bool need = false;
        foreach (MediaItem m in cur.Items) {
            if (!m.HasGeo) continue;
            if (Lookup(CountryKey(m.Lat, m.Lon)) == null || Lookup(CityKey(m.Lat, m.Lon)) == null) {
                need = true; break;
            }
        }
        if (!need) return;
        Logger.Info(L.U("nazwy miejsc: sa miejsca bez nazwy - uzupelniam"));
        StartAsync();
    }

    public static void StartAsync() {
        // A second call while a worker is running returns without doing anything.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
        ThreadPool.QueueUserWorkItem(delegate {
            try { Work(); }
            finally { Interlocked.Exchange(ref _running, 0); }
        });
    }

    static void Work() {
        GeoProgress pr = new GeoProgress();
        pr.Running = true;
        pr.Phase = "przygotowanie";
        // Cancel marks whichever object is current. A Cancel made before this swap lands on the
        // old object and does not stop this run.
        Progress = pr;
        try {
            MediaIndex cur = Scanner.Current;

            // 1. zbieramy obszary zdjec, ktorych kratek jeszcze nie znamy
            Dictionary<string, int> need = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (MediaItem m in cur.Items) {
                if (!m.HasGeo) continue;
                string ck = CountryKey(m.Lat, m.Lon);
                string cy = CityKey(m.Lat, m.Lon);
                if (Lookup(ck) == null) Add(need, ck);
                if (Lookup(cy) == null) Add(need, cy);
            }
            List<string> list = new List<string>(need.Keys);
            // najpierw kraje, potem miejscowosci; w kazdej grupie najczestsze obszary najpierw
            list.Sort(delegate(string a, string b) {
                bool aa = a[0] == 'k', bb = b[0] == 'k';
                if (aa != bb) return aa ? -1 : 1;
                return need[b].CompareTo(need[a]);
            });

            pr.Total = list.Count;
            pr.Phase = "nazwy miejsc";
            Logger.Info(L.FU("nazwy miejsc: do pobrania {0} obszarow (1 zapytanie/s do OpenStreetMap)", list.Count));

            int consecFail = 0;
            for (int i = 0; i < list.Count; i++) {
                if (pr.Cancel) break;
                double lat, lon;
                CellCenter(list[i], out lat, out lon);
                // Zoom 5 asks Nominatim for country-level detail and zoom 12 for town-level
                // detail, matching the two grid sizes.
                int zoom = list[i][0] == 'k' ? 5 : 12;
                GeoCell g = Reverse(lat, lon, zoom);
                if (g != null) {
                    lock (Sync) { Cache[list[i]] = g; }
                    consecFail = 0;
                    // The cell is stored even without a name, so it is not asked about again. The
                    // server did answer, so the streak of failures resets.
                    if (g.Label == null) pr.Failures++;   // morze/pustynia - nie ma nazwy, tak tez to zapisujemy
                } else {
                    // Only null from Reverse counts here, meaning no answer or an answer that did
                    // not parse. This includes Enabled being false, which ends the run after 8
                    // cells and blocks it for 30 minutes.
                    pr.Failures++;
                    consecFail++;
                    if (consecFail >= 8) {
                        pr.Error = "Brak odpowiedzi z serwera nazw miejsc (sprawdz internet).";
                        _autoBlockedUntil = DateTime.UtcNow.AddMinutes(30);
                        break;
                    }
                }
                pr.Done = i + 1;
                // Partial results are saved every 25 cells, so an interrupted run keeps most of
                // its work.
                if ((i % 25) == 24) Save();
            }
            Save();
            UserData.Save(true);
            // nowe nazwy trafiaja od razu do biezacego indeksu, nie dopiero
            // przy nastepnym skanowaniu
            Scanner.ApplyLocations(Scanner.Current);
            Server.InvalidatePayload();
            pr.Phase = pr.Cancel ? "przerwane" : "gotowe";
            string summary = L.FU("nazwy miejsc: {0} - {1}/{2}", L.U(pr.Phase), pr.Done, pr.Total);
            Logger.Info(summary +
                (pr.Failures > 0 ? ", " + L.FU("bez nazwy/bledy {0}", pr.Failures) : "") +
                (pr.Error != null ? " - " + L.U(pr.Error) : ""));
        } catch (Exception ex) {
            pr.Error = ex.Message;
            pr.Phase = "blad";
            Logger.Error(L.FU("nazwy miejsc: {0}", ex.Message));
        } finally {
            pr.Running = false;
        }
    }

    static void Add(Dictionary<string, int> d, string k) {
        int v;
        d.TryGetValue(k, out v);
        d[k] = v + 1;
    }

    // --------------------------------------------- nominatim (sieciowa robota)

    static void Throttle() {
        // The lock is held across the sleep, so parallel callers queue up. The gap is 1100 ms
        // rather than 1000 as a margin over the one-request-per-second limit.
        lock (typeof(Geo)) {
            double elapsed = (DateTime.UtcNow - _lastRequest).TotalMilliseconds;
            if (elapsed < 1100) Thread.Sleep((int)(1100 - elapsed));
            _lastRequest = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Any error, timeout or disabled state gives null. Callers cannot tell these cases apart.
    /// </summary>
    static string Http(string url) {
        if (!Enabled) return null;
        Throttle();
        try {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // Nominatim wymaga identyfikowalnego User-Agent
            req.UserAgent = "TravelGallery/1.0";
            req.Headers.Add("Accept-Language", (L.Ui == "pl") ? "pl,en" : "en,pl");
            req.Timeout = 20000;
            req.ReadWriteTimeout = 20000;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                    return r.ReadToEnd();
                }
            }
        } catch { return null; }
    }

    public static GeoCell Reverse(double lat, double lon, int zoom) {
        // Invariant culture keeps a dot as the decimal mark in the URL. Five decimals is about 1 m
        // of precision.
        string url = Nominatim.TrimEnd('/') + "/reverse?format=jsonv2" +
            "&lat=" + lat.ToString("0.#####", CultureInfo.InvariantCulture) +
            "&lon=" + lon.ToString("0.#####", CultureInfo.InvariantCulture) +
            "&zoom=" + zoom.ToString(CultureInfo.InvariantCulture) +
            "&accept-language=" + ((L.Ui == "pl") ? "pl" : "en");
        string raw = Http(url);
        // Null is returned only when there is no usable response. A parsed reply always gives a
        // cell, even one with every field null.
        if (raw == null) return null;
        Dictionary<string, object> root = Json.ParseObj(raw);
        if (root == null) return null;
        Dictionary<string, object> addr = Json.GetObj(root, "address");
        GeoCell g = new GeoCell();
        g.Ts = DateTime.UtcNow.Ticks;
        if (addr != null) {
            // najbardziej szczegolowy poziom najpierw
            g.Name = FirstOf(addr, "city", "town", "village", "hamlet", "municipality", "suburb", "city_district", "county", "island", "archipelago", "state_district", "state", "region");
            g.Region = FirstOf(addr, "state", "region", "county");
            g.Country = Json.GetStr(addr, "country", null);
            g.Cc = Json.GetStr(addr, "country_code", null);
        }
        // Morze otwarte, jezioro czy pustynia nie dają adresu. Wtedy bierzemy
        // display_name, skrócone do 60 znakow.
        if (g.Name == null && g.Country == null) {
            string dn = Json.GetStr(root, "display_name", null);
            if (dn == null) return g;
            // The name is cut at 60 characters without an ellipsis.
            g.Name = dn.Length > 60 ? dn.Substring(0, 60) : dn;
        }
        return g;
    }

    /// <summary>
    /// Empty strings are skipped like missing keys. Null is returned only when none of the keys has
    /// text.
    /// </summary>
    static string FirstOf(Dictionary<string, object> d, params string[] keys) {
        foreach (string k in keys) {
            string v = Json.GetStr(d, k, null);
            if (!string.IsNullOrEmpty(v)) return v;
        }
        return null;
    }
}

}
