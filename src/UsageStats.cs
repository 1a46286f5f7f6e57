/*
 * Keeps usage counters for map-tile traffic and page-reported features, saves them under the local
 * application data folder and posts them hourly as one JSON payload. Tile counters arrive from
 * TileProxy.CounterSnapshot as running totals. Merge turns the change since the previous snapshot
 * into _pending, and Save writes _pending, the tile total and the feature data to disk. Start must
 * run first: it calls Load, which restores those files and replaces the -1 tile total with a real
 * count, then arms the timer. Send snapshots the pending data, posts it and subtracts exactly what
 * it sent only after a successful response. Lock guards every shared dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TravelGallery
{
    // Co godzine zapisuje liczniki i wysyla do stats.php zbiorcza statystyke: przyrost licznikow kafli
    // mapy od ostatniej udanej wysylki, uzycie funkcji zgloszone przez strone oraz stan programu
    // (licencja, liczba zdjec, krajow i wyjazdow). Jedynym identyfikatorem jest hash identyfikatora maszyny.
    public static partial class UsageStats
    {
        /// <summary>
        /// Send interval. The timer fires every hour, and a send goes ahead once 55 minutes (this
        /// value minus five) have passed since LastSent, so small timer drift does not skip a whole
        /// hour.
        /// </summary>
        private static readonly TimeSpan Every = TimeSpan.FromHours(1);

        /// <summary>
        /// Created once by Start; while it is non-null, further Start calls do nothing.
        /// </summary>
        private static Timer _timer;
        private static readonly object Lock = new object();
        /// <summary>
        /// Tile deltas the server has not yet confirmed, three longs per TileProxy counter key;
        /// saved to usage-pending.json.
        /// </summary>
        private static Dictionary<string, long[]> _pending = new Dictionary<string, long[]>();
        /// <summary>
        /// Last running-total snapshot from TileProxy, which Merge subtracts from the next one. It
        /// starts empty, so the first Merge treats the full current counter values as the change.
        /// </summary>
        private static Dictionary<string, long[]> _counted = new Dictionary<string, long[]>();
        /// <summary>
        /// Feature counts reported by the page, at most 80 keys; each count grows until a
        /// successful Send subtracts what it sent.
        /// </summary>
        private static Dictionary<string, long> _used = new Dictionary<string, long>();
        // stan funkcji zgloszony przez strone (AddFromPage)
        private static Dictionary<string, object> _clientState = new Dictionary<string, object>();
        /// <summary>
        /// A key is a lowercase letter followed by up to 23 lowercase letters, digits or
        /// underscores, so 1 to 24 characters; a state value (ValRx) is 1 to 40 lowercase letters,
        /// digits, underscores or hyphens.
        /// </summary>
        private static readonly Regex KeyRx = new Regex(@"^[a-z][a-z0-9_]{0,23}$");
        private static readonly Regex ValRx = new Regex(@"^[a-z0-9_-]{1,40}$");

        // liczba wyjazdow; -1 = nie policzono
        public static int Trips = -1;

        /// <summary>
        /// Set whenever counters or client state change; Save writes files only while it is set.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// 0 or 1, switched with Interlocked so that only one Send runs at a time.
        /// </summary>
        private static int _busy;
        /// <summary>
        /// Message of the last failed Send, cleared after a success.
        /// </summary>
        public static string LastError;
        private static long _tilesUsed = -1;   // ile kafli uzyto lacznie; -1 = jeszcze nie wczytano
        /// <summary>
        /// UTC time of the last successful Send; MinValue makes the first timer tick send.
        /// </summary>
        public static DateTime LastSent = DateTime.MinValue;

        private static string _deviceId;
        public static string DeviceId   // identyfikator instalacji (liczenie unikalnych uzytkownikow / aktywnych)
        {
            get
            {
                // The result is computed once and cached, an empty one included, so a failed
                // registry read is not retried in this process.
                if (_deviceId != null) return _deviceId;
                string id = "";
                try
                {
                    // On 64-bit Windows the 64-bit registry view is opened, so a 32-bit process
                    // reads the machine key instead of the redirected one.
                    using (var view = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                        Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Default))
                    using (var key = view.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        string guid = key == null ? null : key.GetValue("MachineGuid") as string;
                        if (!string.IsNullOrEmpty(guid))
                        {
                            using (var sha = System.Security.Cryptography.SHA256.Create())
                            {
                                // The GUID is trimmed, lowercased and given a fixed prefix before
                                // hashing, so a machine always yields the same value and the raw
                                // GUID is never sent.
                                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("travelgallery-device:" + guid.Trim().ToLowerInvariant()));
                                var sb = new StringBuilder();
                                // Only the first 16 of the 32 SHA-256 bytes are used, giving 32
                                // hex characters.
                                for (int i = 0; i < 16; i++) sb.Append(h[i].ToString("x2"));
                                id = sb.ToString();
                            }
                        }
                    }
                }
                catch { }
                _deviceId = id;
                return id;
            }
        }

        private static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TravelGallery"); } }
        private static string PendingFile { get { return Path.Combine(Dir, "usage-pending.json"); } }
        private static string FeaturesFile { get { return Path.Combine(Dir, "usage-features.json"); } }
        private static string TilesUsedFile { get { return Path.Combine(Dir, "usage-tiles.txt"); } }

        /// <summary>
        /// Merges data posted by the page: "f" holds feature increments and "s" a full replacement
        /// of the page state. Load also passes usage-features.json through here, because Save
        /// writes that file in the same shape.
        /// </summary>
        public static void AddFromPage(Dictionary<string, object> body)
        {
            if (body == null) return;
            lock (Lock)
            {
                var f = body.ContainsKey("f") ? body["f"] as Dictionary<string, object> : null;
                if (f != null)
                    foreach (var kv in f)
                    {
                        if (!KeyRx.IsMatch(kv.Key)) continue;
                        // Caps distinct feature keys at 80; once the cap is reached, only existing
                        // keys can grow.
                        if (_used.Count >= 80 && !_used.ContainsKey(kv.Key)) continue;
                        // A value Convert.ToInt64 cannot turn into a number is skipped, and an
                        // accepted increment must be 1 to 10000. Example: a stored 5 plus an
                        // incoming 3 gives 8.
                        long n; try { n = Convert.ToInt64(kv.Value); } catch { continue; }
                        if (n <= 0 || n > 10000) continue;
                        long prev; _used.TryGetValue(kv.Key, out prev);
                        _used[kv.Key] = prev + n;
                        _dirty = true;
                    }
                var s = body.ContainsKey("s") ? body["s"] as Dictionary<string, object> : null;
                if (s != null)
                {
                    // The state is rebuilt and replaces the old one entirely, so a key missing
                    // from this call disappears and an empty "s" clears the state.
                    var clean = new Dictionary<string, object>();
                    foreach (var kv in s)
                    {
                        // At most 20 keys are accepted. A value must be a bool or a string
                        // matching ValRx; anything else, such as numbers or nested objects, is
                        // dropped.
                        if (clean.Count >= 20 || !KeyRx.IsMatch(kv.Key)) continue;
                        if (kv.Value is bool || (kv.Value is string && ValRx.IsMatch((string)kv.Value)))
                            clean[kv.Key] = kv.Value;
                    }
                    _clientState = clean;
                    _dirty = true;
                }
            }
        }

        /// <summary>
        /// Builds the "s" object of the payload: the page state copied under Lock, followed by
        /// licence and content flags and library counts worked out on the spot. Each computed part
        /// sits in its own try, so one failure only leaves out that field.
        /// </summary>
        private static string StateJson()
        {
            var w = new JsonWriter().Obj();
            Dictionary<string, object> client;
            // The copy lets the JSON be written without holding Lock; AddFromPage assigns a new
            // dictionary instead of editing this one.
            lock (Lock) client = new Dictionary<string, object>(_clientState);
            foreach (var kv in client)
            {
                if (kv.Value is bool) w.Prop(kv.Key, (bool)kv.Value);
                else w.Prop(kv.Key, (string)kv.Value);
            }
            // prem is "owned" when purchased, otherwise "source" when Licence.FromSource is set,
            // otherwise "free"; plan appears only for purchased licences.
            w.Prop("prem", Licence.Purchased ? "owned" : (Licence.FromSource ? "source" : "free"));
            if (Licence.Purchased)
                w.Prop("plan", Licence.Subscription ? "sub" : "lifetime");
            try { w.Prop("content", ContentSearch.Installed); }
            catch { }
            // trips starts from the Trips field and is replaced by a fresh count when the scanner
            // snapshot has items and trip detection succeeds.
            int ph = 0, pn = 0, trips = Trips;
            try
            {
                var snap = Scanner.Current;
                if (snap != null && snap.Items.Count > 0)
                {
                    try { HomeInfo home; trips = TravelGallery.Trips.Detect(snap, UserData.GetHome(), out home).Count; } catch { }
                    foreach (var m in snap.Items)
                        if (m.Kind != "v") { if (m.HasGeo) ph++; else pn++; }
                    w.Prop("photos_geo", ph).Prop("photos_nogeo", pn);
                    int co = Countries.PlaceCountryCount(snap);   // ile krajow
                    // A negative country count is left out.
                    if (co >= 0) w.Prop("countries", co);
                }
            }
            catch { }
            if (trips >= 0) w.Prop("trips", trips);
            long used;
            lock (Lock) used = _tilesUsed;
            // The reported tile total is capped at 100,000,000; -1, meaning not loaded yet, leaves
            // the field out.
            if (used >= 0) w.Prop("tiles_used", Math.Min(used, 100000000L));
            w.EndObj();
            return w.ToString();
        }

        /// <summary>
        /// Each feature key becomes a numeric property of one JSON object.
        /// </summary>
        private static string UsedJson(Dictionary<string, long> used)
        {
            var w = new JsonWriter().Obj();
            foreach (var kv in used) w.Prop(kv.Key, kv.Value);
            return w.EndObj().ToString();
        }

        /// <summary>
        /// Loads the saved counters, deletes the old instance-id file and starts the timer, whose
        /// first tick comes one minute after start.
        /// </summary>
        public static void Start()
        {
            if (_timer != null) return;
            Load();
            // identyfikator instalacji to hash sprzetu; usun stary zapisany numer
            try { File.Delete(Path.Combine(Dir, "instance-id")); } catch { }
            _timer = new Timer(delegate(object state)
            {
                Save();
                // Each tick saves first, then sends if at least 55 minutes have passed since the
                // last successful send. A failed send leaves LastSent unchanged, so the next
                // hourly tick tries again. The 15000 ms timeout applies to the request and to each
                // read or write.
                if (DateTime.UtcNow - LastSent >= Every - TimeSpan.FromMinutes(5)) Send(15000);   // wysyla sie co ok. godzine
                AppLog.Tick();
            }, null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(1));
        }

        // biezace wartosci licznikow TileProxy wzgledem ostatnio policzonego stanu -> do _pending
        private static void Merge()
        {
            // The caller must hold Lock; Save and Send both call this inside lock (Lock).
            var now = TileProxy.CounterSnapshot();
            if (Enabled)   // wylaczone: tylko nowa baza, nic nie trafia do wysylki
                foreach (var kv in now)
                {
                    long[] prev;
                    // A key seen for the first time counts from zero, so its whole current value
                    // becomes the change.
                    if (!_counted.TryGetValue(kv.Key, out prev)) prev = new long[3];
                    // A key is folded in only when its first or second counter moved; the third
                    // counter's change is then carried along.
                    if (kv.Value[0] != prev[0] || kv.Value[1] != prev[1])
                    {
                        long[] p;
                        if (!_pending.TryGetValue(kv.Key, out p)) _pending[kv.Key] = p = new long[3];
                        // Example: previous [10,4,1] and now [15,4,2] add [5,0,1] to the pending
                        // entry.
                        for (int i = 0; i < 3; i++) p[i] += kv.Value[i] - prev[i];
                        // The tile total grows by the first two deltas minus the third, 5 + 0 - 1
                        // = 4 in the example. Before Load has run it stays at -1 and is left
                        // alone.
                        if (_tilesUsed >= 0) _tilesUsed += (kv.Value[0] - prev[0]) + (kv.Value[1] - prev[1]) - (kv.Value[2] - prev[2]);
                        _dirty = true;
                    }
                }
            // The new snapshot becomes the baseline even when Enabled is false, so counts made in
            // that time are never sent later.
            _counted = now;
        }

        /// <summary>
        /// Merges the latest counters and, if anything changed, rewrites the three files. The whole
        /// method runs under Lock, so it never interleaves with the snapshot or the subtraction in
        /// Send.
        /// </summary>
        public static void Save()
        {
            lock (Lock)
            {
                Merge();
                if (!_dirty) return;
                // The flag is cleared before writing, so a failed write is swallowed and the files
                // are rewritten only after the next change.
                _dirty = false;
                try
                {
                    Directory.CreateDirectory(Dir);
                    // An empty pending set deletes the file instead of writing an empty object,
                    // leaving Load nothing to restore.
                    if (_pending.Count == 0) File.Delete(PendingFile);
                    else File.WriteAllText(PendingFile, TilesJson(_pending));
                }
                catch { }
                try
                {
                    if (_tilesUsed >= 0) File.WriteAllText(TilesUsedFile, _tilesUsed.ToString());
                }
                catch { }
                try
                {
                    if (_used.Count == 0 && _clientState.Count == 0) File.Delete(FeaturesFile);
                    else
                    {
                        // Written as {"f":{...},"s":{...}}, the shape AddFromPage accepts, which
                        // lets Load restore it.
                        var w = new JsonWriter().Obj().PropRaw("f", UsedJson(_used)).ObjProp("s");
                        foreach (var kv in _clientState)
                        {
                            if (kv.Value is bool) w.Prop(kv.Key, (bool)kv.Value);
                            else w.Prop(kv.Key, (string)kv.Value);
                        }
                        w.EndObj().EndObj();
                        File.WriteAllText(FeaturesFile, w.ToString());
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Restores state from disk at Start. Each file is read in its own try, so one bad file
        /// does not block the others.
        /// </summary>
        private static void Load()
        {
            try
            {
                long tu = 0;
                // A missing or unparsable file leaves tu at 0 and a negative value is clamped to
                // 0, so after Load the tile total is never -1.
                if (File.Exists(TilesUsedFile)) long.TryParse(File.ReadAllText(TilesUsedFile).Trim(), out tu);
                lock (Lock) _tilesUsed = Math.Max(0, tu);
            }
            catch { lock (Lock) _tilesUsed = 0; }
            try
            {
                if (File.Exists(PendingFile))
                {
                    var stored = Json.ParseObj(File.ReadAllText(PendingFile));
                    if (stored != null)
                        lock (Lock)
                        {
                            foreach (var kv in stored)
                            {
                                var arr = kv.Value as object[];
                                // Entries that are not three-element arrays are skipped. A
                                // non-numeric element throws, which abandons the remaining entries
                                // but keeps those already added.
                                if (arr == null || arr.Length != 3) continue;
                                var v = new long[3];
                                for (int i = 0; i < 3; i++) v[i] = Convert.ToInt64(arr[i]);
                                _pending[kv.Key] = v;
                            }
                        }
                }
            }
            catch { }
            // Feature data goes back through AddFromPage, so the same key and value limits apply.
            // _dirty is cleared afterwards because the restored data is already on disk.
            try { if (File.Exists(FeaturesFile)) AddFromPage(Json.ParseObj(File.ReadAllText(FeaturesFile))); lock (Lock) _dirty = false; }
            catch { }
        }

        /// <summary>
        /// Each key maps to a JSON array of its three counters.
        /// </summary>
        private static string TilesJson(Dictionary<string, long[]> tiles)
        {
            var w = new JsonWriter().Obj();
            foreach (var kv in tiles) w.ArrProp(kv.Key).Val(kv.Value[0]).Val(kv.Value[1]).Val(kv.Value[2]).EndArr();
            return w.EndObj().ToString();
        }

        // POST do stats.php; przy udanej wysylce zdejmuje z pending dokladnie to, co bylo w payloadzie
        public static void Send(int timeoutMs)
        {
            // Does nothing while Enabled is false. If a send is already running, the call returns
            // at once instead of waiting.
            if (!Enabled) return;
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
            try
            {
                Dictionary<string, long[]> snapTiles;
                Dictionary<string, long> snapUsed;
                lock (Lock)
                {
                    Merge();
                    snapTiles = new Dictionary<string, long[]>();
                    // The arrays are cloned because Merge keeps adding into the same _pending
                    // arrays while the request is in flight.
                    foreach (var kv in _pending) snapTiles[kv.Key] = (long[])kv.Value.Clone();
                    snapUsed = new Dictionary<string, long>(_used);
                }
                string id = DeviceId;
                string ver = AppVersion.Current + (Licence.FromSource ? "-src" : "");
                // Payload version 4, with id added only when DeviceId is non-empty. StateJson
                // takes Lock itself, so it is called outside the block above.
                byte[] data = Encoding.UTF8.GetBytes("{\"v\":4,\"app\":\"windows\"" + (id.Length > 0 ? ",\"id\":\"" + id + "\"" : "") + ",\"ver\":\"" + ver + "\",\"tiles\":" + TilesJson(snapTiles) + ",\"s\":" + StateJson() + ",\"f\":" + UsedJson(snapUsed) + "}");
                Updates.EnableTls12();
                var req = (HttpWebRequest)WebRequest.Create(TileProxy.SiteBase + "/stats.php");
                req.Method = "POST"; req.ContentType = "application/json"; req.UserAgent = "TravelGallery (Windows)";
                req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
                req.ContentLength = data.Length;
                using (var stream = req.GetRequestStream()) stream.Write(data, 0, data.Length);
                // The response body is ignored. HttpWebRequest throws WebException on error
                // statuses and timeouts; the catch records it and leaves all pending data for the
                // next attempt.
                using (var resp = (HttpWebResponse)req.GetResponse()) { }
                // Subtracts exactly what was sent, so increments that arrived during the request
                // survive. Example: sent [10,2,1], pending meanwhile grew to [13,2,1], leaving
                // [3,0,0]; a feature sent as 5 that grew to 7 keeps 2.
                lock (Lock)
                {
                    foreach (var kv in snapTiles)
                    {
                        long[] p;
                        if (_pending.TryGetValue(kv.Key, out p))
                        {
                            for (int i = 0; i < 3; i++) p[i] -= kv.Value[i];
                            if (p[0] == 0 && p[1] == 0 && p[2] == 0) _pending.Remove(kv.Key);
                        }
                    }
                    foreach (var kv in snapUsed)
                    {
                        long cur;
                        if (_used.TryGetValue(kv.Key, out cur))
                        {
                            // A feature key that reaches zero or less is removed, which frees room
                            // under the 80-key cap.
                            if (cur - kv.Value <= 0) _used.Remove(kv.Key); else _used[kv.Key] = cur - kv.Value;
                        }
                    }
                    _dirty = true;
                }
                // _dirty was just set, so this Save rewrites the files with the reduced data even
                // when Merge finds no new counts.
                Save();
                LastSent = DateTime.UtcNow;
                LastError = null;
            }
            catch (Exception ex) { LastError = ex.Message; }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }
    }
}
