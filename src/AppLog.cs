/*
 * Collects timestamped log lines in memory for the running process. It scrubs local paths, URL
 * query strings and mail addresses out of them, and turns each session into a JSON report file in
 * the logs folder under local application data. Add keeps the first 300 lines in Head and later
 * ones in a size-bounded Tail queue, so a long session keeps both its start and its latest part.
 * Init has to run first: it hooks the unhandled-exception handlers, and Recover turns a
 * session.json left by an earlier process into a pending report. Tick, Leave and the crash
 * handlers call Cut or SaveSession, and Send uploads pending reports oldest first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TravelGallery
{
    public static class AppLog
    {
        /// <summary>
        /// Number of lines kept verbatim from the start of a session before later lines go to Tail.
        /// </summary>
        const int HeadMax = 300;
        /// <summary>
        /// Bound on the summed string lengths of Tail, counted in characters rather than encoded
        /// bytes; past it the oldest tail lines are dropped.
        /// </summary>
        const int TailBytes = 300000;
        /// <summary>
        /// Cap on the cleaned message length, applied before the timestamp and the exception trace
        /// are added.
        /// </summary>
        const int LineMax = 3000;
        /// <summary>
        /// Number of newest -err.json reports that Cut keeps; older ones are deleted.
        /// </summary>
        const int MaxErrFiles = 20;

        /// <summary>
        /// Builds the line "HH:mm:ss.fff L message" and appends any exception trace. Every
        /// exception is swallowed, so logging never throws to the caller. Level 'E' counts as an
        /// error, which makes the session report not ok.
        /// </summary>
        public static void Add(char lvl, string msg, Exception ex)
        {
            try
            {
                string m = Clean(msg);
                if (m.Length > LineMax) m = m.Substring(0, LineMax) + "…";
                string line = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + lvl + " " + m + (ex != null ? Trace(ex) : "");
                lock (Sync)
                {
                    // The post-increment tests the count before it rises, so only the first error
                    // of a session sets _first, cut to 200 characters.
                    if (lvl == 'E') { if (_errors++ == 0) _first = m.Length > 200 ? m.Substring(0, 200) : m; }
                    if (Head.Count < HeadMax) Head.Add(line);
                    else
                    {
                        Tail.Enqueue(line);
                        _tailBytes += line.Length;
                        // With Tail near 300000 characters, adding a 5000-character line dequeues
                        // the oldest lines until the total is back under the limit, and each one
                        // counts in _dropped. The Count > 1 guard keeps the newest line even when
                        // it alone exceeds the limit.
                        while (_tailBytes > TailBytes && Tail.Count > 1) { _tailBytes -= Tail.Dequeue().Length; _dropped++; }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A second call returns at once.
        /// </summary>
        public static void Init()
        {
            if (_inited) return;
            _inited = true;
            try { Directory.CreateDirectory(Dir); } catch { }
            // On a fatal unhandled exception the error is logged and the report's first field is
            // overwritten with the exception type and message. Cut then writes a crash report at
            // once, because the process may end when this handler returns.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                try
                {
                    Exception ex = e.ExceptionObject as Exception;
                    Add('E', "AWARIA programu (niezłapany wyjątek, wątek " + (Thread.CurrentThread.Name ?? Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture)) + ")", ex);
                    lock (Sync)
                    {
                        _first = "awaria: " + (ex != null ? ex.GetType().Name + " " + Clean(ex.Message) : "?");
                        if (_first.Length > 200) _first = _first.Substring(0, 200);
                    }
                    Cut("awaria", true);
                }
                catch { }
            };
            // The snapshot goes to session.json before the standard exception dialog is shown.
            // Only Abort cuts the session and exits; otherwise the program continues with the
            // session still open.
            Application.ThreadException += (s, e) =>
            {
                Add('E', "niezłapany wyjątek w oknie", e.Exception);
                SaveSession();
                using (var dlg = new ThreadExceptionDialog(e.Exception))
                {
                    if (dlg.ShowDialog() == DialogResult.Abort)
                    {
                        Cut("zamknięcie po wyjątku w oknie", true);
                        Application.Exit();
                    }
                }
            };
            // Recover runs before the start line is added, so its warning can sit right before the
            // start line in the new session.
            Recover();
            Add('I', "=== start procesu: " + Describe(), null);
        }

        /// <summary>
        /// Walks the exception and at most five inner exceptions, and returns true if any of them
        /// is a web, socket, HTTP listener or timeout exception.
        /// </summary>
        public static bool Network(Exception ex)
        {
            for (int i = 0; ex != null && i < 6; i++, ex = ex.InnerException)
                if (ex is System.Net.WebException || ex is System.Net.Sockets.SocketException || ex is System.Net.HttpListenerException || ex is TimeoutException) return true;
            return false;
        }

        /// <summary>
        /// The order matters. Marked private spans go first, then known folders become
        /// placeholders, so KnownTailRx can hide whatever follows a placeholder up to a quote,
        /// colon or line end. Library and data folders are replaced before the profile, so a
        /// library inside the profile shows as &lt;biblioteka&gt;. Example: a photo path under the
        /// user profile becomes "&lt;profil&gt;\…".
        /// </summary>
        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = PrivRx.Replace(s, "…");
            s = Known(s, Cfg.Root, "<biblioteka>");
            s = Known(s, Cfg.AppDir, "<dane>");
            s = Known(s, Cfg.CacheDir, "<cache>");
            s = Known(s, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "<profil>");
            s = KnownTailRx.Replace(s, "$1\\…");
            s = QuotedPathRx.Replace(s, "$1…$2");
            s = QueryRx.Replace(s, "$1?…");
            return MailRx.Replace(s, "…@…");
        }

        /// <summary>
        /// Null, empty and very short paths are skipped, so a bare drive root such as "C:\" is
        /// never replaced. Otherwise every case-insensitive occurrence of the path, without its
        /// trailing backslash, is replaced.
        /// </summary>
        static string Known(string s, string path, string name)
        {
            if (string.IsNullOrEmpty(path) || path.Length < 4) return s;
            string p = path.TrimEnd('\\');
            int i;
            while ((i = s.IndexOf(p, StringComparison.OrdinalIgnoreCase)) >= 0) s = s.Substring(0, i) + name + s.Substring(i + p.Length);
            return s;
        }

        /// <summary>
        /// Appends the exception and up to three inner ones, each with type, cleaned message and at
        /// most 18 stack frames for the outer exception and 8 for inner ones. Example: 25 outer
        /// frames give 18 lines plus "… 7 więcej".
        /// </summary>
        static string Trace(Exception ex)
        {
            var b = new StringBuilder();
            for (int d = 0; ex != null && d < 4; d++, ex = ex.InnerException)
            {
                b.Append(d == 0 ? "\n  " : "\n  Caused by: ").Append(ex.GetType().FullName).Append(": ").Append(Clean(ex.Message));
                string st = ex.StackTrace;
                if (!string.IsNullOrEmpty(st))
                {
                    string[] fr = st.Replace("\r", "").Split('\n');
                    int cap = d == 0 ? 18 : 8;
                    for (int i = 0; i < fr.Length && i < cap; i++) b.Append("\n    ").Append(Clean(fr[i].Trim()));
                    if (fr.Length > cap) b.Append("\n    … ").Append(fr.Length - cap).Append(" więcej");
                }
            }
            return b.ToString();
        }

        /// <summary>
        /// Field order and sizes follow the native memory-status structure that
        /// GlobalMemoryStatusEx fills; Length must hold the struct size before the call.
        /// </summary>
        struct MemStatus
        {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalMemoryStatusEx(ref MemStatus m);

        /// <summary>
        /// Filled by Describe; OsText calls Describe once when the value is still empty and falls
        /// back to "Windows".
        /// </summary>
        static string _os;
        public static string OsText() { if (_os == null) Describe(); return _os ?? "Windows"; }

        /// <summary>
        /// Builds the process description line. Registry or memory errors are swallowed and leave
        /// "Windows" and 0 MB.
        /// </summary>
        static string Describe()
        {
            string os = "Windows";
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    if (k != null)
                    {
                        string build = Convert.ToString(k.GetValue("CurrentBuild"), CultureInfo.InvariantCulture);
                        int bn;
                        string prod = Convert.ToString(k.GetValue("ProductName"), CultureInfo.InvariantCulture);
                        // The registry product name still reads Windows 10 on Windows 11, so
                        // builds 22000 and up are renamed.
                        if (int.TryParse(build, out bn) && bn >= 22000) prod = prod.Replace("Windows 10", "Windows 11");
                        os = prod + " " + Convert.ToString(k.GetValue("DisplayVersion"), CultureInfo.InvariantCulture) + " (build " + build + "." + Convert.ToString(k.GetValue("UBR"), CultureInfo.InvariantCulture) + ")";
                    }
            }
            catch { }
            {
                long ramMb = 0;
                try
                {
                    MemStatus ms = new MemStatus { Length = (uint)Marshal.SizeOf(typeof(MemStatus)) };
                    // Dividing TotalPhys by 1048576 gives whole megabytes.
                    if (GlobalMemoryStatusEx(ref ms)) ramMb = (long)(ms.TotalPhys / 1048576UL);
                }
                catch { }
                _os = os;
                return "Travel Gallery serwer " + AppVersion.Current + (Licence.FromSource ? " (ze źródeł)" : "") + ", " + os + (Environment.Is64BitProcess ? ", 64-bit" : ", 32-bit") + ", .NET " + Environment.Version + ", RAM " + ramMb + " MB, " + Environment.ProcessorCount + " rdzeni, język " + CultureInfo.CurrentUICulture.Name;
            }
        }

        static readonly TimeSpan Daily = TimeSpan.FromHours(24);
        /// <summary>
        /// Sync guards Head, Tail and the counters below; Add, Snapshot, Tick and the crash handler
        /// take it.
        /// </summary>
        static readonly object Sync = new object();
        static readonly List<string> Head = new List<string>();
        static readonly Queue<string> Tail = new Queue<string>();
        static int _tailBytes, _dropped, _errors;
        static string _first = "";
        static bool _crash;
        /// <summary>
        /// 0 or 1, switched by Send through Interlocked so that only one upload loop runs at a
        /// time.
        /// </summary>
        static int _busy;
        static bool _inited;
        /// <summary>
        /// Unix milliseconds at which the current session began; Tick compares it with Daily, and a
        /// reset Snapshot moves it forward.
        /// </summary>
        static long _startMs = NowMs();

        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TravelGallery\\logs"); } }
        static string SessionFile { get { return Path.Combine(Dir, "session.json"); } }
        static long NowMs() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }

        /// <summary>
        /// Eight random bytes written as 16 lowercase hex characters; it serves as the report id
        /// and makes file names unique.
        /// </summary>
        static string NewId()
        {
            byte[] b = new byte[8];
            using (System.Security.Cryptography.RandomNumberGenerator r = System.Security.Cryptography.RandomNumberGenerator.Create()) r.GetBytes(b);
            var s = new StringBuilder();
            foreach (byte x in b) s.Append(x.ToString("x2"));
            return s.ToString();
        }

        /// <summary>
        /// session.json is present only when the previous process saved it and never reached Cut,
        /// because Cut deletes it. Recover renames the file into a pending report, which keeps its
        /// ok flag. The 13-digit zero-padded millisecond prefix makes ordinal name order equal time
        /// order.
        /// </summary>
        static void Recover()
        {
            try
            {
                if (!File.Exists(SessionFile)) return;
                string old = File.ReadAllText(SessionFile, Encoding.UTF8);
                File.Delete(SessionFile);
                string name = NowMs().ToString("0000000000000", CultureInfo.InvariantCulture) + "-" + NewId() + (old.Contains("\"ok\":true") ? "-ok.json" : "-err.json");
                File.WriteAllText(Path.Combine(Dir, name), old, new UTF8Encoding(false));
                Add('W', "poprzedni proces zakończył się bez zamknięcia programu (zabity, awaria albo wyłączenie komputera) - jego sesja wysłana jako przerwana", null);
            }
            catch { }
        }

        /// <summary>
        /// Removes each span from PrivOpen to the next PrivClose, so callers can wrap private text
        /// in these control characters to keep it out of reports.
        /// </summary>
        static readonly Regex PrivRx = new Regex(PrivOpen + @"[^" + PrivClose + "]*" + PrivClose, RegexOptions.None);
        public const char PrivOpen = '\u0001';
        public const char PrivClose = '\u0002';
        /// <summary>
        /// Keeps scheme, host and path but replaces the whole query with "?…".
        /// </summary>
        static readonly Regex QueryRx = new Regex(@"(https?://[^\s?#""'<>]+)\?[^\s""'<>]*");
        /// <summary>
        /// Keeps the surrounding quotes of a quoted drive-letter or UNC path and replaces its
        /// content with an ellipsis.
        /// </summary>
        static readonly Regex QuotedPathRx = new Regex(@"(['""„“])(?:[A-Za-z]:\\|\\\\)[^'""„”“\r\n]*(['""”“])");
        static readonly Regex KnownTailRx = new Regex(@"(<biblioteka>|<dane>|<cache>|<profil>)[\\/][^'""„”“\r\n:]*");
        static readonly Regex MailRx = new Regex(@"[\w.+-]+@[\w-]+\.[\w.-]+");

        /// <summary>
        /// Under the lock it joins Head, a marker with the dropped-line count, Tail and a closing
        /// line with the reason. It also reads ok (no errors), start, first and crash. With reset
        /// it then clears everything, so the next session starts now. The JSON is built after the
        /// lock is released; n is the report id.
        /// </summary>
        static string Snapshot(string why, bool crash, bool reset, string n)
        {
            long now = NowMs();
            var log = new StringBuilder();
            bool ok;
            long start;
            string first;
            lock (Sync)
            {
                foreach (string l in Head) log.Append(l).Append('\n');
                if (_dropped > 0) log.Append("… pominięto ").Append(_dropped).Append(" linii ze środka sesji …\n");
                foreach (string l in Tail) log.Append(l).Append('\n');
                log.Append(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(" I --- ").Append(why).Append('\n');
                ok = _errors == 0;
                start = _startMs;
                first = _first;
                crash = crash || _crash;
                if (reset)
                {
                    Head.Clear();
                    Tail.Clear();
                    _tailBytes = 0;
                    _dropped = 0;
                    _errors = 0;
                    _first = "";
                    _crash = false;
                    _startMs = now;
                }
            }
            var w = new JsonWriter(log.Length + 512);
            w.Obj().Prop("v", 1).Prop("app", "windows").Prop("n", n).Prop("ok", ok).Prop("crash", crash).Prop("start", start).Prop("end", now).Prop("first", first).Prop("ver", AppVersion.Current + (Licence.FromSource ? "-src" : "")).Prop("os", OsText()).Prop("log", log.ToString()).EndObj();
            return w.ToString();
        }

        /// <summary>
        /// Ends the session. The report is written to a .tmp file and then renamed, so Send never
        /// reads a half-written report. Cut then deletes session.json and prunes old reports.
        /// </summary>
        static void Cut(string why, bool crash)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                string id = NewId();
                string snap = Snapshot("koniec sesji: " + why, crash, true, id);
                // Snapshot returns only the JSON text, so the ok state is read back from it to
                // pick the file suffix.
                bool ok = snap.Contains("\"ok\":true");
                string name = NowMs().ToString("0000000000000", CultureInfo.InvariantCulture) + "-" + id + (ok ? "-ok.json" : "-err.json");
                string path = Path.Combine(Dir, name);
                File.WriteAllText(path + ".tmp", snap, new UTF8Encoding(false));
                File.Move(path + ".tmp", path);
                try { File.Delete(SessionFile); } catch { }
                List<string> files = Pending();
                // Names sort by time, so after an ok report every older -ok report is deleted and
                // only the newest one remains.
                if (ok)
                    foreach (string f in files)
                        if (f.EndsWith("-ok.json") && string.CompareOrdinal(Path.GetFileName(f), name) < 0) File.Delete(f);
                List<string> errs = files.FindAll(p => p.EndsWith("-err.json"));
                // Pending sorts oldest first, so this deletes the oldest error reports beyond 20.
                // Example: 23 error files lose the first 3.
                for (int i = 0; i < errs.Count - MaxErrFiles; i++) File.Delete(errs[i]);
            }
            catch { }
        }

        /// <summary>
        /// Writes a non-resetting snapshot to session.json by way of a temp file, so an abrupt end
        /// leaves the latest state for Recover. Its closing line marks the session as interrupted.
        /// </summary>
        static void SaveSession()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                string snap = Snapshot("sesja przerwana (ostatni zapis stanu dziennika)", false, false, NewId());
                File.WriteAllText(SessionFile + ".tmp", snap, new UTF8Encoding(false));
                if (File.Exists(SessionFile)) File.Delete(SessionFile);
                File.Move(SessionFile + ".tmp", SessionFile);
            }
            catch { }
        }

        /// <summary>
        /// Lists report files except session.json; temp files ending in .tmp do not match the
        /// pattern. On a listing error it returns an empty list. The ordinal sort puts the oldest
        /// first.
        /// </summary>
        static List<string> Pending()
        {
            var r = new List<string>();
            try { foreach (string f in Directory.GetFiles(Dir, "*.json")) if (Path.GetFileName(f) != "session.json") r.Add(f); } catch { }
            r.Sort(StringComparer.Ordinal);
            return r;
        }

        /// <summary>
        /// After 24 hours the session is cut as a daily report and a new one starts; otherwise only
        /// session.json is refreshed. Either way an upload with a 15-second timeout follows.
        /// </summary>
        public static void Tick()
        {
            bool daily;
            lock (Sync) daily = NowMs() - _startMs >= (long)Daily.TotalMilliseconds;
            if (daily) Cut("raport dzienny (serwer działa dalej)", false); else SaveSession();
            Send(15000);
        }

        /// <summary>
        /// A timeoutMs of zero or less writes the final report but skips the upload, so the report
        /// waits for a later Send.
        /// </summary>
        public static void Leave(string why, int timeoutMs)
        {
            Add('I', "zamknięcie: " + why, null);
            Cut("zamknięcie programu (" + why + ")", false);
            if (timeoutMs > 0) Send(timeoutMs);
        }

        public static void Send(int timeoutMs)
        {
            // If another Send is running, this call returns at once without waiting.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
            try
            {
                string id = UsageStats.DeviceId;
                // Without a device id nothing is sent and the files stay.
                if (id.Length == 0) return;
                foreach (string f in Pending())
                {
                    int code = -1;
                    try
                    {
                        string json = File.ReadAllText(f, Encoding.UTF8);
                        if (!json.StartsWith("{")) { File.Delete(f); continue; }
                        // The device id becomes the first property by replacing the report's
                        // opening brace. The body is then gzip-compressed.
                        byte[] body = Encoding.UTF8.GetBytes("{\"id\":\"" + id + "\"," + json.Substring(1));
                        byte[] z;
                        using (var ms = new MemoryStream())
                        {
                            // leaveOpen keeps the memory stream usable after the gzip stream is
                            // disposed, and disposing writes the gzip footer before ToArray.
                            using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, true)) gz.Write(body, 0, body.Length);
                            z = ms.ToArray();
                        }
                        Updates.EnableTls12();
                        var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(TileProxy.SiteBase + "/log.php");
                        req.Method = "POST"; req.ContentType = "application/x-travelgallery-log"; req.UserAgent = "TravelGallery (Windows)";
                        req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs; req.ContentLength = z.Length;
                        using (var s = req.GetRequestStream()) s.Write(z, 0, z.Length);
                        using (var resp = (System.Net.HttpWebResponse)req.GetResponse()) code = (int)resp.StatusCode;
                    }
                    catch (System.Net.WebException we)
                    {
                        var resp = we.Response as System.Net.HttpWebResponse;
                        if (resp != null) { code = (int)resp.StatusCode; resp.Close(); }
                    }
                    catch { }
                    // A 2xx, 400 or 413 status deletes the file, whether it was accepted or
                    // rejected for good. Any other status, or no response at all (code stays -1),
                    // stops the loop and keeps this file and later ones for the next attempt.
                    if ((code >= 200 && code < 300) || code == 400 || code == 413)
                    {
                        try { File.Delete(f); }
                        catch { }
                        continue;
                    }
                    return;
                }
            }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }
    }
}
