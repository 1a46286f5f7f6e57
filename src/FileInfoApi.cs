/*
 * Builds the JSON details for one media item, looked up by the "id" query value, and writes it to
 * the HTTP response. The details cover whether the source file exists or is only in the cloud,
 * every cached thumbnail found on disk, and, for videos, the size and frame dimensions of the 720p
 * version. With exif=1 it adds the rows from Read: file facts plus an EXIF dump for photos or
 * flattened ffprobe output for videos. With pobierz=1 a cloud-only file is downloaded for that
 * read and released right after. Frame sizes of the 720p version come from ProbePreview, which
 * keeps its results in VidCache under a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace TravelGallery {
// -------------------------------------------------------------------------
// Metryki pliku zdjecia albo filmu
// -------------------------------------------------------------------------

public static class FileInfoApi {

    // Drobna pamiec podreczna na dane ffprobe (rozmiar klatki wersji 720p).
    // Klucz: id pliku. Wpis wazny dopoki zgadza sie rozmiar na dysku - jesli
    // plik sie zmieni (np. wersja 720p powstala od nowa), dane trzeba odczytac od nowa.
    class VidInfo {
        /// <summary>
        /// W and H stay 0 when ffprobe is not configured, fails, or the file is cloud-only, and
        /// Handle reads W == 0 as "unknown".
        /// </summary>
        public int W, H;
        /// <summary>
        /// The file length this entry was measured for; a different length on a later call makes
        /// the entry stale.
        /// </summary>
        public long Bytes;
        public DateTime At;
    }

    /// <summary>
    /// Shared by request threads, so every access goes through lock(VidCache); entries are
    /// overwritten but never removed.
    /// </summary>
    static readonly Dictionary<string, VidInfo> VidCache =
        new Dictionary<string, VidInfo>(StringComparer.Ordinal);

    public static void Handle(HttpListenerContext ctx) {
        string id = ctx.Request.QueryString["id"];
        MediaItem m = Scanner.Current.Find(id);
        // An unknown id ends with a 404 error JSON and nothing else is written.
        if (m == null) { Server.TextOut(ctx.Response, 404, Server.ErrJson(L.T("nie ma takiego pliku"))); return; }

        bool full = ctx.Request.QueryString["exif"] == "1";
        bool fetch = ctx.Request.QueryString["pobierz"] == "1";

        string full_path = Cfg.FullPath(m.Rel);
        bool fileOk = File.Exists(full_path);
        // The cloud check only runs for an existing file, so a missing file gives brakPliku true
        // and wChmurze false.
        bool cloud = fileOk && Cloud.IsCloudOnlyPath(full_path);

        JsonWriter j = new JsonWriter(8192);
        j.Obj();
        j.Prop("id", m.Id);
        j.Prop("nazwa", m.FileName);
        j.Prop("rel", m.Rel);
        j.Prop("film", m.Kind == "v");
        j.Prop("wChmurze", cloud);     // plik jest tylko w chmurze
        j.Prop("brakPliku", !fileOk);  // plik nie istnieje na dysku (ani placeholder)

        // stan miniatur na dysku: ktore sa juz utworzone, jakie maja rozmiary i ile waza
        j.ArrProp("miniatury");
        for (int si = 0; si < Thumbs.Sizes.Length; si++) {
            string cp = Thumbs.CachePath(m.Id, Thumbs.Sizes[si]);
            FileInfo cpFi;
            // The FileInfo constructor throws on an invalid path, and that size is then left out
            // of the list.
            try { cpFi = new FileInfo(cp); } catch { continue; }
            // Only non-empty cache files count as created thumbnails.
            if (cpFi.Exists && cpFi.Length > 0) {
                // Width and height come from the JPEG header on disk, not from the requested size.
                int tw, th; ExifReader.JpegSize(cp, out tw, out th);
                j.Obj();
                j.Prop("px", Thumbs.Sizes[si]);
                j.Prop("w", tw);
                j.Prop("h", th);
                j.Prop("bajty", cpFi.Length);
                j.EndObj();
            }
        }
        j.EndArr();

        // wersja filmu w 720p - ile waży i jakie ma wymiary (skalowane z oryginału)
        if (m.Kind == "v") {
            j.Prop("bezWersji720", Video.NotNeeded(m));
            string v720 = Video.PathFor(m.Id);
            FileInfo fv = null;
            try { fv = new FileInfo(v720); } catch { }
            if (fv != null && fv.Exists && fv.Length > 0) {
                VidInfo cv = ProbePreview(m.Id, v720, fv.Length);
                int ow = cv.W, oh = cv.H;
                bool est = false;
                // If the probe gave no width, the size is estimated from the original's dimensions
                // and marked szacowane.
                if (ow == 0 && m.Width > 0 && m.Height > 0) { Predict(m.Width, m.Height, out ow, out oh); est = true; }
                j.ObjProp("wersja720");
                j.Prop("w", ow); j.Prop("h", oh);
                j.Prop("szacowane", est);
                j.Prop("bajty", fv.Length);
                j.Prop("wChmurze", Cloud.IsCloudOnlyPath(v720));
                j.EndObj();
            }
        }

        if (full) {
            // EXIF czyta tylko faktyczny plik. Gdy plik jest tylko w chmurze i nie
            // poproszono o pobranie, oddajemy pusta liste z flaga trzebaPobrac.
            bool wczytaj = fileOk && !cloud;
            // Downloading is attempted only for an existing cloud-only file when the caller asked
            // for it; a failed Hydrate leaves wczytaj false.
            if (!wczytaj && fileOk && fetch && Cloud.Hydrate(full_path, null)) {
                wczytaj = true;
                Logger.Info(L.FU("EXIF: pobrano z chmury {0}", m.Rel));
            }

            if (!wczytaj) {
                // The flag is true only when the file exists, because only then could a download
                // help; a missing file gives false and an empty list.
                j.Prop("trzebaPobrac", fileOk);
                j.ArrProp("dane");
                j.EndArr();
            } else {
                j.ArrProp("dane");
                foreach (var kv in Read(m, full_path)) {
                    j.Obj(); j.Prop("k", kv.Key); j.Prop("v", kv.Value); j.EndObj();
                }
                j.EndArr();

                // plik pobrano tylko na potrzeby odczytu metryk - od razu
                // oddajemy go z powrotem do chmury
                if (cloud && fetch) {
                    // This is reached only after a successful Hydrate. Watched paths are released
                    // through FreeAfterUse and all others through FreeAfterRead.
                    if (Prewarm.IsWatched(full_path)) Prewarm.FreeAfterUse(full_path);
                    else Prewarm.FreeAfterRead(full_path);
                }
            }
        }

        j.EndObj();
        Server.OkOut(ctx.Response, j.ToString());
    }

    static List<KeyValuePair<string, string>> Read(MediaItem m, string full) {
        List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();
        try {
            // If FileInfo fails, the file rows are skipped but the EXIF or ffprobe rows are still
            // added.
            FileInfo fi = new FileInfo(full);
            rows.Add(new KeyValuePair<string, string>(L.T("Plik · Sciezka"), m.Rel));
            rows.Add(new KeyValuePair<string, string>(L.T("Plik · Rozmiar"), fi.Length.ToString("#,0", L.Culture) + " B"));
            rows.Add(new KeyValuePair<string, string>(L.T("Plik · Zmieniony"), fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
        } catch { }

        if (m.Kind == "v") {
            rows.AddRange(Ffprobe(full));
        } else {
            List<KeyValuePair<string, string>> ex = ExifReader.Dump(full);
            // A photo without EXIF gets one explanatory row instead of an empty section.
            if (ex.Count == 0) rows.Add(new KeyValuePair<string, string>("EXIF", L.T("plik nie ma danych EXIF")));
            else rows.AddRange(ex);
        }
        return rows;
    }

    static List<KeyValuePair<string, string>> Ffprobe(string path) {
        List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();
        // Without a configured ffprobe the result is a single row with instructions.
        if (string.IsNullOrEmpty(Cfg.FfprobePath)) {
            rows.Add(new KeyValuePair<string, string>("ffprobe", L.T("brak - zainstaluj ffmpeg, zeby zobaczyc dane filmu")));
            return rows;
        }
        try {
            ProcessStartInfo psi = new ProcessStartInfo(Cfg.FfprobePath,
                "-v quiet -print_format json -show_format -show_streams " + Quote(path));
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            string json;
            using (Process p = Process.Start(psi)) {
                // All output is read before waiting, and the 30-second wait only kills a process
                // that is still running after closing its output.
                json = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } }
            }
            Dictionary<string, object> root = Json.ParseObj(json);
            if (root == null) return rows;

            Dictionary<string, object> fmt = Json.GetObj(root, "format");
            if (fmt != null) Flatten(fmt, "Format", rows);

            List<Dictionary<string, object>> streams = Json.GetObjList(root, "streams");
            int n = 0;
            foreach (Dictionary<string, object> st in streams) {
                n++;
                string type = Json.GetStr(st, "codec_type", "?");
                // Streams are numbered from 1 in ffprobe's order, giving groups such as "Strumien
                // 1 (video)".
                Flatten(st, L.F("Strumien {0} ({1})", n.ToString(CultureInfo.InvariantCulture), type), rows);
            }
        } catch (Exception ex) {
            // Any exception adds one row with its message, and the rows gathered before it stay.
            rows.Add(new KeyValuePair<string, string>("ffprobe", ex.Message));
        }
        return rows;
    }

    // sciezka jako jeden argument wiersza polecen, z ucieczka cudzyslowow
    static string Quote(string s) {
        // Follows Windows command-line rules: backslashes are literal unless a quote follows. For
        // example, a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\" so the closing quote is
        // not escaped.
        if (s == null) s = "";
        StringBuilder sb = new StringBuilder("\"");
        int bs = 0;
        foreach (char ch in s) {
            // A run of backslashes is held back until the next character shows whether it must be
            // doubled.
            if (ch == '\\') { bs++; continue; }
            if (ch == '"') { sb.Append('\\', bs * 2 + 1); sb.Append('"'); }
            else { sb.Append('\\', bs); sb.Append(ch); }
            bs = 0;
        }
        sb.Append('\\', bs * 2);
        sb.Append('"');
        return sb.ToString();
    }

    // slownik ze zagniezdzeniem (np. tags) sklada sie w wiersze "grupa - podklucz"
    static void Flatten(Dictionary<string, object> o, string group, List<KeyValuePair<string, string>> rows) {
        foreach (KeyValuePair<string, object> kv in o) {
            // Nested objects recurse with their key added to the group, for example "Format · tags
            // · title".
            if (kv.Value is Dictionary<string, object>) {
                Flatten((Dictionary<string, object>)kv.Value, group + " · " + kv.Key, rows);
            } else if (kv.Value != null) {
                string val = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                // Null and empty values are skipped; values longer than 160 characters are cut to
                // 160 plus an ellipsis.
                if (val == null || val.Length == 0) continue;
                if (val.Length > 160) val = val.Substring(0, 160) + "…";
                rows.Add(new KeyValuePair<string, string>(group + " · " + kv.Key, val));
            }
        }
    }

    // Szacunek wymiarow wersji 720p z wymiarow oryginalu.
    static void Predict(int w, int h, out int ow, out int oh) {
        ow = w; oh = h;
        int shortSide = Math.Min(w, h);
        // A video whose short side already fits is kept at its own size.
        if (shortSide <= Video.MaxShortSide) return;
        double sc = (double)Video.MaxShortSide / shortSide;
        // The short side becomes MaxShortSide and the long side is scaled and rounded up to even.
        // If MaxShortSide were 720, 1366x768 gives sc 0.9375, 1280.6 rounds to 1281, and Even
        // makes the result 1282x720.
        if (w >= h) { oh = Video.MaxShortSide; ow = Even((int)Math.Round(w * sc)); }
        else { ow = Video.MaxShortSide; oh = Even((int)Math.Round(h * sc)); }
    }

    /// <summary>
    /// Odd values go up by one, so 1281 becomes 1282.
    /// </summary>
    static int Even(int v) { return (v % 2 == 0) ? v : v + 1; }

    // Rozmiar klatki wersji 720p. Ffprobe bywa wolne, stad pamiec podreczna
    // po id + rozmiarze pliku na dysku.
    static VidInfo ProbePreview(string id, string path, long bytes) {
        lock (VidCache) {
            VidInfo ex;
            // A hit needs the same file length, so a re-encoded preview is probed again.
            if (VidCache.TryGetValue(id, out ex) && ex.Bytes == bytes) return ex;
        }
        VidInfo info = new VidInfo();
        info.Bytes = bytes;
        info.At = DateTime.Now;
        // With no ffprobe or a cloud-only path, an entry with zeros is still cached, so Handle
        // keeps estimating until the length changes.
        if (!string.IsNullOrEmpty(Cfg.FfprobePath) && !Cloud.IsCloudOnlyPath(path)) {
            try {
                using (Process p = Process.Start(new ProcessStartInfo(Cfg.FfprobePath,
                    "-v error -select_streams v:0 -show_entries stream=width,height "
                  + "-of csv=p=0 " + Quote(path)) {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true })) {
                    // Only the first line is read, in the form "width,height", for example
                    // "1280,720".
                    string line = p.StandardOutput.ReadLine();
                    if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } }
                    if (line != null) {
                        string[] pa = line.Trim().Split(',');
                        // A value that fails to parse leaves that dimension at 0.
                        if (pa.Length >= 2) { int.TryParse(pa[0], out info.W); int.TryParse(pa[1], out info.H); }
                    }
                }
            } catch { }
        }
        lock (VidCache) VidCache[id] = info;
        return info;
    }
}

}
