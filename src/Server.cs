/*
 * Runs the gallery's local HTTP server. Start opens an HttpListener, moving to later ports when
 * one fails and dropping to this-computer-only mode when Windows refuses all interfaces, then
 * starts the Accept thread. Accept hands every request to the thread pool, where Handle sets the
 * request language, Allowed checks locality or token, and Route dispatches by exact path through
 * the Routes table to static files or API handlers. Shared state has separate locks: the listener
 * under Sync, the settings file under SettingsLock, and the cached library JSON under PayloadLock,
 * where a generation counter stops a stale build from being cached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TravelGallery
{
    // Lokalny serwer HTTP galerii (HttpListener): strona z web/ i jej API (trasy w Routes).
    // Z tego komputera bez tokenu, z sieci tylko z tokenem (zapytanie ?t= albo ciasteczko t).
    public static class Server
    {
        /// <summary>
        /// Invariant culture keeps numbers and dates in URLs, JSON and log values free of locale
        /// separators.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Sync serializes Start and Stop, so only one listener is created or closed at a time.
        /// </summary>
        static readonly object Sync = new object();
        /// <summary>
        /// SettingsLock keeps LoadSettings and SaveSettings from overlapping on the settings file.
        /// </summary>
        static readonly object SettingsLock = new object();
        /// <summary>
        /// PayloadLock guards _payloadGen and writes to _payload; reads of _payload take no lock
        /// and rely on the field being volatile.
        /// </summary>
        static readonly object PayloadLock = new object();
        /// <summary>
        /// With Cfg.Port 8080 the ports tried are 8080 to 8089, and the last one is capped at
        /// 65535.
        /// </summary>
        const int PortTries = 10;        // zajety port: probujemy kolejnych
        const int AccessDenied = 5;      // ERROR_ACCESS_DENIED (brak rezerwacji adresu w Windows)
        /// <summary>
        /// This Polish text is a key for L.T, returned with 403 when a route marked '+' is called
        /// while Licence.Active is false.
        /// </summary>
        const string PremiumText = "funkcja Premium — odblokowuje ją zakup w aplikacji na telefonie";

        /// <summary>
        /// Replaced or cleared only under Sync; Running and Accept read it without the lock.
        /// </summary>
        static HttpListener _listener;
        /// <summary>
        /// Incremented in Handle for every request, including ones later refused by Allowed.
        /// </summary>
        static long _requests;
        /// <summary>
        /// Cached output of BuildPayload; null means the next /api/payload builds it again.
        /// </summary>
        static volatile string _payload;
        /// <summary>
        /// Bumped by InvalidatePayload so Payload can tell that data changed while it was building.
        /// </summary>
        static int _payloadGen;
        /// <summary>
        /// An empty token means Allowed refuses every non-local request.
        /// </summary>
        static string _token = "";

        // ---- ustawienia (Cfg.SettingsFile) ----
        public static int SettingsPort;          // port zapisany w ustawieniach; 0 = brak
        public static bool SessionOnlyPort;      // port podany tylko na te sesje - nie trafia do ustawien
        public static bool SessionLocalOnly;     // ta sesja tylko na tym komputerze
        /// <summary>
        /// These preferences are read and written by LoadSettings and SaveSettings; in this file
        /// nothing else reads them.
        /// </summary>
        public static bool WantLan = true;
        public static bool WantWatcher = true;
        public static bool WantVideos = true;

        /// <summary>
        /// The setter turns null into an empty string, so Token.Length can be checked without a
        /// null test.
        /// </summary>
        public static string Token
        {
            get { return _token; }
            set { _token = value ?? ""; }
        }

        /// <summary>
        /// The field is copied first, so a concurrent Stop clearing it cannot cause a null access
        /// between the two checks.
        /// </summary>
        public static bool Running
        {
            get { HttpListener l = _listener; return l != null && l.IsListening; }
        }

        /// <summary>
        /// Interlocked.Read returns the whole 64-bit count even in a 32-bit process.
        /// </summary>
        public static long Requests { get { return Interlocked.Read(ref _requests); } }
        /// <summary>
        /// Both are reset at every Start. LanError keeps Windows's message when listening on all
        /// interfaces was refused; StartWarn is set when the port moved or when no port could be
        /// opened.
        /// </summary>
        public static string LanError { get; private set; } = "";
        public static string StartWarn { get; private set; } = "";

        // trasa -> "G" (GET) albo "P" (tylko POST); "+" = funkcja Premium
        static readonly Dictionary<string, string> Routes = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "/api/payload", "G" }, { "/api/status", "G" }, { "/api/thumb", "G" }, { "/api/file", "G" },
            { "/api/info", "G" }, { "/api/scan", "P" }, { "/api/fav", "P" }, { "/api/note", "P" },
            { "/api/delete", "P" }, { "/api/trash", "G" }, { "/api/trash/restore", "P" }, { "/api/trash/empty", "P" },
            { "/api/search", "G" }, { "/api/tiles", "G" }, { "/api/tile", "G" }, { "/api/licence", "P" },
            { "/api/licence/revoke", "P" }, { "/api/refused", "G" }, { "/api/refused/clear", "P" }, { "/api/usage", "P" },
            { "/api/trips", "G+" }, { "/api/home", "P+" }, { "/api/location", "P+" }, { "/api/folder", "P+" },
            { "/api/google", "G+" }, { "/api/google/files", "G+" }, { "/api/google/status", "G+" },
            { "/api/google/upload", "P+" }, { "/api/google/delete", "P+" },
        };

        // ================================================================ start / stop

        /// <summary>
        /// Starts listening on Cfg.Port (a taken port moves on to the next ones, see StartWarn);
        /// with Cfg.AllowLan on all interfaces, and when Windows refuses that, on this computer
        /// only (LanError). Returns the local URL, or null when no port could be opened.
        /// </summary>
        public static string Start()
        {
            lock (Sync)
            {
                // Any running listener is closed first, so calling Start again acts as a restart.
                StopLocked();
                LanError = "";
                StartWarn = "";
                // Listening on all interfaces is tried only when the configuration allows it and
                // this session is not limited to this computer.
                bool lan = Cfg.AllowLan && !SessionLocalOnly;
                int first = Cfg.Port, last = Math.Min(65535, first + PortTries - 1);
                Exception firstErr = null, err = null;
                HttpListener l = null;
                int port = first;
                for (; port <= last; port++)
                {
                    err = null;
                    if (lan)
                    {
                        l = TryOpen(port, true, out err);
                        // Only ERROR_ACCESS_DENIED switches to local mode. Other errors, such as a
                        // taken port, move on to the next port and try all interfaces again. After
                        // the switch, lan stays false for all later ports.
                        if (l == null && Code(err) == AccessDenied)
                        {
                            // Windows bez rezerwacji adresu: zostaje ten komputer, na tym samym porcie
                            lan = false;
                            LanError = err.Message;
                            Logger.Warn(L.FU("serwer HTTP: tylko ten komputer - Windows nie pozwolil nasluchiwac w sieci ({0})", err.Message));
                        }
                    }
                    // This runs both when all interfaces were never wanted and right after the
                    // switch above, so the same port is then tried on this computer only.
                    if (l == null && !lan) l = TryOpen(port, false, out err);
                    if (l != null) break;
                    // firstErr keeps the first failure for the moved-port warning; err ends as the
                    // last failure for the message shown when nothing opened.
                    if (firstErr == null) firstErr = err;
                }
                // The mode actually used is written back, so Cfg.AllowLan also becomes false when
                // Windows refused or when SessionLocalOnly forced local mode.
                Cfg.AllowLan = lan;
                if (l == null)
                {
                    StartWarn = L.FU("nie udalo sie zajac zadnego portu od {0} do {1} ({2}). {3}", first, last, err.Message, Hint(err, first));
                    Logger.Error(StartWarn);
                    return null;
                }
                _listener = l;
                // Cfg.Port becomes the port really opened, which SaveSettings then stores unless
                // SessionOnlyPort is set.
                Cfg.Port = port;
                // The port moved only because every earlier attempt failed, so firstErr holds the
                // reason for port first.
                if (port != first)
                {
                    StartWarn = L.FU("port {0} jest zablokowany przez Windows ({1}) - galeria dziala na porcie {2}", first, firstErr.Message, port);
                    Logger.Warn(L.FU("serwer HTTP: {0}. {1}", StartWarn, Hint(firstErr, first)));
                }
                Logger.Info(lan ? L.FU("serwer HTTP: dziala na wszystkich interfejsach, port {0}", port)
                                : L.FU("serwer HTTP: dziala tylko na tym komputerze, port {0}", port));
                // A background thread does not keep the process alive. It receives this listener
                // instance so that it can tell when the listener has been replaced.
                Thread t = new Thread(Accept);
                t.IsBackground = true;
                t.Name = "http";
                t.Start(l);
                // z sieci tylko z tokenem - bez niego nikt spoza komputera by sie nie polaczyl
                if (lan && Token.Length == 0) EnsureToken();
                // The returned URL names localhost in both modes.
                return "http://localhost:" + port.ToString(Inv) + "/";
            }
        }

        public static void Stop()
        {
            lock (Sync) { StopLocked(); }
        }

        /// <summary>
        /// Callers must hold Sync. The field is cleared before Close, so when Accept's blocked
        /// GetContext throws it finds _listener != l and ends.
        /// </summary>
        static void StopLocked()
        {
            HttpListener l = _listener;
            if (l == null) return;
            _listener = null;
            try { l.Close(); } catch { }
            Logger.Info(L.U("serwer HTTP: zatrzymany"));
        }

        // Bez sieci: localhost i 127.0.0.1, a gdy Windows nie da 127.0.0.1 - sam localhost.
        static HttpListener TryOpen(int port, bool lan, out Exception err)
        {
            err = null;
            string p = port.ToString(Inv);
            string[][] sets = lan
                ? new[] { new[] { "http://+:" + p + "/" } }
                : new[] { new[] { "http://localhost:" + p + "/", "http://127.0.0.1:" + p + "/" }, new[] { "http://localhost:" + p + "/" } };
            // Each set gets a new HttpListener and a failed one is closed, so err ends as the
            // failure of the last set tried.
            foreach (string[] set in sets)
            {
                HttpListener l = new HttpListener();
                try
                {
                    foreach (string s in set) l.Prefixes.Add(s);
                    l.Start();
                    return l;
                }
                catch (Exception e)
                {
                    err = e;
                    try { l.Close(); } catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the Win32 code carried by listener or socket exceptions, compared against
        /// AccessDenied; any other exception, or null, gives 0.
        /// </summary>
        static int Code(Exception e)
        {
            HttpListenerException h = e as HttpListenerException;
            if (h != null) return h.ErrorCode;
            SocketException s = e as SocketException;
            return s != null ? s.ErrorCode : 0;
        }

        /// <summary>
        /// Access denied points to a Windows-excluded port range; any other code suggests another
        /// program holds the port.
        /// </summary>
        static string Hint(Exception e, int port)
        {
            return Code(e) == AccessDenied
                ? L.FU("Port {0} jest w zakresie wykluczonym przez Windows (Hyper-V/WSL) - wybierz inny port w ustawieniach.", port)
                : L.FU("Sprawdz, czy portu nie zajmuje inny program (netstat -ano | findstr :{0}).", port);
        }

        static void Accept(object o)
        {
            HttpListener l = (HttpListener)o;
            while (true)
            {
                HttpListenerContext c;
                // GetContext blocks until a request arrives and throws once the listener is
                // closed.
                try { c = l.GetContext(); }
                catch
                {
                    // The loop ends only when this listener is no longer current or has stopped
                    // listening; any other error is retried.
                    if (_listener != l || !l.IsListening) return;
                    continue;
                }
                // kazde zapytanie w puli watkow - miniatury i pliki nie blokuja przyjmowania
                ThreadPool.QueueUserWorkItem(Handle, c);
            }
        }

        // ================================================================ ustawienia

        public static void LoadSettings()
        {
            // A missing or unreadable file leaves every setting unchanged. Each Json.Get* call
            // passes the current value as default, so an absent key keeps what is already set.
            lock (SettingsLock)
            {
                Dictionary<string, object> o = null;
                try
                {
                    if (File.Exists(Cfg.SettingsFile)) o = Json.ParseObj(File.ReadAllText(Cfg.SettingsFile, Encoding.UTF8));
                }
                catch (Exception ex) { Logger.Warn(Logger.P(Cfg.SettingsFile) + ": " + ex.Message); }
                if (o == null) return;
                SettingsPort = Json.GetInt(o, "port", SettingsPort);
                WantLan = Json.GetBool(o, "lan", WantLan);
                WantWatcher = Json.GetBool(o, "watcher", WantWatcher);
                WantVideos = Json.GetBool(o, "videos", WantVideos);
                Token = Json.GetStr(o, "token", Token);
                Geo.Enabled = Json.GetBool(o, "geo", Geo.Enabled);
                // Any stored value other than "windows", including a missing one, becomes "kosz".
                Trash.Mode = Json.GetStr(o, "trash", Trash.Mode) == "windows" ? "windows" : "kosz";
                ContentSearch.Want = Json.GetBool(o, "content", ContentSearch.Want);
                UsageStats.Enabled = Json.GetBool(o, "usage", UsageStats.Enabled);
            }
        }

        public static void SaveSettings()
        {
            lock (SettingsLock)
            {
                try
                {
                    // port tej sesji idzie do ustawien, chyba ze podano go tylko na te sesje
                    if (!SessionOnlyPort) SettingsPort = Cfg.Port;
                    // The settings are written as one compact object in the order of the Prop
                    // calls below.
                    JsonWriter w = new JsonWriter();
                    w.Obj();
                    // The port is left out when it is 0, so the next LoadSettings keeps its
                    // current SettingsPort.
                    if (SettingsPort > 0) w.Prop("port", SettingsPort);
                    w.Prop("lan", WantLan).Prop("watcher", WantWatcher).Prop("videos", WantVideos).Prop("token", Token)
                     .Prop("geo", Geo.Enabled).Prop("trash", Trash.Mode).Prop("content", ContentSearch.Want)
                     .Prop("usage", UsageStats.Enabled);
                    w.EndObj();
                    // Writing to a .tmp file first means a failed write never truncates the
                    // existing settings file. The old file is deleted before the move because
                    // File.Move throws when the target exists.
                    string path = Cfg.SettingsFile, tmp = path + ".tmp";
                    // UTF8Encoding(false) writes no byte-order mark.
                    File.WriteAllText(tmp, w.ToString(), new UTF8Encoding(false));
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmp, path);
                }
                catch (Exception ex) { Logger.Warn(Logger.P(Cfg.SettingsFile) + ": " + ex.Message); }
            }
        }

        // Pusty token: nowy losowy, od razu zapisany.
        public static void EnsureToken()
        {
            // Generates a token only when none is set: 16 random bytes become 32 lowercase hex
            // characters, saved at once so the token survives a restart.
            if (Token.Length > 0) return;
            byte[] b = new byte[16];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            StringBuilder sb = new StringBuilder(32);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            Token = sb.ToString();
            SaveSettings();
        }

        // ================================================================ pomocnicze (uzywane tez poza serwerem)

        public static void InvalidatePayload()
        {
            // The generation is bumped together with dropping the cache, so a Payload build
            // started before this call will not be stored.
            lock (PayloadLock) { _payloadGen++; _payload = null; }
        }

        /// <summary>
        /// Query value decoded as UTF-8 from the raw URL ('+' is a space); null when absent.
        /// </summary>
        public static string QueryUtf8(HttpListenerRequest req, string key)
        {
            // Parses RawUrl itself: it splits the text after the first '?' on '&', unescapes each
            // name and value with '+' as a space, and returns the value of the first matching
            // name. For example ?q=caf%C3%A9&t=x with key q gives "café"; a name with no '=' gives
            // "".
            string raw = req.RawUrl;
            int q = raw == null ? -1 : raw.IndexOf('?');
            if (q < 0) return null;
            foreach (string part in raw.Substring(q + 1).Split('&'))
            {
                int eq = part.IndexOf('=');
                if (Unescape(eq >= 0 ? part.Substring(0, eq) : part) == key)
                    return Unescape(eq >= 0 ? part.Substring(eq + 1) : "");
            }
            return null;
        }

        static string Unescape(string s)
        {
            // When unescaping throws on a malformed escape, the original string is returned with
            // its '+' signs unchanged.
            try { return Uri.UnescapeDataString(s.Replace('+', ' ')); }
            catch { return s; }
        }

        // Wysyla tekst i zamyka odpowiedz; JSON rozpoznany po pierwszym znaku.
        public static void TextOut(HttpListenerResponse res, int status, string body)
        {
            // A null body is sent as empty text/plain.
            body = body ?? "";
            // The type is chosen only by the first character: "{...}" or "[...]" becomes
            // application/json and anything else text/plain. Every text response is marked
            // no-store.
            bool json = body.StartsWith("{") || body.StartsWith("[");
            SendBytes(res, status, json ? "application/json; charset=utf-8" : "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(body), "no-store");
        }

        public static void OkOut(HttpListenerResponse res, string json)
        {
            TextOut(res, 200, json);
        }

        /// <summary>
        /// Produces {"error":"..."} with the message escaped by JsonWriter; a null message gives
        /// {"error":null}.
        /// </summary>
        public static string ErrJson(string message)
        {
            return new JsonWriter().Obj().Prop("error", message).EndObj().ToString();
        }

        // Faza skanu / miniatur w jezyku zapytania; "blad: x" zostawia x bez zmian.
        public static string PhaseText(string phase)
        {
            // For "blad: disk full" only the prefix is translated and "disk full" is inserted
            // unchanged; other phases are looked up whole with L.T.
            if (string.IsNullOrEmpty(phase)) return "";
            if (phase.StartsWith("blad: ")) return L.F("blad: {0}", phase.Substring(6));
            return L.T(phase);
        }

        /// <summary>
        /// Built once and sent for every plain success answer.
        /// </summary>
        static readonly string OkJson = new JsonWriter().Obj().Prop("ok", true).EndObj().ToString();

        /// <summary>
        /// Sets status, type, optional Cache-Control and length, writes all bytes and closes. Any
        /// failure, for example a client that has already gone, aborts the connection instead. data
        /// must not be null.
        /// </summary>
        static void SendBytes(HttpListenerResponse res, int status, string type, byte[] data, string cache)
        {
            try
            {
                res.StatusCode = status;
                res.ContentType = type;
                if (cache != null) res.AddHeader("Cache-Control", cache);
                res.ContentLength64 = data.Length;
                res.OutputStream.Write(data, 0, data.Length);
                res.Close();
            }
            catch { Abort(res); }
        }

        /// <summary>
        /// Abort can also throw on a broken connection; that is ignored because nothing more can be
        /// sent.
        /// </summary>
        static void Abort(HttpListenerResponse res)
        {
            try { res.Abort(); } catch { }
        }

        static void Err(HttpListenerResponse res, int status, string text)
        {
            TextOut(res, status, ErrJson(text));
        }

        static bool IsLocal(HttpListenerRequest req)
        {
            IPEndPoint ep = req.RemoteEndPoint;
            if (ep == null) return false;
            IPAddress a = ep.Address;
            if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
            return IPAddress.IsLoopback(a);
        }

        // Cialo zapytania jako obiekt JSON; puste cialo = pusty obiekt, bledny JSON = null.
        static Dictionary<string, object> Body(HttpListenerRequest req)
        {
            // A request with no body yields an empty dictionary, so the handlers' Json.Get*
            // defaults apply.
            if (!req.HasEntityBody) return new Dictionary<string, object>();
            string s;
            using (StreamReader r = new StreamReader(req.InputStream, Encoding.UTF8)) s = r.ReadToEnd();
            if (s.Trim().Length == 0) return new Dictionary<string, object>();
            return Json.ParseObj(s);
        }

        static MediaItem Item(string id)
        {
            return Scanner.Current.Find(id);
        }

        static bool GoodPoint(double lat, double lon)
        {
            // NaN fails both the explicit test and the comparisons; the bounds are inclusive and
            // infinity falls outside them.
            return !double.IsNaN(lat) && !double.IsNaN(lon) && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180;
        }

        static string Coord(double v)
        {
            // At most five decimals with trailing zeros dropped, e.g. 52.2296756 gives "52.22968".
            return v.ToString("0.#####", Inv);
        }

        static string Mime(string name)
        {
            // The lowercased extension picks the type, so ".JPG" matches ".jpg"; unknown or
            // missing extensions are sent as application/octet-stream.
            switch (Path.GetExtension(name).ToLowerInvariant())
            {
                case ".html": case ".htm": return "text/html; charset=utf-8";
                case ".js": return "application/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".json": return "application/json; charset=utf-8";
                case ".txt": return "text/plain; charset=utf-8";
                case ".svg": return "image/svg+xml";
                case ".ico": return "image/x-icon";
                case ".woff2": return "font/woff2";
                case ".jpg": case ".jpeg": case ".jpe": return "image/jpeg";
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".webp": return "image/webp";
                case ".tif": case ".tiff": return "image/tiff";
                case ".heic": case ".heif": return "image/heic";
                case ".avif": return "image/avif";
                case ".mp4": case ".m4v": return "video/mp4";
                case ".mov": return "video/quicktime";
                case ".webm": return "video/webm";
                case ".mkv": return "video/x-matroska";
                case ".avi": return "video/x-msvideo";
                case ".3gp": return "video/3gpp";
                case ".3g2": return "video/3gpp2";
                case ".mpg": case ".mpeg": return "video/mpeg";
                case ".wmv": return "video/x-ms-wmv";
                case ".mts": case ".m2ts": return "video/mp2t";
                default: return "application/octet-stream";
            }
        }

        // ================================================================ zapytanie

        static void Handle(object state)
        {
            HttpListenerContext c = (HttpListenerContext)state;
            HttpListenerRequest req = c.Request;
            string path = "/";
            try
            {
                // Counted before the access check, so refused requests are included.
                Interlocked.Increment(ref _requests);
                // Pool threads are reused, so the thread-static language is set on every request;
                // otherwise a request without ?lang= would inherit the previous request's
                // language. An unknown value falls back to L.Ui.
                L.Cur = L.Norm(QueryUtf8(req, "lang")) ?? L.Ui;
                // AbsolutePath is still percent-encoded, which is why Static unescapes it.
                path = req.Url.AbsolutePath;
                // When Allowed returns false it has already sent the 403 response.
                if (Allowed(c, path)) Route(c, path);
            }
            catch (Exception ex)
            {
                Logger.Error(L.FU("Blad serwera: {0}", req.HttpMethod + " " + path + ": " + ex.Message), ex);
                // If the failing handler had already closed the response, this write fails inside
                // SendBytes and ends in Abort.
                Err(c.Response, 500, L.F("Blad serwera: {0}", ex.Message));
            }
            if (Logger.Http)
            {
                string st;
                // The status is read after the response was closed, which can throw, so "?" is
                // logged then.
                try { st = c.Response.StatusCode.ToString(Inv); } catch { st = "?"; }
                Logger.Info(req.HttpMethod + " " + path + " " + st);
            }
        }

        // Token: z tego komputera niepotrzebny; z sieci w ?t= albo w ciasteczku t.
        static bool Allowed(HttpListenerContext c, string path)
        {
            HttpListenerRequest req = c.Request;
            string tok = Token;
            string q = QueryUtf8(req, "t");
            Cookie k = req.Cookies["t"];
            string ck = k != null ? k.Value : null;
            // link z telefonu (GET /?t=TOKEN): ciasteczko, zeby dalsze zapytania strony nie niosly tokenu
            if (tok.Length > 0 && q == tok && path == "/" && req.HttpMethod == "GET")
                c.Response.AppendHeader("Set-Cookie", "t=" + tok + "; Path=/; Max-Age=31536000; HttpOnly; SameSite=Lax");
            // Local requests pass without any token check; the cookie header above is added before
            // this test, so a local GET /?t=TOKEN gets the cookie too.
            if (IsLocal(req)) return true;
            // Either the query value or the cookie must equal the token exactly; with an empty
            // token no remote request passes.
            if (tok.Length > 0 && (q == tok || ck == tok)) return true;
            // The logged reason separates a request that carried no token at all from one with a
            // wrong token.
            AccessLog.Record(req, string.IsNullOrEmpty(q) && string.IsNullOrEmpty(ck) ? "brak tokenu" : "błędny token", path);
            Err(c.Response, 403, L.T("Brak lub bledny token dostepu."));
            return false;
        }

        static void Route(HttpListenerContext c, string path)
        {
            HttpListenerRequest req = c.Request;
            HttpListenerResponse res = c.Response;
            // Every path outside /api/ goes to the static files, where an unknown one gets 404.
            if (!path.StartsWith("/api/", StringComparison.Ordinal)) { Static(res, path); return; }
            string kind;
            // Matching is exact and ordinal, so a trailing slash or a different case gives 404.
            if (!Routes.TryGetValue(path, out kind)) { Err(res, 404, L.T("nieznany endpoint")); return; }
            bool post = req.HttpMethod == "POST";
            // Only 'P' routes check the method; 'G' routes accept any method.
            if (kind[0] == 'P' && !post) { Err(res, 405, L.T("tylko POST")); return; }
            // Premium routes are refused before any body is read.
            if (kind.EndsWith("+") && !Licence.Active) { Err(res, 403, L.T(PremiumText)); return; }
            Dictionary<string, object> b = null;
            // Every POST body is parsed once here, except for the upload route, which gets the
            // request itself with its body stream unread. GET routes leave b null and do not use
            // it.
            if (post && path != "/api/google/upload")
            {
                b = Body(req);
                // b is null only when the body was not a JSON object.
                if (b == null) { Err(res, 400, L.T("brak danych")); return; }
            }
            MediaItem m;
            string err;
            switch (path)
            {
                case "/api/payload": OkOut(res, Payload()); break;
                case "/api/status": OkOut(res, Status()); break;
                case "/api/thumb":
                    m = Item(QueryUtf8(req, "id"));
                    if (m == null) { Err(res, 404, L.T("nie ma takiego pliku")); break; }
                    int size;
                    // A missing size, or one with a sign, spaces or other characters, falls back
                    // to 200 because NumberStyles.None allows digits only.
                    if (!int.TryParse(QueryUtf8(req, "s"), NumberStyles.None, Inv, out size)) size = 200;
                    // The thumbnail may be cached by the browser, and by no shared cache, for 600
                    // seconds.
                    SendBytes(res, 200, "image/jpeg", Thumbs.Get(m, size), "private, max-age=600");
                    break;
                case "/api/file": FileOut(c); break;
                case "/api/info": FileInfoApi.Handle(c); break;
                case "/api/scan":
                    // Without "full" in the body the scan is started with false.
                    bool full = Json.GetBool(b, "full", false);
                    Scanner.StartAsync(full);
                    // The log names the caller's address only for remote requests.
                    Logger.Info(L.FU("skan na zadanie z {0}", IsLocal(req) ? L.U("lokalnie") : req.RemoteEndPoint.Address.ToString()));
                    OkOut(res, OkJson);
                    break;
                case "/api/fav":
                    // "on" defaults to true. Ids missing from the index are skipped and not
                    // counted, and the data is saved once after the loop.
                    bool on = Json.GetBool(b, "on", true);
                    int nf = 0;
                    foreach (string id in Json.GetStrList(b, "ids"))
                    {
                        m = Item(id);
                        if (m == null) continue;
                        UserData.GetOrAdd(m.Rel).Fav = on;
                        nf++;
                    }
                    UserSaved();
                    Logger.Info(L.U(on ? "ulubione +" : "ulubione -") + " " + nf.ToString(Inv));
                    OkOut(res, OkJson);
                    break;
                case "/api/note":
                    m = Item(Json.GetStr(b, "id", null));
                    if (m == null) { Err(res, 404, L.T("nie ma takiego pliku")); break; }
                    string note = Json.GetStr(b, "note", "");
                    // A note that is empty or only whitespace clears the stored note to null; any
                    // other note is stored as sent, untrimmed.
                    UserData.GetOrAdd(m.Rel).Note = note.Trim().Length > 0 ? note : null;
                    UserSaved();
                    OkOut(res, OkJson);
                    break;
                case "/api/delete": OkOut(res, Delete(b)); break;
                case "/api/trash": OkOut(res, TrashJson()); break;
                case "/api/trash/restore":
                    string trashRel = Json.GetStr(b, "trashRel", "");
                    // The error text from Trash.Restore is returned as is with 400.
                    if (!Trash.Restore(trashRel, out err)) { Err(res, 400, err); break; }
                    Logger.Info(L.FU("przywrocono z kosza: {0}", trashRel));
                    Scanner.StartAsync(false);   // plik wraca do galerii
                    OkOut(res, OkJson);
                    break;
                case "/api/trash/empty":
                    // Emptying the trash requires "confirm": true in the body; anything else gives
                    // 400.
                    if (!Json.GetBool(b, "confirm", false)) { Err(res, 400, L.T("brak potwierdzenia")); break; }
                    long freed;
                    int files = Trash.Purge(out freed);
                    Logger.Info(L.FU("kosz oprozniony trwale: {0} plikow", files));
                    // Reports the number of purged files and the freed bytes returned by
                    // Trash.Purge.
                    OkOut(res, new JsonWriter().Obj().Prop("files", files).Prop("bytes", freed).EndObj().ToString());
                    break;
                case "/api/search": OkOut(res, Search(req)); break;
                case "/api/tiles": TileProxy.ServeListAsync(c); break;
                case "/api/tile": TileProxy.ServeAsync(c); break;
                case "/api/licence":
                    // Activate returns null on success or a Polish reason, which is logged in the
                    // window language and returned in the request language.
                    string why = Licence.Activate(Json.GetStr(b, "data", null), Json.GetStr(b, "signature", null), Json.GetStr(b, "device", null));
                    if (why != null)
                    {
                        Logger.Warn(L.FU("Premium: odrzucony zakup z telefonu - {0}", L.U(why)));
                        Err(res, 400, L.T(why));
                        break;
                    }
                    OkOut(res, new JsonWriter().Obj().Prop("ok", true).Prop("kind", Licence.Kind).EndObj().ToString());
                    break;
                case "/api/licence/revoke":
                    // The "ok" value is whatever Revoke returns, so a refused revoke still answers
                    // 200.
                    OkOut(res, new JsonWriter().Obj().Prop("ok", Licence.Revoke(Json.GetStr(b, "token", null))).EndObj().ToString());
                    break;
                case "/api/refused": OkOut(res, AccessLog.ToJson()); break;
                case "/api/refused/clear": AccessLog.Clear(); OkOut(res, OkJson); break;
                case "/api/usage": UsageStats.AddFromPage(b); OkOut(res, OkJson); break;
                // ---- Premium
                case "/api/trips": OkOut(res, TripsJson()); break;
                case "/api/home": Home(res, b); break;
                case "/api/location": Location(res, b); break;
                case "/api/folder": Folder(res, b); break;
                case "/api/google": GoogleTimeline.Handle(c); break;
                case "/api/google/files": OkOut(res, GoogleTimeline.FilesJson()); break;
                case "/api/google/status": OkOut(res, GoogleTimeline.StatusJson()); break;
                case "/api/google/upload":
                    string rel;
                    // Upload problems raised as InvalidOperationException become 400; any other
                    // exception reaches Handle and becomes 500.
                    try { rel = GoogleTimeline.Upload(req); }
                    catch (InvalidOperationException e) { Err(res, 400, e.Message); break; }
                    OkOut(res, new JsonWriter().Obj().Prop("ok", true).Prop("name", rel).EndObj().ToString());
                    break;
                case "/api/google/delete":
                    try { GoogleTimeline.Delete(Json.GetStr(b, "name", "")); }
                    catch (InvalidOperationException e) { Err(res, 400, e.Message); break; }
                    OkOut(res, OkJson);
                    break;
            }
        }

        // ================================================================ pliki strony

        static void Static(HttpListenerResponse res, string path)
        {
            // "/" serves index.html; any other path is unescaped and loses its leading slashes.
            string rel = path == "/" ? "index.html" : Unescape(path).TrimStart('/');
            byte[] data = null;
            if (Cfg.WebDir != null)
            {
                // The path is made absolute and served only when it still lies under WebDir, so a
                // path whose ".." segments leave that folder is answered like a missing file.
                // Without WebDir the built-in WebFiles are used.
                string full = Path.GetFullPath(Path.Combine(Cfg.WebDir, rel.Replace('/', Path.DirectorySeparatorChar)));
                if (Cfg.IsUnder(full, Cfg.WebDir) && File.Exists(full)) data = File.ReadAllBytes(full);
            }
            else data = WebFiles.Get(rel);
            if (data == null) { Err(res, 404, L.T("nie ma pliku")); return; }
            // Every {{v}} in index.html is replaced with WebFiles.Stamp on each request.
            if (rel == "index.html") data = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(data).Replace("{{v}}", WebFiles.Stamp));
            // no-cache lets the browser keep files but revalidate them on every use.
            SendBytes(res, 200, Mime(rel), data, "no-cache");
        }

        // ================================================================ biblioteka

        static string Payload()
        {
            // The fast path returns the cached string without taking a lock.
            string p = _payload;
            if (p != null) return p;
            int gen;
            // The generation is read before building so that any invalidation during the build can
            // be detected.
            lock (PayloadLock) gen = _payloadGen;
            // Building happens outside the lock, so concurrent requests may each build a copy;
            // only one built under the current generation is cached.
            p = BuildPayload();
            // zmiana w trakcie budowania: ta wersja idzie tylko do tego zapytania
            lock (PayloadLock) { if (gen == _payloadGen) _payload = p; }
            return p;
        }

        static string BuildPayload()
        {
            MediaIndex idx = Scanner.Current;
            // The capacity is sized at about 240 characters per item to limit regrowth.
            JsonWriter w = new JsonWriter(idx.Items.Count * 240 + 256);
            // The root object holds version, premium and the "items" array, which is closed at the
            // end.
            w.Obj().Prop("version", AppVersion.Current).Prop("premium", Licence.Active).ArrProp("items");
            foreach (MediaItem m in idx.Items)
            {
                UserItem u = UserData.Get(m.Rel);
                // "t" is an empty string for items without a date, and "ds" is empty when the date
                // source is null.
                w.Obj().Prop("id", m.Id).Prop("rel", m.Rel).Prop("k", m.Kind)
                 .Prop("t", m.HasDate ? m.Taken.ToString("yyyy-MM-ddTHH:mm:ss", Inv) : "").Prop("ds", m.DateSrc ?? "");
                // Coordinates appear only for items with geo data, rounded to six decimals.
                if (m.HasGeo) w.Prop("lat", m.Lat, 6).Prop("lon", m.Lon, 6);
                // Duration has one decimal and becomes null when NaN; fav and note come from
                // UserData, with false and "" when the item has no user entry.
                w.Prop("gs", m.GeoSrc ?? "").Prop("w", m.Width).Prop("h", m.Height).Prop("size", m.Size)
                 .Prop("dur", m.Duration, 1).Prop("cam", m.Camera ?? "")
                 .Prop("fav", u != null && u.Fav).Prop("note", u != null && u.Note != null ? u.Note : "");
                // "place" is added only when the item has geo data and Geo.BestLabel finds a
                // label.
                string place = m.HasGeo ? Geo.BestLabel(m.Lat, m.Lon) : null;
                if (place != null) w.Prop("place", place);
                w.EndObj();
            }
            w.EndArr().EndObj();
            return w.ToString();
        }

        static string Status()
        {
            ScanProgress sp = Scanner.Progress;
            JsonWriter w = new JsonWriter(1024);
            // ContentSearch.WriteStatus writes its properties into the open "content" object.
            w.Obj().ObjProp("scan").Prop("running", Scanner.IsScanning).Prop("phase", PhaseText(sp.Phase))
             .Prop("done", sp.Done).Prop("total", sp.Total).EndObj()
             .Prop("thumbs", Boot.PrewarmStatus).Prop("premium", Licence.Active)
             .ObjProp("licence").Prop("kind", Licence.Kind).Prop("untilMs", Licence.UntilMs)
             .Prop("daysLeft", Licence.DaysLeft).Prop("expiring", Licence.Expiring).EndObj()
             .ObjProp("content");
            ContentSearch.WriteStatus(w);
            // The first EndObj closes "content" and the last one closes the root.
            w.EndObj().Prop("contentText", ContentSearch.StatusText()).EndObj();
            return w.ToString();
        }

        // Oryginal (albo kopia 720p przy v=720) z obsluga Range; plik tylko w chmurze najpierw sciagany.
        static void FileOut(HttpListenerContext c)
        {
            HttpListenerRequest req = c.Request;
            HttpListenerResponse res = c.Response;
            MediaItem m = Item(QueryUtf8(req, "id"));
            if (m == null) { Err(res, 404, L.T("nie ma pliku")); return; }
            string path;
            // The 720p copy is used only when v=720 and Video.Has reports one; otherwise the
            // original file is served.
            if (QueryUtf8(req, "v") == "720" && Video.Has(m)) path = Video.PathFor(m.Id);
            else
            {
                path = Cfg.FullPath(m.Rel);
                // A path that cannot be resolved or no longer exists gives 404.
                if (path == null || !File.Exists(path)) { Err(res, 404, L.T("nie ma pliku")); return; }
                bool cloud = Cloud.IsCloudOnlyPath(path);
                // A cloud-only file is fetched locally before it is opened below.
                if (cloud) Cloud.Hydrate(path, null);
                // obejrzany plik wraca do chmury po chwili bez uzycia
                if (cloud || Prewarm.IsWatched(path)) Prewarm.FreeAfterUse(path);
            }
            // The sharing flags let other programs read, write or delete the file while it is
            // being sent; the stream buffer is 64 KiB.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16))
            {
                // Without a Range header the whole file is sent; for an empty file to is -1 and
                // the length is 0.
                long len = fs.Length, from = 0, to = len - 1;
                string range = req.Headers["Range"];
                res.AddHeader("Accept-Ranges", "bytes");
                if (!string.IsNullOrEmpty(range))
                {
                    if (!Range(range, len, out from, out to))
                    {
                        res.AddHeader("Content-Range", "bytes */" + len.ToString(Inv));
                        SendBytes(res, 416, "text/plain", new byte[0], null);
                        return;
                    }
                    res.StatusCode = 206;
                    res.AddHeader("Content-Range", "bytes " + from.ToString(Inv) + "-" + to.ToString(Inv) + "/" + len.ToString(Inv));
                }
                try
                {
                    res.ContentType = Mime(path);
                    // With a length of 1000, "bytes=100-" gives bytes 100 to 999, a Content-Length
                    // of 900 and Content-Range "bytes 100-999/1000".
                    res.ContentLength64 = to - from + 1;
                    fs.Position = from;
                    byte[] buf = new byte[1 << 16];
                    // Copies in 64 KiB blocks and stops early if the file returns fewer bytes than
                    // expected.
                    for (long left = to - from + 1; left > 0; )
                    {
                        int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
                        if (n <= 0) break;
                        res.OutputStream.Write(buf, 0, n);
                        left -= n;
                    }
                    res.Close();
                }
                catch { Abort(res); }   // przegladarka przerwala (np. przewijanie filmu)
            }
        }

        // Jeden zakres: "bytes=a-b", "bytes=a-" albo "bytes=-n".
        static bool Range(string h, long len, out long from, out long to)
        {
            // The defaults cover the whole file and stay in place when the header is rejected.
            from = 0; to = len - 1;
            if (!h.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) return false;
            // A request for several ranges such as "0-1,5-6" splits into three parts and is
            // rejected.
            string[] p = h.Substring(6).Trim().Split('-');
            long a, b;
            if (p.Length != 2) return false;
            if (p[0].Length == 0)
            {
                // Suffix form: "bytes=-500" on 1000 bytes gives 500 to 999; a suffix longer than
                // the file starts at 0. A zero suffix or an empty file is rejected.
                if (!long.TryParse(p[1], NumberStyles.None, Inv, out b) || b <= 0 || len == 0) return false;
                from = Math.Max(0, len - b);
                return true;
            }
            // A start at or past the end of the file is rejected, giving 416.
            if (!long.TryParse(p[0], NumberStyles.None, Inv, out a) || a >= len) return false;
            from = a;
            if (p[1].Length == 0) return true;
            if (!long.TryParse(p[1], NumberStyles.None, Inv, out b) || b < a) return false;
            // The end is clipped to the file, e.g. "bytes=0-5000" on 1000 bytes gives 0 to 999.
            to = Math.Min(b, len - 1);
            return true;
        }

        static void UserSaved()
        {
            // After a user-data change the data is marked dirty, saved, and the payload cache is
            // dropped, so the next /api/payload shows the new fav or note.
            UserData.MarkDirty();
            UserData.Save(false);
            InvalidatePayload();
        }

        /// <summary>
        /// Each id is handled on its own and failures are collected in a separate writer, which is
        /// inserted raw as the "errors" array.
        /// </summary>
        static string Delete(Dictionary<string, object> b)
        {
            List<string> done = new List<string>();
            JsonWriter errs = new JsonWriter();
            errs.Arr();
            int nErr = 0;
            string firstErr = null;
            foreach (string id in Json.GetStrList(b, "ids"))
            {
                MediaItem m = Item(id);
                string err;
                // An id missing from the index becomes an error entry rather than being skipped.
                if (m == null) err = L.F("{0}: nie ma w indeksie", id);
                else if (Trash.Delete(m, out err, true)) { done.Add(m.Id); continue; }
                errs.Obj().Prop("id", id).Prop("error", err).EndObj();
                nErr++;
                if (firstErr == null) firstErr = err;
            }
            errs.EndArr();
            // The successfully trashed items are removed from the index in one call after the
            // loop.
            Trash.RemoveFromIndex(done);
            if (done.Count > 0 || nErr > 0)
                Logger.Info(L.FU("usunieto do kosza: {0}", done.Count) + (nErr > 0 ? L.FU(", bledy: {0} ({1})", nErr, firstErr) : ""));
            // Answers {"deleted":n,"errors":[{"id":...,"error":...}]}.
            return new JsonWriter().Obj().Prop("deleted", done.Count).PropRaw("errors", errs.ToString()).EndObj().ToString();
        }

        static string TrashJson()
        {
            JsonWriter w = new JsonWriter(4096);
            w.Obj().Prop("mode", Trash.Mode).ArrProp("entries");
            foreach (TrashEntry e in Trash.Log())
            {
                w.Obj().Prop("when", e.When.ToString("yyyy-MM-ddTHH:mm:ss", Inv)).Prop("id", e.Id).Prop("rel", e.Rel)
                 .Prop("trashRel", e.TrashRel).Prop("size", e.Size).Prop("mode", e.Mode).EndObj();
            }
            w.EndArr().EndObj();
            return w.ToString();
        }

        static string Search(HttpListenerRequest req)
        {
            int level;
            // A missing or non-numeric level means 0; NumberStyles.Integer allows a sign and
            // surrounding spaces.
            if (!int.TryParse(QueryUtf8(req, "level"), NumberStyles.Integer, Inv, out level)) level = 0;
            string english;
            List<ContentSearch.Hit> hits = ContentSearch.Search(QueryUtf8(req, "q"), level, out english);
            JsonWriter w = new JsonWriter(hits == null ? 256 : 64 + hits.Count * 40);
            w.Obj();
            // When Search returns null the answer is {"hits":null,"text":...} with ContentSearch's
            // status text.
            if (hits == null) return w.PropRaw("hits", "null").Prop("text", ContentSearch.StatusText()).EndObj().ToString();
            MediaIndex idx = Scanner.Current;
            w.Prop("english", english).ArrProp("hits");
            foreach (ContentSearch.Hit h in hits)
                if (idx.Find(h.Id) != null) w.Obj().Prop("id", h.Id).Prop("score", h.Score, 4).EndObj();
            w.EndArr().EndObj();
            return w.ToString();
        }

        // ================================================================ Premium

        static string TripsJson()
        {
            MediaIndex idx = Scanner.Current;
            HomeInfo home;
            // Trips.Detect returns the trips and, through out, the home it used.
            List<Trip> trips = Trips.Detect(idx, UserData.GetHome(), out home);
            JsonWriter w = new JsonWriter(8192);
            w.Obj().ObjProp("home").Prop("src", home.Src).Prop("mode", home.Mode).Prop("lat", home.Lat, 6).Prop("lon", home.Lon, 6)
             .Prop("radius", home.Radius, 1).Prop("best", home.Best).Prop("near", home.Near).Prop("merge", home.Merge).EndObj()
             .Prop("countries", Countries.PlaceCountryCount(idx)).ArrProp("trips");
            foreach (Trip t in trips)
            {
                w.Obj().Prop("from", t.From.ToString("yyyy-MM-ddTHH:mm:ss", Inv)).Prop("to", t.To.ToString("yyyy-MM-ddTHH:mm:ss", Inv))
                 .Prop("days", t.Days).Prop("files", t.Files).Prop("withGeo", t.WithGeo).Prop("lat", t.Lat, 5).Prop("lon", t.Lon, 5)
                 .Prop("label", t.Label).Prop("places", t.Places).Prop("country", t.Country).Prop("thumb", t.ThumbId).ArrProp("ids");
                // Members holds positions in idx.Items, which are written out as item ids.
                foreach (int i in t.Members) w.Val(idx.Items[i].Id);
                w.EndArr().EndObj();
            }
            w.EndArr().EndObj();
            return w.ToString();
        }

        static void Home(HttpListenerResponse res, Dictionary<string, object> b)
        {
            string mode = Json.GetStr(b, "mode", "");
            // Only "auto", "manual" and "off" are accepted.
            if (mode != "auto" && mode != "manual" && mode != "off") { Err(res, 400, L.T("zly tryb")); return; }
            HomeSetting h = UserData.GetHome();
            double lat = Json.GetNum(b, "lat", double.NaN), lon = Json.GetNum(b, "lon", double.NaN);
            // Giving either coordinate counts as giving a point, and then GoodPoint rejects it
            // unless both are valid; "manual" requires both.
            bool point = !double.IsNaN(lat) || !double.IsNaN(lon);
            if (mode == "manual" && (double.IsNaN(lat) || double.IsNaN(lon))) { Err(res, 400, L.T("wskaz miejsce domu")); return; }
            if (point && !GoodPoint(lat, lon)) { Err(res, 400, L.T("zle wspolrzedne")); return; }
            // The radius defaults to the stored one and must lie within 1 to 5000 inclusive; the
            // negated test also rejects NaN.
            double radius = Json.GetNum(b, "radius", h.Radius);
            if (!(radius >= 1 && radius <= 5000)) { Err(res, 400, L.T("promien 1-5000 km")); return; }
            h.Mode = mode;
            // Without a point in the body the stored coordinates are kept.
            if (point) { h.Lat = lat; h.Lon = lon; }
            h.Radius = radius;
            h.Merge = Json.GetBool(b, "merge", h.Merge);
            UserData.SetHome(h);
            UserData.Save(true);
            // The log shows coordinates only in manual mode and the mode name otherwise.
            Logger.Info(L.FU("dom dla podrozy: {0}, promien {1} km", mode == "manual" ? Coord(lat) + ", " + Coord(lon) : mode, radius));
            OkOut(res, OkJson);
        }

        static void Location(HttpListenerResponse res, Dictionary<string, object> b)
        {
            // With "clear" the coordinates are ignored and each item's manual pin is reset to NaN
            // with no source.
            bool clear = Json.GetBool(b, "clear", false);
            double lat = Json.GetNum(b, "lat", double.NaN), lon = Json.GetNum(b, "lon", double.NaN);
            if (!clear && !GoodPoint(lat, lon)) { Err(res, 400, L.T("zle wspolrzedne")); return; }
            // The source is stored as "google" only when sent exactly so, and otherwise as "".
            string src = Json.GetStr(b, "src", "") == "google" ? "google" : "";
            int n = 0;
            foreach (string id in Json.GetStrList(b, "ids"))
            {
                MediaItem m = Item(id);
                if (m == null) continue;
                UserItem u = UserData.GetOrAdd(m.Rel);
                if (clear) { u.Lat = double.NaN; u.Lon = double.NaN; u.Src = null; }
                else { u.Lat = lat; u.Lon = lon; u.Src = src; }
                n++;
            }
            // Places are refreshed even when no id matched and n is 0.
            PlacesChanged();
            if (clear) Logger.Info(L.FU("odpieto reczna lokalizacje: {0} plik(ow)", n));
            else if (src == "google") Logger.Info(L.FU("lokalizacja z osi czasu Google: {0} plik(ow)", n));
            else Logger.Info(L.FU("reczna lokalizacja {0}, {1}: {2} plik(ow)", Coord(lat), Coord(lon), n));
            OkOut(res, new JsonWriter().Obj().Prop("ok", true).Prop("count", n).EndObj().ToString());
        }

        static void Folder(HttpListenerResponse res, Dictionary<string, object> b)
        {
            // Backslashes become slashes and outer slashes are trimmed, e.g. "\Trips\2020\"
            // becomes "Trips/2020"; an empty result means the root folder.
            string folder = Json.GetStr(b, "folder", "").Replace('\\', '/').Trim('/');
            bool any = false;
            foreach (MediaItem m in Scanner.Current.Items)
            {
                string f = m.Folder;
                // A folder exists when an item lies in it or below it, compared without case; the
                // root matches only items whose Folder is empty.
                if (folder.Length == 0 ? f.Length == 0
                    : f.Equals(folder, StringComparison.OrdinalIgnoreCase) || f.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase))
                { any = true; break; }
            }
            if (!any) { Err(res, 400, L.T("brak folderu")); return; }
            if (Json.GetBool(b, "clear", false))
            {
                // Clearing removes the entry stored under the normalized folder name.
                UserData.Folders.Remove(folder);
                UserData.MarkDirty();
                Logger.Info(L.FU("usunieto miejsce folderu {0}", folder));
            }
            else
            {
                double lat = Json.GetNum(b, "lat", double.NaN), lon = Json.GetNum(b, "lon", double.NaN);
                if (!GoodPoint(lat, lon)) { Err(res, 400, L.T("zle wspolrzedne")); return; }
                string name = Json.GetStr(b, "name", "").Trim();
                FolderPlace old = UserData.GetFolder(folder);
                // A new manual place keeps the old Skip flag; an empty name is stored as null.
                UserData.SetFolder(folder, new FolderPlace { Manual = true, Lat = lat, Lon = lon, Name = name.Length > 0 ? name : null, Skip = old != null && old.Skip });
                Logger.Info(L.FU("miejsce folderu {0}: {1}, {2}", folder, Coord(lat), Coord(lon)));
            }
            PlacesChanged();
            OkOut(res, OkJson);
        }

        // Reczne miejsca zmienione: zapis, polozenia w indeksie od nowa, nowy payload.
        static void PlacesChanged()
        {
            UserData.MarkDirty();
            UserData.Save(false);
            // The manual places are applied to the current index before the payload cache is
            // dropped, so the rebuilt payload shows them.
            Scanner.ApplyLocations(Scanner.Current);
            InvalidatePayload();
        }
    }
}
