using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace TravelGallery
{
    // Machine-scoped halves of the metadata index. One file per writer: "machine-name.tsv"
    // plus the old shared "legacy.tsv" for what existed before the split. Files older than
    // StaleDays are RETIRED — ignored on read and offered for deletion — so a machine that
    // stopped running the program stops poisoning everyone else's derived/hidden decisions.
    //
    // All readers resolve files through OtherFiles() rather than assuming one directory: that
    // is the one place the legacy path is special-cased, and it survives the next migration
    // unchanged.
    public static class IndexStore
    {
        /// <summary>
        /// Age is measured from the file's last write time, so a machine that keeps saving never
        /// goes stale.
        /// </summary>
        public const int StaleDays = 14;

        // Non-this-machine index files. Most callers want FreshOtherFiles().
        public static List<string> OtherFiles()
        {
            List<string> l = new List<string>();
            try
            {
                // The current machine's own file is excluded by a case-insensitive full-path
                // comparison with Cfg.IndexFile.
                foreach (string f in Directory.GetFiles(Cfg.IndexDir, "*.tsv"))
                    if (!string.Equals(f, Cfg.IndexFile, StringComparison.OrdinalIgnoreCase)) l.Add(f);
            }
            catch { }
            // The legacy file is added separately, so it is listed even when it lies outside
            // IndexDir, and only once when it lies inside.
            if (File.Exists(Cfg.LegacyIndexFile) && !l.Contains(Cfg.LegacyIndexFile)) l.Add(Cfg.LegacyIndexFile);
            // Deterministic order: Directory.GetFiles does not promise one, and the merger's
            // tie-breaks must not either.
            l.Sort(StringComparer.OrdinalIgnoreCase);
            return l;
        }

        public static bool IsStale(string file)
        {
            // If the timestamp can't be read the file counts as fresh, so it is never retired by
            // mistake.
            try { return (DateTime.UtcNow - File.GetLastWriteTimeUtc(file)).TotalDays > StaleDays; }
            catch { return false; }
        }

        public static List<string> FreshOtherFiles()
        {
            List<string> l = new List<string>();
            foreach (string f in OtherFiles()) if (!IsStale(f)) l.Add(f);
            return l;
        }

        // Machines whose index has gone cold (deletion candidates).
        public static List<string> StaleMachines()
        {
            List<string> l = new List<string>();
            foreach (string f in OtherFiles())
                if (IsStale(f)) l.Add(Path.GetFileNameWithoutExtension(f));
            return l;
        }

        // ---- one-file cache (keyed by path + timestamp + size) -------------------

        private sealed class Entry { public long Stamp; public MediaIndex Idx; }
        private static readonly Dictionary<string, Entry> Cache = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private static readonly object Lk = new object();

        public static MediaIndex LoadFile(string file)
        {
            lock (Lk)
            {
                long stamp;
                // The cache key mixes write ticks with length by XOR; a change to either one
                // almost always gives a new stamp and forces a reload.
                try { stamp = File.GetLastWriteTimeUtc(file).Ticks ^ new FileInfo(file).Length; }
                catch { return new MediaIndex(); }
                Entry e;
                if (!Cache.TryGetValue(file, out e) || e.Stamp != stamp)
                {
                    e = new Entry(); e.Stamp = stamp; e.Idx = MediaIndex.Load(file);
                    Cache[file] = e;
                }
                return e.Idx;
            }
        }

        // Every OTHER machine that is not retired, individually (callers need per-machine
        // adoption state).
        public static List<MediaIndex> LoadOthers()
        {
            List<MediaIndex> l = new List<MediaIndex>();
            lock (Lk)
            {
                foreach (string f in FreshOtherFiles())
                {
                    long stamp;
                    try { stamp = File.GetLastWriteTimeUtc(f).Ticks ^ new FileInfo(f).Length; }
                    catch { continue; }
                    Entry e;
                    if (!Cache.TryGetValue(f, out e) || e.Stamp != stamp)
                    {
                        e = new Entry(); e.Stamp = stamp; e.Idx = MediaIndex.Load(f);
                        Cache[f] = e;
                    }
                    // Cached instances are shared between callers, so they must be treated as
                    // read-only.
                    l.Add(e.Idx);
                }
            }
            return l;
        }

        // Cheap signature of the merged others, for "did this change?" checks.
        public static string OthersSignature()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string f in OtherFiles())
            {
                try
                {
                    sb.Append(f).Append('|').Append(File.GetLastWriteTimeUtc(f).Ticks)
                      .Append('|').Append(new FileInfo(f).Length).Append(';');
                }
                catch { }
            }
            // Files that fail to stat are left out, so the signature also changes when one becomes
            // unreadable.
            return sb.ToString();
        }

        // The closing v3 act: once a per-machine index has been saved, the broken
        // legacy.tsv must never be consulted again or its stale beliefs revive. Renaming
        // beats deleting when uncertain; volume.json and exact.json are untouched — they
        // served the durable Exact layer and remain useful as an in-app read-back of the old
        // decisions. Ownership re-check is the caller's job (gallery.json).
        public static void RetireLegacy()
        {
            try
            {
                // Retirement happens only once this machine's own index exists, so legacy data is
                // never dropped without a replacement.
                if (!File.Exists(Cfg.LegacyIndexFile) || !File.Exists(Cfg.IndexFile)) return;
                string dest = Cfg.LegacyIndexFile + ".przed-podzialem";
                // An older renamed copy is overwritten so the Move cannot fail on an existing
                // target.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(Cfg.LegacyIndexFile, dest);
                // The cached copy is dropped so later loads cannot still serve the retired file.
                lock (Lk) { Cache.Remove(Cfg.LegacyIndexFile); }
            }
            catch { }
        }
    }
}
