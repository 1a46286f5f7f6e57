/*
 * Collects location history from JSON exports kept under Dir and merges it into one gzipped JSON
 * document of time-ordered points and visits, which Handle serves over HTTP with an ETag.
 * ReloadIfChanged builds a signature from the sorted source files' relative names and sizes. If
 * the signature is unchanged it does nothing; otherwise it first tries the saved trasa.json.gz
 * whose embedded signature matches, and only then re-parses every file through Parser into a
 * Collector in Build. The result bytes, ETag and totals are shared static state swapped under
 * _lock, while _build lets only one reload run at a time. Upload and Delete change the source
 * folder, move replaced or removed files into a trash subfolder, and then wait for a reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Net;

namespace TravelGallery
{

/// Google: Timeline (Osi czasu).
public static class GoogleTimeline
{
  /// <summary>
  /// Saved result in Dir. It does not end in ".json", so SourceFiles never picks it up as a source.
  /// </summary>
  public const string OutName = "trasa.json.gz";
  /// <summary>
  /// Used as the subfolder name under both the data and trash folders, and as the Id of every trash
  /// entry written here.
  /// </summary>
  public const string TrashId = "google";

  /// <summary>
  /// Gzipped document served by Handle. It stays null until the first successful load or build, and
  /// until then Handle serves a fixed empty document.
  /// </summary>
  private static byte[] _gz;
  /// <summary>
  /// Quoted MD5-based tag of _gz. It is always replaced together with _gz under _lock, so a reader
  /// never pairs one with the other's old value.
  /// </summary>
  private static string _etag;
  /// <summary>
  /// Signature of the source set last loaded or built. It is null at start, so the first reload
  /// always proceeds.
  /// </summary>
  private static string _sig;
  /// <summary>
  /// Set to 1 for the whole of a reload and read by Loading. Interlocked keeps the flag visible to
  /// status requests on other threads.
  /// </summary>
  private static int _busy;
  /// <summary>
  /// Count of source files whose parse failed. Together with _errOf it makes up LastError when no
  /// whole-reload message is set.
  /// </summary>
  private static int _errFiles;
  private static int _errOf;
  /// <summary>
  /// Message of an exception that aborted a whole reload. SetErrors clears it, so the next
  /// successful load hides it again.
  /// </summary>
  private static string _errMsg = "";
  /// <summary>
  /// Guards _gz, _etag and the public totals so Handle and the loaders see a consistent set.
  /// </summary>
  private static readonly object _lock = new object();
  /// <summary>
  /// Held for a whole reload so that parsing, building and disk writes never run twice at once.
  /// </summary>
  private static readonly object _build = new object();
  /// <summary>
  /// Per-file results keyed by lower-case relative name. The dictionary is never edited after
  /// publishing; each load assigns a new one, so FilesJson can read a snapshot without locking.
  /// </summary>
  private static Dictionary<string, FileStat> _stats = new Dictionary<string, FileStat>();

  /// <summary>
  /// Totals of the current document. From and To are minutes counted from Epoch2000, and all five
  /// are written only under _lock.
  /// </summary>
  public static int Points;
  public static int Visits;
  public static int FileCount;
  public static long From;
  public static long To;

  /// <summary>
  /// Source folder. Uploads land here, and SourcePath confines request paths to it.
  /// </summary>
  public static string Dir { get { return Path.Combine(Cfg.DataDir, TrashId); } }
  private static string OutFile { get { return Path.Combine(Dir, OutName); } }

  private static readonly DateTime Epoch2000 = new DateTime(2000, 1, 1); // minuty od 2000-01-01

  public static bool Loading { get { return _busy != 0; } }
  /// <summary>
  /// A whole-reload error message takes priority over the count of failed files. With neither, the
  /// result is an empty string.
  /// </summary>
  public static string LastError { get { string m = _errMsg; if (!string.IsNullOrEmpty(m)) return ErrText(m); return _errFiles > 0 ? L.F("{0} z {1} plikow nie dalo sie odczytac", _errFiles, _errOf) : ""; } }

  /// <summary>
  /// Called after each successful load or build. It clears any earlier whole-reload message, so
  /// only current per-file failures remain.
  /// </summary>
  private static void SetErrors(int files, int of) { _errMsg = ""; _errOf = of; _errFiles = files; }

  public static string ErrText(string msg) { return ErrText(msg, false); }
  /// <summary>
  /// Returns the message unchanged unless the value selected by ui (L.Ui or else L.Cur) equals
  /// "en". In that case every phrase from ParserPhrases found in it is replaced through L.U or L.T.
  /// </summary>
  public static string ErrText(string msg, bool ui)
  {
    if (string.IsNullOrEmpty(msg) || (ui ? L.Ui : L.Cur) != "en") return msg;
    // The phrases are replaced in array order, so "oczekiwano napisu" is replaced whole before the
    // shorter "oczekiwano" can split it.
    foreach (string p in ParserPhrases)
      if (msg.Contains(p)) msg = msg.Replace(p, ui ? L.U(p) : L.T(p));
    return msg;
  }

  // frazy z komunikatow `Parser`
  private static readonly string[] ParserPhrases = { "to nie jest plik JSON", "niepoprawny JSON", "oczekiwano napisu", "oczekiwano", ", jest ", "koniec pliku", "urwany plik", "urwany napis", "obiekt glowny", "(tablica", "(obiekt)" };

  // ==================================== odczyt i zmiana stanu =================================== //

  public static void Start()
  {
    // Runs the first reload on a pool thread without waiting. If another reload already holds
    // _build, this one returns at once.
    ThreadPool.QueueUserWorkItem(delegate { ReloadIfChanged(); });
  }

  // wczytuje `OutName` albo go buduje z `.json`
  public static bool ReloadIfChanged() { return ReloadIfChanged(false); }
  /// <summary>
  /// Returns true only when new data was published, from disk or by a build. With wait false it
  /// gives up immediately if another reload is running; with wait true it blocks until that reload
  /// ends and then checks the signature again.
  /// </summary>
  public static bool ReloadIfChanged(bool wait)
  {
    if (wait) Monitor.Enter(_build); else if (!Monitor.TryEnter(_build)) return false; // jest w trakcie konwertowania
    Interlocked.Exchange(ref _busy, 1);
    try
    {
      List<string> files = SourceFiles();
      string sig = Signature(files);
      // An unchanged signature means the same names and sizes as last time, so the in-memory
      // document is kept.
      if (sig == _sig) return false;                            // nic sie nie zmienilo
      // A saved result whose embedded signature equals the current one avoids re-parsing every
      // source file.
      if (TryLoadOut(sig)) { _sig = sig; return true; }         // gotowy wynik z dysku
      Build(files, sig);
      _sig = sig;
      return true;
    }
    catch (Exception e) { _errMsg = e.Message; Logger.Error("Google Timeline: " + ErrText(e.Message, true)); return false; }
    finally { Interlocked.Exchange(ref _busy, 0); Monitor.Exit(_build); }
  }

  // wszystkie *.json w katalogu z podkatalogami, posortowane
  public static List<string> SourceFiles()
  {
    // Returns an empty list when Dir is missing. Build then yields an empty document and WriteOut
    // writes nothing.
    List<string> r = new List<string>();
    if (!Directory.Exists(Dir)) return r;
    foreach (string f in Directory.GetFiles(Dir, "*.json", SearchOption.AllDirectories))
    { string n = Path.GetFileName(f); if (n.StartsWith(".") || n.StartsWith("~")) continue; r.Add(f); }
    // The case-insensitive ordinal sort fixes the order of the files in the signature and in
    // Build, whatever order the file system returns them in.
    r.Sort(StringComparer.OrdinalIgnoreCase);
    return r;
  }

  private static string Signature(List<string> files)
  {
    // The string is "v3" followed by "|relative/name:size" per file, for example
    // "v3|sub/a.json:1234". Changing the prefix makes every saved output fail to match. A file
    // whose size cannot be read counts as 0.
    StringBuilder b = new StringBuilder("v3");
    foreach (string f in files)
    { long n = 0; try { n = new FileInfo(f).Length; } catch { } b.Append('|').Append(Rel(f).ToLowerInvariant()).Append(':').Append(n); }
    return b.ToString();
  }

  private static string Rel(string f)
  {
    // A path under Dir becomes relative with forward slashes (Dir\sub\a.json gives "sub/a.json").
    // Any other path falls back to its bare file name.
    string root = Dir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
    if (!f.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return Path.GetFileName(f);
    return f.Substring(root.Length).Replace('\\', '/');
  }

  // gotowy wynik z dysku, jesli jego podpis zgadza sie z plikami zrodlowymi
  private static bool TryLoadOut(string sig)
  {
    // Returns false without touching state when there is no saved file or its signature differs.
    // Read or decompression errors propagate to ReloadIfChanged.
    if (!File.Exists(OutFile)) return false;
    byte[] gz = File.ReadAllBytes(OutFile);
    string json;
    using (var g = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress))
    using (var sr = new StreamReader(g, Encoding.UTF8))
    { char[] buf = new char[65536]; int n = sr.ReadBlock(buf, 0, buf.Length); json = new string(buf, 0, n); }
    // Build writes sig right after "v", so the escaped signature followed by a comma must appear
    // verbatim.
    if (json.IndexOf("\"sig\":" + JsonWriter.Str(sig) + ",", StringComparison.Ordinal) < 0) return false;
    Dictionary<string, object> meta = null;
    int mt = json.IndexOf("\"meta\":", StringComparison.Ordinal);
    // Meta is a flat object, so slicing from the character after "meta": (7 characters) up to and
    // including the first '}' gives exactly that object. A parse failure leaves the totals as they
    // were.
    if (mt >= 0) { int e = json.IndexOf('}', mt); if (e > 0) try { meta = Json.ParseObj(json.Substring(mt + 7, e - mt - 6)); } catch { } }
    lock (_lock)
    {
      _gz = gz; _etag = Etag(gz);
      if (meta != null) { Points = Json.GetInt(meta, "points", 0); Visits = Json.GetInt(meta, "visits", 0); FileCount = Json.GetInt(meta, "files", 0); From = (long)Json.GetNum(meta, "from", 0); To = (long)Json.GetNum(meta, "to", 0); }
    }
    // wyniki per plik z `files`
    Dictionary<string, FileStat> st = new Dictionary<string, FileStat>();
    // fi+8 starts at the '[' after "files":, and fe marks where ,"p":[ begins. The slice is
    // therefore exactly the files array, provided both markers fall inside the head.
    int fi = json.IndexOf("\"files\":[", StringComparison.Ordinal), fe = json.IndexOf(",\"p\":[", StringComparison.Ordinal);
    if (fi >= 0 && fe > fi) try
    {
      System.Collections.IEnumerable list = Json.Parse(json.Substring(fi + 8, fe - fi - 8)) as System.Collections.IEnumerable;
      if (list != null)
        foreach (object it in list)
        {
          var d = it as Dictionary<string, object>;
          if (d == null) continue;
          FileStat s = new FileStat();
          s.Name = Json.GetStr(d, "name", ""); s.Format = Json.GetStr(d, "format", ""); s.Size = (long)Json.GetNum(d, "size", 0);
          s.Points = Json.GetInt(d, "points", 0); s.Visits = Json.GetInt(d, "visits", 0); s.From = (long)Json.GetNum(d, "from", 0); s.To = (long)Json.GetNum(d, "to", 0);
          s.Error = Json.GetStr(d, "error", null);
          // Keys are lower-cased, so FilesJson can find a file whatever the case of its name on
          // disk.
          st[s.Name.ToLowerInvariant()] = s;
        }
    }
    catch { }
    _stats = st;
    // Build writes an "error" key only for files that failed, so counting occurrences of that key
    // in the head gives the number of failed files.
    int errFiles = 0; for (int i = json.IndexOf("\"error\":", StringComparison.Ordinal); i >= 0; i = json.IndexOf("\"error\":", i + 1, StringComparison.Ordinal)) errFiles++;
    SetErrors(errFiles, FileCount);
    Logger.Info(L.FU("Google Timeline: wczytany gotowy {0} ({1} punktow, {2} miejsc)", OutName, Points, Visits));
    return true;
  }

  // ======================================= zbieranie i zapis wyniku ======================================= //

  private static void Build(List<string> files, string sig)
  {
    // Each file is parsed into one shared Collector. Per-file numbers come from how much the
    // collector grew, and all cleaning runs once at the end over every file together.
    DateTime t0 = DateTime.Now;
    Collector c = new Collector();
    List<FileStat> stats = new List<FileStat>();
    foreach (string f in files)
    {
      FileStat st = new FileStat() { Name = Rel(f) };
      try { st.Size = new FileInfo(f).Length; } catch { }
      // Counts are taken before FinishPoints, so a file's point count is what it contributed
      // before duplicates and outliers were removed.
      int p0 = c.Pts.Count, v0 = c.Vis.Count;
      // The collector's time span is reset per file, so st.From and st.To cover only this file.
      // They stay 0 when the file yields no timestamps.
      c.MinT = long.MaxValue; c.MaxT = long.MinValue;
      // Points added before a parse error stay in the collector and reach the result. The file is
      // only marked with the error.
      try { st.Format = Parser.ParseFile(f, c); }
      catch (Exception e) { st.Error = e.Message; Logger.Warn("Google Timeline: " + st.Name + ": " + ErrText(e.Message, true)); }
      st.Points = c.Pts.Count - p0; st.Visits = c.Vis.Count - v0;
      if (c.MinT != long.MaxValue) { st.From = c.MinT; st.To = c.MaxT; }
      stats.Add(st);
    }
    Dictionary<string, FileStat> byName = new Dictionary<string, FileStat>();
    foreach (FileStat s in stats) byName[s.Name.ToLowerInvariant()] = s;
    _stats = byName;
    List<long[]> pts = c.FinishPoints();
    List<GVisit> vis = c.FinishVisits();

    JsonWriter jw = new JsonWriter(1 << 20);
    jw.Obj();
    jw.Prop("v", 1); jw.Prop("sig", sig);
    long from = 0, to = 0;
    // Points are time-sorted after FinishPoints, so the first and last give the span. Visits can
    // then widen it, and from == 0 means nothing has set it yet.
    if (pts.Count > 0) { from = pts[0][0]; to = pts[pts.Count - 1][0]; }
    foreach (GVisit v in vis)
    { if (from == 0 || v.From < from) from = v.From; if (v.To > to) to = v.To; }
    jw.ObjProp("meta").Prop("points", pts.Count).Prop("visits", vis.Count).Prop("files", files.Count).Prop("from", from).Prop("to", to).EndObj();

    // wyniki per plik
    jw.ArrProp("files");
    foreach (FileStat s in stats)
    {
      jw.Obj().Prop("name", s.Name).Prop("size", s.Size).Prop("format", s.Format ?? "").Prop("points", s.Points).Prop("visits", s.Visits).Prop("from", s.From).Prop("to", s.To);
      // The key appears only on failed files. TryLoadOut relies on this when it counts failures.
      if (s.Error != null) jw.Prop("error", s.Error);
      jw.EndObj();
    }
    jw.EndArr();

    // Each point is written as three numbers relative to the previous one, the first relative to
    // zero. For example [100,5000000,2000000] then [103,5000010,1999990] become
    // 100,5000000,2000000,3,10,-10. Flags and sequence numbers are not written.
    jw.ArrProp("p"); // [m, lat, lon] jako roznice wzgledem poprzedniego punktu
    long pm = 0, plat = 0, plon = 0;
    // The numbers go straight into the writer's buffer as one flat array, three per point, with
    // commas added by hand.
    StringBuilder sb = jw.Buffer;
    bool first = true;
    foreach (long[] p in pts)
    {
      if (!first) sb.Append(','); first = false;
      sb.Append((p[0] - pm).ToString(CultureInfo.InvariantCulture)).Append(',').Append((p[1] - plat).ToString(CultureInfo.InvariantCulture)).Append(',').Append((p[2] - plon).ToString(CultureInfo.InvariantCulture));
      pm = p[0]; plat = p[1]; plon = p[2];
    }
    jw.EndArr();

    jw.ArrProp("s"); // [from, to, lat, lon, type, name]
    foreach (GVisit v in vis)
      jw.Arr().Val(v.From).Val(v.To).Val(v.Lat).Val(v.Lon).Val(v.Type ?? "").Val(v.Name ?? "").EndArr();
    jw.EndArr();
    jw.EndObj();

    // The document is compressed in memory first, so the swap under _lock is only a reference
    // assignment.
    byte[] gz = Gzip(jw.Buffer.ToString());
    lock (_lock)
    {
      _gz = gz; _etag = Etag(gz);
      Points = pts.Count; Visits = vis.Count; FileCount = files.Count; From = from; To = to;
    }
    int errFiles = 0;
    foreach (FileStat s in stats) if (s.Error != null) errFiles++;
    SetErrors(errFiles, files.Count);
    // The in-memory state is already published, so a disk write failure only logs a warning and
    // the next start will rebuild.
    WriteOut(gz, files.Count);
    Logger.Info(L.FU("Google Timeline: {0} plikow -> {1} punktow, {2} miejsc w {3} ms", files.Count, pts.Count, vis.Count, (int)(DateTime.Now - t0).TotalMilliseconds));
    Logger.Info(L.FU("Google Timeline: odrzucone pozycje spoza trasy: {0} kopii sciezki, {1} masztow, {2} bez kontynuacji, {3} w locie", c.DroppedRawCopies, c.DroppedTowers, c.DroppedTrack, c.DroppedFlights));
  }

  /// <summary>
  /// Nothing is written when there are no source files. Identical bytes are not rewritten. New
  /// bytes go to a ".tmp" file first and are then moved into place, so the old output is replaced
  /// only once the new one is fully on disk.
  /// </summary>
  private static void WriteOut(byte[] gz, int files)
  {
    try
    {
      if (files == 0) return;
      if (File.Exists(OutFile))
      {
        byte[] old = File.ReadAllBytes(OutFile);
        if (Same(old, gz)) return;
      }
      string tmp = OutFile + ".tmp";
      File.WriteAllBytes(tmp, gz);
      if (File.Exists(OutFile)) File.Delete(OutFile);
      File.Move(tmp, OutFile);
    }
    catch (Exception e) { Logger.Warn(L.FU("Google Timeline: nie zapisano {0}: {1}", OutName, e.Message)); }
  }

  /// <summary>
  /// Byte-by-byte comparison. Arrays of different lengths are never equal.
  /// </summary>
  private static bool Same(byte[] a, byte[] b) { if (a.Length != b.Length) return false; for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true; }

  private static byte[] Gzip(string json)
  {
    byte[] raw = Encoding.UTF8.GetBytes(json);
    using (MemoryStream ms = new MemoryStream())
    {
      // leaveOpen keeps ms usable after the gzip stream is disposed. Disposing flushes the final
      // gzip block, so ToArray returns a complete stream.
      using (GZipStream z = new GZipStream(ms, CompressionMode.Compress, true)) z.Write(raw, 0, raw.Length);
      return ms.ToArray();
    }
  }

  private static string Etag(byte[] gz)
  {
    // First 16 hex digits of the MD5 of the gzipped bytes, prefixed with "g" and quoted as an
    // ETag. Identical content always gives the same tag.
    using (MD5 md5 = MD5.Create()) return "\"g" + BitConverter.ToString(md5.ComputeHash(gz)).Replace("-", "").Substring(0, 16) + "\"";
  }

  // ============================== oddanie pliku =================================== //

  public static void Handle(HttpListenerContext ctx)
  {
    byte[] gz; string etag;
    // Both references are read in one lock, so the body always matches the tag sent.
    lock (_lock) { gz = _gz; etag = _etag; }
    // Served before any load succeeds. It has the same shape as a built document, with a fixed
    // tag.
    if (gz == null) { gz = Gzip("{\"v\":1,\"meta\":{\"points\":0,\"visits\":0,\"files\":0,\"from\":0,\"to\":0},\"files\":[],\"p\":[],\"s\":[]}"); etag = "\"g-pusty\""; }
    string inm = ctx.Request.Headers["If-None-Match"];
    // Only an exact match of the whole header string gives 304. A list of tags or a weak tag gets
    // the full body.
    if (inm != null && inm == etag) { ctx.Response.StatusCode = 304; ctx.Response.Headers["ETag"] = etag; ctx.Response.Close(); return; }
    ctx.Response.StatusCode = 200;
    ctx.Response.ContentType = "application/json; charset=utf-8";
    ctx.Response.Headers["ETag"] = etag;
    ctx.Response.Headers["Cache-Control"] = "no-cache";
    // The stored bytes are already gzip, so this header lets the client inflate them while
    // ContentLength64 is the compressed size.
    ctx.Response.Headers["Content-Encoding"] = "gzip";
    ctx.Response.ContentLength64 = gz.Length;                     // gzip wyslany wprost
    ctx.Response.OutputStream.Write(gz, 0, gz.Length);
    ctx.Response.Close();
  }

  // ============================== stan ==================== //

  public static string StatusJson()
  {
    // Same totals as the loaded document plus the reload flag, the error text and the source
    // folder.
    JsonWriter jw = new JsonWriter();
    jw.Obj().Prop("loading", Loading).Prop("points", Points).Prop("visits", Visits).Prop("files", FileCount).Prop("from", From).Prop("to", To)
      .Prop("error", LastError ?? "").Prop("dir", Dir);
    jw.EndObj();
    return jw.Buffer.ToString();
  }

  // pelna sciezka pliku zrodlowego; tylko *.json wewnatrz `Dir`
  private static string SourcePath(string rel)
  {
    // Backslashes become slashes and edge slashes are trimmed. Empty names, anything containing
    // "..", and names not ending in ".json" are rejected before any path is built.
    rel = (rel ?? "").Replace('\\', '/').Trim('/');
    if (rel.Length == 0 || rel.Contains("..") || !rel.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
      throw new InvalidOperationException(L.T("zła nazwa pliku"));
    string p = Path.GetFullPath(Path.Combine(Dir, rel.Replace('/', Path.DirectorySeparatorChar)));
    // The resolved full path must still start with Dir plus a separator. Otherwise it is rejected.
    string root = Path.GetFullPath(Dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    if (!p.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(L.T("zła nazwa pliku"));
    return p;
  }

  // kosz/google/[data_czas] [nazwa.json]
  private static string TrashGoogle { get { return Path.Combine(Cfg.TrashDir, TrashId); } }

  /// <summary>
  /// Moves the file to "yyyy-MM-dd HHmmss name.json" in the trash folder. If that name exists, "(2)
  /// ", "(3) " and so on are inserted after the time until it is free, and the move is recorded
  /// with Trash.AddEntry.
  /// </summary>
  private static void ToTrash(string full)
  {
    Directory.CreateDirectory(TrashGoogle);
    string tag = DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture);
    string dst = Path.Combine(TrashGoogle, tag + " " + Path.GetFileName(full));
    for (int i = 2; File.Exists(dst); i++) dst = Path.Combine(TrashGoogle, tag + " (" + i + ") " + Path.GetFileName(full));
    // The size is read before the move, while the source path still exists.
    long sz = new FileInfo(full).Length;
    File.Move(full, dst);
    Trash.AddEntry(new TrashEntry() { Id = TrashId, Rel = Scanner.MakeRel(full), TrashRel = Scanner.MakeRel(dst), Size = sz, When = DateTime.Now, Mode = "kosz" });
  }

  // pliki w koszu, ktorych nie ma w dzienniku kosza, sa do niego dopisywane
  public static void AdoptTrash()
  {
    // Errors are only logged. Files whose trash-relative path is already in the log are skipped,
    // so repeated calls add nothing twice.
    try
    {
      if (!Directory.Exists(TrashGoogle)) return;
      HashSet<string> known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (TrashEntry e in Trash.Log()) if (!string.IsNullOrEmpty(e.TrashRel)) known.Add(e.TrashRel);
      foreach (string f in Directory.GetFiles(TrashGoogle))
      {
        string rel = Scanner.MakeRel(f);
        if (known.Contains(rel)) continue;
        string n = Path.GetFileName(f);
        string orig = n; DateTime when;
        // yyyy-MM-dd HHmmss [(n) ]NAZWA.json
        if (n.Length > 18 && DateTime.TryParseExact(n.Substring(0, 17), "yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out when))
        { orig = n.Substring(18); if (orig.StartsWith("(")){int k = orig.IndexOf(") "); if (k > 0) orig = orig.Substring(k + 2);} }
        else when = File.GetLastWriteTime(f);
        // Only files that look like JSON sources are recorded. Anything else in the folder is left
        // out of the log.
        if (!orig.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
        Trash.AddEntry(new TrashEntry() { Id = TrashId, Rel = Scanner.MakeRel(Path.Combine(Dir, orig)), TrashRel = rel, Size = new FileInfo(f).Length, When = when, Mode = "kosz" });
        Logger.Info(L.FU("Google Timeline: plik z kosza dopisany do listy kosza: {0}", n));
      }
    }
    catch (Exception e) { Logger.Warn(L.FU("Google Timeline: kosz: {0}", e.Message)); }
  }

  /// Query `name` - nazwa pliku, `replace` - plik do zastapienia.
  public static string Upload(HttpListenerRequest req)
  {
    // Only the last path segment of the name is kept, and characters invalid in file names become
    // '_'. An empty name becomes "Timeline.json".
    string name = (Server.QueryUtf8(req, "name") ?? "").Replace('\\', '/');
    name = name.Substring(name.LastIndexOf('/') + 1);
    if (name.Length == 0) name = "Timeline.json";
    foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
    if (!name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
      throw new InvalidOperationException(L.T("To nie jest plik .json. Eksport z Takeout trzeba najpierw rozpakowac."));
    if (string.Equals(name, OutName, StringComparison.OrdinalIgnoreCase)) name = "Timeline.json";
    string replace = Server.QueryUtf8(req, "replace"); string replacePath = null;
    // replace must name an existing source inside Dir. That file becomes the destination and goes
    // to the trash once the new data proves valid.
    if (!string.IsNullOrEmpty(replace)) { replacePath = SourcePath(replace); if (!File.Exists(replacePath)) throw new InvalidOperationException(L.F("nie ma juz pliku {0} - odswiez liste", replace)); }
    Directory.CreateDirectory(Dir);
    string dest = replacePath ?? Path.Combine(Dir, name);
    // ta sama nazwa: nowy plik obok ('nazwa 2017-07-02 151020.json'), stary zostaje
    if (replacePath == null && File.Exists(dest))
      dest = Path.Combine(Dir, Path.GetFileNameWithoutExtension(name) + " " + DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture) + ".json");
    // The body is first written to "<dest>.czesc" beside the destination. It does not match
    // "*.json", so a reload running meanwhile ignores it.
    string part = Path.Combine(Path.GetDirectoryName(dest), Path.GetFileName(dest) + ".czesc");
    long size = 0;
    using (FileStream fs = new FileStream(part, FileMode.Create, FileAccess.Write))
    {
      byte[] buf = new byte[1 << 16]; int n;
      while ((n = req.InputStream.Read(buf, 0, buf.Length)) > 0) { fs.Write(buf, 0, n); size += n; }
    }
    // An empty body deletes the partial file and fails before any parsing.
    if (size == 0) { File.Delete(part); throw new InvalidOperationException(L.T("pusty plik")); }
    string format; Collector col;
    try
    {
      // A full parse into a throwaway collector checks the file. A file that parses but yields no
      // points and no visits is rejected as well.
      col = new Collector(); format = Parser.ParseFile(part, col);
      if (col.Pts.Count == 0 && col.Vis.Count == 0) format = null;
    }
    catch (Exception e) { File.Delete(part); throw new InvalidOperationException(L.F("to nie wyglada na eksport osi czasu Google ({0})", ErrText(e.Message))); }
    if (format == null) { File.Delete(part); throw new InvalidOperationException(L.T("w pliku nie ma zadnych punktow ani miejsc osi czasu Google")); }
    // The old file is moved away only after validation passed, so a rejected upload never touches
    // it. The partial file then takes the freed name.
    if (replacePath != null) ToTrash(replacePath);
    File.Move(part, dest);
    string rel = Rel(dest);
    Logger.Info(replacePath != null
      ? L.FU("Google Timeline: zastapiony plik {0} ({1} B, {2}) - poprzedni w trash/google", rel, size, format)
      : L.FU("Google Timeline: dodany plik {0} ({1} B, {2})", rel, size, format));
    // Waits for the rebuild, so the caller's next request already sees the new data.
    ReloadIfChanged(true);
    return rel;
  }

  /// <summary>
  /// The path is checked by SourcePath and the file moved to the trash. Removing the last source
  /// also deletes the saved output, since WriteOut skips writing when there are no files. The
  /// reload then builds an empty document.
  /// </summary>
  public static void Delete(string rel)
  {
    string p = SourcePath(rel);
    if (!File.Exists(p)) throw new InvalidOperationException(L.F("nie ma juz pliku {0}", rel));
    ToTrash(p);
    Logger.Info(L.FU("Google Timeline: usuniety plik {0} (w trash/google)", Rel(p)));
    if (SourceFiles().Count == 0) { try { if (File.Exists(OutFile)) File.Delete(OutFile); } catch (Exception e) { Logger.Warn("Google Timeline: " + e.Message); } }
    ReloadIfChanged(true);
  }

  public static string FilesJson()
  {
    // One read of the current dictionary reference, so a concurrent reload cannot change it during
    // the loop.
    Dictionary<string, FileStat> stats = _stats;
    JsonWriter jw = new JsonWriter();
    jw.Obj().Prop("loading", Loading).Prop("error", LastError ?? "").Prop("dir", Dir).Prop("points", Points).Prop("visits", Visits).Prop("from", From).Prop("to", To);
    jw.ArrProp("files");
    // The list comes from the folder as it is now, not from the last build. Files added since then
    // appear without parse results.
    foreach (string f in SourceFiles())
    {
      string rel = Rel(f);
      FileInfo fi = new FileInfo(f);
      FileStat st; stats.TryGetValue(rel.ToLowerInvariant(), out st);
      jw.Obj().Prop("name", rel).Prop("size", fi.Exists ? fi.Length : 0L).Prop("modified", fi.Exists ? fi.LastWriteTime.ToString("s", CultureInfo.InvariantCulture) : "");
      // Parse results are shown only when the file's size still equals the size recorded at build.
      // Otherwise they would describe older content.
      if (st != null && fi.Exists && st.Size == fi.Length)
      { jw.Prop("format", st.Format ?? "").Prop("points", st.Points).Prop("visits", st.Visits).Prop("from", st.From).Prop("to", st.To); if (st.Error != null) jw.Prop("error", ErrText(st.Error)); }
      jw.EndObj();
    }
    jw.EndArr();
    jw.EndObj();
    return jw.Buffer.ToString();
  }

  // ==================================== czas Google ========= //

  // `2017-07-02T15:09:18.000+02:00` lub `2023-02-24T19:40:30.000Z`; bez przesuniecia czas jest traktowany jako UTC
  public static long Minutes(string iso)
  {
    // At least "YYYY-MM-DDThh:mm" (16 characters) is required. Callers treat the return value 0 as
    // "no time".
    if (string.IsNullOrEmpty(iso) || iso.Length < 16) return 0;

    int Y, M, D, h = 0, m = 0, s = 0;
    if (!Int(iso, 0, 4, out Y) || iso[4] != '-' || !Int(iso, 5, 2, out M) || iso[7] != '-' || !Int(iso, 8, 2, out D)
      || (iso[10] != 'T' && iso[10] != ' ') || !Int(iso, 11, 2, out h) || iso[13] != ':' || !Int(iso, 14, 2, out m))
      return 0;
    // Seconds are optional. They only affect rounding, because the final cast drops partial
    // minutes.
    if (iso.Length >= 19 && iso[16] == ':') Int(iso, 17, 2, out s);
    DateTime t;
    // Out-of-range fields such as month 13 make the constructor throw, which also yields 0.
    try { t = new DateTime(Y, M, D, h, m, s); } catch { return 0; }

    // Skips the seconds and fraction after the minutes. If the next character is '+' or '-', the
    // string carries an offset and its clock reading is kept as it is; the offset is not applied.
    // A 'Z' or nothing is treated as UTC and converted to the machine's zone, so both forms end as
    // local clock minutes.
    int i = 16; while (i < iso.Length && (char.IsDigit(iso[i]) || iso[i] == ':' || iso[i] == '.')) i++;
    bool hasOffset = i < iso.Length && (iso[i] == '+' || iso[i] == '-');
    if (!hasOffset) t = UtcToLocal(t);

    return (long)(t - Epoch2000).TotalMinutes;
  }

  public static long FromUnixMs(double ms)
  {
    // Zero or a negative value means missing and gives 0. Otherwise the Unix time is read as UTC
    // and converted to local clock minutes like Minutes does.
    if (ms <= 0) return 0;
    DateTime t = new DateTime(1970, 1, 1).AddMilliseconds(ms);
    return (long)(UtcToLocal(t) - Epoch2000).TotalMinutes;
  }

  private static DateTime UtcToLocal(DateTime utc)
  {
    // If conversion fails, the UTC value is used unchanged rather than losing the point.
    try { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), TimeZoneInfo.Local); }
    catch { return utc; }
  }

  /// <summary>
  /// Reads exactly len ASCII digits starting at at. It is false when the string is too short or any
  /// character is not a digit.
  /// </summary>
  private static bool Int(string s, int at, int len, out int v)
  {
    v = 0;
    if (at + len > s.Length) return false;
    for (int i = at; i < at + len; i++) { char c = s[i]; if (c < '0' || c > '9') return false; v = v * 10 + (c - '0'); }
    return true;
  }

  /// <summary>
  /// Accepts forms like "50.06°, 19.94°" or "geo:50.06,19.94;u=10". It drops a "geo:" prefix and
  /// degree signs, splits at the first comma, and cuts the second part at ';'. No range check
  /// happens here; the Collector rejects out-of-range values.
  /// </summary>
  public static bool LatLng(string s, out double lat, out double lon)
  {
    lat = lon = double.NaN;
    if (string.IsNullOrEmpty(s)) return false;
    string t = s.Trim();
    if (t.StartsWith("geo:", StringComparison.OrdinalIgnoreCase)) t = t.Substring(4);
    t = t.Replace("°", "");
    int i = t.IndexOf(',');
    if (i < 0) return false;
    string a = t.Substring(0, i).Trim();
    string b = t.Substring(i + 1).Trim();
    int j = b.IndexOf(';');
    if (j >= 0) b = b.Substring(0, j);
    return double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
        && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out lon);
  }

  // ==================================== typy ========= //

  private class FileStat
  {
    /// <summary>
    /// Relative name as returned by Rel, also used lower-cased as the key in _stats.
    /// </summary>
    public string Name;
    public string Format;
    /// <summary>
    /// Size at parse time, which FilesJson compares with the current size.
    /// </summary>
    public long Size;
    public int Points;
    public int Visits;
    /// <summary>
    /// Minutes from Epoch2000 of the file's earliest and latest timestamps; both 0 when none was
    /// found.
    /// </summary>
    public long From;
    public long To;
    /// <summary>
    /// Parse exception message, or null when the file parsed.
    /// </summary>
    public string Error;
  }

  public class GVisit
  {
    public long From;
    public long To;
    /// <summary>
    /// Coordinates in degrees times 100000, rounded like the point arrays.
    /// </summary>
    public long Lat;
    public long Lon;
    public string Type;
    public string Name;
  }

  // punkty: [minuty, lat*1e5, lon*1e5, flagi, kolejny numer]
  public class Collector
  {
    /// <summary>
    /// Flag bits in slot 3 of a point. FVisit marks visit ends, FTrusted raw fixes accurate to
    /// TrustedM metres, FPath points from paths and segment ends, and FDrop marks points that Keep
    /// removes.
    /// </summary>
    public const long FVisit = 1;
    public const long FTrusted = 2;
    public const long FPath = 4;
    private const long FDrop = 64;
    /// <summary>
    /// Distances are in metres, times in minutes and speeds in km/h. Each constant is a threshold
    /// used by one of the cleaning stages in FinishPoints.
    /// </summary>
    public const double TrustedM = 50;
    public const double RawMaxM = 200;
    public const int RawCopyMin = 2;
    public const int TowerRep = 3;
    public const int TowerWinMin = 180;
    public const double TowerJumpM = 1000;
    public const double StayM = 150;
    public const double RouteFactor = 1.3;
    public const double RouteSlackM = 250;
    public const double FlyKmh = 250;
    public const double EndKmh = 120;
    public const int HorizonPts = 6;
    public const int HorizonMin = 45;
    public const int GapMin = 180;

    /// <summary>
    /// Points in insertion order until FinishPoints sorts, merges and filters them.
    /// </summary>
    public List<long[]> Pts = new List<long[]>();
    public List<GVisit> Vis = new List<GVisit>();
    /// <summary>
    /// Time span of points added since the last reset. Build resets it before each file.
    /// </summary>
    public long MinT = long.MaxValue;
    public long MaxT = long.MinValue;
    public int DroppedRawCopies;
    public int DroppedTowers;
    public int DroppedTrack;
    public int DroppedFlights;
    /// <summary>
    /// Running counter stored in slot 4 of each point. Sorts use it as the tie-breaker that keeps
    /// insertion order.
    /// </summary>
    private long _seq;

    private void Span(long t) { if (t < MinT) MinT = t; if (t > MaxT) MaxT = t; }

    public void Point(long t, double lat, double lon) { Point(t, lat, lon, 0); }
    public void Point(long t, double lat, double lon, long flags)
    {
      // A time of 0 (unparsed) or below, NaN, out-of-range coordinates and (0,0) are all silently
      // ignored.
      if (t <= 0 || !ValidLL(lat, lon)) return;
      // Coordinates are stored as rounded integers of degrees times 100000, so equal positions
      // compare exactly.
      Pts.Add(new long[] { t, (long)Math.Round(lat * 100000), (long)Math.Round(lon * 100000), flags, ++_seq });
      Span(t);
    }

    public void RawPoint(long t, double lat, double lon, double accuracyM)
    {
      // Accuracy 30 gives a trusted point, 120 an ordinary one, and 250 is dropped. Missing
      // accuracy (0) is kept, but never trusted.
      if (accuracyM > RawMaxM) return;
      Point(t, lat, lon, accuracyM > 0 && accuracyM <= TrustedM ? FTrusted : 0);
    }

    public void Visit(long from, long to, double lat, double lon, string type, string name)
    {
      // Invalid visits are ignored. Valid ones also add a point at both ends, so the track passes
      // through the place.
      if (from <= 0 || to < from || !ValidLL(lat, lon)) return;
      GVisit v = new GVisit();
      v.From = from; v.To = to;
      v.Lat = (long)Math.Round(lat * 100000); v.Lon = (long)Math.Round(lon * 100000);
      v.Type = type; v.Name = name;
      Vis.Add(v);
      Point(from, lat, lon, FVisit);
      Point(to, lat, lon, FVisit);
    }

    private static bool ValidLL(double lat, double lon)
    {
      // (0,0) is rejected as a position that was not set.
      return !double.IsNaN(lat) && !double.IsNaN(lon) && lat >= -90 && lat <= 90 && lon >= -180 && lon <= 180 && (lat != 0 || lon != 0);
    }

    public List<long[]> FinishPoints()
    {
      // Sorting by time, then position, then sequence puts identical time and position next to
      // each other for the merge below.
      Pts.Sort((a, b) =>
      {
        int n = a[0].CompareTo(b[0]); if (n != 0) return n;
        n = a[1].CompareTo(b[1]); if (n != 0) return n;
        n = a[2].CompareTo(b[2]);
        return n != 0 ? n : a[4].CompareTo(b[4]);
      });
      // te same czas i pozycja: jeden punkt z polaczonymi flagami
      List<long[]> u = new List<long[]>(Pts.Count);
      foreach (long[] p in Pts)
      {
        long[] last = u.Count > 0 ? u[u.Count - 1] : null;
        // Duplicates are folded into the earliest inserted copy, which keeps all of their flags.
        if (last != null && p[0] == last[0] && p[1] == last[1] && p[2] == last[2]) last[3] |= p[3];
        else u.Add(p);
      }
      // The sort is back by time then sequence, so points within one minute return to insertion
      // order.
      u.Sort((a, b) => { int n = a[0].CompareTo(b[0]); return n != 0 ? n : a[4].CompareTo(b[4]); });
      // Each stage works on the previous stage's output: copies of accurate fixes first, then
      // same-minute ordering, repeated distant positions, points not consistent with their
      // neighbours, and isolated high-speed hops.
      u = DropRawCopies(u);
      Reorder(u);
      u = DropTowers(u);
      u = Track(u);
      u = DropFlights(u);

      // przerzedzenie: blisko (<100 m) i krotko (<60 min) po poprzednim, chyba ze dalej jest skok
      List<long[]> r = new List<long[]>(u.Count / 2 + 16);
      long[] prev = null;
      for (int i = 0; i < u.Count; i++)
      {
        long[] p = u[i];
        if (prev != null)
        {
          // A point is dropped when it is under 100 m and under 60 minutes after the last kept
          // point, unless the following point is 100 m or more away. A point just before a move is
          // kept, so the move starts from where it left.
          bool jumpNext = i + 1 < u.Count && DistM(p, u[i + 1]) >= 100;
          if (DistM(prev, p) < 100 && p[0] - prev[0] < 60 && !jumpNext) continue;
        }
        r.Add(p);
        prev = p;
      }
      return r;
    }

    /// <summary>
    /// True when p has any bit of f set in its flags.
    /// </summary>
    private static bool Has(long[] p, long f) { return (p[3] & f) != 0; }

    /// <summary>
    /// Returns a new list of the points without FDrop, in the same order.
    /// </summary>
    private static List<long[]> Keep(List<long[]> pts)
    {
      List<long[]> r = new List<long[]>(pts.Count);
      foreach (long[] p in pts) if (!Has(p, FDrop)) r.Add(p);
      return r;
    }

    /// <summary>
    /// Metres per minute times 0.06 gives km/h. For example 5000 m in 10 minutes gives 30 km/h. A
    /// time difference of 0 or less counts as one minute.
    /// </summary>
    private static double Kmh(long[] a, long[] b) { return DistM(a, b) / Math.Max(1L, b[0] - a[0]) * 0.06; }

    // punkty sciezki lezace czasowo przy dokladnych pomiarach sa ich kopiami
    private List<long[]> DropRawCopies(List<long[]> pts)
    {
      // Input is time-sorted, so the trusted times are ascending and can be binary searched.
      List<long> trusted = new List<long>();
      foreach (long[] p in pts) if (Has(p, FTrusted)) trusted.Add(p[0]);
      if (trusted.Count == 0) return pts;
      foreach (long[] p in pts)
      {
        // Only plain path points are candidates. Visit ends and trusted fixes are never dropped
        // here.
        if (!Has(p, FPath) || Has(p, FVisit | FTrusted)) continue;
        // Finds the first trusted time at or after p-2. If it is no later than p+2, a trusted fix
        // lies within 2 minutes. For example a trusted point at 100 and a path point at 101 give
        // search 99, find 100, and 100 ≤ 103 drops the path point.
        int i = trusted.BinarySearch(p[0] - RawCopyMin);
        if (i < 0) i = ~i;
        else while (i > 0 && trusted[i - 1] == p[0] - RawCopyMin) i--;
        if (i < trusted.Count && trusted[i] <= p[0] + RawCopyMin) { p[3] |= FDrop; DroppedRawCopies++; }
      }
      return Keep(pts);
    }

    // punkty z ta sama minuta: wg odleglosci od poprzedniego punktu
    private static void Reorder(List<long[]> pts)
    {
      // Points sharing a minute after the first are sorted by distance from the point just before
      // the group, nearest first, with sequence as tie-breaker. A group at index 0 has no
      // predecessor and stays as it is.
      for (int i = 0, j; i < pts.Count; i = j)
      {
        j = i + 1;
        while (j < pts.Count && pts[j][0] == pts[i][0]) j++;
        if (j - i > 1 && i > 0)
        {
          long[] prev = pts[i - 1];
          List<long[]> g = pts.GetRange(i, j - i);
          g.Sort((a, b) => { int n = DistM(prev, a).CompareTo(DistM(prev, b)); return n != 0 ? n : a[4].CompareTo(b[4]); });
          for (int k = 0; k < g.Count; k++) pts[i + k] = g[k];
        }
      }
    }

    // maszty: ta sama pozycja powtarzana jako odlegly skok tam i z powrotem
    private List<long[]> DropTowers(List<long[]> pts)
    {
      List<int> start = new List<int>();
      List<int> end = new List<int>();
      for (int i = 0; i < pts.Count; i++)
      {
        // Groups consecutive points at exactly the same position into runs, recording the first
        // and last index of each run.
        int j = i;
        while (j + 1 < pts.Count && pts[j + 1][1] == pts[i][1] && pts[j + 1][2] == pts[i][2]) j++;
        start.Add(i); end.Add(j);
        i = j;
      }
      Dictionary<long, List<int>> byPos = new Dictionary<long, List<int>>();
      for (int r = 0; r < start.Count; r++)
      {
        long[] p = pts[start[r]];
        // Trusted runs are never considered, so accurate fixes cannot be removed here.
        if (Has(p, FTrusted)) continue;
        // A run counts as a jump when it lies more than 1000 m from the end of the run before and
        // from the start of the run after. The first and last runs never qualify.
        bool jump = r > 0 && r + 1 < start.Count && DistM(pts[end[r - 1]], p) > TowerJumpM && DistM(p, pts[start[r + 1]]) > TowerJumpM;
        // Packs the position into one key. Latitude is shifted by 9,000,000 (90 degrees) to be
        // non-negative, and the multiplier 40,000,000 exceeds the whole shifted longitude range of
        // 36,000,000, so different positions never collide.
        long key = (p[1] + 9000000L) * 40000000L + (p[2] + 18000000L);
        List<int> runs;
        if (!byPos.TryGetValue(key, out runs)) { runs = new List<int>(); byPos[key] = runs; }
        // Non-jump runs are stored complemented, which is always negative even for run 0, so they
        // break a sequence below.
        runs.Add(jump ? r : ~r);
      }
      foreach (List<int> runs in byPos.Values)
      {
        // Runs at one position are in time order. A non-jump run, or a gap of more than 180
        // minutes between run starts, resets the sequence. Once three jump runs are in a row, each
        // run in the sequence is dropped, and so is every further run that extends it.
        if (runs.Count < TowerRep) continue;
        List<int> seq = new List<int>();
        foreach (int r in runs)
        {
          if (r < 0) { seq.Clear(); continue; }
          if (seq.Count > 0 && pts[start[r]][0] - pts[start[seq[seq.Count - 1]]][0] > TowerWinMin) seq.Clear();
          seq.Add(r);
          if (seq.Count >= TowerRep)
            foreach (int q in seq)
              for (int k = start[q]; k <= end[q]; k++)
                if (!Has(pts[k], FDrop)) { pts[k][3] |= FDrop; DroppedTowers++; }
        }
      }
      return Keep(pts);
    }

    /// <summary>
    /// True when the next two non-visit points both stay within 150 m and 45 minutes of point i.
    /// The first later point failing either test gives false.
    /// </summary>
    private static bool StaysAt(List<long[]> pts, int i)
    {
      long[] p = pts[i];
      int n = 0;
      for (int j = i + 1; j < pts.Count; j++)
      {
        if (Has(pts[j], FVisit)) continue;
        if (pts[j][0] - p[0] > HorizonMin || DistM(p, pts[j]) > StayM) return false;
        if (++n >= 2) return true;
      }
      return false;
    }

    /// <summary>
    /// Looks at up to HorizonPts non-visit points within HorizonMin after i and returns, in time
    /// order, at most max of them that are more than StayM away.
    /// </summary>
    private static List<int> Movers(List<long[]> pts, int i, int max)
    {
      long[] p = pts[i];
      List<int> r = new List<int>();
      for (int n = 0, j = i + 1; j < pts.Count && pts[j][0] - p[0] <= HorizonMin && n < HorizonPts; j++)
      {
        if (Has(pts[j], FVisit)) continue;
        n++;
        if (DistM(p, pts[j]) > StayM)
        {
          r.Add(j);
          if (r.Count >= max) break;
        }
      }
      return r;
    }

    /// <summary>
    /// Accepts b as on the way from a to c if the detour stays within 1.3 times the direct distance
    /// plus 250 m. For example, with a to c at 1000 m, a-b plus b-c may reach 1550 m.
    /// </summary>
    private static bool OnRoute(long[] a, long[] b, long[] c)
    {
      return DistM(a, b) + DistM(b, c) <= RouteFactor * DistM(a, c) + RouteSlackM;
    }

    /// <summary>
    /// A point supports itself when it is the start of a stay. It also does when one of its next
    /// movers is reachable below FlyKmh and that mover either stays or is followed by a mover on
    /// route from i.
    /// </summary>
    private static bool SelfConsistent(List<long[]> pts, int i)
    {
      if (StaysAt(pts, i)) return true;
      foreach (int a in Movers(pts, i, 3))
      {
        if (Kmh(pts[i], pts[a]) > FlyKmh) continue;
        if (StaysAt(pts, a)) return true;
        foreach (int b in Movers(pts, a, 2))
          if (OnRoute(pts[i], pts[a], pts[b])) return true;
      }
      return false;
    }

    /// <summary>
    /// Greedy filter that compares each point with the last accepted one. A point within StayM is
    /// kept. After a jump faster than FlyKmh or a gap over GapMin it must be self-consistent.
    /// Otherwise it is kept if it starts a stay, lies on route to one of its next movers, or, with
    /// no movers ahead, was reached at EndKmh or less.
    /// </summary>
    private List<long[]> Track(List<long[]> pts)
    {
      List<long[]> r = new List<long[]>(pts.Count);
      for (int i = 0; i < pts.Count; i++)
      {
        long[] p = pts[i];
        bool ok;
        // With nothing accepted yet there is no reference point, so the first point must support
        // itself. A lone final point is kept.
        if (r.Count == 0) ok = i == pts.Count - 1 || SelfConsistent(pts, i);
        else
        {
          long[] last = r[r.Count - 1];
          if (DistM(last, p) <= StayM) ok = true;
          else if (Kmh(last, p) > FlyKmh || p[0] - last[0] > GapMin) ok = SelfConsistent(pts, i);
          else if (StaysAt(pts, i)) ok = true;
          else
          {
            List<int> next = Movers(pts, i, 3);
            ok = next.Count == 0 && Kmh(last, p) <= EndKmh;
            foreach (int j in next)
              if (OnRoute(last, p, pts[j])) { ok = true; break; }
          }
        }
        if (ok) r.Add(p); else DroppedTrack++;
      }
      return r;
    }

    private List<long[]> DropFlights(List<long[]> pts)
    {
      List<long[]> r = new List<long[]>(pts.Count);
      for (int i = 0; i < pts.Count; i++)
      {
        // Neighbours come from the input list, so the first and last points are always kept. A
        // point is dropped only when both the speed in and the speed out exceed FlyKmh.
        if (i > 0 && i + 1 < pts.Count && Kmh(pts[i - 1], pts[i]) > FlyKmh && Kmh(pts[i], pts[i + 1]) > FlyKmh) DroppedFlights++;
        else r.Add(pts[i]);
      }
      return r;
    }

    public List<GVisit> FinishVisits()
    {
      // After sorting by start then end, duplicates with equal times lie next to each other.
      Vis.Sort((a, b) => { int n = a.From.CompareTo(b.From); return n != 0 ? n : a.To.CompareTo(b.To); });
      List<GVisit> r = new List<GVisit>();
      foreach (GVisit v in Vis)
      {
        GVisit last = r.Count > 0 ? r[r.Count - 1] : null;
        // A visit with the same start and end and a position within 50 units (about half a
        // millimetre of a degree in each axis) of the last kept one is merged into it. The kept
        // copy takes the name from the other if it had none.
        if (last != null && last.From == v.From && last.To == v.To && Math.Abs(last.Lat - v.Lat) < 50 && Math.Abs(last.Lon - v.Lon) < 50)
        { if (string.IsNullOrEmpty(last.Name)) last.Name = v.Name; }
        else r.Add(v);
      }
      return r;
    }

    // odleglosc po kole wielkim w metrach
    private static double DistM(long[] a, long[] b)
    {
      const double rad = Math.PI / 180, e5 = 1e-5;
      double la1 = a[1] * e5 * rad, la2 = b[1] * e5 * rad;
      double dla = la2 - la1, dlo = (b[2] - a[2]) * e5 * rad;
      double h = Math.Sin(dla / 2) * Math.Sin(dla / 2) + Math.Cos(la1) * Math.Cos(la2) * Math.Sin(dlo / 2) * Math.Sin(dlo / 2);
      // Haversine formula; 12742000 m is twice the mean Earth radius of 6371 km. Min(1, ...) keeps
      // rounding from pushing the argument of Asin above 1.
      return 12742000 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }
  }

  // ==================================== odczyt plikow Google ========= //

  public static class Parser
  {
    public static string ParseFile(string path, Collector c)
    {
      // Read-write sharing lets a file that another process still holds open be read. The reader
      // detects a byte order mark, falling back to UTF-8.
      using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan))
      using (StreamReader sr = new StreamReader(fs, Encoding.UTF8, true, 65536))
      { Reader r = new Reader(sr, c); r.Run(); return r.Format; }
    }

    /// <summary>
    /// Streaming JSON reader. It materialises one element of a known top-level array at a time,
    /// passes it to the collector, and skips everything else without building objects.
    /// </summary>
    private class Reader
    {
      private readonly TextReader _r;
      private readonly Collector _c;
      private readonly char[] _buf = new char[1 << 16];
      private readonly StringBuilder _sb = new StringBuilder();
      private int _pos, _len;
      public string Format;

      public Reader(TextReader r, Collector c) { _r = r; _c = c; }

      /// <summary>
      /// Refills the 64K buffer when it is used up. It returns -1 at end of input and leaves _len
      /// at 0, so further calls keep returning -1.
      /// </summary>
      private int Peek()
      {
        if (_pos >= _len)
        {
          _len = _r.Read(_buf, 0, _buf.Length); _pos = 0;
          if (_len <= 0) { _len = 0; return -1; }
        }
        return _buf[_pos];
      }

      private int Next() { int ch = Peek(); if (ch >= 0) _pos++; return ch; }

      private void Ws()
      {
        for (;;) { int ch = Peek(); if (ch != ' ' && ch != '\t' && ch != '\r' && ch != '\n') break; _pos++; }
      }

      /// <summary>
      /// Skips whitespace and then needs exactly ch. The error text names the character found or
      /// end of file.
      /// </summary>
      private void Expect(char ch)
      {
        Ws();
        int g = Next();
        if (g != ch) throw new FormatException("niepoprawny JSON: oczekiwano '" + ch + "', jest " + (g < 0 ? "koniec pliku" : "'" + (char)g + "'"));
      }

      /// <summary>
      /// A top-level array is taken as format "iOS", and each element is read like a semantic
      /// segment. For a top-level object, the array values of the four known keys are streamed and
      /// any other value is skipped. Format comes from the first known key found.
      /// </summary>
      public void Run()
      {
        Ws();
        int first = Peek();
        if (first == '[') { Format = "iOS"; StreamArray(""); return; }
        if (first != '{') throw new FormatException("to nie jest plik JSON");
        _pos++; Ws();
        if (Peek() == '}') { _pos++; return; }
        for (;;)
        {
          Ws(); string key = ReadString();
          Expect(':'); Ws();
          if (Peek() == '[' && (key == "semanticSegments" || key == "rawSignals" || key == "locations" || key == "timelineObjects"))
          {
            if (Format == null) Format = key == "locations" ? "Takeout Records" : (key == "timelineObjects" ? "Takeout Semantic" : "Android");
            StreamArray(key);
          }
          else Skip();
          Ws();
          int ch = Next();
          if (ch == ',') continue;
          if (ch == '}') return;
          throw new FormatException("niepoprawny JSON (obiekt glowny)");
        }
      }

      // tablica czytana element po elemencie
      private void StreamArray(string key)
      {
        // A failure while handling a single element is swallowed, so one odd element does not lose
        // the rest of the file. JSON syntax errors still end the parse.
        Expect('[');
        Ws();
        if (Peek() == ']') { _pos++; return; }
        for (;;)
        {
          object o = Value();
          var d = o as Dictionary<string, object>;
          if (d != null) { try { Element(key, d); } catch { } }
          Ws();
          int ch = Next();
          if (ch == ',') continue;
          if (ch == ']') return;
          throw new FormatException("niepoprawny JSON (tablica " + key + ")");
        }
      }

      private object Value()
      {
        Ws();
        int ch = Peek();
        // Objects become dictionaries, in which a repeated key keeps its last value. Arrays become
        // lists of values.
        if (ch == '{') { _pos++; var d = new Dictionary<string, object>(); Ws(); if (Peek() == '}') { _pos++; return d; } for (;;) { Ws(); string k = ReadString(); Expect(':'); d[k] = Value(); Ws(); int g = Next(); if (g == ',') continue; if (g == '}') return d; throw new FormatException("niepoprawny JSON (obiekt)"); } }
        if (ch == '[') { _pos++; var l = new List<object>(); Ws(); if (Peek() == ']') { _pos++; return l; } for (;;) { l.Add(Value()); Ws(); int g = Next(); if (g == ',') continue; if (g == ']') return l; throw new FormatException("niepoprawny JSON (tablica)"); } }
        if (ch == '"') return ReadString();
        return ReadLiteral();
      }

      /// <summary>
      /// Skips one value of any kind without building it. Strings inside are read whole, so
      /// brackets within them do not change the depth.
      /// </summary>
      private void Skip()
      {
        Ws();
        int ch = Peek();
        if (ch == '"') { ReadString(); return; }
        if (ch != '{' && ch != '[') { ReadLiteral(); return; }
        int depth = 0;
        for (;;)
        {
          int g = Next();
          if (g < 0) throw new FormatException("niepoprawny JSON: urwany plik");
          // Steps back so ReadString sees the opening quote again. The character was just read
          // from the current buffer, so stepping back is always within it.
          if (g == '"') { _pos--; ReadString(); continue; }
          if (g == '{' || g == '[') depth++; else if (g == '}' || g == ']') { if (--depth == 0) break; }
        }
      }

      private string ReadString()
      {
        Ws();
        if (Next() != '"') throw new FormatException("niepoprawny JSON: oczekiwano napisu");
        _sb.Length = 0;
        for (;;)
        {
          int ch = Next();
          if (ch < 0) throw new FormatException("niepoprawny JSON: urwany napis");
          if (ch == '"') return _sb.ToString();
          if (ch != '\\') { _sb.Append((char)ch); continue; }
          int e = Next();
          switch (e)
          {
            case 'n': _sb.Append('\n'); break;       case 't': _sb.Append('\t'); break;
            case 'r': _sb.Append('\r'); break;       case 'b': _sb.Append('\b'); break;
            case 'f': _sb.Append('\f'); break;
            case 'u':
            {
              int code = 0;
              for (int i = 0; i < 4; i++) { int h = Next(); int d = h >= '0' && h <= '9' ? h - '0' : (h >= 'a' && h <= 'f' ? h - 'a' + 10 : (h >= 'A' && h <= 'F' ? h - 'A' + 10 : -1)); if (d < 0) throw new FormatException("niepoprawny JSON: \\u"); code = code * 16 + d; }
              _sb.Append((char)code); break;
            }
            default:
              if (e < 0) throw new FormatException("niepoprawny JSON: urwany napis");
              _sb.Append((char)e); break;
          }
        }
      }

      /// <summary>
      /// Reads up to the next delimiter or whitespace. Numbers become double, and anything else
      /// that is not true, false or null fails with the first 20 characters shown.
      /// </summary>
      private object ReadLiteral()
      {
        _sb.Length = 0;
        for (;;)
        {
          int ch = Peek();
          if (ch < 0 || ch == ',' || ch == '}' || ch == ']' || ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n') break;
          _sb.Append((char)ch); _pos++;
        }
        string s = _sb.ToString();
        if (s == "true") return true;
        if (s == "false") return false;
        if (s == "null") return null;
        double d;
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
        throw new FormatException("niepoprawny JSON: '" + (s.Length > 20 ? s.Substring(0, 20) : s) + "'");
      }

      private void Element(string key, Dictionary<string, object> d)
      {
        // An empty key is the top-level array of the "iOS" form, which is read with the same rules
        // as semantic segments.
        if (key == "semanticSegments" || key == "") { Segment(d); return; }
        if (key == "rawSignals") { RawSignal(d); return; }
        if (key == "locations") { Record(d); return; }
        if (key == "timelineObjects") TimelineObject(d);
      }

      // element tablicy 'semanticSegments'
      private void Segment(Dictionary<string, object> d)
      {
        // Both times are 0 when missing or unparsed. Points and visits that depend on them are
        // then dropped by the Collector.
        long from = GoogleTimeline.Minutes(Str(d, "startTime")), to = GoogleTimeline.Minutes(Str(d, "endTime"));
        var path = d.ContainsKey("timelinePath") ? d["timelinePath"] as List<object> : null;
        if (path != null)
        {
          foreach (object o in path)
          {
            var p = o as Dictionary<string, object>;
            if (p == null) continue;
            double lat, lon;
            if (!GoogleTimeline.LatLng(Str(p, "point"), out lat, out lon)) continue;
            long t = GoogleTimeline.Minutes(Str(p, "time"));
            if (t == 0 && from > 0)
            {
              double off;
              // When a path point has no time of its own, its offset is added to the segment
              // start. For example, start 1000 and offset "12.6" give 1013.
              if (double.TryParse(Str(p, "durationMinutesOffsetFromStartTime"), NumberStyles.Float, CultureInfo.InvariantCulture, out off)) t = from + (long)Math.Round(off);
            }
            if (t > 0) _c.Point(t, lat, lon, Collector.FPath);
          }
        }

        Dictionary<string, object> visit = Obj(d, "visit");
        if (visit != null)
        {
          string lvl = Str(visit, "hierarchyLevel");
          // A visit of any level other than 0 ends the whole element, so any activity in the same
          // element is not read either.
          if (lvl.Length > 0 && lvl != "0") return;
          Dictionary<string, object> top = Obj(visit, "topCandidate");
          if (top == null) return;
          string ll = Str(top, "placeLocation");
          // The place may be a plain "lat,lng" string or an object holding it under latLng. Str on
          // a missing object gives "", which LatLng rejects.
          if (ll.Length == 0) ll = Str(Obj(top, "placeLocation"), "latLng");
          double lat0, lon0;
          if (!GoogleTimeline.LatLng(ll, out lat0, out lon0)) return;
          _c.Visit(from, to, lat0, lon0, Str(top, "semanticType"), "");
        }

        Dictionary<string, object> act = Obj(d, "activity");
        if (act != null)
        {
          string sp = Str(act, "start");
          if (sp.Length == 0) sp = Str(Obj(act, "start"), "latLng");
          double lat, lon;
          // Activity start and end become path points at the segment's start and end times.
          if (GoogleTimeline.LatLng(sp, out lat, out lon)) _c.Point(from, lat, lon, Collector.FPath);
          string ep = Str(act, "end");
          if (ep.Length == 0) ep = Str(Obj(act, "end"), "latLng");
          if (GoogleTimeline.LatLng(ep, out lat, out lon)) _c.Point(to, lat, lon, Collector.FPath);
        }
      }

      // element tablicy 'rawSignals'
      private void RawSignal(Dictionary<string, object> d)
      {
        Dictionary<string, object> pos = Obj(d, "position");
        if (pos == null) return;
        double lat, lon;
        // Both key spellings are accepted, and accuracy goes to RawPoint, which filters or trusts
        // the point.
        string ll = Str(pos, "LatLng"); if (ll.Length == 0) ll = Str(pos, "latLng");
        if (!GoogleTimeline.LatLng(ll, out lat, out lon)) return;
        _c.RawPoint(GoogleTimeline.Minutes(Str(pos, "timestamp")), lat, lon, Num(pos, "accuracyMeters", 0));
      }

      // element tablicy 'locations'
      private void Record(Dictionary<string, object> d)
      {
        // Entries without both coordinates are skipped. The ISO time is preferred, and timestampMs
        // is the fallback.
        if (!d.ContainsKey("latitudeE7") || !d.ContainsKey("longitudeE7")) return;
        double lat = E7(Num(d, "latitudeE7", double.NaN)), lon = E7(Num(d, "longitudeE7", double.NaN));
        long t = GoogleTimeline.Minutes(Str(d, "timestamp"));
        if (t == 0) t = GoogleTimeline.FromUnixMs(Num(d, "timestampMs", 0));
        _c.RawPoint(t, lat, lon, Num(d, "accuracy", 0));
      }

      // element tablicy 'timelineObjects': 'placeVisit' albo 'activitySegment'
      private void TimelineObject(Dictionary<string, object> d)
      {
        Dictionary<string, object> pv = Obj(d, "placeVisit");
        if (pv != null)
        {
          long from, to;
          // A missing duration leaves both times 0, and Visit then ignores the place.
          Duration(Obj(pv, "duration"), out from, out to);
          Dictionary<string, object> loc = Obj(pv, "location");
          if (loc == null) return;
          double lat = E7(Num(loc, "latitudeE7", double.NaN)), lon = E7(Num(loc, "longitudeE7", double.NaN));
          string name = Str(loc, "name");
          _c.Visit(from, to, lat, lon, Str(loc, "semanticType"), name);
          return;
        }

        Dictionary<string, object> seg = Obj(d, "activitySegment");
        if (seg == null) return;
        long segFrom, segTo;
        Duration(Obj(seg, "duration"), out segFrom, out segTo);
        Dictionary<string, object> s = Obj(seg, "startLocation"), e = Obj(seg, "endLocation");
        // Start, path and end points all get FPath, so DropRawCopies may later treat them as
        // copies of nearby accurate fixes.
        if (s != null) _c.Point(segFrom, E7(Num(s, "latitudeE7", double.NaN)), E7(Num(s, "longitudeE7", double.NaN)), Collector.FPath);
        Dictionary<string, object> raw = Obj(seg, "simplifiedRawPath");
        List<object> pts = raw != null && raw.ContainsKey("points") ? raw["points"] as List<object> : null;
        if (pts != null && pts.Count > 0)
        {
          foreach (object o in pts)
          {
            var p = o as Dictionary<string, object>;
            if (p == null) continue;
            long t = GoogleTimeline.Minutes(Str(p, "timestamp"));
            if (t == 0) t = GoogleTimeline.FromUnixMs(Num(p, "timestampMs", 0));
            _c.Point(t, E7(Num(p, "latE7", double.NaN)), E7(Num(p, "lngE7", double.NaN)), Collector.FPath);
          }
        }
        else
        {
          // bez punktow trasy: punkty z `waypointPath` rozlozone rowno w czasie odcinka
          Dictionary<string, object> wp = Obj(seg, "waypointPath");
          var ways = wp != null && wp.ContainsKey("waypoints") ? wp["waypoints"] as List<object> : null;
          if (ways != null && ways.Count > 0 && segTo > segFrom)
          {
            for (int i = 0; i < ways.Count; i++)
            {
              var w = ways[i] as Dictionary<string, object>;
              if (w == null) continue;
              // Waypoints are spread evenly inside the segment and never sit on its ends, which
              // come from the start and end locations. For example, 600 to 660 with two waypoints
              // gives times 620 and 640.
              long t = segFrom + (segTo - segFrom) * (i + 1) / (ways.Count + 1);
              _c.Point(t, E7(Num(w, "latE7", double.NaN)), E7(Num(w, "lngE7", double.NaN)), Collector.FPath);
            }
          }
        }
        if (e != null) _c.Point(segTo, E7(Num(e, "latitudeE7", double.NaN)), E7(Num(e, "longitudeE7", double.NaN)), Collector.FPath);
      }

      /// <summary>
      /// Each bound uses the ISO string first and the millisecond field as fallback. Either stays 0
      /// when both are missing.
      /// </summary>
      private static void Duration(Dictionary<string, object> dur, out long from, out long to)
      {
        from = to = 0;
        if (dur == null) return;
        from = GoogleTimeline.Minutes(Str(dur, "startTimestamp"));
        if (from == 0) from = GoogleTimeline.FromUnixMs(Num(dur, "startTimestampMs", 0));
        to = GoogleTimeline.Minutes(Str(dur, "endTimestamp"));
        if (to == 0) to = GoogleTimeline.FromUnixMs(Num(dur, "endTimestampMs", 0));
      }

      private static double E7(double v) { return v / 1e7; }

      /// <summary>
      /// Returns null for a missing key, a non-object value or a null dictionary, so nested lookups
      /// can be chained without checks.
      /// </summary>
      private static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
      {
        object o;
        return d != null && d.TryGetValue(k, out o) ? o as Dictionary<string, object> : null;
      }
      private static string Str(Dictionary<string, object> d, string k)
      {
        object o;
        if (d == null || !d.TryGetValue(k, out o) || o == null) return "";
        // Numbers come back as round-trip strings, so a numeric hierarchyLevel 0 compares equal to
        // "0". Other non-string values give "".
        if (o is double) return ((double)o).ToString("R", CultureInfo.InvariantCulture);
        return o as string ?? "";
      }
      /// <summary>
      /// Accepts numbers and numeric strings. Anything else, including a missing key, gives def.
      /// </summary>
      private static double Num(Dictionary<string, object> d, string k, double def)
      {
        object o;
        if (d == null || !d.TryGetValue(k, out o) || o == null) return def;
        if (o is double) return (double)o;
        double v;
        if (o is string && double.TryParse((string)o, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
        return def;
      }
    }
  }
}
}
