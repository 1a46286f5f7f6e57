/*
 * Produces JPEG thumbnails for gallery media items at three fixed sizes and keeps them in a file
 * cache on disk. Get is the entry point. It serves a cached file when that file is at least as new
 * as its source, sends cloud-only sources through GetFromCloud, and otherwise renders under a
 * per-id lock stripe. Photos try an embedded EXIF preview, then WIC, then GDI; videos use an
 * ffmpeg frame. Failures end in a grey placeholder instead of an exception, while static counters
 * record cache hits, renders and failures. The remaining public methods probe video metadata
 * through ffprobe, parse ISO 6709 coordinates and maintain the cache through invalidation, orphan
 * cleanup and size totals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Media.Imaging;

namespace TravelGallery
{
    /// <summary>
    /// Миниатюры 200/400/1400px. Файловый кеш {ThumbDir}\{size}\{xx}\{id}.jpg.
    /// Фото: WIC-даунсэмпл (сверхбыстро, JPEG-scaling) + авто-ориентация через EXIF.
    /// Видео: постер-кадр через ffmpeg (если найден).
    /// Свежесть кеша: mtime thumb >= mtime исходника.
    /// </summary>
    public static class Thumbs
    {
        /// <summary>
        /// Must stay in ascending order: NormalizeSize returns the first entry not below the
        /// request, and MissingAny, EnsureAll and Invalidate walk every entry.
        /// </summary>
        public static readonly int[] Sizes = new[] { 200, 400, 1400 };

        // гашение дубля: два потока запрашивают один и тот же кадр одновременно
        private static readonly object[] Locks = CreateLocks(64);

        // ОГРАНИЧЕНИЕ: не больше 2 одновременных загрузок облачных файлов —
        // остальные ждут своей очереди.
        private static readonly Semaphore CloudGate =
            new Semaphore(2, 2);

        #region Выбор размера и путь кеша

        /// <summary>
        /// Builds the 64 lock stripes used by Get. An id always maps to the same stripe, so two
        /// requests for one item serialize, while unrelated ids that land on the same stripe also
        /// wait for each other.
        /// </summary>
        private static object[] CreateLocks(int n)
        {
            object[] a = new object[n];
            for (int i = 0; i < n; i++) a[i] = new object();
            return a;
        }

        /// <summary>
        /// Incremented with Interlocked in Get. ServedFromCache counts only hits from the first
        /// cache check, not files found by the re-check inside the lock or in the cloud path.
        /// </summary>
        public static long Generated;      // счетчики
        public static long ServedFromCache;
        public static long Failures;
        /// <summary>
        /// Written only by CacheBytes, as the number of .jpg files it counted on its last pass.
        /// </summary>
        public static int CacheFileCount;

        /// <summary>Ближайший из стандартных размеров, чуть больше запрошенного.</summary>
        public static int NormalizeSize(int requested)
        {
            // Example: 300 gives 400, 150 gives 200, and 0 or a negative value also gives 200.
            // Anything above 1400 is capped at 1400, so callers never get a size outside Sizes.
            for (int i = 0; i < Sizes.Length; i++)
                if (requested <= Sizes[i]) return Sizes[i];
            return Sizes[Sizes.Length - 1];
        }

        public static string CachePath(string id, int size)
        {
            // Files are spread into subfolders by the first two characters of the id: id "ab12" at
            // size 400 goes to ThumbDir\400\ab\ab12.jpg. Ids shorter than two characters share the
            // "00" folder.
            string ss = id.Length >= 2 ? id.Substring(0, 2) : "00";
            return Path.Combine(Cfg.ThumbDir, size.ToString(CultureInfo.InvariantCulture),
                                ss, id + ".jpg");
        }

        #endregion

        #region Получить миниатюру (главная сборка)

        /// <summary>
        /// Возвращает JPEG-байты (не битые). Ничего не кидает — при ошибке
        /// отдает серый плейсхолдер.
        /// </summary>
        public static byte[] Get(MediaItem m, int size)
        {
            // Normalizing first means the cache path and the render use the same size, so requests
            // for 300 and for 400 share a single file.
            size = NormalizeSize(size);
            string cache = CachePath(m.Id, size);
            string src = Cfg.FullPath(m.Rel);

            // 1) кеш
            try
            {
                // A zero-length cache file is treated as absent, so an empty leftover gets
                // regenerated.
                FileInfo ci = new FileInfo(cache);
                if (ci.Exists && ci.Length > 0)
                {
                    FileInfo si = new FileInfo(src);
                    // When the source is gone, the stale thumbnail is deleted and control falls
                    // through. If rendering then yields nothing, the placeholder is returned
                    // uncached, because File.Exists(src) is false below.
                    if (!si.Exists)
                    {
                        // источника нет — его миниатюра больше не нужна
                        TryDelete(cache);
                    }
                    else if (ci.LastWriteTimeUtc >= si.LastWriteTimeUtc)
                    {
                        // Fresh means the thumbnail was written no earlier than the source's last
                        // change. Editing the source moves its mtime past the thumbnail and forces
                        // a re-render.
                        Interlocked.Increment(ref ServedFromCache);
                        return File.ReadAllBytes(cache);
                    }
                }
            }
            catch { }

            // 2) файл только в облаке — отдельный путь с загрузкой
            if (Cloud.IsCloudOnlyPath(src)) return GetFromCloud(m, size);

            // 3) генерация с гашением дубля
            object lk = Locks[Math.Abs(m.Id.GetHashCode()) % Locks.Length];
            // Only one thread per stripe renders at a time, so concurrent requests for the same id
            // produce one render and one cache write.
            lock (lk)
            {
                // двойная проверка: пока ждали лок, другой поток мог уже сделать
                try
                {
                    // Unlike the first check, a missing source here only skips the cached file and
                    // does not delete it.
                    FileInfo ci2 = new FileInfo(cache);
                    FileInfo si2 = new FileInfo(src);
                    if (ci2.Exists && ci2.Length > 0 && si2.Exists &&
                        ci2.LastWriteTimeUtc >= si2.LastWriteTimeUtc)
                        return File.ReadAllBytes(cache);
                }
                catch { }

                // Any exception from the renderers becomes null, so the placeholder branch below
                // handles it exactly like a renderer that returned null.
                byte[] data = null;
                try
                {
                    // Kind "v" selects the ffmpeg poster path; every other kind is treated as a
                    // photo.
                    if (m.Kind == "v") data = RenderVideoPoster(src, size);
                    else data = RenderPhoto(src, size);
                }
                catch { data = null; }

                // A failed render still writes the placeholder to the cache when the source exists
                // and, for videos, an ffmpeg path is set. That cached placeholder then counts as
                // fresh until the source's mtime moves past it.
                if (data == null)
                {
                    Interlocked.Increment(ref Failures);
                    // The placeholder is labelled with the item's extension in upper case.
                    data = Placeholder(size, m.Ext.ToUpperInvariant());
                    // без ffmpeg и без исходника плейсхолдер не кешируем
                    if (m.Kind == "v" && string.IsNullOrEmpty(Cfg.FfmpegPath)) return data;
                    if (!File.Exists(src)) return data;
                }
                else Interlocked.Increment(ref Generated);

                // пишем через временный файл → атомарно, битый кеш не остается
                try
                {
                    // Creates the size and prefix folders on first use; CleanOrphans may later
                    // remove a prefix folder once it is empty.
                    Directory.CreateDirectory(Path.GetDirectoryName(cache));
                    // A random suffix keeps concurrent temp names apart. CleanOrphans removes such
                    // .tmp files once they are over an hour old.
                    string tmp = cache + "." + Guid.NewGuid().ToString("N").Substring(0, 6) + ".tmp";
                    File.WriteAllBytes(tmp, data);
                    // File.Move does not overwrite an existing target, so the old thumbnail is
                    // deleted first.
                    if (File.Exists(cache)) File.Delete(cache);
                    File.Move(tmp, cache);
                }
                catch { /* кеш не критичен: отдадим данные из памяти */ }

                // Returned even when the cache write failed, so the caller still gets the rendered
                // or placeholder bytes.
                return data;
            }
        }

        /// <summary>Надо ли дотянуть миниатюры (любой нужный размер отсутствует).</summary>
        public static bool MissingAny(MediaItem m)
        {
            // Checks existence only, not freshness against the source, so a stale thumbnail counts
            // as present.
            for (int i = 0; i < Sizes.Length; i++)
                if (!File.Exists(CachePath(m.Id, Sizes[i]))) return true;
            return false;
        }

        /// <summary>Синхронно дорендерить все три размера (фоновый пред-рендер).</summary>
        public static void EnsureAll(MediaItem m)
        {
            for (int i = 0; i < Sizes.Length; i++)
            {
                // Existing sizes are skipped. Each missing one goes through the full Get path,
                // including the cache write.
                if (File.Exists(CachePath(m.Id, Sizes[i]))) continue;
                try { Get(m, Sizes[i]); } catch { }
            }
        }

        /// <summary>Облачный файл: грузим и дорендериваем все размеры.</summary>
        private static byte[] GetFromCloud(MediaItem m, int size)
        {
            string src = Cfg.FullPath(m.Rel);
            string cache = CachePath(m.Id, size);
            // Videos without an ffmpeg path return a placeholder before taking a gate slot, since
            // a download could not produce a poster anyway.
            if (m.Kind == "v" && string.IsNullOrEmpty(Cfg.FfmpegPath))
                return Placeholder(size, m.Ext.ToUpperInvariant());
            // очередь загрузок: не тянем много файлов сразу
            CloudGate.WaitOne();
            // From here every exit passes through finally, which releases the slot taken by
            // WaitOne.
            try
            {
                // Re-checked after the wait, because another request may have downloaded and
                // rendered this item while this one queued. Only existence is checked here.
                if (File.Exists(cache)) return File.ReadAllBytes(cache);
                // A false result from Hydrate ends the attempt. FreeOrQueue is still called on the
                // source before the placeholder is returned.
                if (!Cloud.Hydrate(src, null))
                {
                    // файл получить не удалось — отдаем плейсхолдер
                    Prewarm.FreeOrQueue(src);
                    return Placeholder(size, m.Ext.ToUpperInvariant());
                }
                // Counted only after a successful hydration. EnsureAll then renders all three
                // sizes from the one download, so later requests for other sizes hit the cache.
                Interlocked.Increment(ref Prewarm.Downloaded);
                EnsureAll(m);
                // просмотренные пользователем освобождаются после использования,
                // остальные — через очередь
                if (Prewarm.IsWatched(src)) Prewarm.FreeAfterUse(src);
                else Prewarm.FreeOrQueue(src);
                // The requested size is read back from what EnsureAll wrote. If that write did not
                // happen, a placeholder is returned.
                return File.Exists(cache) ? File.ReadAllBytes(cache) : Placeholder(size, m.Ext.ToUpperInvariant());
            }
            catch { return Placeholder(size, m.Ext.ToUpperInvariant()); }
            finally
            {
                CloudGate.Release();
            }
        }

        #endregion

        #region Фото через WIC (быстро + авто-ориентация)

        private static byte[] RenderPhoto(string path, int size)
        {
            // The EXIF data supplies both the orientation used by every render path below and the
            // location of any embedded preview.
            ExifInfo ex = ExifReader.Read(path);

            // сначала EXIF-превью (мгновенно), но только если оно достаточно большое
            if (size <= 400 && ex.HasThumb)
            {
                byte[] thumbBytes = ExifReader.ExtractEmbeddedThumb(path, ex);
                if (thumbBytes != null)
                {
                    // minSource is 80% of the target. For size 400 the embedded preview's long
                    // side must be at least 320 pixels, and for 200 at least 160. Smaller previews
                    // return null, and the full image is decoded instead.
                    byte[] r = TryWic(thumbBytes, null, size, ex.Orientation, (int)(size * 0.8));
                    if (r != null) return r;
                }
            }
            // Full decode from the file. If WIC fails, GDI is tried with the same orientation.
            byte[] full = TryWic(null, path, size, ex.Orientation, 0);
            if (full != null) return full;
            return TryGdi(path, size, ex.Orientation);
        }

        private static byte[] TryWic(byte[] bytes, string path, int size, int orientation, int minSource)
        {
            // Bez WIC (PresentationCore, np. pod Mono) Wic pada już przy wywołaniu, poza własnym try:
            // null prowadzi do zapasowego GDI, a klatka z ffmpeg zostaje jak jest.
            try { return Wic(bytes, path, size, orientation, minSource); }
            catch { return null; }
        }

        private static byte[] Wic(byte[] bytes, string path, int size, int orientation, int minSource)
        {
            Stream s = null;
            try
            {
                // Открываем с разделением записи: идущая запись в файл не мешает.
                s = bytes != null ? (Stream)new MemoryStream(bytes)
                    : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, FileOptions.SequentialScan);

                // This first pass only reads the first frame's pixel size. That size rejects empty
                // images and undersized embedded previews, and picks which side to limit.
                var dec = BitmapDecoder.Create(s, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None);
                if (dec.Frames.Count == 0) return null;
                var f0 = dec.Frames[0];
                int sw = f0.PixelWidth, sh = f0.PixelHeight;
                if (sw <= 0 || sh <= 0) return null;
                // Only embedded previews pass a nonzero minSource; the full-file call passes 0 and
                // skips this test.
                if (minSource > 0 && Math.Max(sw, sh) < minSource) return null;

                s.Dispose(); // переоткроем для декодирования в нужном размере
                // A fresh stream starts the BitmapImage at position zero, whatever the decoder
                // already read.
                s = bytes != null ? (Stream)new MemoryStream(bytes)
                    : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, FileOptions.SequentialScan);

                var img = new BitmapImage();
                img.BeginInit();
                img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                // OnLoad decodes the whole image during EndInit, which lets finally dispose the
                // stream while the frozen bitmap is still in use.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = s;
                // ограничиваем по ДЛИННОЙ стороне:
                //  — горизонталь: ширина не больше size
                //  — вертикаль:  высота не больше size
                // вторую сторону WIC масштабирует сам пропорционально
                if (sw >= sh)
                { if (sw > size) img.DecodePixelWidth = size; }
                else
                { if (sh > size) img.DecodePixelHeight = size; }
                // Example: at size 1400, a 4000x3000 photo decodes at 1400x1050 and a 3000x4000
                // one at 1050x1400. A 1000x800 image sets neither property and keeps its size, so
                // images are never enlarged.
                img.EndInit();
                // Freezing makes the bitmap read-only, which WPF requires before it can be used
                // from a thread other than the one that created it.
                img.Freeze();

                BitmapSource rotated = ApplyOrientation(img, orientation);
                // Quality 82 matches the level used by the GDI fallback.
                return EncodeJpeg(rotated, 82);
            }
            catch { return null; }
            finally
            {
                if (s != null) { try { s.Dispose(); } catch { } }
            }
        }

        private static BitmapSource ApplyOrientation(BitmapSource src, int orientation)
        {
            // Code 1, and any value outside 2..8, returns the source unchanged; 2..8 are the EXIF
            // orientation codes.
            if (orientation <= 1 || orientation > 8) return src;
            double angle = 0;
            bool flip = false;
            // Mirrored codes 2, 4, 5 and 7 flip horizontally and then rotate. For example, 6 only
            // rotates by 90 degrees, while 5 flips and then rotates by 270.
            switch (orientation)
            {
                case 2: flip = true; break;
                case 3: angle = 180; break;
                case 4: angle = 180; flip = true; break;
                case 5: angle = 270; flip = true; break;
                case 6: angle = 90; break;
                case 7: angle = 90; flip = true; break;
                case 8: angle = 270; break;
            }
            BitmapSource s = src;
            // Each TransformedBitmap wraps the previous one, so the flip is applied before the
            // rotation to match the pairs set in the switch.
            if (flip)
            {
                var t = new TransformedBitmap(s, new System.Windows.Media.ScaleTransform(-1, 1));
                t.Freeze();
                s = t;
            }
            if (angle != 0)
            {
                var t = new TransformedBitmap(s, new System.Windows.Media.RotateTransform(angle));
                t.Freeze();
                s = t;
            }
            return s;
        }

        private static byte[] EncodeJpeg(BitmapSource src, int quality)
        {
            // Encodes only the single frame added here; the array holds the complete JPEG file.
            var enc = new JpegBitmapEncoder();
            enc.QualityLevel = quality;
            enc.Frames.Add(BitmapFrame.Create(src));
            using (MemoryStream ms = new MemoryStream())
            {
                enc.Save(ms);
                return ms.ToArray();
            }
        }

        #endregion

        #region GDI запасной вариант (pixel-format 24)

        private static byte[] TryGdi(string path, int size, int orientation)
        {
            try
            {
                // Image.FromFile keeps the file open until the image is disposed, which the using
                // block handles.
                using (Image img = Image.FromFile(path))
                {
                    int ow = img.Width, oh = img.Height;
                    // ограничиваем по длинной стороне, без увеличения
                    double scale = Math.Min(1.0, (double)size / Math.Max(ow, oh));
                    // Example: at size 400, a 4000x3000 image gives scale 0.1 and a 400x300
                    // bitmap, while a 300x200 image gives scale 1 and stays 300x200. Max(1, …)
                    // stops a very thin image from rounding a side to zero.
                    int w = Math.Max(1, (int)Math.Round(ow * scale));
                    int h = Math.Max(1, (int)Math.Round(oh * scale));
                    // 32bpp: libgdiplus aborts the process on RotateFlip of a 24bpp bitmap drawn
                    // into; the JPEG encoder drops the alpha channel.
                    using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.DrawImage(img, new Rectangle(0, 0, w, h));
                        }
                        // Orientation is applied after scaling, so for the 90 and 270 degree codes
                        // the final width and height swap.
                        RotateFlipType rft = GdiRotate(orientation);
                        if (rft != RotateFlipType.RotateNoneFlipNone) bmp.RotateFlip(rft);
                        return SaveJpeg(bmp, 82);
                    }
                }
            }
            catch { return null; }
        }

        private static RotateFlipType GdiRotate(int orientation)
        {
            // Maps the same EXIF codes as ApplyOrientation to GDI's combined rotate-and-flip
            // values; anything else means no change.
            switch (orientation)
            {
                case 2: return RotateFlipType.RotateNoneFlipX;
                case 3: return RotateFlipType.Rotate180FlipNone;
                case 4: return RotateFlipType.Rotate180FlipX;
                case 5: return RotateFlipType.Rotate90FlipX;
                case 6: return RotateFlipType.Rotate90FlipNone;
                case 7: return RotateFlipType.Rotate270FlipX;
                case 8: return RotateFlipType.Rotate270FlipNone;
                default: return RotateFlipType.RotateNoneFlipNone;
            }
        }

        private static byte[] SaveJpeg(Bitmap bmp, int quality)
        {
            // Searches the installed encoders for JPEG so a quality parameter can be passed.
            // Without one, the plain JPEG save is used and quality is left to GDI+.
            ImageCodecInfo jpeg = null;
            foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
                if (c.MimeType == "image/jpeg") { jpeg = c; break; }
            using (MemoryStream ms = new MemoryStream())
            {
                if (jpeg != null)
                {
                    EncoderParameters ep = new EncoderParameters(1);
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
                    bmp.Save(ms, jpeg, ep);
                }
                else bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        #endregion

        #region Видео-постер через ffmpeg

        private static byte[] RenderVideoPoster(string path, int size)
        {
            // Returning null lets Get treat a missing ffmpeg binary like any other failed render.
            if (string.IsNullOrEmpty(Cfg.FfmpegPath) || !File.Exists(Cfg.FfmpegPath)) return null;
            // The frame goes to a uniquely named file in the system temp folder, which finally
            // removes on every path.
            string tmp = Path.Combine(Path.GetTempPath(), "gal_" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".jpg");
            try
            {
                // кадр на 3-й секунде, не шире size. Если кадр не получился
                // (например, клип короче 3 секунд) — повтор с самого начала.
                if (!RunFfmpegFrame(path, tmp, size, "3") ||
                    !File.Exists(tmp) || new FileInfo(tmp).Length < 100)
                {
                    // Clears any partial output before the second attempt, so the size check below
                    // sees only the new frame.
                    TryDelete(tmp);
                    if (!RunFfmpegFrame(path, tmp, size, "0"))
                        return null;
                }
                // Output under 100 bytes counts as no frame, whichever attempt produced it.
                if (!File.Exists(tmp) || new FileInfo(tmp).Length < 100) return null;
                byte[] b = File.ReadAllBytes(tmp);
                // нормализуем через WIC (правильное качество и формат)
                byte[] r = TryWic(b, null, size, 1, 0);
                return r ?? b;
            }
            catch { return null; }
            finally { TryDelete(tmp); }
        }

        /// <summary>
        /// Одно обращение к ffmpeg. stdout/stderr перехватываются и читаются
        /// асинхронно, чтобы процесс не встал на заполненном буфере пайпа.
        /// Плюс тайм-аут нашей стороны.
        /// </summary>
        private static bool RunFfmpegFrame(string src, string dst, int size, string seek)
        {
            try
            {
                // -ss before -i seeks in the input, -frames:v 1 writes a single frame, -an drops
                // audio and -y overwrites dst. The scale filter caps the width at size without
                // enlarging, and -2 derives an even, proportional height.
                var psi = new ProcessStartInfo(Cfg.FfmpegPath,
                    "-hide_banner -loglevel error -y -ss " + seek +
                    " -i \"" + src + "\" -frames:v 1 -an " +
                    "-vf \"scale='min(" + size.ToString(CultureInfo.InvariantCulture) +
                    ",iw)':-2:force_original_aspect_ratio=decrease\" -q:v 4 \"" + dst + "\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardError = true;   // читается ниже — иначе дедлок
                psi.RedirectStandardOutput = true;
                using (Process p = Process.Start(psi))
                {
                    p.BeginErrorReadLine();         // дренируем stderr в фоне
                    p.BeginOutputReadLine();        // дренируем stdout в фоне
                    // 25000 ms is 25 seconds. On timeout the process is killed and the attempt
                    // counts as failed.
                    if (!p.WaitForExit(25000))      // но не вечно: гигантский/кривой клип
                    {
                        try { p.Kill(); } catch { }
                        return false;
                    }
                    // Success is judged only by exit code; the caller still checks that the output
                    // file exists and is large enough.
                    return p.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>Длительность/дата/гео видео через ffprobe. Возвращает секунды (0 если нет).</summary>
        public static double ProbeVideoDuration(string path, out double lat, out double lon,
            out DateTime created, out int w, out int h)
        {
            // Every out value is set before any return. Callers get NaN coordinates,
            // DateTime.MinValue and zero dimensions whenever a field is missing or probing fails.
            lat = double.NaN; lon = double.NaN; created = DateTime.MinValue; w = 0; h = 0;
            // Without ffprobe the method returns 0 and the defaults above.
            if (string.IsNullOrEmpty(Cfg.FfprobePath) || !File.Exists(Cfg.FfprobePath)) return 0;
            try
            {
                // Requests JSON with the container duration, the date and location tags, and the
                // width and height of the first video stream only.
                var psi = new ProcessStartInfo(Cfg.FfprobePath,
                    "-v quiet -print_format json -show_entries format=duration:format_tags=creation_time,location,com.apple.quicktime.location.ISO6709,com.apple.quicktime.creationdate:stream=width,height -select_streams v:0 \"" + path + "\"");
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                string json;
                using (Process p = Process.Start(psi))
                {
                    // сначала читаем вывод до конца, затем ждем завершения с тайм-аутом
                    json = p.StandardOutput.ReadToEnd();
                    // ReadToEnd returns only once ffprobe closes its output, so the 20-second
                    // limit applies to the wait after that. On timeout, 0 is returned even though
                    // output was read.
                    if (!p.WaitForExit(20000)) { try { p.Kill(); } catch { } return 0; }
                }
                var root = Json.ParseObj(json);
                if (root == null) return 0;
                var fmt = Json.GetObj(root, "format");
                // Duration falls back to 0 when the field is absent.
                double dur = Json.GetNum(fmt, "duration", 0);
                var tags = Json.GetObj(fmt, "tags");
                if (tags != null)
                {
                    // creation_time is preferred; the QuickTime creation date is used only when
                    // creation_time is missing or empty.
                    string ct = Json.GetStr(tags, "creation_time", null);
                    if (string.IsNullOrEmpty(ct))
                        ct = Json.GetStr(tags, "com.apple.quicktime.creationdate", null);
                    DateTime dt;
                    // Text without a zone is read as UTC. It is kept only if its year is from
                    // Scanner.MinYear up to 2099, and is stored in local time.
                    if (!string.IsNullOrEmpty(ct) && DateTime.TryParse(ct,
                        CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt)
                        && dt.Year >= Scanner.MinYear && dt.Year < 2100)
                    {
                        created = dt.ToLocalTime();
                    }
                    string loc = Json.GetStr(tags, "location", null);
                    if (string.IsNullOrEmpty(loc))
                        loc = Json.GetStr(tags, "com.apple.quicktime.location.ISO6709", null);
                    // ParseIso6709 writes lat and lon directly and resets them to NaN when the
                    // text does not parse; its bool result is not used here.
                    if (!string.IsNullOrEmpty(loc)) ParseIso6709(loc, out lat, out lon);
                }
                var streams = Json.GetObjList(root, "streams");
                if (streams.Count > 0)
                {
                    // Because of -select_streams v:0, the list holds at most the first video
                    // stream.
                    w = Json.GetInt(streams[0], "width", 0);
                    h = Json.GetInt(streams[0], "height", 0);
                }
                return dur;
            }
            catch { return 0; }
        }

        /// <summary>+55.7558+037.6176+150/ → шир, долг.</summary>
        public static bool ParseIso6709(string s, out double lat, out double lon)
        {
            lat = double.NaN; lon = double.NaN;
            if (string.IsNullOrEmpty(s)) return false;
            try
            {
                // разбиваем на числа с учетом знака
                var nums = new List<string>();
                StringBuilder cur = new StringBuilder();
                string str = s.Trim();
                // A sign starts a new number unless nothing has been collected yet, and '/' ends
                // the scan. Example: "-33.5-070.25+12/" yields "-33.5", "-070.25" and "+12"; only
                // the first two are used, so altitude is ignored.
                for (int i = 0; i < str.Length; i++)
                {
                    char c = str[i];
                    if ((c == '+' || c == '-') && cur.Length > 0) { nums.Add(cur.ToString()); cur.Length = 0; }
                    if (c == '/') break;
                    cur.Append(c);
                }
                if (cur.Length > 0) nums.Add(cur.ToString());
                // Fewer than two parts, such as a lone latitude, means no position.
                if (nums.Count < 2) return false;
                double la, lo;
                if (!double.TryParse(nums[0], NumberStyles.Float, CultureInfo.InvariantCulture, out la)) return false;
                if (!double.TryParse(nums[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lo)) return false;
                // An out-of-range value rejects the whole pair, leaving both outputs NaN.
                if (Math.Abs(la) > 90 || Math.Abs(lo) > 180) return false;
                if (Math.Abs(la) < 0.0001 && Math.Abs(lo) < 0.0001) return false; // 0,0 = нет GPS
                lat = la; lon = lo; return true;
            }
            catch { return false; }
        }

        #endregion

        #region Плейсхолдер

        public static byte[] Placeholder(int size, string label)
        {
            try
            {
                // Height is three quarters of the width: size 400 gives 400x300.
                int w = size, h = (int)(size * 0.75);
                using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.FromArgb(38, 40, 46));
                        using (Pen pen = new Pen(Color.FromArgb(70, 74, 84), 2))
                            g.DrawRectangle(pen, 1, 1, w - 3, h - 3);
                        string txt = string.IsNullOrEmpty(label) ? "?" : label;
                        // Font size scales with the thumbnail as size/14, with a floor of 9: about
                        // 14.3 at 200, 28.6 at 400 and 100 at 1400.
                        using (Font f = new Font("Segoe UI", Math.Max(9, size / 14.0f), FontStyle.Bold))
                        using (Brush b = new SolidBrush(Color.FromArgb(150, 155, 168)))
                        {
                            StringFormat sf = new StringFormat();
                            sf.Alignment = StringAlignment.Center; sf.LineAlignment = StringAlignment.Center;
                            g.DrawString(txt, f, b, new RectangleF(0, 0, w, h), sf);
                        }
                    }
                    // Saved at quality 80, slightly below real thumbnails. If drawing or saving
                    // throws, an empty array is returned instead.
                    return SaveJpeg(bmp, 80);
                }
            }
            catch { return new byte[0]; }
        }

        #endregion

        #region Служебное

        /// <summary>
        /// Swallows every error, so callers can use it on paths that may be missing or locked.
        /// </summary>
        private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

        /// <summary>
        /// Чистит кеш: удаляет миниатюры артефактов, которых больше нет в базе,
        /// и осиротевшие .tmp старше часа. Срабатывает не чаще раза в час.
        /// </summary>
        private static DateTime _lastClean = DateTime.MinValue;
        public static int CleanOrphans(HashSet<string> validIds)
        {
            int removed = 0;
            // The timestamp is set before the folder check, so even a call that finds no ThumbDir
            // blocks further cleaning for an hour.
            if ((DateTime.Now - _lastClean).TotalMinutes < 60) return 0;
            _lastClean = DateTime.Now;
            // An orphaned thumbnail is deleted only when its mtime is over two days old, so a
            // recently written orphan survives this pass.
            DateTime staleOrphanCutoff = DateTime.UtcNow.AddDays(-2); // тумбку удаляем, только если она давно не обновлялась
            DateTime staleTmp = DateTime.UtcNow.AddHours(-1);         // .tmp осиротевшие
            try
            {
                if (!Directory.Exists(Cfg.ThumbDir)) return 0;
                // Walks exactly two levels, size folder then prefix folder, matching the layout
                // from CachePath; files outside that layout are not visited.
                foreach (string sizeDir in Directory.GetDirectories(Cfg.ThumbDir))
                foreach (string ssDir in Directory.GetDirectories(sizeDir))
                {
                    foreach (string f in Directory.GetFiles(ssDir, "*.jpg"))
                    {
                        string id = Path.GetFileNameWithoutExtension(f);
                        // The id is the file name without .jpg, the same string that CachePath
                        // extends.
                        if (validIds.Contains(id)) continue;
                        try
                        {
                            if (File.GetLastWriteTimeUtc(f) < staleOrphanCutoff) { File.Delete(f); removed++; }
                        }
                        catch { }
                    }
                    // .tmp files are removed by age alone, whatever id they belong to, and are not
                    // counted in the result.
                    foreach (string f in Directory.GetFiles(ssDir, "*.tmp"))
                        try { if (File.GetLastWriteTimeUtc(f) < staleTmp) File.Delete(f); } catch { }
                    // Only prefix folders left empty are deleted; size folders stay even when
                    // empty.
                    try { if (Directory.GetFileSystemEntries(ssDir).Length == 0) Directory.Delete(ssDir); } catch { }
                }
            }
            catch { }
            // The count covers deleted .jpg files only.
            return removed;
        }

        /// <summary>Удалить миниатюры одного файла (перед пересборкой).</summary>
        public static void Invalidate(string id)
        {
            // Removes every size, so the next Get for this id re-renders whatever size it asks
            // for.
            for (int i = 0; i < Sizes.Length; i++) TryDelete(CachePath(id, Sizes[i]));
        }

        public static long CacheBytes()
        {
            long sum = 0; int n = 0;
            try
            {
                // Sums only .jpg files in all subfolders; leftover .tmp files are not included. If
                // ThumbDir does not exist, the enumeration throws and the result is 0 with a count
                // of 0.
                foreach (string f in Directory.EnumerateFiles(Cfg.ThumbDir, "*.jpg", SearchOption.AllDirectories))
                    try { sum += new FileInfo(f).Length; n++; } catch { }
            }
            catch { }
            // Every call refreshes CacheFileCount as a side effect.
            CacheFileCount = n;
            return sum;
        }

        #endregion
    }
}
