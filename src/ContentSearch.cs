/*
 * Runs content-based photo search. It downloads the model files, turns each photo's cached
 * thumbnail into a vector, and answers text queries by comparing the query against those vectors.
 * Kick starts one background thread, and Loop repeats Work until no new request arrived during the
 * previous pass. Work downloads any missing model files, loads the stored vectors, and indexes the
 * photos that have no vector yet, newest first. It then writes the vectors to disk and copies them
 * to the shared data folder. Pause and Want are checked between chunks and files, so any stage can
 * stop early, and a partial download resumes on the next run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TravelGallery
{
    // funkcja Premium: wyszukiwanie zdjęć po TREŚCI ("plaża", "góry", "rower"). Model SigLIP2-base (ONNX), zapytania po polsku
    // tłumaczone na angielski modelem opus-mt-pl-en, onnxruntime.dll wycinany z pakietu NuGet.

    public static class ContentSearch
    {
        /// <summary>
        /// Describes one downloaded file. Size is the final length on disk, used by Installed and
        /// by the completion checks. Download is the number of bytes actually transferred, used for
        /// progress. For an entry cut out of an archive, ZipEntry names the entry and the two sizes
        /// differ.
        /// </summary>
        private class Part
        {
            public string Url, Name, Sha, ZipEntry;
            public long Size, Download;     // pobrany rozmiar pliku, dla pliku wyciętego z archiwum - rozmiar tego wycinka
            public Part(string url, string name, long size, string sha, string zipEntry, long download)
            {
                Url = url; Name = name; Size = size; Sha = sha; ZipEntry = zipEntry; Download = download;
            }
        }

        const string SIG = "https://huggingface.co/onnx-community/siglip2-base-patch16-256-ONNX/resolve/d1114256522a37ffa257a0a58017348ab0058db2/";
        const string MT  = "https://huggingface.co/Xenova/opus-mt-pl-en/resolve/aeaf0e003b045248c28a559a5ce6027b54ebdaba/";
        // gdy oryginalny adres jest niedostępny (przerwa w sieci, serwer nie odpowiada), aplikacja pobiera ten sam plik
        // z archiwum wydań projektu tego samego źródła (licencje Apache 2.0 i MIT dopuszczają powielanie).
        const string Mirror = "https://downloads.example/travel-gallery-models/v1/";
        /// <summary>
        /// The minimum gap between two copies to the shared folder during a long indexing run. Work
        /// also copies unconditionally when it finishes.
        /// </summary>
        const int PublishMinutes = 30;

        /// <summary>
        /// The fixed list of model files, in download order. Each Sha is compared as lowercase hex
        /// against Sha256's output. Renaming an entry changes what RemoveOld keeps, so the old file
        /// is deleted on the next start.
        /// </summary>
        static readonly Part[] Parts = new Part[] {
            new Part("https://api.nuget.org/v3-flatcontainer/microsoft.ml.onnxruntime/1.22.0/microsoft.ml.onnxruntime.1.22.0.nupkg",
                "onnxruntime.dll", 12418080, "579b636403983254346a5c1d80bd28f1519cd1e284cd204f8d4ff41f8d711559", "runtimes/win-x64/native/onnxruntime.dll", 4715015),
            new Part(SIG + "onnx/vision_model.onnx", "siglip2-vision.onnx", 371992072, "f5cb16728a704703f05516ded628397e11dbca4de2eb5db04b0c0bcee988aa7a", null, 371992072),
            new Part(SIG + "onnx/text_model_quantized.onnx", "siglip2-text.onnx", 283438275, "6f59b39d880c413042314b79302b74d0dd93b273caf8fbfdb1eb2df61a7fefd4", null, 283438275),
            new Part(SIG + "tokenizer.model", "siglip2-tokenizer.model", 4241003, "61a7b147390c64585d6c3543dd6fc636906c9af3865a5548f27f31aee1d4c8e2", null, 4241003),
            new Part(MT + "onnx/encoder_model_quantized.onnx", "opus-pl-en-encoder.onnx", 52095390, "2416eb3c6db52a2d116539bf673b596e6a3d1453153b17778e85c9f55249c832", null, 52095390),
            new Part(MT + "onnx/decoder_model_quantized.onnx", "opus-pl-en-decoder.onnx", 59031466, "a459f0f27fcb96752c6b2c7cc14e576fe2049247c5dc310283fb783cce6908ca", null, 59031466),
            new Part(MT + "source.spm", "opus-pl-en-source.spm", 834921, "86b3b5f9de4f5ed9c46321bab1f865e3aa9ddf63094e89b49dd515aeafa79ce4", null, 834921),
            new Part(MT + "target.spm", "opus-pl-en-target.spm", 785212, "9afaf3a45161adc40b0880d61f6f81f6ca352d68f881bc5d8da2b195023be1e0", null, 785212),
            new Part(MT + "vocab.json", "opus-pl-en-vocab.json", 1642111, "bd1a4fc17902ffffd8266b1b734c67ce64ce2d9e37a9da8c1f160d1edef69794", null, 1642111),
        };

        public static bool Want;                // użytkownik włączył/wyłączył (zapamiętane w ustawieniach)
        /// <summary>
        /// Checked by the loop, by Download and inside Copy. Setting it stops work within one 64 KB
        /// chunk or one photo.
        /// </summary>
        public static volatile bool Pause;
        public static volatile string State = "off";  // off | locked | ready | download | load | index | paused | error
        public static string Error;
        /// <summary>
        /// Progress counters for the status output. Interlocked calls update DlDone, because
        /// DownloadFile and Copy add to it while Download may roll it back.
        /// </summary>
        public static long DlDone, DlTotal;
        /// <summary>
        /// The total bytes to transfer, summing Download and not Size. For the runtime entry this
        /// counts the compressed bytes taken from the archive rather than the unpacked file.
        /// </summary>
        public static long DownloadBytes { get { long t = 0; foreach (Part p in Parts) t += p.Download; return t; } }
        public static int Done, Total, Failed;  // Failed: brak miniatury albo miniatura nie do odczytania
        /// <summary>
        /// A per-user folder that holds only the model files. RemoveOld deletes anything else found
        /// in it.
        /// </summary>
        public static string ModelDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TravelGallery", "clip");
            }
        }
        /// <summary>
        /// The vector file for the current model, kept in the cache folder. RemoveOld deletes the
        /// file of the earlier model, which has a different name.
        /// </summary>
        static string VectorFile { get { return Path.Combine(Cfg.CacheDir, "siglip2-base.bin"); } }

        /// <summary>
        /// Guards the creation and disposal of _eng and _vec, which the indexing thread, Search and
        /// DeleteAll all reach.
        /// </summary>
        static readonly object Sync = new object();
        static ContentEngine _eng;
        static ContentVectors _vec;
        static int _run, _again;   // _again ponowny obieg pętli gdy nowy plik dodany w trakcie
        /// <summary>
        /// Makes RemoveOld run at most once per process, on the first Work call.
        /// </summary>
        static bool _cleaned;
        /// <summary>
        /// MinValue makes the first periodic check in Work exceed PublishMinutes, so the first
        /// periodic copy happens at once.
        /// </summary>
        static DateTime _published = DateTime.MinValue;

        /// <summary>
        /// Score thresholds chosen by index in Search. A higher index lowers the threshold and
        /// returns more hits.
        /// </summary>
        public static readonly float[] Levels = new float[] { 0.16f, 0.14f, 0.12f };

        // publikacja wyników rozpoznawania w udostępnianym folderze danych (podfolder "tresc") dla telefonu,
        // przez plik .tmp, żeby telefon nie widział pliku w połowie kopiowania
        static string SharedFile
        {
            get { return Path.Combine(Path.Combine(Cfg.DataDir, "tresc"), Cfg.MachineKey + ".bin"); }
        }
        /// <summary>
        /// Copies the vector file to the shared folder under a temporary name and then renames it.
        /// The copy is skipped when the destination already has the same length, so a vector file
        /// that changed without changing size is not recopied. A failure is only logged.
        /// </summary>
        static void Publish()
        {
            try
            {
                FileInfo src = new FileInfo(VectorFile), dst = new FileInfo(SharedFile);
                if (!src.Exists || (dst.Exists && dst.Length == src.Length)) return;     // ta sama macierz, nie kopiujemy za każdym razem
                Directory.CreateDirectory(dst.DirectoryName);
                string tmp = dst.FullName + ".tmp";
                File.Copy(src.FullName, tmp, true);
                // Deletes the old copy first because File.Move does not overwrite an existing
                // target.
                if (dst.Exists) File.Delete(dst.FullName);
                File.Move(tmp, dst.FullName);                       // zmiana nazwy, telefon widzi komplet
                _published = DateTime.Now;
                Logger.Info(L.FU("szukanie po treści: wyniki rozpoznawania skopiowane do folderu danych dla telefonu ({0} MB)",
                    Math.Round(src.Length / 1048576.0, 1)));
            }
            catch (Exception e) { Logger.Warn(L.FU("szukanie po treści: kopia wyników rozpoznawania do folderu danych: {0}", e.Message)); }
        }

        /// <summary>
        /// Counts the model as present when every file exists with its expected length. Hashes are
        /// checked only once, when a download finishes.
        /// </summary>
        public static bool Installed
        {
            get
            {
                foreach (Part p in Parts)
                {
                    FileInfo f = new FileInfo(Path.Combine(ModelDir, p.Name));
                    if (!f.Exists || f.Length != p.Size) return false;
                }
                return true;
            }
        }
        public static bool Allowed  // funkcja Premium
        {
            get { return Licence.Active; }
        }
        public static bool Possible   // tylko 64-bitowy Windows
        {
            get { return IntPtr.Size == 8; }
        }

        /// <summary>
        /// Called at startup. The state shows as paused until the first loop pass replaces it, and
        /// Kick does nothing if the feature is unlicensed or runs on a 32-bit process.
        /// </summary>
        public static void Init()
        {
            State = Want ? "paused" : "off";
            if (Want) Kick();
        }
        /// <summary>
        /// Turning the feature on clears Pause and any old error before starting the loop. Turning
        /// it off sets Pause too, so a running loop stops within one photo or download chunk.
        /// </summary>
        public static void SetWanted(bool on)
        {
            Want = on;
            Server.SaveSettings();
            if (on) { Pause = false; Error = null; Logger.Info(L.U("szukanie po treści: włączone")); Kick(); }
            else { Pause = true; State = "off"; Logger.Info(L.U("szukanie po treści: wyłączone")); }
        }
        // wstrzymanie - nie kasuje niczego
        public static void SetPaused(bool p)
        {
            Pause = p;
            if (!p) Kick();
        }
        // Usuwanie danych: zatrzymanie pętli (Pause plus Want), odczekanie jej zakończenia i zwolnienie modelu,
        // potem usunięcie modelu oraz plików wyników; stan wraca do wyłączone.
        public static void DeleteAll()
        {
            Want = false;
            Pause = true;
            Server.SaveSettings();
            for (int i = 0; i < 100 && _run != 0; i++) Thread.Sleep(100);   // najwyżej 10 s
            // Disposal happens under the lock so that Engine or Search cannot hand out an engine
            // while it is being disposed.
            lock (Sync) { if (_eng != null) { _eng.Dispose(); _eng = null; } _vec = null; }
            try { if (Directory.Exists(ModelDir)) Directory.Delete(ModelDir, true); } catch (Exception e) { Logger.Warn(e.Message); }
            try { File.Delete(VectorFile); } catch { }
            try { File.Delete(SharedFile); } catch { }                                      // udostępniony wynik dla telefonu
            State = "off";
            Failed = Done = Total = 0;
            Logger.Info(L.U("szukanie po treści: model i wyniki rozpoznawania usunięte"));
        }

        /// <summary>
        /// Sets _again before trying to claim _run. A thread that is already running then sees the
        /// request and makes another pass, and at most one thread starts.
        /// </summary>
        public static void Kick()
        {
            if (!Want || Pause || !Possible || !Allowed) return;
            Interlocked.Exchange(ref _again, 1);   // pętla sprawdzi jeszcze raz, zanim się zakończy
            if (Interlocked.CompareExchange(ref _run, 1, 0) != 0) return;
            new Thread(Loop) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
        }

        /// <summary>
        /// Each pass resets _again to 0 before calling Work. A Kick during Work therefore causes
        /// exactly one more pass. An exception ends the loop and leaves the state at "error" with
        /// its message.
        /// </summary>
        static void Loop()
        {
            try
            {
                while (Interlocked.Exchange(ref _again, 0) == 1 && Want && !Pause) Work();
            }
            catch (Exception e) { Error = e.Message; State = "error"; Logger.Error(L.FU("szukanie po treści: {0}", e.Message)); }
            // A Kick that came after the last check of _again but before _run was reset started
            // no thread, so it is repeated here.
            finally { Interlocked.Exchange(ref _run, 0); if (Volatile.Read(ref _again) == 1) Kick(); }
        }

        /// <summary>
        /// Returns early at each stage when turned off or paused. It reloads the scanner's item
        /// list on every pass, so photos added since the last pass are picked up.
        /// </summary>
        static void Work()
        {
            if (!Allowed) { State = "locked"; return; }
            if (!_cleaned) { _cleaned = true; RemoveOld(); }
            if (!Installed)
            {
                State = "download";
                Download();
                // Reached when Download stopped early. The unfinished .part file stays for the
                // next run.
                if (!Want || Pause) { State = Want ? "paused" : "off"; return; }
            }
            // The vector store is loaded once and kept for both indexing and Search.
            lock (Sync) { if (_vec == null) _vec = ContentVectors.Load(VectorFile); }
            List<MediaItem> list;
            // Works on a copy of the list, so the scanner can change its list during indexing. If
            // copying throws, the pass continues with no photos.
            try { list = new List<MediaItem>(Scanner.Current.Items); } catch { list = new List<MediaItem>(); }
            List<MediaItem> missing = new List<MediaItem>();
            foreach (MediaItem mi in list) if (!_vec.Has(mi.Id)) missing.Add(mi);
            // Sorts by Taken in descending order, so the newest photos become searchable first.
            missing.Sort((a, b) => b.Taken.CompareTo(a.Taken));
            Total = list.Count;
            // Done starts at the count already indexed. For example, 1,000 items with 250 missing
            // start at 750 of 1,000.
            Done = list.Count - missing.Count;
            Failed = 0;
            // Loads the engine even when nothing is missing, so the first search after start does
            // not wait for loading.
            ContentEngine eng = Engine();
            if (missing.Count == 0) { Publish(); State = "ready"; return; }
            State = "index";
            Logger.Info(L.FU("szukanie po treści: rozpoznawanie obrazów, {0} plików", missing.Count));
            DateTime t0 = DateTime.Now, last = DateTime.Now;
            int todo = 0;
            foreach (MediaItem it in missing)
            {
                if (!Want || Pause) break;
                // Prefers the 400-pixel cached thumbnail and falls back to the 200-pixel one. The
                // original photo is never read here.
                string path = Thumbs.CachePath(it.Id, 400);
                if (!File.Exists(path)) path = Thumbs.CachePath(it.Id, 200);
                if (!File.Exists(path)) { Failed++; continue; }
                try
                {
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (Bitmap bmp = new Bitmap(fs))
                    {
                        float[] v = eng.Image(bmp);
                        _vec.Put(it.Id, v);
                        Done++;
                        todo++;
                    }
                }
                catch (Exception e) { Failed++; Logger.Warn(it.Rel + ": " + e.Message); }
                // About once a minute it writes vectors to disk, so a crash loses at most a minute
                // of work. It copies to the shared folder only when the last copy is more than
                // PublishMinutes old.
                if ((DateTime.Now - last).TotalSeconds > 60) { _vec.Flush(); last = DateTime.Now; if ((DateTime.Now - _published).TotalMinutes > PublishMinutes) Publish(); }
            }
            _vec.Flush();
            Publish();
            double s = (DateTime.Now - t0).TotalSeconds;
            Logger.Info(L.FU("szukanie po treści: rozpoznane {0} zdjęć w {1} s ({2} ms/plik)",
                todo, Math.Round(s), todo > 0 ? Math.Round(s * 1000.0 / todo) : 0));
            lock (Sync) { if (_eng != null) _eng.ReleaseVision(); }   // model obrazów niepotrzebny do wyszukiwania, zwalniamy pamięć
            // Reports the state in force at the end, because the loop may have broken out early
            // after a change of Want or Pause.
            State = !Want ? "off" : Pause ? "paused" : "ready";
        }

        /// <summary>
        /// Creates the engine under the lock on first use. The state shows "load" during loading
        /// and goes back to its earlier value even if loading throws.
        /// </summary>
        static ContentEngine Engine()
        {
            lock (Sync)
            {
                if (_eng == null) { string prev = State; State = "load"; try { _eng = new ContentEngine(ModelDir); } finally { State = prev; } }
                return _eng;
            }
        }

        // pobieranie modelu Premium. Każdy plik najpierw z oryginalnego adresu, przy błędzie (wyjątek, przerwa HTTP, zła suma SHA-256)
        // jeszcze raz z kopii zapasowej. onnxruntime.dll wycinany jest ze środka archiwum NuGet: żądania HTTP Range
        // (spis plików ZIP, nagłówek i dane wpisu) plus inflate .NET, zamiast całego archiwum.
        // Przerwany plik .part jest wznawiany żądaniem Range od miejsca, w którym się skończył.
        static void Download()
        {
            Updates.EnableTls12();
            Directory.CreateDirectory(ModelDir);
            DlTotal = DownloadBytes;
            DlDone = 0;
            Logger.Info(L.FU("szukanie po treści: pobieranie modelu ({0} MB)", DlTotal / 1048576)); 
            foreach (Part p in Parts)
            {
                if (!Want || Pause) return;
                string path = Path.Combine(ModelDir, p.Name);
                FileInfo f = new FileInfo(path);
                // A complete file is skipped but still counted, so the progress bar starts at the
                // bytes already present.
                if (f.Exists && f.Length == p.Size) { DlDone += p.Download; continue; }
                string part = path + ".part";                          // niepełne pobieranie, wznawiane od miejsca przerwania
                // Makes at most two attempts. The first uses the original source, which is the
                // archive entry when ZipEntry is set. The second fetches the whole named file from
                // Mirror.
                for (int attempt = 0; ; attempt++)
                {
                    long before = Interlocked.Read(ref DlDone);
                    string err;
                    try
                    {
                        if (attempt == 0 && p.ZipEntry != null) DownloadZipEntry(p, part);
                        else DownloadFile(p, attempt == 0 ? p.Url : Mirror + p.Name, part);
                        if (!Want || Pause) return;
                        FileInfo pf = new FileInfo(part);
                        // The size and hash are checked on the .part file before the rename. A
                        // wrong file is deleted so the retry starts from zero instead of resuming
                        // corrupt data.
                        if (pf.Length == p.Size && Sha256(part) == p.Sha) break;
                        try { File.Delete(part); } catch { }
                        err = L.FU("{0}: zła suma kontrolna", p.Name);
                    }
                    catch (Exception e) { err = e.Message; }
                    // A failure on the second attempt, or a stop request, ends the whole download
                    // by throwing. Loop turns that into the error state.
                    if (attempt == 1 || !Want || Pause) throw new Exception(err);
                    // Removes the bytes counted by the failed attempt, so the retry does not push
                    // progress past DlTotal.
                    Interlocked.Exchange(ref DlDone, before);
                    Logger.Warn(L.FU("szukanie po treści: {0} - źródło niedostępne ({1}), pobieram z kopii zapasowej", p.Name, err));              
                }
                // The final name appears only after verification. Installed therefore never sees a
                // half-written file with the right name.
                if (File.Exists(path)) File.Delete(path);
                File.Move(part, path);
            }
            Logger.Info(L.U("szukanie po treści: model pobrany"));
        }

        /// <summary>
        /// Deletes every file in the model folder that is neither a current part nor its .part
        /// file, plus the vector file of the earlier model. The freed size is logged in whole MB.
        /// </summary>
        static void RemoveOld()
        {
            var cele = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Part p in Parts) { cele.Add(p.Name); cele.Add(p.Name + ".part"); }
            long free = 0;
            if (Directory.Exists(ModelDir))
                foreach (string f in Directory.GetFiles(ModelDir))
                    if (!cele.Contains(Path.GetFileName(f)))
                    {
                        try { long n = new FileInfo(f).Length; File.Delete(f); free += n; } catch { }
                    }
            try    // wyniki rozpoznawania poprzedniego modelu
            {
                string p = Path.Combine(Cfg.CacheDir, "clip-vitb32.bin");
                if (File.Exists(p)) { free += new FileInfo(p).Length; File.Delete(p); }
            }
            catch { }
            if (free > 0) Logger.Info(L.FU("szukanie po treści: usunięty poprzedni model ({0} MB)", free / 1048576));
        }
        /// <summary>
        /// Sets a 30 s timeout for getting a response and 60 s for each read or write, with
        /// redirects followed.
        /// </summary>
        static HttpWebRequest Req(string url)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = "Travel Gallery";
            r.Timeout = 30000;
            r.ReadWriteTimeout = 60000;
            r.AllowAutoRedirect = true;
            return r;
        }
        /// <summary>
        /// Checks the flags before writing each chunk. A stop leaves the written bytes in place, so
        /// the next request can continue from that length.
        /// </summary>
        static void Copy(Stream src, Stream dst)
        {
            byte[] buf = new byte[65536];
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                if (!Want || Pause) return;   // plik .part zostaje, dalsze pobieranie wznowi od tego miejsca
                dst.Write(buf, 0, n);
                Interlocked.Add(ref DlDone, n);
            }
        }
        /// <summary>
        /// Resumes from the length of the existing .part file. A file longer than expected is
        /// discarded.
        /// </summary>
        static void DownloadFile(Part p, string url, string tmp)
        {
            long have = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
            if (have > p.Size) { File.Delete(tmp); have = 0; }
            // An already complete .part file is only counted here. Download then verifies its
            // hash.
            if (have == p.Size) { Interlocked.Add(ref DlDone, have); return; }
            HttpWebRequest r = Req(url);
            if (have > 0) r.AddRange(have);
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            {
                // Appends only if the server actually returned 206. With a 200 reply the body is
                // the whole file, so writing starts over and the earlier bytes are no longer
                // counted.
                bool resume = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                if (!resume) have = 0;
                else Logger.Info(L.FU("szukanie po treści: {0} - wznowione od {1} MB", p.Name, have / 1048576));
                Interlocked.Add(ref DlDone, have);
                using (Stream rs = resp.GetResponseStream())
                using (FileStream fs = new FileStream(tmp, resume ? FileMode.Append : FileMode.Create, FileAccess.Write))
                    Copy(rs, fs);
            }
        }

        // odcinek archiwum w podanym zakresie (HTTP Range), serwer musi odpowiedzieć 206
        static byte[] Range(string url, long from, long count)
        {
            HttpWebRequest r = Req(url);
            r.AddRange(from, from + count - 1);
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            {
                if (resp.StatusCode != HttpStatusCode.PartialContent) throw new Exception("HTTP " + (int)resp.StatusCode + " (range)");
                using (Stream s = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream((int)count))
                {
                    // Buffers the whole range in memory, which is fine only for the small pieces
                    // requested by DownloadZipEntry.
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        // jeden plik z archiwum NuGet bez pobierania całości: ostatnie 256 KB archiwum (spis plików ZIP),
        // nagłówek wybranego wpisu, potem sam wpis rozpakowany deflatem
        static void DownloadZipEntry(Part p, string dst)
        {
            // Locates one entry through the ZIP central directory and fetches only its header and
            // data. It needs the total length from a HEAD request and server support for ranges.
            long total;
            HttpWebRequest r = Req(p.Url);
            r.Method = "HEAD";
            using (WebResponse resp = r.GetResponse()) total = resp.ContentLength;

            // Takes the last 256 KB, or the whole archive if it is smaller, hoping the end record
            // and directory fall inside it.
            int tail = (int)Math.Min(total, 262144);
            byte[] end = Range(p.Url, total - tail, tail);
            int eocd = -1;  // archiwum może mieć komentarz na końcu, szukamy od końca
            // Searches backward starting 22 bytes before the end, the minimum size of the end
            // record. This way a trailing archive comment does not hide the record.
            for (int i = end.Length - 22; i >= 0; i--)
                if (BitConverter.ToUInt32(end, i) == 101010256u) { eocd = i; break; }
            if (eocd < 0) throw new Exception("ZIP: brak spisu plików");
            long cdSize = BitConverter.ToUInt32(end, eocd + 12);
            long cdOff = BitConverter.ToUInt32(end, eocd + 16);
            long tailFrom = total - tail;
            // Slices the directory out of the bytes already fetched when it starts inside the
            // tail. Otherwise it makes a separate ranged request at cdOff.
            byte[] cd = cdOff >= tailFrom ? Sub(end, (int)(cdOff - tailFrom), (int)cdSize) : Range(p.Url, cdOff, cdSize);

            // Walks the directory records while the signature matches. Each record has 46 fixed
            // bytes followed by its name, extra field and comment.
            for (int pos = 0; pos + 46 <= cd.Length && BitConverter.ToUInt32(cd, pos) == 33639248u; )
            {
                int method = BitConverter.ToUInt16(cd, pos + 10);
                long csize = BitConverter.ToUInt32(cd, pos + 20);
                int nlen = BitConverter.ToUInt16(cd, pos + 28), elen = BitConverter.ToUInt16(cd, pos + 30), clen = BitConverter.ToUInt16(cd, pos + 32);
                long lhOff = BitConverter.ToUInt32(cd, pos + 42);
                string nm = Encoding.UTF8.GetString(cd, pos + 46, nlen);
                if (nm == p.ZipEntry)
                {
                    byte[] lh = Range(p.Url, lhOff, 30);     // nagłówek lokalny: w nim mogą być inne wydłużenia niż w spisie
                    // The data starts after the 30-byte local header plus the name and extra
                    // lengths read from that header, not from the directory.
                    long dataOff = lhOff + 30 + BitConverter.ToUInt16(lh, 26) + BitConverter.ToUInt16(lh, 28);
                    byte[] comp = Range(p.Url, dataOff, csize);
                    // Counts the compressed bytes, matching the Download size listed for this
                    // part.
                    Interlocked.Add(ref DlDone, comp.Length);
                    using (FileStream fs = new FileStream(dst, FileMode.Create, FileAccess.Write))
                    {
                        // Supports only method 0, which is stored, and method 8, which is raw
                        // deflate and can be read directly by DeflateStream. Any other method
                        // throws and triggers the mirror attempt.
                        if (method == 0) fs.Write(comp, 0, comp.Length);
                        else if (method == 8)
                            using (DeflateStream ds = new DeflateStream(new MemoryStream(comp), CompressionMode.Decompress))
                                ds.CopyTo(fs);
                        else throw new Exception("ZIP: metoda " + method);
                    }
                    return;
                }
                pos += 46 + nlen + elen + clen;
            }
            // Reached when the walk ends without a matching name, including when the directory
            // signature stops matching early.
            throw new Exception("ZIP: brak " + p.ZipEntry);
        }

        static byte[] Sub(byte[] a, int off, int len)
        {
            byte[] b = new byte[len];
            Buffer.BlockCopy(a, off, b, 0, len);
            return b;
        }

        /// <summary>
        /// Returns lowercase hex, the same form as the Sha values it is compared with.
        /// </summary>
        static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                StringBuilder sb = new StringBuilder(64);
                foreach (byte b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
        public static List<Hit> Search(string q, int level, out string english)
        {
            // Clamps the level into the range of Levels. For example, level 7 uses 0.12 and level
            // -1 uses 0.16.
            return Search(q, Levels[Math.Max(0, Math.Min(Levels.Length - 1, level))], out english);
        }
        public static List<Hit> Search(string q, float thr, out string english)
        {
            english = null;
            // Returns null rather than an empty list when the feature is off, unlicensed, not
            // installed, or given an empty query. The english output is then null.
            if (!Want || !Allowed || !Installed || String.IsNullOrEmpty(q)) return null;
            ContentVectors v;
            lock (Sync) { if (_vec == null) _vec = ContentVectors.Load(VectorFile); v = _vec; }
            // Passes whether the current language code is "pl". The query translated into English
            // comes back through english.
            float[] qv = Engine().Query(q, L.Cur == "pl", out english);
            List<Hit> hits = v.Above(qv, thr);
            // Sorts hits by descending score, so the closest match comes first.
            hits.Sort((a, b) => b.Score.CompareTo(a.Score));
            return hits;
        }

        public static void WriteStatus(JsonWriter w)
        {
            w.Prop("available", Possible);
            w.Prop("enabled", Want);
            w.Prop("premium", Allowed);
            w.Prop("state", State);
            w.Prop("installed", Installed);
            w.Prop("done", Done);
            w.Prop("total", Total);
            w.Prop("failed", Failed);
            // Download progress is written only during the download state. The other counters are
            // always written.
            if (State == "download") { w.Prop("dlDone", DlDone); w.Prop("dlTotal", DlTotal); }
            w.Prop("modelBytes", DownloadBytes);
            if (Error != null) w.Prop("error", Error);
        }

        public static string StatusText()
        {
            // The licence check comes first, so an unlicensed user sees the Premium message
            // whatever State holds.
            if (!Allowed) return L.T("funkcja Premium — odblokowuje ją zakup w aplikacji na telefonie");
            switch (State)
            {
                case "download": return L.F("pobieranie modelu {0} z {1} MB", DlDone / 1048576, DlTotal / 1048576);
                case "load": return L.T("wczytywanie modelu");
                case "index":
                    return L.F("rozpoznawanie obrazów {0} z {1}", Done.ToString("#,0", L.Culture), Total.ToString("#,0", L.Culture))
                         + (Failed > 0 ? " · " + L.F("bez miniatury {0}", Failed) : "");
                case "ready":
                    return L.F("gotowe: {0} plików", Done.ToString("#,0", L.Culture))
                         + (Failed > 0 ? " · " + L.F("bez miniatury {0}", Failed) : "");
                case "paused": return L.F("wstrzymane · rozpoznawanie obrazów {0} z {1}", Done.ToString("#,0", L.Culture), Total.ToString("#,0", L.Culture));
                case "error": return L.F("BŁĄD: {0}", Error ?? "");
                // Covers "off", "locked" and any other value. The text tells a 32-bit process
                // apart from one that is switched off, with or without the model downloaded.
                default:
                    return Possible
                        ? (Installed ? L.T("wyłączone (model pobrany)") : L.F("wyłączone — po włączeniu pobierze model ({0} MB)", DownloadBytes / 1048576))
                        : L.T("niedostępne na 32-bitowym Windows");
            }
        }

        /// <summary>
        /// One search result: the photo id and its score against the query.
        /// </summary>
        public class Hit { public string Id; public float Score; }
    }
}
