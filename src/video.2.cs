using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace TravelGallery
{
    /// <summary>
    /// Makes 720p H.264 MP4 playback copies in VideoDir, or writes an empty ".orig" marker when the
    /// original can be played as is.
    /// </summary>
    public static class Video
    {
        public const int MaxShortSide = 720;
        public const string Bitrate = "2000k";
        public const string BitrateMax = "2600k";
        public static int KeepMaxKbps = 3000;
        private const string Q = "\"";

        public static long Made;
        public static long Failed;
        public static string Last = "";

        public static string PathFor(string id)
        {
            // Files are spread into subfolders by the first two id characters; ids shorter than
            // two go to "00".
            string bucket = id.Length >= 2 ? id.Substring(0, 2) : "00";
            return Path.Combine(Cfg.VideoDir, bucket, id + ".mp4");
        }

        public static string MarkerFor(string id)
        {
            string bucket = id.Length >= 2 ? id.Substring(0, 2) : "00";
            return Path.Combine(Cfg.VideoDir, bucket, id + ".orig");
        }

        public static bool NotNeeded(MediaItem m)
        {
            if (m == null || m.Kind != "v") return false;
            try { return File.Exists(MarkerFor(m.Id)); }
            catch { return false; }
        }

        public static bool Ready(MediaItem m)
        {
            return Has(m) || NotNeeded(m);
        }

        private static void WriteMarker(MediaItem m)
        {
            try
            {
                string f = MarkerFor(m.Id);
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.WriteAllText(f, "");
            }
            catch { }
        }

        public static bool Has(MediaItem m)
        {
            if (m == null || m.Kind != "v") return false;
            try
            {
                var fi = new FileInfo(PathFor(m.Id));
                return fi.Exists && fi.Length > 0;
            }
            catch { return false; }
        }

        public static bool Possible()
        {
            return !string.IsNullOrEmpty(Cfg.FfmpegPath) && !string.IsNullOrEmpty(Cfg.FfprobePath);
        }

        public static double Kbps(MediaItem m)
        {
            // Clips under half a second or without a size give 0, which every caller treats as "do
            // not keep as is".
            if (m == null || m.Duration < 0.5 || m.Size <= 0) return 0;
            // Average bitrate in kbit/s: 90,000,000 bytes over 240 s gives 90e6*8/240/1000 = 3000.
            return m.Size * 8.0 / m.Duration / 1000.0;
        }

        public static bool FitsAsIs(MediaItem m)
        {
            if (m == null || m.Kind != "v") return false;
            if (m.Ext != "mp4" && m.Ext != "m4v") return false;
            int ss = (m.Width > 0 && m.Height > 0) ? Math.Min(m.Width, m.Height) : 0;
            if (ss <= 0 || ss > MaxShortSide) return false;
            double k = Kbps(m);
            return k > 0 && k <= KeepMaxKbps;
        }

        /// <summary>
        /// Like FitsAsIs, but uses probed codecs and size; a file without audio ("" or "none") also
        /// qualifies.
        /// </summary>
        private static bool KeepOriginal(MediaItem m, string vcodec, string acodec, int shortSide)
        {
            if (shortSide <= 0 || shortSide > MaxShortSide) return false;
            if (m.Ext != "mp4" && m.Ext != "m4v") return false;
            if (vcodec != "h264") return false;
            if (acodec != "aac" && acodec != "" && acodec != "none") return false;
            double k = Kbps(m);
            return k > 0 && k <= KeepMaxKbps;
        }

        public static bool Ensure(MediaItem m, out string error)
        {
            error = null;
            if (m == null || m.Kind != "v") { error = L.U("to nie film"); return false; }
            // A ready copy or a marker ends the work early, so repeated calls do not re-encode.
            if (Ready(m)) return true;
            if (!Possible()) { error = L.U("brak ffmpeg"); return false; }

            string src = Cfg.FullPath(m.Rel);
            if (!File.Exists(src)) { error = L.U("nie ma pliku"); return false; }

            string vcodec = "", acodec = "";
            int w = 0, h = 0;
            Probe(src, out vcodec, out acodec, out w, out h);
            // When ffprobe gives no width, the stored size is used; if that is missing too,
            // shortSide stays 0 and the video is scaled.
            if (w <= 0) { w = m.Width; h = m.Height; }
            int shortSide = (w > 0 && h > 0) ? Math.Min(w, h) : 0;

            if (KeepOriginal(m, vcodec, acodec, shortSide))
            {
                WriteMarker(m);
                Logger.Info(L.FU("film bez zmian (juz MP4/H.264, {0}p, {1} kb/s): {2}",
                    shortSide.ToString(CultureInfo.InvariantCulture),
                    Kbps(m).ToString("0", CultureInfo.InvariantCulture), m.Rel));
                return true;
            }

            string dst = PathFor(m.Id);
            // A random temporary name lets parallel runs not clash; CleanOrphans removes leftovers
            // older than an hour.
            string tmp = dst + "." + Guid.NewGuid().ToString("N").Substring(0, 6) + ".tmp.mp4";
            try { Directory.CreateDirectory(Path.GetDirectoryName(dst)); } catch { }

            var sb = new StringBuilder();
            sb.Append("-hide_banner -loglevel error -y -i ").Append(Q).Append(src).Append(Q).Append(" ");
            // Scales the short side to 720 and the long side to an even value (-2) keeping aspect;
            // 1920x1080 becomes 1280x720.
            if (shortSide > MaxShortSide || shortSide == 0)
                sb.Append("-vf \"scale='if(gt(iw,ih),-2,").Append(MaxShortSide).Append(")':'if(gt(iw,ih),")
                  .Append(MaxShortSide).Append(",-2)'\" ");
            sb.Append("-c:v libx264 -preset veryfast -crf 23 -maxrate ").Append(BitrateMax)
              .Append(" -bufsize 5000k -pix_fmt yuv420p -profile:v high -level 4.0 ");
            sb.Append("-c:a aac -b:a 128k -ac 2 ");
            sb.Append("-movflags +faststart ").Append(Q).Append(tmp).Append(Q);

            DateTime t0 = DateTime.Now;
            int rc = RunFfmpeg(sb.ToString());
            // Output under 1 KB counts as failure, even with exit code 0.
            if (rc != 0 || !File.Exists(tmp) || new FileInfo(tmp).Length < 1024)
            {
                TryDelete(tmp);
                Interlocked.Increment(ref Failed);
                error = L.FU("ffmpeg zwrocil {0}", rc.ToString(CultureInfo.InvariantCulture));
                Logger.Warn(L.FU("film 720p: nie udalo sie - {0} ({1})", m.Rel, error));
                return false;
            }

            try
            {
                // Delete-then-move, since File.Move on this framework fails when the target
                // exists.
                if (File.Exists(dst)) File.Delete(dst);
                File.Move(tmp, dst);
            }
            catch (Exception ex)
            {
                TryDelete(tmp);
                error = ex.Message;
                return false;
            }
            long newSize = 0;
            try { newSize = new FileInfo(dst).Length; } catch { }

            Interlocked.Increment(ref Made);
            Last = m.Rel;
            Logger.Info(L.FU("film 720p (przekodowany): {0} {1} -> {2}, {3} s", m.Rel, Mb(m.Size), Mb(newSize), ((int)(DateTime.Now - t0).TotalSeconds).ToString(CultureInfo.InvariantCulture)));
            return true;
        }

        private static string Mb(long b)
        {
            return (b / 1024.0 / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB";
        }

        private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

        private static int RunFfmpeg(string args)
        {
            try
            {
                var psi = new ProcessStartInfo(Cfg.FfmpegPath, args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardError = true;
                psi.RedirectStandardOutput = true;
                using (var p = Process.Start(psi))
                {
                    // Both streams are drained asynchronously so ffmpeg cannot block on a full
                    // pipe; the run is killed after two hours.
                    p.BeginErrorReadLine();
                    p.BeginOutputReadLine();
                    if (!p.WaitForExit(7200000))
                    {
                        try { p.Kill(); } catch { }
                        return -1;
                    }
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(L.FU("ffmpeg: {0}", ex.Message));
                return -1;
            }
        }

        private static void Probe(string path, out string vcodec, out string acodec, out int w, out int h)
        {
            vcodec = ""; acodec = ""; w = 0; h = 0;
            try
            {
                var psi = new ProcessStartInfo(Cfg.FfprobePath,
                    "-v quiet -print_format json -show_entries stream=codec_type,codec_name,width,height " + Q + path + Q);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                string json;
                using (var p = Process.Start(psi))
                {
                    // Output is read to the end before waiting, so a large reply cannot fill the
                    // pipe and deadlock.
                    json = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(30000))
                    {
                        try { p.Kill(); } catch { }
                        return;
                    }
                }
                var doc = Json.ParseObj(json);
                if (doc == null) return;
                var streams = Json.GetObjList(doc, "streams");
                foreach (var st in streams)
                {
                    string type = Json.GetStr(st, "codec_type", "");
                    // Only the first video and first audio stream are used.
                    if (type == "video" && vcodec.Length == 0)
                    {
                        vcodec = Json.GetStr(st, "codec_name", "");
                        w = Json.GetInt(st, "width", 0);
                        h = Json.GetInt(st, "height", 0);
                    }
                    else if (type == "audio" && acodec.Length == 0)
                        acodec = Json.GetStr(st, "codec_name", "");
                }
            }
            catch { }
        }

        /// <summary>
        /// Drops copies that are no longer worth keeping and markers for videos that no longer
        /// qualify, returning the number of copies deleted.
        /// </summary>
        public static int Tidy(List<MediaItem> items, out long freedBytes, out int markersDropped)
        {
            int removed = 0;
            freedBytes = 0;
            markersDropped = 0;
            foreach (var m in items)
            {
                if (m == null || m.Kind != "v") continue;

                bool fits = FitsAsIs(m);
                // A marker is removed when the stored data no longer allows playing the original,
                // so the video is converted next time.
                if (!fits && NotNeeded(m))
                    try { File.Delete(MarkerFor(m.Id)); markersDropped++; } catch { }

                if (!Has(m)) continue;
                int ss = (m.Width > 0 && m.Height > 0) ? Math.Min(m.Width, m.Height) : 0;
                bool bigEnough = ss != 0 && ss <= MaxShortSide;
                bool mp4 = m.Ext == "mp4" || m.Ext == "m4v";
                if (!bigEnough || !mp4) continue;

                long sz = 0;
                try { sz = new FileInfo(PathFor(m.Id)).Length; } catch { continue; }
                // The copy is removed only when it is at least 90% of the original's size, so
                // conversion saved little; a 100 MB original with a 95 MB copy loses the copy.
                if (m.Size <= 0 || sz < m.Size * 0.9) continue;

                try
                {
                    File.Delete(PathFor(m.Id));
                    // A marker is written only for fitting videos, so the others get converted
                    // again.
                    if (fits) WriteMarker(m);
                    freedBytes += sz;
                    removed++;
                }
                catch { }
            }
            if (removed > 0)
                Logger.Info(L.FU("filmy 720p: skasowano {0} zbednych kopii ({1} GB)",
                    removed.ToString(CultureInfo.InvariantCulture),
                    (freedBytes / 1024.0 / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture)));
            if (markersDropped > 0)
                Logger.Info(L.FU("filmy 720p: {0} filmow ma za duza przeplywnosc (> {1} kb/s) - jednak beda przekodowane",
                    markersDropped.ToString(CultureInfo.InvariantCulture), KeepMaxKbps.ToString(CultureInfo.InvariantCulture)));
            return removed;
        }

        /// <summary>
        /// Deletes files whose id is not in validIds, but only after two days; temporary outputs go
        /// after an hour whatever their id.
        /// </summary>
        public static int CleanOrphans(HashSet<string> validIds)
        {
            int removed = 0;
            try
            {
                if (!Directory.Exists(Cfg.VideoDir)) return 0;
                DateTime keepMarkers = DateTime.UtcNow.AddDays(-2);
                DateTime keepTmp = DateTime.UtcNow.AddHours(-1);
                foreach (string sub in Directory.GetDirectories(Cfg.VideoDir))
                {
                    foreach (string f in Directory.GetFiles(sub, "*.orig"))
                        if (!validIds.Contains(Path.GetFileNameWithoutExtension(f)))
                            try { if (File.GetLastWriteTimeUtc(f) < keepMarkers) { File.Delete(f); removed++; } } catch { }
                    foreach (string f in Directory.GetFiles(sub, "*.mp4"))
                    {
                        string id = Path.GetFileNameWithoutExtension(f);
                        // GetFileNameWithoutExtension strips only ".mp4", so temporary names still
                        // end in ".tmp".
                        if (id.EndsWith(".tmp"))
                        {
                            try { if (File.GetLastWriteTimeUtc(f) < keepTmp) File.Delete(f); } catch { }
                            continue;
                        }
                        if (validIds.Contains(id)) continue;
                        try { if (File.GetLastWriteTimeUtc(f) < keepMarkers) { File.Delete(f); removed++; } } catch { }
                    }
                    // Empty bucket folders are removed; PathFor's callers recreate them when
                    // needed.
                    try { if (Directory.GetFileSystemEntries(sub).Length == 0) Directory.Delete(sub); } catch { }
                }
            }
            catch { }
            return removed;
        }
    }
}
