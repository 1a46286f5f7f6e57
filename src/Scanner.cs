/*
 * Walks the configured root folder for media files, turns each into a MediaItem and publishes a
 * new index sorted by relative path as Current. A scan runs under ScanLock, usually on a pool
 * thread started by StartAsync. It reuses entries from the previous index or from other machines'
 * indexes when size and write time match. Cloud-only files take an already known entry, and only
 * the remaining files are read from disk. Dates fall back from the embedded tag to the file name,
 * the folder path and the local write time, and locations from the file to user overrides to the
 * nearest manually placed folder. After publishing, a scan saves the index when something changed
 * and clears thumbnails and video versions whose source is gone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace TravelGallery
{
    // Skan folderów i budowa indeksu. Typ z rozszerzenia, data z EXIF ->
    // nazwy pliku -> nazwy folderu -> czasu pliku.
    public static class Scanner
    {
        /// <summary>
        /// Run, AddItems and LoadFromDisk publish a new MediaIndex by assigning this field rather
        /// than editing its list, but entries carried over from the previous index can still be
        /// changed in place by Repair.
        /// </summary>
        public static MediaIndex Current = new MediaIndex();
        /// <summary>
        /// Run replaces this with a fresh ScanProgress at every start, while AddItems writes
        /// CloudSkipped into whichever instance is current at the time.
        /// </summary>
        public static ScanProgress Progress = new ScanProgress();
        /// <summary>
        /// Serializes Run, AddItems and reads of CloudPending; LoadFromDisk takes it only to set
        /// _ownDirty.
        /// </summary>
        private static readonly object ScanLock = new object();
        /// <summary>
        /// Extensions are stored without the leading dot and compared case-insensitively; together
        /// with the raw and video sets they decide IsMedia, KindOf and IsRaw.
        /// </summary>
        private static readonly HashSet<string> PhotoExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "jpg", "jpeg", "jpe", "png", "gif", "bmp", "tif", "tiff", "webp", "heic", "heif", "avif" };
        private static readonly HashSet<string> RawExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "pef", "nef", "dng", "cr2", "cr3", "arw", "orf", "rw2", "raf", "srw", "raw" };
        private static readonly HashSet<string> VideoExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "mp4", "mov", "avi", "3gp", "3g2", "mkv", "webm", "m4v", "mpg", "mpeg", "wmv", "mts", "m2ts", "mod", "flv", "asf", "vob" };
        /// <summary>
        /// Folder names that WalkDir never enters, compared case-insensitively.
        /// </summary>
        private static readonly HashSet<string> SkipDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "$RECYCLE.BIN", "System Volume Information", ".git", ".sync", "#recycle" };
        // pliki tylko w chmurze, które skan POMINĄŁ: zapamiętane po pełnej ścieżce,
        // żeby można je było dołożyć (AddItems), gdy zostaną pobrane
        private static List<string> _cloudPending = new List<string>();
        /// <summary>
        /// Year 19xx or 20xx, month and day with at most one separator each, then optionally hour,
        /// minute and second; "IMG_20190315_142530" gives 2019-03-15 14:25:30, while
        /// "VID-20190315-WA0001" matches only the date because "WA" is not an hour.
        /// </summary>
        private static readonly Regex RxNameDate = new Regex(
            @"(?<y>19\d{2}|20\d{2})[-_.]?(?<m>0[1-9]|1[0-2])[-_.]?(?<d>0[1-9]|[12]\d|3[01])(?:[-_ tT]+(?<H>[01]\d|2[0-3])[-_.:]?(?<M>[0-5]\d)(?:[-_.:]?(?<S>[0-5]\d))?)?",
            RegexOptions.Compiled);
        /// <summary>
        /// Day-month-year inside a folder name, such as "21.02.2003" or "1-2-2003".
        /// </summary>
        private static readonly Regex RxFolderDmy = new Regex(@"(?<d>0?[1-9]|[12]\d|3[01])[.\-_](?<m>0?[1-9]|1[0-2])[.\-_](?<y>19\d{2}|20\d{2})", RegexOptions.Compiled);
        /// <summary>
        /// Year-month-day inside a folder name, such as "2003_02_21".
        /// </summary>
        private static readonly Regex RxFolderYmd = new Regex(@"(?<y>19\d{2}|20\d{2})[.\-_](?<m>0?[1-9]|1[0-2])[.\-_](?<d>0?[1-9]|[12]\d|3[01])", RegexOptions.Compiled);
        /// <summary>
        /// Month-year only, such as "02.2003"; DateFromPath uses it as an approximate date.
        /// </summary>
        private static readonly Regex RxFolderMy = new Regex(@"(?<m>0?[1-9]|1[0-2])[.\-_](?<y>19\d{2}|20\d{2})", RegexOptions.Compiled);
        /// <summary>
        /// A bare year limited to 1980 through 2049, so longer numbers such as "1234" do not
        /// produce a date.
        /// </summary>
        private static readonly Regex RxYear = new Regex(@"(?<y>19[89]\d|20[0-4]\d)", RegexOptions.Compiled);

        /// <summary>
        /// The argument must already have its dot removed, as WalkDir and Extract do.
        /// </summary>
        public static bool IsMedia(string ext) { return PhotoExt.Contains(ext) || RawExt.Contains(ext) || VideoExt.Contains(ext); }
        /// <summary>
        /// Anything that is not a video counts as a photo, including raw files.
        /// </summary>
        public static string KindOf(string ext) { return VideoExt.Contains(ext) ? "v" : "p"; }
        public static bool IsRaw(string ext) { return RawExt.Contains(ext); }

        /// <summary>
        /// The two tick values are treated as equal when they differ by less than two seconds in
        /// either direction: 1.9 s apart matches, 2.0 s does not.
        /// </summary>
        private static bool SameMtime(long a, long b)
        {
            return Math.Abs(a - b) < TimeSpan.TicksPerSecond * 2;
        }

        // wpis pasuje do pliku, gdy zgadza się wielkość i czas zapisu (z tolerancją 2 s);
        // wpis bez wymiarów czytamy od nowa
        private static bool Matches(MediaItem m, FileInfo fi)
        {
            // A null entry never matches, so Run falls through to the next branch for new files or
            // paths unknown to other machines.
            return m != null && m.Size == fi.Length && SameMtime(m.Mtime, fi.LastWriteTimeUtc.Ticks) && m.Width > 0;
        }

        // kopia listy plików pominiętych w chmurze
        public static List<string> CloudPending
        {
            // Returns a copy taken under the lock, so callers can enumerate it while Run or
            // AddItems change the underlying list.
            get { lock (ScanLock) return new List<string>(_cloudPending); }
        }

        // Poprawia zastany wpis indeksu bez pełnego ponownego odczytu: data filmu
        // sprzed MinYear z tagu jest liczona od nowa, a brakujące współrzędne są
        // raz doczytywane z pliku (tylko lokalnego; film tylko z ffprobe).
        // Zwraca true, gdy padła jakaś korekta.
        private static bool Repair(MediaItem m, FileInfo fi, bool local, bool noProbe)
        {
            // The item is changed in place, so a repaired entry taken from the previous index or
            // from another machine's index carries the fix into the new index.
            bool fixd = false;
            // data filmu sprzed MinYear z tagu to wartość domyślna, nie data nagrania
            if (m.Kind == "v" && m.DateSrc == "exif" && m.HasDate && m.Taken.Year < MinYear)
            {
                // Taken and DateSrc are reset before calling FillDate, because FillDate does
                // nothing for an item whose HasDate is true.
                m.Taken = DateTime.MinValue;
                m.DateSrc = "";
                FillDate(m, fi.LastWriteTime);
                fixd = true;
            }
            // Coordinates are read only for entries still marked GeoUnknown, only when the file is
            // on disk so no cloud download is triggered, and for videos only when ffprobe is
            // configured; an exception skips the rest of the block, leaving the flag set for the
            // next scan.
            if (m.GeoUnknown && local && (m.Kind != "v" || !noProbe)) try
            {
                if (m.Kind == "v")
                {
                    double lat, lon; DateTime tg; int tw, th;
                    // Only the coordinates are used here; the returned duration, date and
                    // dimensions are ignored, and a NaN latitude means the video has no position.
                    Thumbs.ProbeVideoDuration(fi.FullName, out lat, out lon, out tg, out tw, out th);
                    if (!double.IsNaN(lat)) m.SetFileGeo(lat, lon);
                }
                else
                {
                    var ei = ExifReader.Read(fi.FullName);
                    if (ei.HasGps) m.SetFileGeo(ei.Lat, ei.Lon);
                }
                m.GeoUnknown = false; // także gdy plik naprawdę nic nie ma - nie pytaj w kółko
                fixd = true;
            }
            catch { }
            return fixd;
        }

        // wymiary z dekodera obrazu, gdy EXIF ich nie dał (albo dla RAW);
        // większe wymiary zastępują dotychczasowe
        private static void ProbeSize(string path, MediaItem m)
        {
            // Bez WIC (PresentationCore, np. pod Mono) ProbeWic pada już przy wywołaniu: plik zostaje
            // w indeksie bez wymiarów.
            try { ProbeWic(path, m); }
            catch { }
        }

        /// <summary>
        /// Opens the file with FileShare.ReadWrite so a file another process is writing can still
        /// be read, and keeps only the first frame's pixel size when its area is larger than the
        /// stored one.
        /// </summary>
        private static void ProbeWic(string path, MediaItem m)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.SequentialScan))
                {
                    var dec = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    if (dec.Frames.Count > 0)
                    {
                        var f = dec.Frames[0];
                        int w = f.PixelWidth, h = f.PixelHeight;
                        // The product is computed as long so large images cannot overflow int; an
                        // EXIF preview size of 160x120 (19,200) is replaced by a decoded 6000x4000
                        // (24,000,000), while a smaller decoded size leaves the values unchanged.
                        if (w > 0 && h > 0 && (long)w * h > (long)m.Width * m.Height) { m.Width = w; m.Height = h; }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reflects only scans started through StartAsync; a direct call to Run does not set the
        /// flag.
        /// </summary>
        public static bool IsScanning { get { return _scanning != 0; } }
        /// <summary>
        /// 0 when idle and 1 while a background scan runs; changed only through Interlocked.
        /// </summary>
        private static int _scanning;
        // true = indeks w pamięci ma pozycje, których nie ma w pliku indeksu
        // (albo pliku nie ma): najbliższy skan zapisuje indeks bez względu na zmiany
        private static bool _ownDirty;

        // Skan w wątku tła; drugi start w trakcie skanu jest ignorowany.
        public static void StartAsync(bool full)
        {
            // Atomically sets the flag to 1 only if it was 0, so of two concurrent callers exactly
            // one queues a scan.
            if (Interlocked.CompareExchange(ref _scanning, 1, 0) != 0) return; // skan już trwa
            // The finally block clears the flag even if Run throws, so later starts are not
            // blocked forever.
            ThreadPool.QueueUserWorkItem(delegate { try { Run(full); } finally { Interlocked.Exchange(ref _scanning, 0); } });
        }

        // Wczytuje indeks z dysku do pamięci (start aplikacji) i dokłada nowsze
        // wpisy z indeksów innych maszyn.
        public static void LoadFromDisk()
        {
            // The own index file is loaded first, and entries from other machines' indexes are
            // merged into a case-insensitive copy of its path map.
            var idx = MediaIndex.Load(Cfg.IndexFile);
            var byRel = new Dictionary<string, MediaItem>(idx.ByRel, StringComparer.OrdinalIgnoreCase);
            // A missing own index file counts as dirty, so the next scan writes one even if
            // nothing changed.
            bool dirty = !File.Exists(Cfg.IndexFile);
            foreach (var oth in IndexStore.LoadOthers())
                foreach (var m in oth.Items)
                {
                    MediaItem d;
                    // A foreign entry is taken when the path is unknown or its write time is newer
                    // by at least two seconds: local T and foreign T+1 s keeps the local entry,
                    // while T+5 s replaces it. The && binds tighter than ||.
                    if (!byRel.TryGetValue(m.Rel, out d) || m.Mtime > d.Mtime && !SameMtime(m.Mtime, d.Mtime))
                    { byRel[m.Rel] = m; dirty = true; }
                }
            var items = new List<MediaItem>(byRel.Values);
            items.Sort(delegate (MediaItem a, MediaItem b) { return string.Compare(a.Rel, b.Rel, StringComparison.OrdinalIgnoreCase); });
            var fresh = new MediaIndex { Items = items };
            fresh.Rebuild();
            // Keeps the build time of the loaded file rather than the load time.
            fresh.BuiltAt = idx.BuiltAt;
            // Locations are applied before the index is published, so readers never see it without
            // user overrides.
            ApplyLocations(fresh);
            lock (ScanLock) _ownDirty = dirty; // inne pliki niosły pozycje spoza własnego indeksu
            Current = fresh;
        }

        // Odczyt jednego pliku poza skanem; brak pliku daje null.
        public static MediaItem ExtractOne(string fullPath)
        {
            // Only reads the file; the result reaches the index only if it is passed to AddItems.
            var fi = new FileInfo(fullPath);
            if (!fi.Exists) return null;
            return Extract(fi, MakeRel(fi.FullName));
        }

        // Dodaje wpisy do działającego indeksu (zastępując te o tej samej ścieżce),
        // zdejmuje je z listy pominiętych w chmurze i zapisuje cały indeks.
        public static void AddItems(List<MediaItem> items)
        {
            if (items == null || items.Count == 0) return;
            lock (ScanLock)
            {
                // The current index is copied, so the published Current stays unchanged until the
                // new one is assigned.
                var byRel = new Dictionary<string, MediaItem>(Current.ByRel, StringComparer.OrdinalIgnoreCase);
                foreach (var m in items)
                {
                    byRel[m.Rel] = m;
                    // Each pending full path is turned into a relative path with MakeRel before it
                    // is compared with the added item's path.
                    _cloudPending.RemoveAll(s => string.Equals(MakeRel(s), m.Rel, StringComparison.OrdinalIgnoreCase));
                }
                var list = new List<MediaItem>(byRel.Values);
                list.Sort(delegate (MediaItem a, MediaItem b) { return string.Compare(a.Rel, b.Rel, StringComparison.OrdinalIgnoreCase); });
                var fresh = new MediaIndex { Items = list };
                fresh.Rebuild();
                // Stamped with the current time, unlike LoadFromDisk, which keeps the file's build
                // time.
                fresh.BuiltAt = DateTime.Now;
                ApplyLocations(fresh);
                Current = fresh;
                // Save errors are swallowed; Current already holds the new items either way.
                try { fresh.Save(Cfg.IndexFile); IndexStore.RetireLegacy(); } catch { }
                // Shows how many cloud-only files are still waiting after this addition.
                Progress.CloudSkipped = _cloudPending.Count;
                Server.InvalidatePayload();
            }
        }

        /// <summary>
        /// Runs synchronously and holds ScanLock for the whole scan, so AddItems and CloudPending
        /// wait until it ends.
        /// </summary>
        public static void Run(bool full)
        {
            lock (ScanLock)
            {
                var prog = new ScanProgress { Running = true, Phase = "szukanie plikow", StartedAt = DateTime.Now };
                Progress = prog;
                var t0 = DateTime.UtcNow;
                try
                {
                    // A full scan starts from an empty index, so no file finds a previous entry:
                    // every extracted file counts as added and removed stays 0.
                    MediaIndex old = full ? new MediaIndex() : Current;
                    if (old == null) old = new MediaIndex();
                    // Holds the current entries even in a full scan; they are used for the safety
                    // check and as the fallback for cloud-only files.
                    MediaIndex known = Current ?? new MediaIndex();
                    // Without a configured ffprobe path, videos are neither re-read nor probed for
                    // coordinates.
                    var noProbe = string.IsNullOrEmpty(Cfg.FfprobePath);
                    // wpisy z indeksów innych maszyn po ścieżce względnej: pasujący
                    // wpis (wielkość + czas zapisu) nie musi być czytany od nowa
                    var others = new Dictionary<string, List<MediaItem>>(StringComparer.OrdinalIgnoreCase);
                    // Entries from other machines are grouped by relative path, since several
                    // machines may report the same file.
                    foreach (var oth in IndexStore.LoadOthers())
                        foreach (var m in oth.Items)
                        {
                            List<MediaItem> lst;
                            if (!others.TryGetValue(m.Rel, out lst)) { lst = new List<MediaItem>(2); others[m.Rel] = lst; }
                            lst.Add(m);
                        }
                    var pending = new ConcurrentBag<string>(); // chmura: dołożyć, gdy plik zostanie pobrany
                    var files = new List<FileInfo>(50000);
                    // All files are collected before the parallel phase, so Total is known up
                    // front.
                    WalkDir(new DirectoryInfo(Cfg.Root), files, 0);
                    prog.Total = files.Count;
                    // With 4000 known files, an incremental scan that finds 1500 (below 4000 / 2 =
                    // 2000) throws; the catch below records the error and leaves Current and the
                    // index file untouched. Finding 2000 lets the scan proceed.
                    if (!full && known.Items.Count > 1000 && files.Count < known.Items.Count / 2)
                        // blokada na sieci albo przepięty folder: lepiej nie niszczyć indeksu
                        throw new Exception(L.FU("skan znalazl tylko {0} z {1} znanych plikow - indeks NIE zostal zmieniony (celowa przebudowa: TravelGallery-Scan.cmd -Full)", files.Count, known.Items.Count));

                    prog.Phase = "czytanie metadanych";
                    var bag = new ConcurrentBag<MediaItem>();
                    int done = 0, added = 0, updated = 0, cloudSkipped = 0, repaired = 0;
                    // Between 2 and 12 workers, depending on the processor count.
                    var po = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Math.Min(12, Environment.ProcessorCount)) };
                    Parallel.ForEach(files, po, delegate (FileInfo fi)
                    {
                        try
                        {
                            var rel = MakeRel(fi.FullName);
                            MediaItem prev; old.ByRel.TryGetValue(rel, out prev);
                            List<MediaItem> peers; others.TryGetValue(rel, out peers);
                            MediaItem peer = null;
                            if (peers != null && (!full || Cloud.IsCloudOnly(fi.Attributes)))
                                // pełny skan czyta pliki lokalne od nowa; wpisy innych
                                // maszyn bierze tylko dla plików, których nie ma na dysku
                                foreach (var pe in peers)
                                    if (Matches(pe, fi)) { peer = pe; break; }
                            bool local = !Cloud.IsCloudOnly(fi.Attributes);
                            // Branch order: own previous entry, then a matching foreign entry,
                            // then a known entry for a cloud-only file, then the old video entry
                            // when ffprobe is missing, and only then a full read.
                            if (Matches(prev, fi))
                            {
                                if (Repair(prev, fi, local, noProbe)) Interlocked.Increment(ref repaired);
                                bag.Add(prev);
                            }
                            else if (peer != null)
                            {
                                if (Repair(peer, fi, local, noProbe)) Interlocked.Increment(ref repaired);
                                bag.Add(peer);
                                // An entry for a path that was already indexed counts as updated,
                                // and its old thumbnail is invalidated by Id because the file
                                // changed.
                                if (prev == null) Interlocked.Increment(ref added);
                                else { Interlocked.Increment(ref updated); Thumbs.Invalidate(peer.Id); }
                            }
                            else if (!local)
                            {
                                // plik tylko w chmurze: odczyt wymusiłby pobranie, więc bierzemy
                                // znany wpis, a bez niego pomijamy plik i zapamiętujemy go
                                MediaItem kci;
                                known.ByRel.TryGetValue(rel, out kci);
                                // Falls back to the first foreign entry for this path even if its
                                // size or time does not match, because reading the file would
                                // download it.
                                if (kci == null && peers != null) kci = peers[0];
                                // Passing local = false limits Repair to the date correction, with
                                // no file access.
                                if (kci != null) { if (Repair(kci, fi, false, noProbe)) Interlocked.Increment(ref repaired); bag.Add(kci); }
                                else { Interlocked.Increment(ref cloudSkipped); pending.Add(fi.FullName); }
                            }
                            else if (prev != null && prev.Kind == "v" && noProbe)
                            {
                                // bez ffprobe ponowny odczyt filmu nic nie da - zostaje
                                // dotychczasowy wpis
                                if (Repair(prev, fi, true, true)) Interlocked.Increment(ref repaired);
                                bag.Add(prev);
                            }
                            else
                            {
                                // A full metadata read; for a changed file the thumbnail cached
                                // under the item Id is invalidated below.
                                var mi = Extract(fi, rel);
                                if (mi != null)
                                {
                                    bag.Add(mi);
                                    if (prev == null) Interlocked.Increment(ref added);
                                    else { Interlocked.Increment(ref updated); Thumbs.Invalidate(mi.Id); }
                                }
                            }
                        }
                        catch { }
                        // Counted even when the file raised an exception; such a file never enters
                        // the bag, so if it was indexed before it is counted as removed.
                        int dn = Interlocked.Increment(ref done);
                        // Progress is published every 64 files (when dn is 64, 128 and so on) to
                        // limit writes from the workers.
                        if ((dn & 63) == 0) prog.Done = dn;
                    });
                    // Parallel.ForEach has returned, so every counter is final.
                    prog.Done = done; prog.Added = added; prog.Updated = updated; prog.CloudSkipped = cloudSkipped;

                    prog.Phase = "porzadkowanie";
                    var items = new MediaIndex { Items = new List<MediaItem>(bag) };
                    var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var m in items.Items) keep.Add(m.Rel);
                    int removed = 0;
                    // Previous entries whose path did not come back in this scan are counted as
                    // removed.
                    foreach (var m in old.Items) if (!keep.Contains(m.Rel)) removed++;
                    prog.Removed = removed;
                    items.Items.Sort(delegate (MediaItem a, MediaItem b)
                    {
                        return string.Compare(a.Rel, b.Rel, StringComparison.OrdinalIgnoreCase);
                    });
                    items.Rebuild();
                    items.BuiltAt = DateTime.Now;
                    ApplyLocations(items);
                    Current = items; // od razu żywe, zanim pójdzie sprzątanie

                    // Replaces the pending list with this scan's cloud-only skips; AddItems
                    // removes entries from it as files are added.
                    _cloudPending = new List<string>(pending);
                    if (repaired > 0)
                        Logger.Info(L.FU("skan: poprawione wpisy indeksu (data filmu sprzed {0}, wspolrzedne z pliku): {1}", MinYear, repaired));
                    // Saved when anything changed, when the in-memory index holds entries missing
                    // from the file, or always after a full scan.
                    if (added + updated + removed + repaired > 0 || _ownDirty || full)
                    {
                        items.Save(Cfg.IndexFile); _ownDirty = false;
                        IndexStore.RetireLegacy();
                    }
                    Server.InvalidatePayload();

                    prog.Phase = "czyszczenie cache miniatur";
                    // Ids of every live item; thumbnails and video versions outside this set are
                    // deleted.
                    var existing = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var m in items.Items) existing.Add(m.Id);
                    // pliki znane z aktualnych indeksów innych maszyn też chronią
                    // swoje miniatury i wersje filmów
                    foreach (var of in IndexStore.FreshOtherFiles())
                        foreach (var m in IndexStore.LoadFile(of).Items) existing.Add(m.Id);
                    // Used only for the log line below.
                    var stale = IndexStore.StaleMachines();
                    prog.Orphans = Thumbs.CleanOrphans(existing);
                    int vOrph = Video.CleanOrphans(existing);
                    if (vOrph > 0) Logger.Info(L.FU("filmy 720p: skasowano {0} wersji po plikach, ktorych juz nie ma", vOrph));
                    if (stale.Count > 0 && (prog.Orphans > 0 || vOrph > 0))
                        Logger.Info(L.FU("indeksy nieaktualne (starsze niz {0} dni, nie chronia juz plikow pochodnych): {1}", 14, string.Join(", ", stale.ToArray())));

                    prog.Phase = "gotowe";
                    // The summary is logged only when something happened or the scan was full.
                    if (added + updated + removed > 0 || full || cloudSkipped > 0 || prog.Orphans > 0)
                    {
                        string summary = L.FU(full ? "pelny skan: {0} plikow w {1} s - nowych {2}, zmienionych {3}, usunietych {4}" : "skan: {0} plikow w {1} s - nowych {2}, zmienionych {3}, usunietych {4}",
                            items.Items.Count, (DateTime.UtcNow - t0).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture), added, updated, removed);
                        Logger.Info(summary
                            + (cloudSkipped > 0 ? ", " + L.FU("nowych tylko w chmurze {0}", cloudSkipped) : "")
                            + (prog.Orphans > 0 ? ", " + L.FU("osieroconych miniatur {0}", prog.Orphans) : ""));
                    }
                    // Background work starts only after the new index is published.
                    Prewarm.Kick(); // miniatury w tle
                    if (Prewarm.AutoKick) Geo.KickIfNeeded(); // nowe pliki dostają adres bez ręcznego przycisku
                    ContentSearch.Kick(); // nowe pliki trafiają do szukania w treści
                }
                catch (Exception ex) { prog.Error = ex.Message; prog.Phase = "blad"; Logger.Error(L.FU("skan: {0}", ex.Message)); }
                finally { prog.Running = false; prog.FinishedAt = DateTime.Now; prog.Seconds = (DateTime.UtcNow - t0).TotalSeconds; }
            }
        }

        /// <summary>
        /// Errors while listing a folder or inspecting one entry skip only that folder or entry.
        /// </summary>
        private static void WalkDir(DirectoryInfo dir, List<FileInfo> outp, int depth)
        {
            // ograniczenie głębokości chroni przed pętlami i bardzo głębokimi drzewami
            if (depth > 24) return;
            FileInfo[] fs = null; DirectoryInfo[] ds = null;
            try { fs = dir.GetFiles(); } catch { }
            try { ds = dir.GetDirectories(); } catch { }
            if (fs != null)
                foreach (var fi in fs)
                {
                    try
                    {
                        if ((fi.Attributes & FileAttributes.Hidden) != 0) continue;
                        // Files smaller than 1024 bytes are skipped.
                        if (fi.Length < 1024) continue;
                        var ext = fi.Extension;
                        // An empty extension or a lone dot is skipped; otherwise the dot is
                        // removed before the lookup.
                        if (ext.Length < 2) continue;
                        ext = ext.Substring(1);
                        if (!IsMedia(ext)) continue;
                        if (fi.Name.StartsWith("._", StringComparison.Ordinal)) continue; // metadane systemu
                        outp.Add(fi);
                    }
                    catch { }
                }
            if (ds != null)
                foreach (var d in ds)
                {
                    try
                    {
                        if (SkipDirs.Contains(d.Name)) continue;
                        if (Cfg.IsInDataDir(d.FullName)) continue; // dane programu w folderze zdjęć nie są zdjęciami
                        if (d.Name.StartsWith(".", StringComparison.Ordinal)) continue;
                        // Links and other reparse points are followed only when Cloud.IsCloudDir
                        // accepts them as cloud folders.
                        if ((d.Attributes & FileAttributes.ReparsePoint) != 0 && !Cloud.IsCloudDir(d.FullName)) continue;
                        WalkDir(d, outp, depth + 1);
                    }
                    catch { }
                }
        }

        /// <summary>
        /// With a root of "D:\Foto", the path "D:\Foto\2019\a.jpg" becomes "2019/a.jpg"; a path
        /// that Cfg.IsUnder does not place under the root keeps its full form, with forward
        /// slashes.
        /// </summary>
        public static string MakeRel(string fullPath)
        {
            var p = fullPath;
            if (Cfg.IsUnder(p, Cfg.Root)) p = p.Substring(Cfg.Root.Length).TrimStart('\\', '/');
            return p.Replace('\\', '/');
        }

        private static MediaItem Extract(FileInfo fi, string rel)
        {
            // The extension is lowercased without its dot; a file without an extension gets "",
            // which KindOf treats as a photo.
            var ext = fi.Extension.Length > 1 ? fi.Extension.Substring(1).ToLowerInvariant() : "";
            var m = new MediaItem
            {
                Rel = rel,
                Id = MediaItem.MakeId(rel),
                Kind = KindOf(ext),
                Size = fi.Length,
                Mtime = fi.LastWriteTimeUtc.Ticks
            };
            if (m.Kind == "v")
            {
                double lat, lon;
                DateTime tg;
                int tw, th;
                // Besides the duration, the probe returns coordinates, a tagged date and the pixel
                // size, which become the item's dimensions.
                m.Duration = Thumbs.ProbeVideoDuration(fi.FullName, out lat, out lon, out tg, out tw, out th);
                m.Width = tw;
                m.Height = th;
                if (!double.IsNaN(lat)) m.SetFileGeo(lat, lon);
                // A tagged video date before MinYear is ignored, leaving the choice to FillDate.
                if (tg.Year >= MinYear) { m.Taken = tg; m.DateSrc = "exif"; }
            }
            else
            {
                var ex = ExifReader.Read(fi.FullName);
                m.Width = ex.Width; m.Height = ex.Height;
                if (ex.Camera != null) m.Camera = ex.Camera;
                if (ex.HasGps) m.SetFileGeo(ex.Lat, ex.Lon);
                if (ex.HasDate) { m.Taken = ex.Taken; m.DateSrc = "exif"; }
                // The decoder is asked when EXIF gave no size, and always for raw files, where
                // only a larger result replaces the EXIF size.
                if (m.Width == 0 || m.Height == 0 || IsRaw(ext))
                    ProbeSize(fi.FullName, m);
            }
            // Runs every time, but changes nothing when a tagged date was already found.
            FillDate(m, fi.LastWriteTime);
            return m;
        }

        /// <summary>
        /// Fallback order: date in the file name ("nazwa"), full folder date ("folder"), month or
        /// year from folders ("rok"), and local write time ("plik"). For
        /// "2019/Wakacje/IMG_1234.jpg" only the year folder matches, giving 1 January 2019 at 12:00
        /// marked "rok".
        /// </summary>
        private static void FillDate(MediaItem m, DateTime mtimeLocal)
        {
            if (!m.HasDate)
            {
                var d = DateFromName(m.FileName);
                if (d > DateTime.MinValue) { m.Taken = d; m.DateSrc = "nazwa"; }
            }
            if (!m.HasDate)
            {
                bool approx;
                var d = DateFromPath(m.Rel, out approx);
                if (d > DateTime.MinValue) { m.Taken = d; m.DateSrc = approx ? "rok" : "folder"; }
            }
            if (!m.HasDate)
            {
                var d = mtimeLocal;
                // The write time is used only for years strictly between MinYear and 2100, so 1980
                // itself is rejected.
                if (d.Year > MinYear && d.Year < 2100) { m.Taken = d; m.DateSrc = "plik"; }
            }
        }

        // Rok sprzed ery cyfrowej to wartość domyślna tagu, nie data zdjęcia.
        public const int MinYear = 1980;

        // Data zapisana w nazwie pliku (rok, miesiąc, dzień i opcjonalnie godzina).
        public static DateTime DateFromName(string name)
        {
            // A date the calendar cannot hold, such as "20190231", makes the DateTime constructor
            // throw and yields MinValue; without a time part the hour defaults to 12.
            try
            {
                var m = RxNameDate.Match(name);
                if (!m.Success) return DateTime.MinValue;
                int y = int.Parse(m.Groups["y"].Value, CultureInfo.InvariantCulture);
                int mo = int.Parse(m.Groups["m"].Value, CultureInfo.InvariantCulture);
                int d = int.Parse(m.Groups["d"].Value, CultureInfo.InvariantCulture);
                int H = m.Groups["H"].Success ? int.Parse(m.Groups["H"].Value, CultureInfo.InvariantCulture) : 12;
                int Mi = m.Groups["M"].Success ? int.Parse(m.Groups["M"].Value, CultureInfo.InvariantCulture) : 0;
                int s = m.Groups["S"].Success ? int.Parse(m.Groups["S"].Value, CultureInfo.InvariantCulture) : 0;
                // A year such as 1975 matches the pattern but is rejected here.
                if (y < MinYear || y > 2100) return DateTime.MinValue;
                return new DateTime(y, mo, d, H, Mi, s);
            }
            catch { return DateTime.MinValue; }
        }

        // Pełna data szukana od najgłębszego katalogu (21.02.2003 w folderze 2003/21_02_2003),
        // potem miesiąc i rok, na końcu sam rok (wtedy approx = true).
        public static DateTime DateFromPath(string rel, out bool approx)
        {
            approx = false;
            try
            {
                // The last segment is the file name, so every loop stops before it.
                var dirs = rel.Split('/');
                // Folders are checked from the deepest upwards, and within each folder
                // day-month-year is tried before year-month-day.
                for (int i = dirs.Length - 2; i >= 0; i--)
                {
                    var p = dirs[i];
                    var m = RxFolderDmy.Match(p);
                    if (m.Success) return Mk(m, true);
                    m = RxFolderYmd.Match(p);
                    if (m.Success) return Mk(m, false);
                }
                // Month-year is tried only after no folder gave a full date, again from the
                // deepest folder upwards.
                for (int i = dirs.Length - 2; i >= 0; i--)
                {
                    var m = RxFolderMy.Match(dirs[i]);
                    if (m.Success)
                    {
                        approx = true;
                        int y = int.Parse(m.Groups["y"].Value, CultureInfo.InvariantCulture);
                        int mo = int.Parse(m.Groups["m"].Value, CultureInfo.InvariantCulture);
                        return new DateTime(y, mo, 1, 12, 0, 0);
                    }
                }
                // The bare-year pass runs from the root downwards, so the shallowest folder
                // containing a year wins.
                for (int i = 0; i < dirs.Length - 1; i++)
                {
                    var m = RxYear.Match(dirs[i]);
                    if (m.Success)
                    {
                        approx = true;
                        int y = int.Parse(m.Groups["y"].Value, CultureInfo.InvariantCulture);
                        return new DateTime(y, 1, 1, 12, 0, 0);
                    }
                }
            }
            catch { }
            return DateTime.MinValue;
        }

        /// <summary>
        /// The day is clamped into the month instead of failing: "31.02.2003" gives 28 February
        /// 2003 at 12:00.
        /// </summary>
        private static DateTime Mk(Match m, bool dmy)
        {
            int y = int.Parse(m.Groups["y"].Value, CultureInfo.InvariantCulture);
            int mo = int.Parse(m.Groups["m"].Value, CultureInfo.InvariantCulture);
            int d = int.Parse(m.Groups["d"].Value, CultureInfo.InvariantCulture);
            if (mo < 1 || mo > 12) return DateTime.MinValue;
            int dim = DateTime.DaysInMonth(y, mo);
            if (d < 1 || d > dim) d = Math.Min(Math.Max(1, d), dim);
            return new DateTime(y, mo, d, 12, 0, 0);
        }

        // Położenie z pliku, nadpisane położeniem wskazanym przez użytkownika;
        // pliki bez położenia dziedziczą ręcznie ustawione położenie folderu
        // (najbliższego w górę drzewa).
        public static void ApplyLocations(MediaIndex idx)
        {
            // The first pass resets the coordinates from the file every time, so calling this
            // again gives the same result; a user position overrides the file and is marked
            // "google" or "recznie" by its source.
            if (idx == null || idx.Items.Count == 0) return;
            foreach (var m in idx.Items)
            {
                m.Lat = m.FileLat; m.Lon = m.FileLon; m.GeoSrc = m.HasFileGeo ? "exif" : "";
                var u = UserData.Get(m.Rel);
                if (u != null && !double.IsNaN(u.Lat) && !double.IsNaN(u.Lon))
                { m.Lat = u.Lat; m.Lon = u.Lon; m.GeoSrc = u.Src == "google" ? "google" : "recznie"; }
            }
            string folder;
            FolderPlace fp;
            int slash;
            // The second pass covers only items still without a location after the first pass.
            foreach (var m in idx.Items)
            {
                if (m.HasGeo) continue;
                folder = m.Folder;
                while (true)
                {
                    // Each step climbs one level, from "a/b/c" to "a/b" to "a", and stops after
                    // the top level; only folders marked Manual with both coordinates set are
                    // used.
                    fp = UserData.GetFolder(folder);
                    if (fp != null && fp.Manual && !double.IsNaN(fp.Lat) && !double.IsNaN(fp.Lon))
                    { m.Lat = fp.Lat; m.Lon = fp.Lon; m.GeoSrc = "recznie"; break; }
                    slash = folder.LastIndexOf('/');
                    if (slash < 0) break;
                    folder = folder.Substring(0, slash);
                }
            }
        }
    }
}
