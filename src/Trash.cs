/*
 * Deletes media files either by moving them into a trash folder that mirrors their relative paths,
 * or by sending them to the Windows Recycle Bin through SHFileOperation. Each deletion is recorded
 * as a tab-separated line in a log file, and that log is the source for restoring and purging. The
 * Sync lock serializes Delete, Restore, Purge and AddEntry, so their reads and rewrites of the log
 * do not interleave. Removing deleted items from the in-memory index swaps in a freshly built
 * MediaIndex, which is then saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TravelGallery
{
    public static class Trash
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Chosen when each deletion happens and stored on its entry. "windows" means the Recycle
        /// Bin, and any other value means a move into Cfg.TrashDir.
        /// </summary>
        public static string Mode = "kosz";

        /// <summary>
        /// Default packing matches the shell's 64-bit struct layout, and in a 32-bit process the
        /// fields up to fFlags fall where its 1-byte packing puts them; field order must stay as
        /// declared for SHFileOperation to read it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
            [MarshalAs(UnmanagedType.LPWStr)] public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszProgressTitle;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT FileOp);

        private const uint FO_DELETE = 3;
        private const ushort FOF_ALLOWUNDO = 0x40;
        private const ushort FOF_NOCONFIRMATION = 0x10;
        private const ushort FOF_NOERRORUI = 0x400;
        private const ushort FOF_SILENT = 0x04;

        /// <summary>
        /// Skips blank lines, '#' lines such as the header RewriteLog writes, and lines with fewer
        /// than five fields. An unparsable date or size keeps its default value, and a missing
        /// sixth field counts as "kosz". If an exception occurs, the lines parsed so far are
        /// returned.
        /// </summary>
        public static List<TrashEntry> Log()
        {
            var list = new List<TrashEntry>();
            try
            {
                if (!File.Exists(Cfg.TrashLogFile)) return list;
                string[] lines = File.ReadAllLines(Cfg.TrashLogFile, Encoding.UTF8);
                foreach (string line in lines)
                {
                    if (line.Length == 0 || line[0] == '#') continue;
                    var parts = line.Split('\t');
                    if (parts.Length < 5) continue;
                    var e = new TrashEntry();
                    DateTime dt;
                    DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
                    e.When = dt;
                    e.Id = parts[1];
                    e.Rel = MediaIndex.Unesc(parts[2]);
                    e.TrashRel = MediaIndex.Unesc(parts[3]);
                    long sz; long.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out sz);
                    e.Size = sz;
                    e.Mode = parts.Length > 5 ? parts[5] : "kosz";
                    list.Add(e);
                }
            }
            catch { }
            // Lines are appended oldest first, so reversing the list puts the newest entry first.
            list.Reverse();
            return list;
        }

        private static void Append(TrashEntry e)
        {
            try
            {
                Directory.CreateDirectory(Cfg.DataDir);
                // The "s" pattern is culture-free and sortable, so the invariant TryParse in Log
                // reads it back.
                string line = e.When.ToString("s", CultureInfo.InvariantCulture) + "\t" + e.Id + "\t" +
                    MediaIndex.Esc(e.Rel) + "\t" + MediaIndex.Esc(e.TrashRel) + "\t" +
                    e.Size.ToString(CultureInfo.InvariantCulture) + "\t" + e.Mode + "\n";
                File.AppendAllText(Cfg.TrashLogFile, line, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Expects keep in Log's newest-first order and walks it backwards, so the file stays
        /// oldest first, as Append leaves it. On failure, the old log stays as it was.
        /// </summary>
        private static void RewriteLog(List<TrashEntry> keep)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append("#kiedy\tid\tsciezka\tkosz\trozmiar\ttryb\n");
                for (int i = keep.Count - 1; i >= 0; i--)
                {
                    var e = keep[i];
                    sb.Append(e.When.ToString("s", CultureInfo.InvariantCulture)).Append('\t')
                      .Append(e.Id).Append('\t').Append(MediaIndex.Esc(e.Rel)).Append('\t')
                      .Append(MediaIndex.Esc(e.TrashRel)).Append('\t')
                      .Append(e.Size.ToString(CultureInfo.InvariantCulture)).Append('\t')
                      .Append(e.Mode).Append('\n');
                }
                File.WriteAllText(Cfg.TrashLogFile, sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        public static void AddEntry(TrashEntry e) { lock (Sync) { Append(e); } }

        public static bool Delete(MediaItem m, out string error)
        { return Delete(m, out error, false); }

        /// <summary>
        /// deferIndex lets a caller delete many files and then call RemoveFromIndex once with all
        /// their ids. The entry is logged only after the file has actually left its place, so a
        /// failed move leaves no log line.
        /// </summary>
        public static bool Delete(MediaItem m, out string error, bool deferIndex)
        {
            lock (Sync)
            {
                error = null;
                string full = Cfg.FullPath(m.Rel);
                if (!Cfg.IsInsideRoot(full)) { error = L.T("sciezka poza folderem glownym"); return false; }
                if (!File.Exists(full)) { error = L.T("plik nie istnieje"); return false; }
                long size = 0;
                try { size = new FileInfo(full).Length; } catch { }

                var entry = new TrashEntry { Id = m.Id, Rel = m.Rel, Size = size, When = DateTime.Now, Mode = Mode };
                // Recycle Bin entries get an empty TrashRel. Restore refuses these entries and
                // Purge keeps them.
                if (Mode == "windows")
                {
                    if (!RecycleBin(full)) { error = L.T("nie udalo sie przeniesc do Kosza Windows"); return false; }
                    entry.TrashRel = "";
                }
                else
                {
                    // Mirrors the relative path under the trash folder. For example, "a/b.jpg"
                    // becomes TrashDir\a\b.jpg, or "b (1).jpg" if that name is already taken.
                    string dest = Path.Combine(Cfg.TrashDir, m.Rel.Replace('/', Path.DirectorySeparatorChar));
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        dest = Unique(dest);
                        File.Move(full, dest);
                    }
                    catch (Exception ex) { error = ex.Message; return false; }
                    // Stored relative, and turned back into a full path with Cfg.FullPath in
                    // Restore and Purge.
                    entry.TrashRel = Scanner.MakeRel(dest);
                }
                Append(entry);
                Thumbs.Invalidate(m.Id);
                if (!deferIndex) RemoveFromIndex(new List<string> { m.Id });
                return true;
            }
        }

        public static bool Restore(string trashRel, out string error)
        {
            lock (Sync)
            {
                error = null;
                List<TrashEntry> all = Log();
                TrashEntry found = null;
                // Log lists the newest entry first, so the newest entry with a matching TrashRel
                // wins, compared case-insensitively.
                foreach (var e in all) if (string.Equals(e.TrashRel, trashRel, StringComparison.OrdinalIgnoreCase)) { found = e; break; }
                if (found == null) { error = L.T("nie ma takiego wpisu w koszu"); return false; }
                if (found.Mode == "windows") { error = L.T("plik jest w Koszu Windows - przywroc go z Kosza systemowego"); return false; }

                string src = Cfg.FullPath(found.TrashRel);
                string dest = Cfg.FullPath(found.Rel);
                if (!File.Exists(src)) { error = L.T("pliku nie ma juz w koszu"); return false; }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // If something now occupies the original path, the restored file gets a
                    // numbered name instead of overwriting it.
                    dest = Unique(dest);
                    File.Move(src, dest);
                }
                catch (Exception ex) { error = ex.Message; return false; }
                var keep = new List<TrashEntry>();
                // Matching by reference drops only the restored entry, even when other entries
                // share the same paths.
                foreach (var e in all) if (!ReferenceEquals(e, found)) keep.Add(e);
                RewriteLog(keep);
                return true;
            }
        }

        /// <summary>
        /// Entries whose file is already gone are counted and dropped without adding to freed. An
        /// entry whose deletion throws stays in the log, so a later purge can retry it.
        /// </summary>
        public static int Purge(out long freed)
        {
            lock (Sync)
            {
                freed = 0;
                int n = 0;
                var all = Log();
                var keep = new List<TrashEntry>();
                foreach (var e in all)
                {
                    if (e.Mode == "windows" || string.IsNullOrEmpty(e.TrashRel)) { keep.Add(e); continue; }
                    string p = Cfg.FullPath(e.TrashRel);
                    try
                    {
                        if (File.Exists(p)) { freed += new FileInfo(p).Length; File.Delete(p); }
                        n++;
                    }
                    catch { keep.Add(e); }
                }
                RewriteLog(keep);
                try { RemoveEmptyDirs(Cfg.TrashDir); } catch { }
                return n;
            }
        }

        private static void RemoveEmptyDirs(string dir)
        {
            if (!Directory.Exists(dir)) return;
            // Children are handled first, so a folder emptied by deleting its subfolders is
            // removed in the same pass.
            foreach (var d in Directory.GetDirectories(dir)) RemoveEmptyDirs(d);
            try
            {
                // The trash root itself is never deleted, only its empty subfolders.
                if (Directory.GetFileSystemEntries(dir).Length == 0 &&
                    !string.Equals(Path.GetFullPath(dir), Path.GetFullPath(Cfg.TrashDir), StringComparison.OrdinalIgnoreCase))
                    Directory.Delete(dir);
            }
            catch { }
        }

        /// <summary>
        /// For example, "x.jpg" becomes "x (1).jpg", then "x (2).jpg", and so on. After 9999 tries,
        /// ".dup" is appended without checking whether that name exists.
        /// </summary>
        private static string Unique(string path)
        {
            if (!File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            for (int i = 1; i < 10000; i++)
            {
                string c = Path.Combine(dir, name + " (" + i.ToString(CultureInfo.InvariantCulture) + ")" + ext);
                if (!File.Exists(c)) return c;
            }
            return path + ".dup";
        }

        /// <summary>
        /// Builds a new index without the given ids instead of editing the current one, then
        /// publishes it by replacing Scanner.Current. If no item matched, nothing is rebuilt, saved
        /// or invalidated.
        /// </summary>
        public static void RemoveFromIndex(List<string> ids)
        {
            MediaIndex cur = Scanner.Current;
            if (cur == null || ids == null || ids.Count == 0) return;
            var remove = new HashSet<string>(ids, StringComparer.Ordinal);
            var fresh = new MediaIndex();
            fresh.Items = new List<MediaItem>(cur.Items.Count);
            foreach (var m in cur.Items) if (!remove.Contains(m.Id)) fresh.Items.Add(m);
            if (fresh.Items.Count == cur.Items.Count) return;
            // The build time is carried over because only items were removed, not rescanned.
            // Rebuild runs before publishing, so readers never see a half-built index.
            fresh.BuiltAt = cur.BuiltAt;
            fresh.Rebuild();
            Scanner.Current = fresh;
            try { fresh.Save(Cfg.IndexFile); } catch { }
            Server.InvalidatePayload();
        }

        public static bool RecycleBin(string path)
        {
            try
            {
                var op = new SHFILEOPSTRUCT();
                op.wFunc = FO_DELETE;
                // SHFileOperation reads pFrom as a list of null-separated names ending in an empty
                // one, so a single path needs the double terminator.
                op.pFrom = path + "\0\0";
                // Allowing undo sends the file to the Recycle Bin instead of erasing it. The other
                // flags suppress confirmation, error dialogs and progress UI.
                op.fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT);
                int r = SHFileOperation(ref op);
                // Only a zero result counts as success. Any exception, including a failed native
                // call, also returns false.
                return r == 0;
            }
            catch { return false; }
        }
    }
}
