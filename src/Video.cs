/*
 * Prepares videos for playback inside the program. Each video gets either a transcoded MP4 copy
 * under Cfg.VideoDir, or an empty .orig marker when the original already meets the limits; both
 * are stored in a subfolder named after the first two characters of the id. Ready checks for
 * either file. Ensure probes the source with ffprobe, chooses between marker and transcode, runs
 * ffmpeg into a temporary file and moves it into place. Tidy reconciles existing copies and
 * markers with current scanner data, and CleanOrphans removes files whose ids are gone, stale
 * temporary files and empty subfolders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace TravelGallery
{
    // Filmy do pokazania w programie: przekodowanie do MP4 (H.264 + AAC, faststart) z krotszym
    // bokiem skalowanym do 720 px; oryginal, ktory juz spelnia warunki, dostaje tylko znacznik ".orig".
    public static class Video
    {
        /// <summary>
        /// Limit for the shorter side in pixels: larger videos are scaled down and smaller ones are
        /// never scaled up.
        /// </summary>
        public const int MaxShortSide = 720;
        public const string Bitrate = "2000k";     // ~15 MB na minute
        /// <summary>
        /// Peak rate passed to ffmpeg's -maxrate; the encode itself is quality-based (CRF 23).
        /// </summary>
        public const string BitrateMax = "2600k";

        private const string Q = "\"";

        // gorna przeplywnosc oryginalu, ktory mozna pokazac bez przekodowania
        public static int KeepMaxKbps = 3000;
        /// <summary>
        /// Counts of successful and failed transcodes, changed with Interlocked; Last holds the
        /// relative path of the most recent success.
        /// </summary>
        public static long Made;
        public static long Failed;
        public static string Last = "";

        public static string PathFor(string id)
        {
            // An id shorter than two characters goes to the "00" subfolder. Example: id "ab12"
            // gives VideoDir\ab\ab12.mp4.
            string sub = id.Length >= 2 ? id.Substring(0, 2) : "00";
            return Path.Combine(Cfg.VideoDir, sub, id + ".mp4");
        }

        // znacznik "oryginal spelnia warunki" - kopia nie jest potrzebna
        public static string MarkerFor(string id)
        {
            // Same folder as PathFor, so a video's copy or marker always sits in the same place.
            string sub = id.Length >= 2 ? id.Substring(0, 2) : "00";
            return Path.Combine(Cfg.VideoDir, sub, id + ".orig");
        }

        public static bool NotNeeded(MediaItem m)
        {
            // Only videos can have a marker, and any file system error counts as no marker.
            if (m == null || m.Kind != "v") return false;
            try { return File.Exists(MarkerFor(m.Id)); }
            catch { return false; }
        }

        // film gotowy: jest przekodowana kopia albo przekodowanie nie jest potrzebne
        public static bool Ready(MediaItem m) { return Has(m) || NotNeeded(m); }

        private static void WriteMarker(MediaItem m)
        {
            try
            {
                string marker = MarkerFor(m.Id);
                Directory.CreateDirectory(Path.GetDirectoryName(marker));
                // Only the file's existence matters. Errors are swallowed, so a failed write
                // simply leaves the video not ready.
                File.WriteAllText(marker, "");   // zawartosc pusta

            } catch { }
        }

        public static bool Has(MediaItem m)
        {
            if (m == null || m.Kind != "v") return false;
            // A zero-length file does not count as a copy.
            try { var f = new FileInfo(PathFor(m.Id)); return f.Exists && f.Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Transcoding needs both the ffmpeg and the ffprobe path configured.
        /// </summary>
        public static bool Possible() { return !string.IsNullOrEmpty(Cfg.FfmpegPath) && !string.IsNullOrEmpty(Cfg.FfprobePath); }

        public static double Kbps(MediaItem m)
        {
            if (m == null || m.Duration < 0.5 || m.Size <= 0) return 0;
            // Average rate in kilobits per second from file size and duration. Example: 22,500,000
            // bytes over 60 s gives 22,500,000 × 8 / 60 / 1000 = 3000 kb/s, exactly the default
            // KeepMaxKbps. A duration under half a second or an unknown size gives 0, which both
            // callers treat as not fitting.
            return m.Size * 8.0 / m.Duration / 1000.0;
        }

        // czy oryginal wedlug danych skanera nadaje sie bez przekodowania
        // (MP4/M4V, krotszy bok do 720 px, przeplywnosc do KeepMaxKbps)
        public static bool FitsAsIs(MediaItem m)
        {
            if (m == null || m.Kind != "v") return false;
            if (m.Ext != "mp4" && m.Ext != "m4v") return false;
            // Uses scanner dimensions; an unknown width or height gives 0 and rejects the file.
            int shortSide = m.Width > 0 && m.Height > 0 ? Math.Min(m.Width, m.Height) : 0;
            if (shortSide <= 0 || shortSide > MaxShortSide) return false;
            double kbps = Kbps(m);
            return kbps > 0 && kbps <= KeepMaxKbps;
        }
	// jak FitsAsIs, ale z kodekami odczytanymi przez ffprobe (H.264, AAC albo bez dzwieku)
        private static bool KeepOriginal(MediaItem m, string vcodec, string acodec, int shortSide)
        {
            // Unlike in FitsAsIs, shortSide comes from the caller, normally from ffprobe's first
            // video stream.
            if (shortSide <= 0 || shortSide > MaxShortSide) return false;
            if (m.Ext != "mp4" && m.Ext != "m4v") return false;
            if (vcodec != "h264") return false;
            // Audio may be AAC, absent (empty when ffprobe reports no audio stream) or "none". The
            // video codec must be exactly h264, so a failed probe, which leaves the codec empty,
            // always leads to transcoding.
            if (acodec != "aac" && acodec != "" && acodec != "none") return false;
            double kbps = Kbps(m);
            return kbps > 0 && kbps <= KeepMaxKbps;
        }

        /// <summary>
        /// Makes the video ready and returns true, or returns false with a localized error. It
        /// blocks until ffmpeg finishes, which can take up to two hours.
        /// </summary>
        public static bool Ensure(MediaItem m, out string error)
        {
            error = null;
            if (m == null || m.Kind != "v") { error = L.U("to nie film"); return false; }
            if (Ready(m)) return true;
            if (!Possible()) { error = L.U("brak ffmpeg"); return false; }
            string src = Cfg.FullPath(m.Rel), out_ = PathFor(m.Id);
            if (!File.Exists(src)) { error = L.U("nie ma pliku"); return false; }

            // kodeki i wymiary z ffprobe; gdy ffprobe nie poda wymiarow - dane ze skanera
            string vcodec = "", acodec = ""; int w = 0, h = 0;
            Probe(src, out vcodec, out acodec, out w, out h);
            // Scanner dimensions are used only when ffprobe reported no width.
            if (w <= 0) { w = m.Width; h = m.Height; }
            int shortSide = (w > 0 && h > 0) ? Math.Min(w, h) : 0;

            // oryginal nadaje sie bez zmian - tylko znacznik
            if (KeepOriginal(m, vcodec, acodec, shortSide))
            {
                WriteMarker(m);
                Logger.Info(L.FU("film bez zmian (juz MP4/H.264, {0}p, {1} kb/s): {2}", shortSide.ToString(CultureInfo.InvariantCulture), Kbps(m).ToString("0", CultureInfo.InvariantCulture), Logger.P(m.Rel)));
                return true;
            }

            // ffmpeg writes to a uniquely named temporary file, so a half-written output never
            // sits at the final path. The name ends in .tmp.mp4, which CleanOrphans recognizes.
            string tmp = out_ + "." + Guid.NewGuid().ToString("N").Substring(0, 6) + ".tmp.mp4";
            try { Directory.CreateDirectory(Path.GetDirectoryName(out_)); } catch { }
            var sb = new StringBuilder();
            sb.Append("-hide_banner -loglevel error -y -i \"").Append(src).Append("\" ");
            // Scaling is added only when the short side exceeds 720 or is unknown.
            if (shortSide > MaxShortSide || shortSide == 0)
            {
                // For landscape input (width greater than height) the height becomes 720 and the
                // width -2, meaning proportional and rounded to an even number; otherwise the
                // width becomes 720. Example: 1920x1080 becomes 1280x720 and 1080x1920 becomes
                // 720x1280.
                sb.Append("-vf \"scale='if(gt(iw,ih),-2,").Append(MaxShortSide).Append(")':'if(gt(iw,ih),").Append(MaxShortSide).Append(",-2)'\" ");
            }
            // CRF 23 capped at 2600k over a 5000k buffer; yuv420p with High profile level 4.0
            // keeps the stream within the widely supported H.264 subset.
            sb.Append("-c:v libx264 -preset veryfast -crf 23 -maxrate ").Append(BitrateMax).Append(" -bufsize 5000k -pix_fmt yuv420p -profile:v high -level 4.0 ");
            sb.Append("-c:a aac -b:a 128k -ac 2 ");
            // +faststart moves the index to the front of the file, so playback can begin before
            // the whole file is read.
            sb.Append("-movflags +faststart \"").Append(tmp).Append("\"");

            var started = DateTime.Now;
            int code = RunFfmpeg(sb.ToString());
            // Success needs exit code 0 and an output of at least 1024 bytes; anything else
            // deletes the temporary file and counts as a failure.
            if (code != 0 || !File.Exists(tmp) || new FileInfo(tmp).Length < 1024)
            {
                TryDelete(tmp);
                Interlocked.Increment(ref Failed);
                error = L.FU("ffmpeg zwrocil {0}", code.ToString(CultureInfo.InvariantCulture));
                Logger.Warn(L.FU("film 720p: nie udalo sie - {0} ({1})", Logger.P(m.Rel), error));
                return false;
            }
            // An existing copy is deleted before the move because File.Move does not overwrite. A
            // failed move deletes the temporary file and returns false without touching Failed.
            try { if (File.Exists(out_)) File.Delete(out_); File.Move(tmp, out_); }
            catch (Exception ex) { TryDelete(tmp); error = ex.Message; return false; }
            long nsize = 0; try { nsize = new FileInfo(out_).Length; } catch { }
            Interlocked.Increment(ref Made);
            Last = m.Rel;
            Logger.Info(L.FU("film 720p (przekodowany): {0} {1} -> {2}, {3} s", Logger.P(m.Rel), Mb(m.Size), Mb(nsize), ((int)(DateTime.Now - started).TotalSeconds).ToString(CultureInfo.InvariantCulture)));
            return true;
        }

        private static string Mb(long b) { return (b / 1024.0 / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB"; }
        private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

        // ffmpeg bez okna, z przekierowanym i drenowanym wyjsciem, zeby pelny bufor nie zablokowal procesu
        private static int RunFfmpeg(string args)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(Cfg.FfmpegPath, args);
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardError = true; psi.RedirectStandardOutput = true;
                using (var proc = System.Diagnostics.Process.Start(psi))
                {
                    // Asynchronous reading drains both pipes; with no handlers attached, the lines
                    // are discarded.
                    proc.BeginErrorReadLine();
                    proc.BeginOutputReadLine();
                    // Waits at most 7,200,000 ms (two hours), then kills the process and returns
                    // -1, the same value returned when ffmpeg cannot be started.
                    if (!proc.WaitForExit(7200000)) { try { proc.Kill(); } catch { } return -1; }
                    return proc.ExitCode;
                }
            }
            catch (Exception ex) { Logger.Error(L.FU("ffmpeg: {0}", ex.Message), ex); return -1; }
        }

        // kodeki i wymiary pierwszego strumienia wideo/audio z ffprobe (JSON); przy bledzie puste/0
        private static void Probe(string path, out string vcodec, out string acodec, out int w, out int h)
        {
            vcodec = ""; acodec = ""; w = 0; h = 0;
            try
            {
                // Asks only for each stream's type, codec name and size, printed as JSON.
                var psi = new System.Diagnostics.ProcessStartInfo(Cfg.FfprobePath, "-v quiet -print_format json -show_entries stream=codec_type,codec_name,width,height \"" + path + "\"");
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                string outJson;
                using (var proc = System.Diagnostics.Process.Start(psi))
                {
                    // Stdout is read to the end before waiting. If ffprobe is still running after
                    // 30 seconds it is killed and all outputs stay empty or 0.
                    outJson = proc.StandardOutput.ReadToEnd();
                    if (!proc.WaitForExit(30000)) { try { proc.Kill(); } catch { } return; }
                }
                var root = Json.ParseObj(outJson);
                if (root == null) return;
                foreach (var s in Json.GetObjList(root, "streams"))
                {
                    string type = Json.GetStr(s, "codec_type", "");
                    // Only the first video stream and the first audio stream are used; later ones
                    // are ignored.
                    if (type == "video" && vcodec.Length == 0)
                    {
                        vcodec = Json.GetStr(s, "codec_name", "");
                        w = Json.GetInt(s, "width", 0);
                        h = Json.GetInt(s, "height", 0);
                    }
                    else if (type == "audio" && acodec.Length == 0)
                    {
                        acodec = Json.GetStr(s, "codec_name", "");
                    }
                }
            }
            catch { }
        }

        // porzadki: zdejmuje nieaktualne znaczniki i usuwa kopie, ktore niewiele daja wzgledem oryginalu
        public static int Tidy(List<MediaItem> items, out long freedBytes, out int markersDropped)
        {
            int removed = 0;
            freedBytes = 0;
            markersDropped = 0;
            foreach (var m in items)
            {
                if (m == null || m.Kind != "v") continue;
                bool fits = FitsAsIs(m);
                // A marker whose video no longer fits by scanner data is deleted, so Ready turns
                // false and the next Ensure decides again.
                if (!fits && NotNeeded(m))
                {
                    try { File.Delete(MarkerFor(m.Id)); markersDropped++; } catch { }
                }
                if (!Has(m)) continue;
                // From here on, only copies whose original is MP4/M4V with a known short side of
                // at most 720 are considered.
                int shortSide = m.Width > 0 && m.Height > 0 ? Math.Min(m.Width, m.Height) : 0;
                if (shortSide == 0 || shortSide > MaxShortSide) continue;
                if (m.Ext != "mp4" && m.Ext != "m4v") continue;
                long outSize = 0;
                try { outSize = new FileInfo(PathFor(m.Id)).Length; } catch { continue; }
                // kopia niewiele mniejsza od oryginalu jest zbedna
                if (m.Size <= 0 || outSize < m.Size * 0.9) continue;
                // FitsAsIs does not know the codecs: as in Ensure, a copy made because the
                // original is not H.264/AAC stays.
                string vc, ac; int pw, ph;
                if (fits) { Probe(Cfg.FullPath(m.Rel), out vc, out ac, out pw, out ph); if (!KeepOriginal(m, vc, ac, shortSide)) continue; }
                // A marker is written only when the original fits, so deleting a copy of a
                // non-fitting original leaves that video not ready. Freed bytes are counted only
                // after a successful delete.
                try { File.Delete(PathFor(m.Id)); if (fits) WriteMarker(m); freedBytes += outSize; removed++; } catch { }
            }
            if (removed > 0)
                Logger.Info(L.FU("filmy 720p: skasowano {0} zbednych kopii ({1} GB)", removed.ToString(CultureInfo.InvariantCulture), (freedBytes / 1024.0 / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture)));
            if (markersDropped > 0)
                Logger.Info(L.FU("filmy 720p: {0} filmow ma za duza przeplywnosc (> {1} kb/s) - jednak beda przekodowane", markersDropped.ToString(CultureInfo.InvariantCulture), KeepMaxKbps.ToString(CultureInfo.InvariantCulture)));
            return removed;
        }

        // usuwa osierocone znaczniki i kopie starsze niz 2 dni, niedokonczone pliki tymczasowe
        // starsze niz 1 h oraz puste podkatalogi
        public static int CleanOrphans(HashSet<string> validIds)
        {
            int removed = 0;
            // Files of unknown ids are kept for two days and temporary files for one hour, both
            // judged by last write time in UTC.
            var cutoff = DateTime.UtcNow.AddDays(-2);
            var tmpAge = DateTime.UtcNow.AddHours(-1);
            try
            {
                if (!Directory.Exists(Cfg.VideoDir)) return 0;
                foreach (string sub in Directory.GetDirectories(Cfg.VideoDir))
                {
                    foreach (string f in Directory.GetFiles(sub, "*.orig"))
                    {
                        string id = Path.GetFileNameWithoutExtension(f);
                        // Ids still in validIds are kept whatever their age.
                        if (validIds.Contains(id)) continue;
                        try { if (File.GetLastWriteTimeUtc(f) < cutoff) { File.Delete(f); removed++; } }
                        catch { }
                    }
                    foreach (string f in Directory.GetFiles(sub, "*.mp4"))
                    {
                        string id = Path.GetFileNameWithoutExtension(f);
                        // A temporary name such as id.mp4.xxxxxx.tmp.mp4 loses only its last
                        // extension, so the rest ends in .tmp. These files are deleted after an
                        // hour whatever their id and are not counted in the return value.
                        if (id.EndsWith(".tmp"))
                        {
                            try { if (File.GetLastWriteTimeUtc(f) < tmpAge) File.Delete(f); }
                            catch { }
                            continue;
                        }
                        if (validIds.Contains(id)) continue;
                        try { if (File.GetLastWriteTimeUtc(f) < cutoff) { File.Delete(f); removed++; } }
                        catch { }
                    }
                    // A subfolder left empty is deleted; Ensure and WriteMarker create it again
                    // when needed.
                    try { if (Directory.GetFileSystemEntries(sub).Length == 0) Directory.Delete(sub); }
                    catch { }
                }
            }
            catch { }
            // Counts only deleted markers and copies.
            return removed;
        }
    }
}
