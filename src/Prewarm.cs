using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TravelGallery
{
    /// Miniatury przygotowywane z wyprzedzeniem dla calej kolekcji.
    /// Pliki w chmurze (OneDrive Files On-Demand): bibloteka Shell wyciaga z nich miniaturke
    /// po swojemu i zawiesza sie na sesje - z zewntrz to samo moze tylko sciagnac plik.
    /// Dlatego sciagamy go reczna funkcja (bez smieci w stanie OneDrive), miniaturke tworzymy
    /// z kopii, a oryginal natychmiast zostawiamy w chmurze zeby nie zapelnic dysku.
    /// Filmy (opcjonalnie) robimy przez ffmpeg.
    public static class Prewarm
    {
        /// Prog wolnego miejsca poniżej którego przestajemy sciągać pliki z chmury.
        public static long ReserveBytes = 10L * 1024 * 1024 * 1024;

        public static bool Running;
        public static int Done;
        public static int Total;
        public static string Phase = "";
        public static int Downloaded;
        public static int Freed;
        public static int Failed;
        public static bool CloudMode;
        public static bool CancelNow;
        /// Z wyprzedzeniem filmow 720p (ffmpeg) - wielopotokowo, na dysku i z chmury
        /// (ten tylko gdy przewaza, bo za kazdym rozkoduje ponownie caly film).
        public static int VideoTotal;
        public static int VideoReady;
        public static int VideoInCloud;
        public static long VideoBytes;
        public static bool VideoCancel;
        /// Pliki uruchomione w kliencie - odda sie do chmury dopiero po tym
        /// jak sie je obejrzy i poniewieranie potem przez dluzsza chwile.
        public static int AfterUseMinutes = 10;
        static readonly Dictionary<string, DateTime> AfterUse = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        public static int AfterUseCount
        {
            get { lock (AfterUse) return AfterUse.Count; }
        }
        public static bool IsWatched(string path)
        {
            lock (AfterUse) { return path != null && AfterUse.ContainsKey(path); }
        }

        public static bool AutoKick = true;
        static readonly object VideoCountLock = new object();

        /// Filmy te same co WantVideos w Serverze (flaga w ustawieniach)
        /// + możliwość wstrzymania w panelu bez zmiany ustawień
        public static bool VideosOn { get { return Server.WantVideos && !VideoCancel; } }

        /// Plik przeczytany - od razu oddajemy go do chmury (albo do kolejki)
        public static void FreeAfterRead(string path)
        {
            FreeOrQueue(path);
        }

        /// Plik zostal otwarty w kliencie (Media) - nie rozstrzygamy od razu
        /// czy oddac do chmury: mozna go znow obejrzec za chwile, a kazde odzyskanie
        /// to sciaganie z onedrive. Oddajemy gdy poniewiera sie bez ruchu dluzej
        /// niz AfterUseMinutes.
        public static void FreeAfterUse(string path)
        {
            if (String.IsNullOrEmpty(path)) return;
            lock (AfterUse) { AfterUse[path] = DateTime.UtcNow; }
            EnsureRetryTimer();
        }

        public static void Kick()
        {
            if (!AutoKick) return;
            // Setting the flag before the CAS matters: a thread already inside Loop sees it and
            // runs one more pass, so files that arrived mid-pass are not missed even though no new
            // thread starts.
            Interlocked.Exchange(ref _again, 1);
            // Only one worker thread runs at a time; the thread that wins the 0 to 1 swap of _run
            // starts Loop, every later caller just leaves _again set.
            if (Interlocked.CompareExchange(ref _run, 1, 0) != 0) return;
            var t = new Thread(Loop);
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.Start();
        }

        /// <summary>
        /// The size argument is not used; this only turns AutoKick on and starts a pass.
        /// </summary>
        public static void StartAsync(int size)
        {
            AutoKick = true;
            Kick();
        }

        /// Do zamkniecia formularza: watek tworzacy obiekty COM na nim musi sie skonczyc
        public static void RunBlocking()
        {
            AutoKick = true;
            Kick();
            // Sleep first so the new thread has set _run before the wait loop checks it; then
            // block until Loop resets _run to 0.
            Thread.Sleep(300);
            while (_run != 0) Thread.Sleep(300);
        }

        static int _run, _again;
        static bool _setupDone;

        static void Loop()
        {
            Running = true;
            try
            {
                // OneDrive ogarnia pliki po kolei: kolejny obieg tylko gdy w miedzyczasie
                // przyszly pliki ktorych wczesniej nie bylo na liscie
                while (Interlocked.Exchange(ref _again, 0) == 1)
                {
                    CancelNow = false;

                    // Ustawienia i przypiecie uruchamiamy tylko raz (przypiecie wymaga czasu, a i tak
                    // robi je OneDrive we wlasnym tempie - nie ma co czekac przed kazdym przebiegiem)
                    if (!_setupDone) { Setup(); _setupDone = true; }

                    Pass();
                }
            }
            catch (Exception ex) { Phase = "blad: " + ex.Message; }
            finally
            {
                Running = false;
                // An error text from the catch is kept; otherwise the final phase tells a
                // cancelled run apart from a finished one.
                if (!Phase.StartsWith("blad")) Phase = CancelNow ? "przerwane" : "gotowe";
                // _run is cleared before the checks below, so a Kick arriving now can start a
                // fresh thread instead of being absorbed.
                Interlocked.Exchange(ref _run, 0);
            }
            ContentSearch.Kick(); // po przebiegu - indeksuj tresc tego co dopiero zsynchronizowane z chmury
            // Covers a Kick that set _again after the while condition was last read but before
            // _run went back to 0.
            if (_again == 1 && !CancelNow) Kick();
        }

        static void Setup()
        {
            Phase = "przenoszenie starych miniatur";
            MigrateLegacyThumbs();
            Phase = "przypinanie miniatur w OneDrive";
            Cloud.PinTree(Cfg.ThumbDir);
            // Interfejs i indeks - ma być pobrany wszędzie,
            // nie tylko ten folder na którym akurat stoją zdjęcia
            foreach (string dir in new string[] { Cfg.BinDir, Cfg.WebDir, Cfg.DataDir,
                                                   Path.Combine(Cfg.AppDir, "scripts") })
            {
                if (!String.IsNullOrEmpty(dir) && Directory.Exists(dir)) Cloud.PinTree(dir);
            }
        }

        static void MigrateLegacyThumbs()
        {
            string old = Cfg.LegacyThumbDir;
            if (String.IsNullOrEmpty(old) || !Directory.Exists(old)) return;
            try
            {
                foreach (string f in Directory.GetFiles(old, "*.jpg", SearchOption.AllDirectories))
                {
                    // Relative path under the old folder, e.g. old "C:\t" and file "C:\t\a\b.jpg"
                    // give "a\b.jpg", which is placed at the same spot under ThumbDir.
                    string rel = f.Substring(old.Length).TrimStart('\\');
                    string dst = Path.Combine(Cfg.ThumbDir, rel);
                    try
                    {
                        // When the target already exists the old copy is dropped rather than
                        // overwriting the thumbnail in the new folder.
                        if (File.Exists(dst)) { File.Delete(f); }
                        else { Directory.CreateDirectory(Path.GetDirectoryName(dst)); File.Move(f, dst); }
                    }
                    catch { }
                }
                // Reached only if enumerating did not throw; files that failed to move are removed
                // together with the old folder.
                Directory.Delete(old, true);
            }
            catch { }
        }

        static void Pass()
        {
            bool noFfmpeg = String.IsNullOrEmpty(Cfg.FfmpegPath);
            List<MediaItem> items = Scanner.Current.Items;
            var local = new List<MediaItem>();
            var cloud = new List<MediaItem>();
            int cloudOnly = 0;

            Phase = "sprawdzanie miniatur";
            Total = items.Count; Done = 0;

            foreach (MediaItem m in items)
            {
                // Cancelling during the check returns straight away; Loop's finally still sets the
                // phase and clears _run.
                if (CancelNow) return;
                Done++;
                FileAttributes attr;
                try { attr = File.GetAttributes(Cfg.FullPath(m.Rel)); }
                catch { continue; }
                bool cloudItem = Cloud.IsCloudOnly(attr);
                if (cloudItem) cloudOnly++;

                if (m.Kind == "v" && noFfmpeg) continue; // film bez ffmpeg - nie ruszamy go w ogole
                if (!Thumbs.MissingAny(m)) continue;
                (cloudItem ? cloud : local).Add(m);
            }
            // Cloud mode means more than half of the indexed files are cloud-only, e.g. 60 of 100;
            // then local files are also handed back after use.
            CloudMode = items.Count > 0 && cloudOnly * 2 > items.Count;
            int pendCloud = Scanner.CloudPending.Count;
            if (local.Count + cloud.Count + pendCloud > 0)
            {
                string q = L.FU("miniatury: brakuje dla {0} plikow (na dysku {1}, w chmurze {2})", local.Count + cloud.Count, local.Count, cloud.Count)
                         + (pendCloud > 0 ? L.FU(", nowych w chmurze do zaindeksowania {0}", pendCloud) : "")
                         + (noFfmpeg ? L.U(" - filmy pominiete (brak ffmpeg)") : "");
                Logger.Info(q);
            }

            int beforeDown = Downloaded, beforeFree = Freed;
            DateTime start = DateTime.Now;

            // 1) pliki na dysku - wielopotokowo
            Phase = "miniatury: pliki na dysku";
            Total = local.Count; Done = 0;
            // Between 2 and 8 workers: processor count minus one, at least 2, e.g. 4 cores give 3,
            // 16 cores give 8.
            var po = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Math.Min(8, Environment.ProcessorCount - 1)) };
            Parallel.ForEach(local, po, delegate(MediaItem m, ParallelLoopState st)
            {
                if (CancelNow) { st.Stop(); return; }
                try
                {
                    Thumbs.EnsureAll(m);
                    if (CloudMode) FreeOrQueue(Cfg.FullPath(m.Rel));
                }
                catch { }
                Interlocked.Increment(ref Done);
            });

            // 2) nowe pliki z chmury - sciaganie, zapis w indeksie i oddanie natychmiast
            List<string> pend = Scanner.CloudPending;
            // Without ffmpeg new cloud videos are dropped from the pending list so they are never
            // downloaded.
            if (noFfmpeg) pend.RemoveAll(p => Scanner.KindOf(Path.GetExtension(p).TrimStart('.')) == "v");
            Phase = "nowe pliki z chmury: sciaganie i indeksowanie";
            Total = pend.Count; Done = 0;
            var added = new List<MediaItem>();
            int streak = 0;
            foreach (string p in pend)
            {
                // Five failed downloads in a row stop the phase; the same streak also carries into
                // step 3 and stops it too.
                if (CancelNow || streak >= 5) break;
                long size = 0;
                try { size = new FileInfo(p).Length; } catch { Done++; continue; }
                // The space check runs before every download so the reserve holds even if files
                // pile up faster than they are freed.
                if (!WaitForSpace(size)) break; // zabraklo miejsca i poczekalismy na zwolnienie
                if (!Cloud.Hydrate(p, delegate { return CancelNow; }))
                {
                    FreeOrQueue(p);
                    // A download stopped by the cancel flag is not counted as a failure and does
                    // not grow the streak.
                    if (!CancelNow) { Failed++; streak++; } // przerwane przez uzytkownika, nie liczymy jako porazke
                    Done++; continue;
                }
                streak = 0; Downloaded++;
                Logger.Info(L.FU("nowy plik z chmury: {0}", Scanner.MakeRel(p)));
                MediaItem m = Scanner.ExtractOne(p);
                if (m != null)
                {
                    added.Add(m);
                    Thumbs.EnsureAll(m);          // miniatury z kopii, nie z chmury przez Shell
                    MakeVideoNow(m);              // i film od razu, zeby nie czekac z klikiem na serie
                }
                FreeOrQueue(p);
                Done++;
                // New items reach the index in batches of 25 so the gallery shows them while the
                // download continues; the rest are added after the loop.
                if (added.Count >= 25) { Scanner.AddItems(added); added = new List<MediaItem>(); }
            }
            Scanner.AddItems(added);

            // 3) pliki w chmurze na podstawie indeksu - po kolei (bez dodatkowego obciazania OneDrive)
            Phase = "miniatury: pliki z chmury (po kolei)";
            Total = cloud.Count; Done = 0;
            foreach (MediaItem m in cloud)
            {
                if (CancelNow || streak >= 5) break;
                Done++;
                // Checked again because step 2 or an earlier file may have produced these
                // thumbnails since the first scan.
                if (!Thumbs.MissingAny(m)) continue;
                string p = Cfg.FullPath(m.Rel);
                if (Cloud.IsCloudOnlyPath(p))
                {
                    if (!WaitForSpace(m.Size)) break; // zabraklo miejsca i poczekalismy - przerwij przed sciaganiem
                    if (!Cloud.Hydrate(p, delegate { return CancelNow; }))
                    {
                        FreeOrQueue(p);
                        if (CancelNow) continue;
                        Failed++; streak++;
                        continue;
                    }
                    streak = 0; Downloaded++;
                    Logger.Info(L.FU("miniatury z chmury ({0}/{1}): {2}", Done, Total, m.Rel));
                }
                Thumbs.EnsureAll(m);
                MakeVideoNow(m);
                FreeOrQueue(p);
            }
            if (streak >= 5)
            {
                Phase = "przerwane: OneDrive nie sciaga plikow (brak sieci?)";
                Logger.Warn(L.FU("miniatury: {0}", L.U(Phase)));
            }

            MakeVideos(items); // z wyprzedzeniem filmy 720p do odtwarzacza (na dysku i z chmury)
            if (local.Count + cloud.Count + pendCloud > 0)
            {
                string rep = L.FU("miniatury: koniec przebiegu po {0} s", (int)(DateTime.Now - start).TotalSeconds)
                           + (CancelNow ? L.U(" (przerwany)") : "")
                           + L.FU(", z chmury pobrano {0}, zwolniono {1}", Downloaded - beforeDown, Freed - beforeFree)
                           + (PendingFreeCount > 0 ? L.FU(", czeka na wyslanie do chmury {0}", PendingFreeCount) : "");
                Logger.Info(rep);
            }
            // One immediate retry of queued hand-backs, without waiting for the minute timer.
            RetryPendingFree(null);
        }

        static void MakeVideoNow(MediaItem m)
        {
            if (m == null || m.Kind != "v" || !VideosOn) return;
            if (!Video.Possible() || Video.Ready(m)) return;
            try { string why; Video.Ensure(m, out why); } catch { }
        }

        static void MakeVideos(List<MediaItem> items)
        {
            if (Video.Possible() && Server.WantVideos && !VideoCancel)
            {
                long freed; int dropped;
                // Tidying runs only when videos can and should be made; the counting below runs
                // even without ffmpeg so the panel shows totals.
                Video.Tidy(items, out freed, out dropped);
            }
            var need = new HashSet<string>(StringComparer.Ordinal);
            var local = new List<MediaItem>(); var cloud = new List<MediaItem>();
            int ready = 0; long bytes = 0;
            foreach (MediaItem m in items)
            {
                if (m.Kind != "v") continue;
                // need is a set of ids, so an item listed twice counts once in VideoTotal.
                need.Add(m.Id);
                if (Video.NotNeeded(m)) { ready++; continue; }   // plik juz ma 720p lub jest <= 720p
                if (Video.Has(m))
                { ready++; try { bytes += new FileInfo(Video.PathFor(m.Id)).Length; } catch { } continue; }
                if (Cloud.IsCloudOnlyPath(Cfg.FullPath(m.Rel))) cloud.Add(m); else local.Add(m);
            }
            VideoTotal = need.Count; VideoReady = ready; VideoBytes = bytes; VideoInCloud = cloud.Count;

            if (!Video.Possible())
            {
                if (VideoTotal > ready) Phase = "filmy 720p: brak ffmpeg";
                return;
            }
            if (!Server.WantVideos || VideoCancel) return;
            if (local.Count + cloud.Count == 0) return;

            Logger.Info(L.FU("filmy 720p: do przygotowania {0} z {1} (na dysku {2}, w chmurze {3})",
                local.Count + cloud.Count, VideoTotal, local.Count, cloud.Count));

            DateTime start = DateTime.Now;
            int beforeMade = (int)Video.Made;

            // 1) na dysku - wielopotokowo (ffmpeg i tak sam wykorzystuje rdzenie, wiec
            //    malo potokow zeby sie nawzajem nie dlawily)
            if (local.Count > 0)
            {
                Phase = "filmy 720p: pliki na dysku";
                Total = local.Count; Done = 0;
                // ffmpeg uses several cores per job, so workers are a quarter of the processor
                // count, kept between 2 and 4, e.g. 8 cores give 2, 32 cores give 4.
                var po = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Math.Min(4, Environment.ProcessorCount / 4)) };
                Parallel.ForEach(local, po, delegate(MediaItem m, ParallelLoopState st)
                {
                    if (CancelNow || !VideosOn) { st.Stop(); return; }
                    string why; bool made = false;
                    try { made = Video.Ensure(m, out why); } catch { }
                    // CountVideo locks because the parallel workers share ready and bytes through
                    // ref.
                    if (made) CountVideo(m, ref ready, ref bytes);
                    if (CloudMode) FreeOrQueue(Cfg.FullPath(m.Rel));
                    Interlocked.Increment(ref Done);
                });
            }

            // 2) w chmurze - po kolei: trzeba najpierw sciagnac
            if (cloud.Count > 0 && !CancelNow && VideosOn)
            {
                Phase = "filmy 720p: pliki z chmury (po kolei)";
                Total = cloud.Count; Done = 0;
                int streak = 0;
                foreach (MediaItem m in cloud)
                {
                    if (CancelNow || !VideosOn || streak >= 5) break;
                    Done++;
                    if (Video.Has(m)) { CountVideo(m, ref ready, ref bytes); continue; }
                    string p = Cfg.FullPath(m.Rel);
                    if (Cloud.IsCloudOnlyPath(p))
                    {
                        if (!WaitForSpace(m.Size)) break;
                        // The cancel test also aborts the download when videos are paused in the
                        // panel.
                        if (!Cloud.Hydrate(p, delegate { return CancelNow || !VideosOn; }))
                        { FreeOrQueue(p); if (CancelNow || !VideosOn) continue; Failed++; streak++; continue; }
                        streak = 0; Downloaded++;
                        Logger.Info(L.FU("film z chmury ({0}/{1}): {2}", Done, Total, m.Rel));
                    }
                    bool made = false; string why;
                    try { made = Video.Ensure(m, out why); } catch { }
                    if (made) CountVideo(m, ref ready, ref bytes);
                    FreeOrQueue(p);
                }
                if (streak >= 5) { Phase = "filmy 720p: przerwane - OneDrive nie sciaga plikow"; Logger.Warn(L.U(Phase)); }
            }
            Logger.Info(L.FU("filmy 720p: koniec przebiegu po {0} s", (int)(DateTime.Now - start).TotalSeconds)
                + (CancelNow || !VideosOn ? L.U(" (przerwany)") : "") + L.FU(", zrobionych {0}, gotowych {1} z {2}", (int)Video.Made - beforeMade, ready, VideoTotal));
        }

        static void CountVideo(MediaItem m, ref int ready, ref long bytes)
        {
            long z = 0;
            try { z = new FileInfo(Video.PathFor(m.Id)).Length; } catch { }
            lock (VideoCountLock) { ready++; bytes += z; VideoReady = ready; VideoBytes = bytes; }
        }

        static bool WaitForSpace(long size)
        {
            DateTime limit = DateTime.Now.AddMinutes(10);
            // Waits until free space minus the file's size stays above ReserveBytes (10 GiB by
            // default), e.g. 12 GiB free and a 3 GiB file keeps waiting.
            while (Cloud.FreeBytes(Cfg.Root) - size < ReserveBytes)
            {
                // Gives up after 10 minutes or on cancel; the caller then stops its phase instead
                // of downloading.
                if (CancelNow || DateTime.Now > limit) return false;
                Phase = "czekam na wolne miejsce na dysku";
                // Retrying queued hand-backs while waiting is what can free the space.
                RetryPendingFree(null);
                Thread.Sleep(5000);
            }
            return true;
        }

        static readonly List<string> PendingFree = new List<string>();

        /// Bez ponawiania zostawialoby plik sciagniety na stale (wszystkie miniatury
        /// gotowe, nic wiecej by go nie tknelo wznowionego - PreWarm nie robi juz nic do zrobienia)
        public static void FreeOrQueue(string path)
        {
            // Result 1 means freed, 0 means try again later; any other result drops the file
            // without retrying.
            int r = Cloud.FreeUp(path);
            if (r == 1) Interlocked.Increment(ref Freed);
            else if (r == 0)
            {
                // Duplicate paths are skipped so one file is never counted twice in the pending
                // total.
                lock (PendingFree) { if (!PendingFree.Contains(path)) PendingFree.Add(path); }
                EnsureRetryTimer();
            }
            // inne wyniki (np. plik wlasnie otwarty) - nie ponawiamy
        }

        /// Plik w kolejce do oddania do chmury - ponawiane co minute (miniatury czesto nie
        /// zmieniaja sie przez dlugi czas, wiec nie mozna liczyc na to ze sie same odmkna)
        static Timer _retry;
        static void EnsureRetryTimer()
        {
            lock (PendingFree)
            {
                // Created once under the PendingFree lock and never stopped; it fires first after
                // one minute, then every minute.
                if (_retry == null)
                    _retry = new Timer(RetryPendingFree, null, 60000, 60000);
            }
        }

        public static int PendingFreeCount
        {
            get { lock (PendingFree) { return PendingFree.Count; } }
        }

        static void RetryPendingFree(object state)
        {
            // Pliki uruchomione w kliencie Media - oddaje sie je gdy
            // juz nikt ich nie ruszal od dluzszej chwili
            FreeIdleAfterUse();
            List<string> copy;
            lock (PendingFree) { copy = new List<string>(PendingFree); }
            foreach (string p in copy)
            {
                int r = Cloud.FreeUp(p);
                // A missing file leaves the queue too, so deleted files are not retried forever.
                if (r != 0 || !File.Exists(p))
                {
                    if (r == 1) Interlocked.Increment(ref Freed);
                    lock (PendingFree) { PendingFree.Remove(p); }
                }
            }
        }

        /// Oddaje do chmury pliki uruchomione w kliencie Media gdy minelo
        /// AfterUseMinutes od ostatniego dostepu
        static void FreeIdleAfterUse()
        {
            var due = new List<string>();
            lock (AfterUse)
            {
                foreach (KeyValuePair<string, DateTime> kv in AfterUse)
                {
                    // Uses UtcNow like FreeAfterUse, so a clock change for summer time does not
                    // shift the idle time.
                    if ((DateTime.UtcNow - kv.Value).TotalMinutes >= AfterUseMinutes)
                        due.Add(kv.Key);
                }
                // Entries are removed inside the lock; the slow hand-back runs outside it so
                // IsWatched and AfterUseCount do not wait on disk work.
                foreach (string p in due) AfterUse.Remove(p);
            }
            foreach (string p in due)
            {
                try
                {
                    // Skipped when deleted or already back in the cloud; the entry is removed
                    // anyway.
                    if (!File.Exists(p) || Cloud.IsCloudOnlyPath(p)) continue;
                    FreeOrQueue(p);
                    Logger.Info(L.FU("oddane do chmury po obejrzeniu: {0}", Scanner.MakeRel(p)));
                }
                catch { }
            }
        }

        public static void ResumeVideos()
        {
            if (VideoCancel) Logger.Info(L.U("filmy 720p: wznowione"));
            VideoCancel = false;
            if (!Server.WantVideos) { Logger.Warn(L.U("filmy 720p: sa wylaczone w ustawieniach")); return; }
            Kick();
        }
    }
}
