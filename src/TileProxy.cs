using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace TravelGallery {

// Caches map tiles (OpenStreetMap and friends) so the map opens instantly and
// keeps working offline. Tiles live in cache/tiles/<provider>-<rev>/<z>/<x>/<y>.
// The provider list is tiles.json in the cache, refreshed every six hours from
// tiles.php, with the bundled tiles-default.json as the fallback when there is
// none yet. The revision names the folder, so an edited url or style cannot
// collide with tiles an older revision wrote. Older revisions are not deleted
// on the spot; their tiles age out through pruning.
public static class TileProxy {
    private class Provider {
        public string Id, Name, NameEn, Url, Attr, Rev;
        public int MaxNative;
        public bool DimMap, Map;
    }

    private static string Dir { get { return Path.Combine(Cfg.CacheDir, "tiles"); } }
    private static string ListFile { get { return Path.Combine(Cfg.CacheDir, "tiles.json"); } }
    private static string ListUrl { get { return SiteBase + "/tiles.php"; } }
    internal static string SiteBase {
        get {
          AppConfig c = null;
          if (Program.ExePath != null) c = AppConfig.Load();
          string s = (c != null && !string.IsNullOrEmpty(c.Site)) ? c.Site
            : "https://gallery.talravo.com";
          return s.TrimEnd('/');
        }
    }
    // Cache cap. Files written from outside can push the folder past it, so
    // the size is the figure from the last full scan, refreshed every six
    // hours. -1 until the first scan.
    private const long MaxBytes = 5L << 30;
    // What this instance has put in since the last scan, so writes that go
    // past the cap kick off a prune.
    private static long _written;
    private static int _pruning;
    private static long _size = -1;
    private static readonly TimeSpan Every = TimeSpan.FromHours(6);
    private static System.Threading.Timer _timer;
    private const string UserAgent = "TravelGallery (Windows)";

    private static volatile List<Provider> _list = new List<Provider>();
    private static readonly Semaphore Net = new Semaphore(6, 6);
    private static long _tried;
    private static int _refreshing;

    // Per-provider counts for this run, and folder sizes from the last scan,
    // for the admin page.
    private class Counters { public long Requests, Hits, Fetches, Failed; }
    private static readonly Dictionary<string, Counters> _counters =
        new Dictionary<string, Counters>();
    private static readonly object StatLock = new object();
    private static Dictionary<string, long> _folders;
    public class Stat { public string Name;
      public long Bytes, Requests, Hits, Fetches, Failed; }

    public static void Start() {
      if (_timer != null) return;
      // The default of two connections per host would make parallel tile
      // loads queue up behind each other.
      if (ServicePointManager.DefaultConnectionLimit < 8)
        ServicePointManager.DefaultConnectionLimit = 8;
      // A corrupt or unreadable tiles.json is ignored here; the six-hour timer replaces it on the
      // first successful refresh.
      try { if (File.Exists(ListFile)) _list = Parse(File.ReadAllText(ListFile, Encoding.UTF8)); }
      catch {}
      // The bundled list is used only when no tiles.json exists at all, so a saved list that
      // parses to zero providers is kept as it is.
      if (_list.Count == 0 && !File.Exists(ListFile)) {
        try { _list = Parse(BuiltIn()); } catch (Exception ex) { Logger.Warn("tiles-default.json: "+ex.Message); }
      }
      // A due time of zero runs the first refresh and scan at once, which also sets _size from -1
      // to a real figure.
      _timer = new System.Threading.Timer(delegate { Tick(); }, null,
          TimeSpan.Zero, Every);
    }

    // Beside the EXE when it ships with one (an unpacked run, or the installed
    // build), else the copy compiled into the EXE.
    private static string BuiltIn() {
      byte[] b = Cfg.WebDir != null
          ? File.ReadAllBytes(Path.Combine(Cfg.WebDir, "vendor", "tiles-default.json"))
          : WebFiles.Get("vendor/tiles-default.json");
      if (b == null) throw new FileNotFoundException("vendor/tiles-default.json");
      return Encoding.UTF8.GetString(b);
    }

    private static void Tick() { TryRefresh(); TryPrune(); }

    // Skipped while another prune is running.
    private static void TryPrune() {
      if (Interlocked.CompareExchange(ref _pruning, 1, 0) != 0) return;
      // Cleared before the scan starts, so bytes written while it runs count toward the next
      // trigger and are not lost.
      Interlocked.Exchange(ref _written, 0);
      try {
        var folders = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // The scan's total replaces the running figure, and the folder map handed to the admin
        // page is a fresh one built by this scan.
        Interlocked.Exchange(ref _size, Prune(Dir, MaxBytes, folders));
        lock (StatLock) _folders = folders;
      } catch (Exception ex) { Logger.Warn("tiles cache: "+ex.Message); }
      finally { Interlocked.Exchange(ref _pruning, 0); }
    }

    // At most every 10 minutes.
    private static void TryRefresh() {
      long now = DateTime.UtcNow.Ticks;
      // The timestamp is stored before Refresh runs, so a failed fetch also waits the full ten
      // minutes before the next try.
      if (now - Interlocked.Read(ref _tried) < TimeSpan.TicksPerMinute * 10) return;
      if (Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0) return;
      Interlocked.Exchange(ref _tried, now);
      try { Refresh(); }
      catch (Exception ex) { Logger.Warn("tiles.php: "+ex.Message); }
      finally { Interlocked.Exchange(ref _refreshing, 0); }
    }

    // Validates before replacing, so a broken server reply keeps the good list.
    private static void Refresh() {
      Updates.EnableTls12();
      HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ListUrl);
      req.Timeout = 8000; req.ReadWriteTimeout = 8000;
      req.UserAgent = UserAgent;
      req.Accept = "application/json";
      string txt;
      using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
      using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
        txt = r.ReadToEnd();
      // Parse throws on a reply without a providers list, which leaves both _list and tiles.json
      // untouched.
      var parsed = Parse(txt);
      // The in-memory list switches first; if the disk write below fails, this run still uses the
      // new list, and the next start reads the old file.
      _list = parsed;
      string tmp = ListFile + ".tmp";
      // Writing to a temp file and moving it means a crash mid-write never leaves a half-written
      // tiles.json.
      File.WriteAllText(tmp, txt, new UTF8Encoding(false));
      if (File.Exists(ListFile)) File.Delete(ListFile);
      File.Move(tmp, ListFile);
    }

    private static List<Provider> Parse(string json) {
      Dictionary<string, object> o = Json.ParseObj(json);
      if (o == null || Json.Get(o, "providers") == null)
        throw new InvalidDataException("no providers list");
      var list = new List<Provider>();
      foreach (var d in Json.GetObjList(o, "providers")) {
        Provider p = new Provider();
        p.Id = Json.GetStr(d, "id", ""); p.Url = Json.GetStr(d, "url", "");
        p.Rev = Json.GetStr(d, "rev", "");
        // Skips entries without an id or url, the "brak" placeholder, and ids
        // or revisions that are not safe as folder names.
        if (p.Id.Length == 0 || p.Url.Length == 0 || p.Id == "brak" || !SafeName(p.Id) || !SafeName(p.Rev)) continue;
        p.Name = Json.GetStr(d, "name", p.Id); p.NameEn = Json.GetStr(d, "nameEn", p.Name);
        p.Attr = Json.GetStr(d, "attr", "");
        // Clamped to 1..22; a missing value gives 19, and 30 becomes 22.
        p.MaxNative = Math.Max(1, Math.Min(22, Json.GetInt(d, "maxNative", 19)));
        p.DimMap = Json.GetBool(d, "dimMap", false);
        p.Map = Json.GetBool(d, "map", true);
        list.Add(p);
      }
      return list;
    }

    private static bool SafeName(string s) {
      foreach (char c in s)
        if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-') return false;
      return true;
    }
    private static Provider Find(string id) {
      foreach (Provider p in _list) if (p.Id == id) return p;
      return null;
    }

    // The in-app map asks for the list here; only providers meant for the map
    // are listed.
    public static void ServeListAsync(HttpListenerContext ctx) {
      // The refresh is queued beside the reply, so this request gets the list as it is now, and
      // any change shows on a later call.
      ThreadPool.QueueUserWorkItem(delegate { TryRefresh(); });
      ThreadPool.QueueUserWorkItem(delegate {
        try {
          StringBuilder sb = new StringBuilder("{\"providers\":[");
          bool first = true;
          foreach (Provider p in _list) {
            if (!p.Map) continue;
            if (!first) sb.Append(',');
            first = false;
            sb.Append("{\"id\":").Append(JsonWriter.Str(p.Id))
              .Append(",\"rev\":").Append(JsonWriter.Str(p.Rev))
              .Append(",\"name\":").Append(JsonWriter.Str(p.Name))
              .Append(",\"nameEn\":").Append(JsonWriter.Str(p.NameEn))
              .Append(",\"attr\":").Append(JsonWriter.Str(p.Attr))
              .Append(",\"maxNative\":").Append(p.MaxNative.ToString(CultureInfo.InvariantCulture))
              .Append(",\"dimMap\":").Append(p.DimMap?"true":"false")
              .Append('}');
          }
          sb.Append("]}");
          Send(ctx.Response, 200, "application/json; charset=utf-8",
              Encoding.UTF8.GetBytes(sb.ToString()), "no-store");
        } catch { Close(ctx.Response, 500); }
      });
    }

    // GET /tiles?p=<id>&z=&x=&y=
    public static void ServeAsync(HttpListenerContext ctx) {
      ThreadPool.QueueUserWorkItem(delegate {
        try { Serve(ctx); } catch { Close(ctx.Response, 500); }
      });
    }

    private static void Serve(HttpListenerContext ctx) {
      HttpListenerResponse res = ctx.Response;
      Provider p = Find(ctx.Request.QueryString["p"]);
      int z, x, y;
      if (p == null || !Int(ctx, "z", out z) || !Int(ctx, "x", out x) ||
          !Int(ctx, "y", out y) || z < 0 || z > 22 ||
          x < 0 || y < 0 || x >= (1 << z) || y >= (1 << z)) { Close(res, 404); return; }
      Counters c = Count(p.Id);
      Interlocked.Increment(ref c.Requests);
      byte[] img = Get(p, z, x, y, c);
      if (img == null) { Close(res, 502); return; }
      Send(res, 200, Mime(img), img, "private, max-age=86400");
    }

    private static bool Int(HttpListenerContext ctx, string key, out int v) {
      return int.TryParse(ctx.Request.QueryString[key],
          NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
    }

    private static byte[] Get(Provider p, int z, int x, int y, Counters c) {
      // With id "osm" and rev "2", tiles go under "osm-2", so each revision has its own folder.
      string folder = p.Id + "-" + p.Rev;
      string path = Path.Combine(new[] { Dir, folder, z.ToString(CultureInfo.InvariantCulture),
        x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture) });
      FileInfo fi = new FileInfo(path);
      DateTime now = DateTime.UtcNow;
      if (fi.Exists) {
        // Touch at most once an hour so recently seen tiles outlive idle ones.
        if ((now - fi.LastWriteTimeUtc).TotalHours >= 1) {
          try { File.SetLastWriteTimeUtc(path, now); } catch {}
        }
        try { byte[] b = File.ReadAllBytes(path); Interlocked.Increment(ref c.Hits); return b; }
        catch { /* raced with a prune */ }
      }

      string url = p.Url.Replace("{z}", z.ToString(CultureInfo.InvariantCulture))
        .Replace("{x}", x.ToString(CultureInfo.InvariantCulture))
        .Replace("{y}", y.ToString(CultureInfo.InvariantCulture));
      Interlocked.Increment(ref c.Fetches);
      byte[] data = Download(url);
      if (data == null) { Interlocked.Increment(ref c.Failed); return null; }
      AddFolderBytes(folder, data.Length);
      // A full scan per tile would hammer a large cache folder, so a prune is
      // queued only once the last scan's size plus what has been written
      // since passes the cap.
      long size = Interlocked.Read(ref _size);
      long wrote = Interlocked.Add(ref _written, data.Length);
      if (size >= 0 && size + wrote > MaxBytes
          && Volatile.Read(ref _pruning) == 0)
        ThreadPool.QueueUserWorkItem(delegate { TryPrune(); });
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The thread id in the temp name keeps two threads fetching the same tile from writing
        // into one file.
        string tmp = path + "." +
            Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture) + ".tmp";
        File.WriteAllBytes(tmp, data);
        // File.Move will not overwrite, so a copy another request finished first is removed before
        // the move.
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
      } catch { /* a second request fetches it again; fine */ }
      return data;
    }

    // At most six downloads at once.
    private static byte[] Download(string url) {
      // The slot is released in finally, even when the request throws.
      Net.WaitOne();
      try {
        Updates.EnableTls12();
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 15000; req.ReadWriteTimeout = 15000;
        req.UserAgent = UserAgent;
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
          // Some servers answer with an HTML page and a 200; caching that as a
          // "tile" would hide a working provider behind errors forever.
          if (!(resp.ContentType ?? "").StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return null;
          using (Stream s = resp.GetResponseStream())
          using (MemoryStream m = new MemoryStream()) {
            // An empty body counts as a failure, so a zero-byte tile is never cached.
            s.CopyTo(m); return m.Length > 0 ? m.ToArray() : null;
          }
        }
      } catch { return null; }
      finally { Net.Release(); }
    }

    /// <summary>
    /// The leading bytes are the standard PNG, JPEG and RIFF/WEBP signatures. Anything else is sent
    /// as octet-stream.
    /// </summary>
    private static string Mime(byte[] b) {
      if (b.Length > 3 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
      if (b.Length > 2 && b[0] == 0xFF && b[1] == 0xD8) return "image/jpeg";
      if (b.Length > 11 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 &&
          b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return "image/webp";
      return "application/octet-stream";
    }

    private static void Send(HttpListenerResponse res, int code, string type, byte[] data, string cache) {
      try {
        res.StatusCode = code; res.ContentType = type;
        res.Headers["Cache-Control"] = cache;
        res.ContentLength64 = data.Length;
        res.OutputStream.Write(data, 0, data.Length);
        res.Close();
      } catch { try { res.Abort(); } catch {} }
    }

    private static void Close(HttpListenerResponse res, int code) {
      try { res.StatusCode = code; res.Close(); } catch { try { res.Abort(); } catch {} }
    }

    private static long Prune(string dir, long max) { return Prune(dir, max, null); }

    // Also tidies up: removes stale temp files and empty folders.
    private static long Prune(string dir, long max,
        Dictionary<string, long> folders) {
      if (!Directory.Exists(dir)) return 0;
      // Temp files written within the last hour may still belong to a download in progress, so
      // they are left in place.
      DateTime keepTmp = DateTime.UtcNow.AddHours(-1);
      var files = new List<FileInfo>();
      long total = 0;
      foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)) {
        FileInfo fi = new FileInfo(f);
        try {
          // Temp files are left out of the total and the folder sizes.
          if (f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) {
            if (fi.LastWriteTimeUtc < keepTmp) fi.Delete();
            continue;
          }
          files.Add(fi); total += fi.Length;
          AddTo(folders, TopFolder(dir, f), fi.Length);
        } catch {}
      }
      if (total > max) {
        // Sorted oldest write time first, so untouched tiles are the first to go.
        files.Sort(delegate(FileInfo a, FileInfo b) { return a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc); });
        foreach (FileInfo fi in files) {
          // Trimming stops at 90% of the cap, 4.5 GiB for 5 GiB, so the next few writes do not set
          // off another prune straight away.
          if (total <= max * 9 / 10) break;
          // A file that cannot be deleted stays counted in the total.
          try { long len = fi.Length; fi.Delete(); total -= len;
            AddTo(folders, TopFolder(dir, fi.FullName), -len); } catch {}
        }
      }
      var dirs = new List<string>(Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories));
      // Longest paths first, so child folders are emptied and removed before their parents are
      // checked.
      dirs.Sort(delegate(string a, string b) { return b.Length.CompareTo(a.Length); });
      foreach (string d in dirs) {
        try { using (IEnumerator<string> it = Directory.EnumerateFileSystemEntries(d).GetEnumerator())
          if (!it.MoveNext()) Directory.Delete(d); } catch {}
      }
      return total;
    }

    private static string TopFolder(string dir, string file) {
      // Returns "" for files sitting directly in dir; AddTo skips that key.
      string rel = file.Substring(dir.Length).TrimStart('\\', '/');
      int i = rel.IndexOfAny(new[] { '\\', '/' });
      return i > 0 ? rel.Substring(0, i) : "";
    }

    private static void AddTo(Dictionary<string, long> d, string key, long n) {
      // A null map means the caller does not track folder sizes.
      if (d == null || key.Length == 0) return;
      long v; d.TryGetValue(key, out v);
      d[key] = v + n;
    }

    // One set of counters per provider id, created on first use.
    private static Counters Count(string id) {
      lock (StatLock) {
        Counters c;
        if (!_counters.TryGetValue(id, out c)) _counters[id] = c = new Counters();
        return c;
      }
    }

    private static void AddFolderBytes(string folder, long n) {
      // Before the first scan _folders is null and these bytes are not recorded; the scan counts
      // them from disk later.
      lock (StatLock) AddTo(_folders, folder, n);
    }

    // Rows for the admin page, one per map provider: its cached size and how
    // it has been used this run, plus one row for everything no current
    // provider claims. cacheBytes is -1 until the cache folder has been
    // scanned once.
    public static List<Stat> Stats(out long cacheBytes, out long maxBytes) {
      // cacheBytes is summed from the folder map, so between scans it also includes bytes added
      // since the last scan.
      maxBytes = MaxBytes;
      var rows = new List<Stat>();
      var orphan = new Stat();
      lock (StatLock) {
        var folders = _folders != null ? new Dictionary<string, long>(_folders,
            StringComparer.OrdinalIgnoreCase) : null;
        // The counter objects are shared, not copied, so their values are read through
        // Interlocked.
        var counters = new Dictionary<string, Counters>(_counters);
        cacheBytes = -1;
        if (folders != null) { cacheBytes = 0;
          foreach (long n in folders.Values) cacheBytes += n; }
        foreach (Provider p in _list) {
          if (!p.Map) continue;
          Stat s = new Stat();
          // The Polish name for a Polish UI, the English one otherwise.
          s.Name = L.Ui == "pl" ? p.Name : p.NameEn;
          long n;
          if (folders != null && folders.TryGetValue(p.Id + "-" + p.Rev, out n)) {
            s.Bytes = n; folders.Remove(p.Id + "-" + p.Rev);
          }
          Counters c;
          if (counters.TryGetValue(p.Id, out c)) { Fill(s, c); counters.Remove(p.Id); }
          rows.Add(s);
        }
        // Folders no provider claims any more (an old revision), and counts
        // for providers that are gone from the list.
        if (folders != null) foreach (long n in folders.Values) orphan.Bytes += n;
        foreach (Counters c in counters.Values) {
          orphan.Requests += c.Requests; orphan.Hits += c.Hits;
          orphan.Fetches += c.Fetches; orphan.Failed += c.Failed;
        }
      }
      // The leftover row is added only when it has bytes or requests, so it never shows as an
      // empty line.
      if (orphan.Bytes > 0 || orphan.Requests > 0) rows.Add(orphan);
      return rows;
    }

    /// <summary>
    /// Keyed by provider id with three values: hits, fetches and failures. Requests are not
    /// included.
    /// </summary>
    internal static Dictionary<string, long[]> CounterSnapshot() {
      var snap = new Dictionary<string, long[]>();
      lock (StatLock)
        foreach (KeyValuePair<string, Counters> kv in _counters)
          snap[kv.Key] = new[] { Interlocked.Read(ref kv.Value.Hits),
              Interlocked.Read(ref kv.Value.Fetches),
              Interlocked.Read(ref kv.Value.Failed) };
      return snap;
    }

    private static void Fill(Stat s, Counters c) {
      s.Requests = Interlocked.Read(ref c.Requests);
      s.Hits = Interlocked.Read(ref c.Hits);
      s.Fetches = Interlocked.Read(ref c.Fetches);
      s.Failed = Interlocked.Read(ref c.Failed);
    }
  }
}
