/*
 * Serves map tiles to local HTTP requests, answering each from a disk cache or by downloading it
 * and writing it back to disk. The provider list comes from a cached tiles.json, from a built-in
 * JSON resource when no cached file exists, and from a refresh from the site's tiles.php; Start
 * loads it and starts a timer that refreshes and prunes the cache every six hours. Providers whose
 * URL goes through the site's tile proxy can fall back to a matching built-in provider;
 * per-provider ProxyState picks proxy, probe or direct, and slow proxy calls are hedged with a
 * parallel direct download. Until Start runs, the list is empty and every tile request gets 404.
 * Per-provider counters and per-folder byte totals feed Stats and CounterSnapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TravelGallery
{
    public static class TileProxy
    {
        /// <summary>
        /// Cache cap of 5 GiB (5,368,709,120 bytes); a prune that finds more trims down to 90% of
        /// it.
        /// </summary>
        private const long MaxBytes = 5L * 1024 * 1024 * 1024;

        private const string UserAgent = "TravelGallery (Windows)";

        /// <summary>
        /// A proxy is marked down only after at least this many counted failures, spanning at least
        /// FailWindowMs from the earliest one.
        /// </summary>
        private const int ProxyFails = 3;
        private const long FailWindowMs = 10000L;
        /// <summary>
        /// While a proxy is not in use, at most one request per ProbeMs tries it again as a probe.
        /// </summary>
        private const long ProbeMs = 60000L;
        private const int ProxyTimeoutMs = 8000;
        private const int DirectTimeoutMs = 5000;
        /// <summary>
        /// If the proxy has not finished after this long, a direct download starts alongside it.
        /// </summary>
        private const int HedgeMs = 2500;

        /// <summary>
        /// Bytes written to the cache since the last prune began; reset at the start of each prune
        /// and added to _size to decide when to prune again.
        /// </summary>
        private static long _written;
        /// <summary>
        /// 0 or 1, set with CompareExchange so only one prune runs at a time.
        /// </summary>
        private static int _pruning;

        private static Timer _timer;

        /// <summary>
        /// UtcNow ticks of the last refresh attempt, set before the attempt so failed attempts are
        /// throttled too.
        /// </summary>
        private static long _tried;

        private static int _refreshing;

        /// <summary>
        /// Result of the last tiles.php refresh; while true, every proxied provider that is not
        /// marked down uses the proxy.
        /// </summary>
        private static volatile bool _siteOk;

        /// <summary>
        /// Bytes per top-level cache folder (provider id plus rev). Null until the first prune
        /// finishes, then replaced whole under StatLock.
        /// </summary>
        private static Dictionary<string, long> _folders;

        /// <summary>
        /// -1 until the first prune measures the cache, which keeps Get from scheduling prunes on
        /// an unknown size.
        /// </summary>
        private static long _size = -1L;
        private static readonly TimeSpan Every = TimeSpan.FromHours(6);
        /// <summary>
        /// Replaced whole and never changed in place, so readers iterating it see one consistent
        /// list.
        /// </summary>
        private static volatile List<Provider> _list = new List<Provider>();
        /// <summary>
        /// Limits concurrent tile downloads to 12 across all requests, hedged and background ones
        /// included.
        /// </summary>
        private static readonly Semaphore Net = new Semaphore(12, 12);
        private static Dictionary<string, Provider> _builtin = new Dictionary<string, Provider>();
        private static string _proxyPrefix = "";
        /// <summary>
        /// Per-provider proxy health, read and written only under lock(_px).
        /// </summary>
        private static readonly Dictionary<string, ProxyState> _px = new Dictionary<string, ProxyState>();
        private static readonly byte[] Blank = MakeBlank();
        /// <summary>
        /// Clock() value of the last connectivity check; MinValue forces a check on first use.
        /// </summary>
        private static long _onlineAt = long.MinValue;
        private static bool _online = true;
        private static readonly object StatLock = new object();
        private static readonly Dictionary<string, Counters> _counters = new Dictionary<string, Counters>();

        private static string Dir
        {
            get { return Path.Combine(Cfg.CacheDir, "tiles"); }
        }

        private static string ListFile
        {
            get { return Path.Combine(Cfg.CacheDir, "tiles.json"); }
        }

        private static string ListUrl
        {
            get { return SiteBase + "/tiles.php"; }
        }

        /// <summary>
        /// Reads the config on each access, and only when Program.ExePath is set. A trailing slash
        /// is trimmed so appended paths such as "/tiles.php" do not double it.
        /// </summary>
        internal static string SiteBase
        {
            get
            {
                AppConfig config = Program.ExePath != null ? AppConfig.Load() : null;
                string site = config != null && !string.IsNullOrEmpty(config.Site) ? config.Site : Updates.DefaultSite;
                return site.TrimEnd('/');
            }
        }

        /// <summary>
        /// Monotonic milliseconds from Stopwatch, so proxy timing ignores wall-clock changes. With
        /// Frequency 10,000,000 and timestamp 25,000,000 this gives 2500.
        /// </summary>
        private static long Clock()
        {
            return Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency;
        }

        /// <summary>
        /// Caller must hold lock(_px). A new entry starts with LastProbe = now, so a provider seen
        /// for the first time waits a full ProbeMs before its first probe.
        /// </summary>
        private static ProxyState State(string id, long now)
        {
            ProxyState state;
            if (!_px.TryGetValue(id, out state))
            {
                state = new ProxyState();
                state.LastProbe = now;
                _px[id] = state;
            }
            return state;
        }

        /// <summary>
        /// Returns early once the timer exists. Raises the connection limit to at least 8 so
        /// parallel tile downloads to one host are not queued behind each other.
        /// </summary>
        public static void Start()
        {
            if (_timer != null)
                return;
            if (ServicePointManager.DefaultConnectionLimit < 8)
                ServicePointManager.DefaultConnectionLimit = 8;
            try
            {
                // If reading the site address fails, the prefix stays empty and no provider counts
                // as proxied.
                _proxyPrefix = SiteBase + "/tile/";
            }
            catch
            {
            }
            List<Provider> builtIn = null;
            try
            {
                builtIn = Parse(BuiltIn());
                var byId = new Dictionary<string, Provider>();
                foreach (Provider p in builtIn)
                    byId[p.Id] = p;
                _builtin = byId;
            }
            catch (Exception ex)
            {
                Logger.Warn("tiles-default.json: " + ex.Message);
            }
            // A cached list that fails to parse leaves _list as it was, empty on first start.
            try
            {
                if (File.Exists(ListFile))
                    _list = Parse(File.ReadAllText(ListFile, Encoding.UTF8));
            }
            catch
            {
            }
            // The built-in list is used only when no cached file exists; an existing file that is
            // unreadable or lists no valid providers leaves the list empty until a refresh.
            if (_list.Count == 0 && !File.Exists(ListFile) && builtIn != null)
                _list = builtIn;
            // Fires immediately and then every six hours, so refresh and prune run once at
            // startup.
            _timer = new Timer(_ => Tick(), null, TimeSpan.Zero, Every);
        }

        private static bool IsProxied(string url)
        {
            return _proxyPrefix.Length > 0 && url.StartsWith(_proxyPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the built-in counterpart only when p goes through the proxy and the built-in
        /// entry has the same id and rev and a non-proxied URL. Equal rev means both routes share
        /// one cache folder. Otherwise null, and p is fetched from its own URL only.
        /// </summary>
        private static Provider Direct(Provider p)
        {
            if (!IsProxied(p.Url))
                return null;
            Provider builtIn;
            if (!_builtin.TryGetValue(p.Id, out builtIn) || builtIn.Rev != p.Rev || IsProxied(builtIn.Url))
                return null;
            return builtIn;
        }

        /// <summary>
        /// Proxy is used while the site refresh or a probe has succeeded and the proxy is not
        /// marked down. Otherwise one request per ProbeMs becomes a probe, with LastProbe moved
        /// here so concurrent requests do not all probe, and the rest go direct. Example: last
        /// probe 10 s ago gives Direct; 61 s ago gives Probe.
        /// </summary>
        private static Route RouteFor(string id)
        {
            lock (_px)
            {
                long now = Clock();
                ProxyState state = State(id, now);
                if ((_siteOk || state.ProbedUp) && !state.Down)
                    return Route.Proxy;
                if (now - state.LastProbe >= ProbeMs)
                {
                    state.LastProbe = now;
                    return Route.Probe;
                }
                return Route.Direct;
            }
        }

        /// <summary>
        /// A success clears failures and the down flag; a probe success also sets ProbedUp so
        /// RouteFor keeps using the proxy even while _siteOk is false. A failed probe only moves
        /// the next probe ProbeMs away.
        /// </summary>
        private static void ProxyResult(string id, bool ok, bool probe, long started)
        {
            lock (_px)
            {
                long now = Clock();
                ProxyState state = State(id, now);
                if (ok)
                {
                    if (state.Down || probe)
                        Logger.Info("tiles: proxy " + id + " znowu odpowiada");
                    state.Fails = 0;
                    state.Down = false;
                    if (probe)
                        state.ProbedUp = true;
                    return;
                }
                if (probe)
                {
                    state.LastProbe = now;
                    return;
                }
                // Downloads finish out of order, so FirstFail keeps the earliest start among
                // counted failures. Example: failures started at 0, 4 and 11 s and the third ends
                // at 12 s, giving Fails 3 and a 12 s span of at least 10 s, so the proxy is marked
                // down. Three failures within 2 s only keep counting.
                if (state.Fails == 0 || started < state.FirstFail)
                    state.FirstFail = started;
                state.Fails++;
                if (!state.Down && state.Fails >= ProxyFails && now - state.FirstFail >= FailWindowMs)
                {
                    state.Down = true;
                    state.LastProbe = now;
                    Logger.Info("tiles: proxy " + id + " nie odpowiada od " + ((now - state.FirstFail) / 1000L).ToString(CultureInfo.InvariantCulture) + " s - bezposrednio od dostawcy");
                }
            }
        }

        /// <summary>
        /// Reads from the web folder on disk when Cfg.WebDir is set, otherwise from WebFiles; a
        /// null result throws, which Start logs.
        /// </summary>
        private static string BuiltIn()
        {
            byte[] bytes = Cfg.WebDir != null
                ? File.ReadAllBytes(Path.Combine(Cfg.WebDir, "vendor", "tiles-default.json"))
                : WebFiles.Get("vendor/tiles-default.json");
            if (bytes == null)
                throw new FileNotFoundException("vendor/tiles-default.json");
            return Encoding.UTF8.GetString(bytes);
        }

        private static void Tick()
        {
            // Refresh runs before prune on each timer tick.
            TryRefresh();
            TryPrune();
        }

        private static void TryPrune()
        {
            if (Interlocked.CompareExchange(ref _pruning, 1, 0) != 0)
                return;
            // The counter is reset before the scan, so bytes written during the scan count toward
            // the next size check.
            Interlocked.Exchange(ref _written, 0L);
            try
            {
                var folders = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                Interlocked.Exchange(ref _size, Prune(Dir, MaxBytes, folders));
                lock (StatLock)
                    _folders = folders;
            }
            catch (Exception ex)
            {
                Logger.Warn("tiles cache: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _pruning, 0);
            }
        }

        private static void TryRefresh()
        {
            long now = DateTime.UtcNow.Ticks;
            // Throttled by wall clock to one attempt per minute, and to one attempt at a time by
            // the _refreshing flag.
            if (now - Interlocked.Read(ref _tried) < TimeSpan.TicksPerMinute)
                return;
            if (Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0)
                return;
            Interlocked.Exchange(ref _tried, now);
            bool ok = false;
            try
            {
                Refresh();
                ok = true;
            }
            catch (Exception ex)
            {
                Logger.Warn("tiles.php: " + ex.Message);
            }
            finally
            {
                // On success all proxy state is dropped and every provider starts fresh. On
                // failure ProbedUp is cleared and LastProbe set to now, so proxied providers go
                // direct and probe again after ProbeMs.
                lock (_px)
                {
                    if (ok)
                    {
                        _px.Clear();
                    }
                    else
                    {
                        long clock = Clock();
                        foreach (ProxyState state in _px.Values)
                        {
                            state.ProbedUp = false;
                            state.LastProbe = clock;
                        }
                    }
                }
                _siteOk = ok;
                Interlocked.Exchange(ref _refreshing, 0);
            }
        }

        private static void Refresh()
        {
            Updates.EnableTls12();
            var req = (HttpWebRequest)WebRequest.Create(ListUrl);
            req.Timeout = ProxyTimeoutMs;
            req.ReadWriteTimeout = ProxyTimeoutMs;
            req.UserAgent = UserAgent;
            req.Accept = "application/json";
            string json;
            using (var res = (HttpWebResponse)req.GetResponse())
            using (var reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                json = reader.ReadToEnd();
            }
            // Parse runs before anything is stored, so a response without a providers list throws
            // and leaves both _list and tiles.json as they were.
            _list = Parse(json);
            // Written to a temp file and then moved into place, so tiles.json is never left half
            // written; no BOM is written.
            string tmp = ListFile + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            if (File.Exists(ListFile))
                File.Delete(ListFile);
            File.Move(tmp, ListFile);
        }

        private static List<Provider> Parse(string json)
        {
            Dictionary<string, object> root = Json.ParseObj(json);
            if (root == null || Json.Get(root, "providers") == null)
                throw new InvalidDataException("no providers list");
            var list = new List<Provider>();
            foreach (Dictionary<string, object> item in Json.GetObjList(root, "providers"))
            {
                var p = new Provider();
                p.Id = Json.GetStr(item, "id", "");
                p.Url = Json.GetStr(item, "url", "");
                p.Rev = Json.GetStr(item, "rev", "");
                // Id and rev become a cache folder name, so entries whose id or rev has characters
                // outside a-z, 0-9 and '-' are skipped. An empty rev passes, giving a folder named
                // id plus '-'.
                if (p.Id.Length == 0 || p.Url.Length == 0 || p.Id == "brak" || !SafeName(p.Id) || !SafeName(p.Rev))
                    continue;
                p.Name = Json.GetStr(item, "name", p.Id);
                p.NameEn = Json.GetStr(item, "nameEn", p.Name);
                p.Attr = Json.GetStr(item, "attr", "");
                // Clamped to 1..22 with a default of 19: 30 becomes 22 and 0 becomes 1.
                p.MaxNative = Math.Max(1, Math.Min(22, Json.GetInt(item, "maxNative", 19)));
                p.DimMap = Json.GetBool(item, "dimMap", false);
                // Providers with map false stay in _list, so their tiles are still served; they
                // are left out of the list response and of the named Stats rows.
                p.Map = Json.GetBool(item, "map", true);
                list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// Only lowercase letters, digits and '-' pass, so uppercase fails. An empty string returns
        /// true.
        /// </summary>
        private static bool SafeName(string s)
        {
            foreach (char ch in s)
            {
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-')
                    continue;
                return false;
            }
            return true;
        }

        private static Provider Find(string id)
        {
            foreach (Provider p in _list)
            {
                if (p.Id == id)
                    return p;
            }
            return null;
        }

        public static void ServeListAsync(HttpListenerContext ctx)
        {
            // Starts a throttled refresh but does not wait for it, so the response lists the
            // providers from before that refresh.
            ThreadPool.QueueUserWorkItem(_ => TryRefresh());
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Built by hand from the current list; tile URLs are left out of the response.
                    var sb = new StringBuilder("{\"providers\":[");
                    bool first = true;
                    foreach (Provider p in _list)
                    {
                        if (!p.Map)
                            continue;
                        if (!first)
                            sb.Append(',');
                        first = false;
                        sb.Append("{\"id\":").Append(JsonWriter.Str(p.Id))
                          .Append(",\"rev\":").Append(JsonWriter.Str(p.Rev))
                          .Append(",\"name\":").Append(JsonWriter.Str(p.Name))
                          .Append(",\"nameEn\":").Append(JsonWriter.Str(p.NameEn))
                          .Append(",\"attr\":").Append(JsonWriter.Str(p.Attr))
                          .Append(",\"maxNative\":").Append(p.MaxNative.ToString(CultureInfo.InvariantCulture))
                          .Append(",\"dimMap\":").Append(p.DimMap ? "true" : "false")
                          .Append('}');
                    }
                    sb.Append("]}");
                    Send(ctx.Response, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(sb.ToString()), "no-store");
                }
                catch
                {
                    Close(ctx.Response, 500);
                }
            });
        }

        /// <summary>
        /// Runs on the thread pool; any exception from Serve becomes a 500.
        /// </summary>
        public static void ServeAsync(HttpListenerContext ctx)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Serve(ctx);
                }
                catch
                {
                    Close(ctx.Response, 500);
                }
            });
        }

        private static void Serve(HttpListenerContext ctx)
        {
            HttpListenerResponse res = ctx.Response;
            Provider p = Find(ctx.Request.QueryString["p"]);
            int z, x, y;
            // x and y must lie in 0..2^z-1, so z = 3 allows 0..7. Unknown providers and bad
            // coordinates get 404.
            if (p == null || !Int(ctx, "z", out z) || !Int(ctx, "x", out x) || !Int(ctx, "y", out y)
                || z < 0 || z > 22 || x < 0 || y < 0 || x >= 1 << z || y >= 1 << z)
            {
                Close(res, 404);
                return;
            }
            Counters counters = Count(p.Id);
            Interlocked.Increment(ref counters.Requests);
            bool offline;
            byte[] data = Get(p, z, x, y, counters, out offline);
            // With no connection the map gets a transparent tile marked no-store, so it is fetched
            // again later.
            if (data == null && offline)
            {
                Send(res, 200, "image/png", Blank, "no-store");
                return;
            }
            if (data == null)
            {
                Close(res, 502);
                return;
            }
            // Downloaded and cached tiles may be cached privately by the client for one day.
            Send(res, 200, Mime(data), data, "private, max-age=86400");
        }

        /// <summary>
        /// Built once when the type initializes: a 1x1 fully transparent PNG.
        /// </summary>
        private static byte[] MakeBlank()
        {
            using (var bmp = new Bitmap(1, 1, PixelFormat.Format32bppArgb))
            using (var ms = new MemoryStream())
            {
                bmp.SetPixel(0, 0, Color.Transparent);
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        private static bool Int(HttpListenerContext ctx, string key, out int v)
        {
            return int.TryParse(ctx.Request.QueryString[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
        }

        private static bool Online()
        {
            // The result is reused for 5 s so a burst of failed tiles does not repeat the check.
            long now = Clock();
            long last = Interlocked.Read(ref _onlineAt);
            if (last != long.MinValue && now - last < 5000L)
                return _online;
            bool online;
            try
            {
                // COM only on Windows: elsewhere (Mono) activating it aborts the process.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException();
                // Creates a COM object by class id and reads its IsConnectedToInternet property by
                // late binding; the object is released in the finally block.
                Type type = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
                object manager = Activator.CreateInstance(type);
                try
                {
                    online = (bool)type.InvokeMember("IsConnectedToInternet", BindingFlags.GetProperty, null, manager, null);
                }
                finally
                {
                    Marshal.ReleaseComObject(manager);
                }
            }
            catch
            {
                // The fallback checks only whether any network interface is up; if that also
                // throws, the code assumes online, so failures give 502 rather than blank tiles.
                try
                {
                    online = NetworkInterface.GetIsNetworkAvailable();
                }
                catch
                {
                    online = true;
                }
            }
            _online = online;
            Interlocked.Exchange(ref _onlineAt, now);
            return online;
        }

        private static byte[] Get(Provider p, int z, int x, int y, Counters c, out bool offline)
        {
            offline = false;
            string folder = p.Id + "-" + p.Rev;
            // Cache path is tiles/id-rev/z/x/y with no extension; Mime finds the type from the
            // bytes when serving.
            string path = Path.Combine(Dir, folder,
                z.ToString(CultureInfo.InvariantCulture),
                x.ToString(CultureInfo.InvariantCulture),
                y.ToString(CultureInfo.InvariantCulture));
            var info = new FileInfo(path);
            DateTime now = DateTime.UtcNow;
            if (info.Exists)
            {
                // A hit updates the file time at most once an hour, so Prune's oldest-first order
                // approximates least recently used without a write on every hit.
                if ((now - info.LastWriteTimeUtc).TotalHours >= 1)
                {
                    try
                    {
                        File.SetLastWriteTimeUtc(path, now);
                    }
                    catch
                    {
                    }
                }
                // A failed read falls through to a fresh download.
                try
                {
                    byte[] cached = File.ReadAllBytes(path);
                    Interlocked.Increment(ref c.Hits);
                    return cached;
                }
                catch
                {
                }
            }

            // Providers without a direct counterpart are fetched from their own URL. Others follow
            // RouteFor, and ViaProxy may hedge or fall back to direct.
            Provider direct = Direct(p);
            var tries = new List<Dl>(2);
            Dl result;
            if (direct == null)
            {
                result = Download(TileUrl(p, z, x, y), DirectTimeoutMs);
                tries.Add(result);
            }
            else
            {
                Route route = RouteFor(p.Id);
                if (route == Route.Direct)
                {
                    result = Download(TileUrl(direct, z, x, y), DirectTimeoutMs);
                    tries.Add(result);
                }
                else
                {
                    result = ViaProxy(p, direct, z, x, y, route == Route.Probe, tries);
                }
            }

            byte[] data = result.Data;
            if (data == null)
            {
                // Offline only when every attempt got no HTTP response and the connectivity check
                // also says offline. Then Fetches and Failed are not counted, though Requests
                // already was.
                bool noResponse = true;
                foreach (Dl t in tries)
                {
                    if (!t.NoResponse)
                        noResponse = false;
                }
                offline = noResponse && !Online();
                if (!offline)
                {
                    Interlocked.Increment(ref c.Fetches);
                    Interlocked.Increment(ref c.Failed);
                }
                return null;
            }

            Interlocked.Increment(ref c.Fetches);
            AddFolderBytes(folder, data.Length);
            long size = Interlocked.Read(ref _size);
            long written = Interlocked.Add(ref _written, data.Length);
            // Once a prune has measured the cache, crossing the cap schedules another. Example:
            // size 5,368,000,000 plus 800,000 written gives 5,368,800,000, over 5,368,709,120.
            if (size >= 0 && size + written > MaxBytes && Volatile.Read(ref _pruning) == 0)
                ThreadPool.QueueUserWorkItem(_ => TryPrune());

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The thread id in the temp name keeps concurrent writers of the same tile from
                // sharing a temp file. Prune removes leftover .tmp files older than an hour, and
                // write errors are ignored so the tile is still served.
                string tmp = path + "." + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture) + ".tmp";
                File.WriteAllBytes(tmp, data);
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(tmp, path);
            }
            catch
            {
            }
            return data;
        }

        private static string TileUrl(Provider p, int z, int x, int y)
        {
            return p.Url
                .Replace("{z}", z.ToString(CultureInfo.InvariantCulture))
                .Replace("{x}", x.ToString(CultureInfo.InvariantCulture))
                .Replace("{y}", y.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The proxy download runs on its own thread and always reports to ProxyResult, even when
        /// the direct download wins. The started time is taken before it launches, so failure spans
        /// use request start times.
        /// </summary>
        private static Dl ViaProxy(Provider p, Provider d, int z, int x, int y, bool probe, List<Dl> tries)
        {
            long started = Clock();
            string proxyUrl = TileUrl(p, z, x, y);
            string directUrl = TileUrl(d, z, x, y);
            string id = p.Id;
            Task<Dl> viaProxy = Task.Factory.StartNew(() =>
            {
                Dl dl = Download(proxyUrl, ProxyTimeoutMs);
                ProxyResult(id, !dl.Down, probe, started);
                return dl;
            }, TaskCreationOptions.LongRunning);

            // If the proxy finishes within HedgeMs its result is used unless it is Down (no
            // response or 5xx), which triggers one direct attempt. A 4xx or non-image proxy answer
            // is returned as is, without a direct try.
            if (viaProxy.Wait(HedgeMs))
            {
                Dl proxied = viaProxy.Result;
                tries.Add(proxied);
                if (!proxied.Down)
                    return proxied;
                Dl fallback = Download(directUrl, DirectTimeoutMs);
                tries.Add(fallback);
                return fallback;
            }

            // After HedgeMs both run, and the first to finish wins if it has data; the loser is
            // not cancelled. If both fail, the direct result is returned whichever finished first.
            // Both results go into tries for the offline check.
            Task<Dl> viaDirect = Task.Factory.StartNew(() => Download(directUrl, DirectTimeoutMs), TaskCreationOptions.LongRunning);
            int winner = Task.WaitAny(viaProxy, viaDirect);
            Dl first = (winner == 0 ? viaProxy : viaDirect).Result;
            tries.Add(first);
            if (first.Data != null)
                return first;
            Dl second = (winner == 0 ? viaDirect : viaProxy).Result;
            tries.Add(second);
            if (second.Data == null && winner != 0)
                return first;
            return second;
        }

        /// <summary>
        /// Turns exceptions into a result. A timeout or connection failure gives NoResponse and
        /// Down; a 404 gives neither; a 503 gives Down only. The error response is closed to free
        /// its connection.
        /// </summary>
        private static Dl Download(string url, int timeoutMs)
        {
            var dl = new Dl();
            try
            {
                dl.Data = Download(url, timeoutMs, true);
            }
            catch (WebException ex)
            {
                var res = ex.Response as HttpWebResponse;
                int code = res != null ? (int)res.StatusCode : 0;
                if (res != null)
                {
                    try
                    {
                        res.Close();
                    }
                    catch
                    {
                    }
                }
                dl.NoResponse = res == null;
                dl.Status = ex.Status;
                dl.Down = code == 0 || code >= 500;
            }
            catch
            {
                dl.Down = true;
                dl.NoResponse = true;
                dl.Status = WebExceptionStatus.UnknownError;
            }
            return dl;
        }

        /// <summary>
        /// The semaphore is held until the whole body is read. A non-image content type or an empty
        /// body returns null without an exception, which counts as neither Down nor NoResponse.
        /// </summary>
        private static byte[] Download(string url, int timeoutMs, bool raw)
        {
            Net.WaitOne();
            try
            {
                Updates.EnableTls12();
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = UserAgent;
                using (var res = (HttpWebResponse)req.GetResponse())
                {
                    if (!(res.ContentType ?? "").StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                        return null;
                    using (Stream stream = res.GetResponseStream())
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        return ms.Length > 0 ? ms.ToArray() : null;
                    }
                }
            }
            finally
            {
                Net.Release();
            }
        }

        /// <summary>
        /// Checks magic bytes for the PNG signature, the JPEG start marker, and RIFF with WEBP at
        /// offset 8; anything else is sent as octet-stream.
        /// </summary>
        private static string Mime(byte[] b)
        {
            if (b.Length > 3 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G')
                return "image/png";
            if (b.Length > 2 && b[0] == 0xFF && b[1] == 0xD8)
                return "image/jpeg";
            if (b.Length > 11 && b[0] == (byte)'R' && b[1] == (byte)'I' && b[2] == (byte)'F' && b[3] == (byte)'F'
                && b[8] == (byte)'W' && b[9] == (byte)'E' && b[10] == (byte)'B' && b[11] == (byte)'P')
                return "image/webp";
            return "application/octet-stream";
        }

        /// <summary>
        /// If writing fails, for example because the client has gone, the connection is aborted
        /// instead.
        /// </summary>
        private static void Send(HttpListenerResponse res, int code, string type, byte[] data, string cache)
        {
            try
            {
                res.StatusCode = code;
                res.ContentType = type;
                res.Headers["Cache-Control"] = cache;
                res.ContentLength64 = data.Length;
                res.OutputStream.Write(data, 0, data.Length);
                res.Close();
            }
            catch
            {
                try
                {
                    res.Abort();
                }
                catch
                {
                }
            }
        }

        private static void Close(HttpListenerResponse res, int code)
        {
            try
            {
                res.StatusCode = code;
                res.Close();
            }
            catch
            {
                try
                {
                    res.Abort();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Walks the whole tree once. Temp files older than an hour are deleted and younger ones,
        /// which may still be in use, are skipped; neither counts toward the total. Returns the
        /// bytes left.
        /// </summary>
        private static long Prune(string dir, long max, Dictionary<string, long> folders)
        {
            if (!Directory.Exists(dir))
                return 0L;
            DateTime staleTmp = DateTime.UtcNow.AddHours(-1);
            var files = new List<FileInfo>();
            long total = 0L;
            foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                var info = new FileInfo(file);
                try
                {
                    if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                    {
                        if (info.LastWriteTimeUtc < staleTmp)
                            info.Delete();
                        continue;
                    }
                    files.Add(info);
                    total += info.Length;
                    AddTo(folders, TopFolder(dir, file), info.Length);
                }
                catch
                {
                }
            }

            // Deletes the oldest files by write time until the total is at most 90% of max. With
            // max 5 GiB and 5.2 GiB found, it deletes until at most 4.5 GiB is left.
            if (total > max)
            {
                files.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
                foreach (FileInfo info in files)
                {
                    if (total <= max * 9L / 10L)
                        break;
                    try
                    {
                        long length = info.Length;
                        info.Delete();
                        total -= length;
                        AddTo(folders, TopFolder(dir, info.FullName), -length);
                    }
                    catch
                    {
                    }
                }
            }

            var dirs = new List<string>(Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories));
            // Longest paths first, so a child directory is removed before its parent and a parent
            // left empty is removed in the same pass.
            dirs.Sort((a, b) => b.Length.CompareTo(a.Length));
            foreach (string sub in dirs)
            {
                try
                {
                    using (IEnumerator<string> entries = Directory.EnumerateFileSystemEntries(sub).GetEnumerator())
                    {
                        if (!entries.MoveNext())
                            Directory.Delete(sub);
                    }
                }
                catch
                {
                }
            }
            return total;
        }

        /// <summary>
        /// Returns the first path segment below dir, such as "osm-2" for dir\osm-2\5\3\7. Files
        /// directly in dir return "", which AddTo ignores.
        /// </summary>
        private static string TopFolder(string dir, string file)
        {
            string rest = file.Substring(dir.Length).TrimStart('\\', '/');
            int slash = rest.IndexOfAny(new[] { '\\', '/' });
            if (slash <= 0)
                return "";
            return rest.Substring(0, slash);
        }

        /// <summary>
        /// A null dictionary is ignored, which covers AddFolderBytes before the first prune;
        /// negative n subtracts.
        /// </summary>
        private static void AddTo(Dictionary<string, long> d, string key, long n)
        {
            if (d == null || key.Length == 0)
                return;
            long current;
            d.TryGetValue(key, out current);
            d[key] = current + n;
        }

        /// <summary>
        /// Created lazily per provider id under StatLock; the fields are then changed with
        /// Interlocked outside the lock.
        /// </summary>
        private static Counters Count(string id)
        {
            lock (StatLock)
            {
                Counters counters;
                if (!_counters.TryGetValue(id, out counters))
                    _counters[id] = counters = new Counters();
                return counters;
            }
        }

        private static void AddFolderBytes(string folder, long n)
        {
            lock (StatLock)
                AddTo(_folders, folder, n);
        }

        /// <summary>
        /// cacheBytes is -1 until a prune has measured the cache. Each map provider gets a row with
        /// bytes from its id-rev folder and its counters, with Name in the UI language. Leftover
        /// folders such as old revs, and counters of other providers, are summed into one unnamed
        /// row, added only when it has bytes or requests.
        /// </summary>
        public static List<Stat> Stats(out long cacheBytes, out long maxBytes)
        {
            maxBytes = MaxBytes;
            var list = new List<Stat>();
            var other = new Stat();
            lock (StatLock)
            {
                Dictionary<string, long> folders = _folders != null
                    ? new Dictionary<string, long>(_folders, StringComparer.OrdinalIgnoreCase)
                    : null;
                var counters = new Dictionary<string, Counters>(_counters);
                cacheBytes = -1L;
                if (folders != null)
                {
                    cacheBytes = 0L;
                    foreach (long bytes in folders.Values)
                        cacheBytes += bytes;
                }
                foreach (Provider p in _list)
                {
                    if (!p.Map)
                        continue;
                    var stat = new Stat();
                    stat.Name = L.Ui == "pl" ? p.Name : p.NameEn;
                    string key = p.Id + "-" + p.Rev;
                    long bytes;
                    if (folders != null && folders.TryGetValue(key, out bytes))
                    {
                        stat.Bytes = bytes;
                        folders.Remove(key);
                    }
                    Counters c;
                    if (counters.TryGetValue(p.Id, out c))
                    {
                        Fill(stat, c);
                        counters.Remove(p.Id);
                    }
                    list.Add(stat);
                }
                if (folders != null)
                {
                    foreach (long bytes in folders.Values)
                        other.Bytes += bytes;
                }
                foreach (Counters c in counters.Values)
                {
                    other.Requests += c.Requests;
                    other.Hits += c.Hits;
                    other.Fetches += c.Fetches;
                    other.Failed += c.Failed;
                }
            }
            if (other.Bytes > 0L || other.Requests > 0L)
                list.Add(other);
            return list;
        }

        /// <summary>
        /// Each array holds hits, fetches and failed in that order; Requests is not included.
        /// </summary>
        internal static Dictionary<string, long[]> CounterSnapshot()
        {
            var snapshot = new Dictionary<string, long[]>();
            lock (StatLock)
            {
                foreach (KeyValuePair<string, Counters> kv in _counters)
                {
                    snapshot[kv.Key] = new[]
                    {
                        Interlocked.Read(ref kv.Value.Hits),
                        Interlocked.Read(ref kv.Value.Fetches),
                        Interlocked.Read(ref kv.Value.Failed)
                    };
                }
            }
            return snapshot;
        }

        private static void Fill(Stat s, Counters c)
        {
            s.Requests = Interlocked.Read(ref c.Requests);
            s.Hits = Interlocked.Read(ref c.Hits);
            s.Fetches = Interlocked.Read(ref c.Fetches);
            s.Failed = Interlocked.Read(ref c.Failed);
        }

        private class Provider
        {
            public string Id;
            public string Name;
            public string NameEn;
            public string Url;
            public string Attr;
            public string Rev;
            public int MaxNative;
            public bool DimMap;
            public bool Map;
        }

        /// <summary>
        /// Fails and FirstFail count failures toward marking the proxy down; LastProbe holds the
        /// Clock() time of the last probe or reset.
        /// </summary>
        private class ProxyState
        {
            public int Fails;
            public long FirstFail;
            public long LastProbe;
            public bool Down;
            public bool ProbedUp;
        }

        /// <summary>
        /// Data null with Down false means the server answered with a non-5xx error or with
        /// something other than an image.
        /// </summary>
        private class Dl
        {
            public byte[] Data;
            public bool Down;
            public bool NoResponse;
            public WebExceptionStatus Status;
        }

        private class Counters
        {
            public long Requests;
            public long Hits;
            public long Fetches;
            public long Failed;
        }

        /// <summary>
        /// Name stays null for the row that sums folders and counters of no listed map provider.
        /// </summary>
        public class Stat
        {
            public string Name;
            public long Bytes;
            public long Requests;
            public long Hits;
            public long Fetches;
            public long Failed;
        }

        /// <summary>
        /// Probe sends the request through the proxy like Proxy, but its result only updates
        /// ProbedUp or the next probe time.
        /// </summary>
        private enum Route
        {
            Proxy,
            Direct,
            Probe
        }
    }
}
