using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace TravelGallery
{
    /// <summary>
    /// Collects per-key tile counters from TileProxy, keeps unsent deltas on disk and posts them
    /// once a day. Lock guards _pending, _counted and _dirty.
    /// </summary>
    public static class UsageStats
    {
        public static bool Enabled = true;
        public static DateTime LastSent = DateTime.MinValue;
        public static string LastError;

        private static readonly TimeSpan Every = TimeSpan.FromHours(24);
        private static readonly object Lock = new object();
        private static Timer _timer;
        private static int _busy;
        private static bool _dirty;

        private static Dictionary<string, long[]> _pending = new Dictionary<string, long[]>();
        private static Dictionary<string, long[]> _counted = new Dictionary<string, long[]>();
        private static string _deviceId;

        public static string DeviceId
        {
            get
            {
                // The id is computed once; an empty result is cached too, so a failed registry
                // read is not retried in this process.
                if (_deviceId != null) return _deviceId;
                string id = "";
                try
                {
                    // The 64-bit view is forced so a 32-bit process reads the real key instead of
                    // the redirected one.
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                        Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
                    using (RegistryKey k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        string g = k == null ? null : k.GetValue("MachineGuid") as String;
                        if (!string.IsNullOrEmpty(g))
                            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                            {
                                // Only a salted SHA-256 of the machine GUID is used, cut to its
                                // first 16 bytes (32 hex chars), so the raw GUID is never sent.
                                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("travelgallery-device:" + g.Trim().ToLowerInvariant()));
                                var sb = new StringBuilder();
                                for (int i = 0; i < 16; i++) sb.Append(h[i].ToString("x2"));
                                id = sb.ToString();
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

        public static void Start()
        {
            if (_timer != null) return;
            Load();
            // An old id file is removed on every start; errors are ignored.
            try { File.Delete(Path.Combine(Dir, "instance-id")); } catch { }
            _timer = new Timer(delegate { Save(); if (DateTime.UtcNow - LastSent >= Every) Send(15000); },
                null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(1));
        }

        public static void SetEnabled(bool on)
        {
            lock (Lock)
            {
                Merge();
                Enabled = on;
                // Turning off drops everything not yet sent; Merge runs first so the counter
                // baseline is current and later deltas start from now.
                if (!on) { _pending.Clear(); _dirty = true; }
            }
            Save();
            Server.SaveSettings();
        }

        /// <summary>
        /// Callers must hold Lock. Adds the growth of each counter since the last snapshot to
        /// _pending, then takes the snapshot as the new baseline even when disabled, so counts made
        /// while disabled are never sent later.
        /// </summary>
        private static void Merge()
        {
            var snap = TileProxy.CounterSnapshot();
            if (Enabled)
                foreach (var kv in snap)
                {
                    long[] old;
                    if (!_counted.TryGetValue(kv.Key, out old)) old = new long[3];
                    // Only elements 0 and 1 decide whether a key changed; element 2 is still added
                    // with the others.
                    if (kv.Value[0] != old[0] || kv.Value[1] != old[1])
                    {
                        long[] d;
                        if (!_pending.TryGetValue(kv.Key, out d)) _pending[kv.Key] = d = new long[3];
                        for (int i = 0; i < 3; i++) d[i] += kv.Value[i] - old[i];
                        _dirty = true;
                    }
                }
            // Keys missing from the new snapshot lose their baseline; if they reappear their full
            // value counts as new.
            _counted = snap;
        }

        public static void Save()
        {
            lock (Lock)
            {
                Merge();
                if (!_dirty) return;
                _dirty = false;
                try
                {
                    // An empty pending set removes the file instead of writing "{}".
                    if (_pending.Count == 0) { File.Delete(PendingFile); return; }
                    Directory.CreateDirectory(Dir);
                    File.WriteAllText(PendingFile, TilesJson(_pending));
                }
                catch { }
            }
        }

        private static void Load()
        {
            try
            {
                if (!File.Exists(PendingFile)) return;
                var doc = Json.ParseObj(File.ReadAllText(PendingFile));
                if (doc == null) return;
                lock (Lock)
                {
                    foreach (var kv in doc)
                    {
                        // Entries that are not three-element arrays are skipped, so a hand-edited
                        // or damaged file loses only those keys.
                        var arr = kv.Value as object[];
                        if (arr == null || arr.Length != 3) continue;
                        var d = new long[3];
                        for (int i = 0; i < 3; i++) d[i] = Convert.ToInt64(arr[i]);
                        _pending[kv.Key] = d;
                    }
                }
            }
            catch { }
        }

        private static string TilesJson(Dictionary<string, long[]> tiles)
        {
            var w = new JsonWriter();
            w.Obj();
            foreach (var kv in tiles)
                w.ArrProp(kv.Key).Val(kv.Value[0]).Val(kv.Value[1]).Val(kv.Value[2]).EndArr();
            w.EndObj();
            return w.ToString();
        }

        public static void Send(int timeoutMs)
        {
            if (!Enabled) return;
            // Only one send runs at a time; a second caller returns at once instead of waiting.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
            try
            {
                var tiles = new Dictionary<string, long[]>();
                lock (Lock)
                {
                    Merge();
                    // Copies are sent so counts added during the request stay in _pending.
                    foreach (var kv in _pending) tiles[kv.Key] = (long[])kv.Value.Clone();
                }
                byte[] body = Encoding.UTF8.GetBytes(
                    "{\"v\":3,\"app\":\"windows\"" + (DeviceId.Length > 0 ? ",\"id\":\"" + DeviceId + "\"" : "")
                    + ",\"tiles\":" + TilesJson(tiles) + "}");

                Updates.EnableTls12();
                var req = (HttpWebRequest)WebRequest.Create(TileProxy.SiteBase + "/stats.php");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.UserAgent = "TravelGallery (Windows)";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (var resp = (HttpWebResponse)req.GetResponse()) { }

                lock (Lock)
                {
                    foreach (var kv in tiles)
                    {
                        long[] m;
                        if (!_pending.TryGetValue(kv.Key, out m)) continue;
                        // Only the sent amounts are subtracted, so anything merged during the
                        // request survives; a key reaching all zeros is removed. If SetEnabled
                        // cleared it meanwhile, it is skipped.
                        for (int i = 0; i < 3; i++) m[i] -= kv.Value[i];
                        if (m[0] == 0 && m[1] == 0 && m[2] == 0) _pending.Remove(kv.Key);
                    }
                    _dirty = true;
                }
                Save();
                // LastSent changes only after a successful response, so a failure retries on the
                // next hourly tick.
                LastSent = DateTime.UtcNow;
                LastError = null;
            }
            catch (Exception ex) { LastError = ex.Message; }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }
    }
}
