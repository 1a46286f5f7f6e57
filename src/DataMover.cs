/*
 * Moves a gallery's subfolders from one data directory to another and reports progress through
 * static fields shared with a dialog. Move first checks that the source has a data folder and that
 * no destination folder already has content, then counts files. Each folder is renamed in place
 * when the path roots match, or else copied and checked by file and byte totals. Copied originals
 * are deleted only after every folder passes, and then trash.tsv paths are rewritten.
 * MoveWithProgress runs Move on a worker thread while a modal dialog polls Phase, DoneFiles and
 * TotalFiles; _moved and _copied are static, so concurrent calls would mix their records.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TravelGallery
{
    // Przenoszenie totalnej galerii (albo jej podzbioru) do innego folderu danych.
    // Ten sam wolumin: Directory.Move na każdym folderze osobno - prawie natychmiast.
    // Różne woluminy: kopiowanie + porównanie liczby plików/bajtów + dopiero potem usunięcie
    // starego (nigdy odwrotnie - żeby nie zgubić kilkuset GB, gdy kopia padnie w połowie).
    public static class DataMover
    {
        /// <summary>
        /// The order matters: folders are checked, counted, processed and rolled back in this
        /// order, and PhaseText uses membership here to tell a folder name from a phase message.
        /// </summary>
        public static readonly string[] Items = { "data", "thumbnails", "video720", "trash" };

        /// <summary>
        /// The worker thread writes it and the UI timer reads it; volatile makes each read see the
        /// latest value.
        /// </summary>
        public static volatile string Phase = "";
        /// <summary>
        /// The timer reads these counters without locking; CopyTree increments DoneFiles with
        /// Interlocked.
        /// </summary>
        public static long DoneFiles;
        public static long TotalFiles;

        // test: wymuś kopiowanie nawet na tym samym woluminie (żeby mieć co przerwać)
        // i/lub przerwij sztucznym wyjątkiem tuż po skopiowaniu podanego folderu
        public static bool ForceCopy;
        /// <summary>
        /// Each folder name is compared with this after the folder finishes, and a match throws an
        /// IOException so the rollback runs.
        /// </summary>
        public static string TestFailAfter;

        /// <summary>
        /// Only the "data" subfolder decides; a null, empty or invalid path yields false.
        /// </summary>
        public static bool HasData(string dir)
        {
            try { return !String.IsNullOrEmpty(dir) && Directory.Exists(Path.Combine(dir, "data")); }
            catch { return false; }
        }

        public static bool SameDir(string a, string b)
        {
            // Trailing separators are stripped and case is ignored, so "D:\G\" equals "d:\g";
            // relative paths and ".." are not resolved, and a null argument throws.
            string x = a.TrimEnd('\\', '/'), y = b.TrimEnd('\\', '/');
            return String.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        // null = sukces, w przeciwnym razie komunikat błędu. Niepełnej kopii nie zostawia.
        public static string Move(string oldDir, string newDir, string oldLib, string newLib)
        {
            try
            {
                // Moving onto itself counts as success without touching the counters.
                if (SameDir(oldDir, newDir)) return null;
                if (!HasData(oldDir)) return L.FU("w {0} nie ma danych galerii", oldDir);
                Directory.CreateDirectory(newDir);
                // Refuses before changing anything; an existing but empty destination folder is
                // allowed and removed later with a non-recursive delete.
                foreach (string n in Items)
                {
                    string dst = Path.Combine(newDir, n);
                    if (Directory.Exists(Path.Combine(oldDir, n)) && Directory.Exists(dst) && !IsEmpty(dst))
                        return L.FU("w nowym folderze jest już „{0}” z zawartością - nie łączę danych", n);
                }
                // The totals are reset because static fields keep the previous call's values;
                // counting up front gives the progress bar a fixed denominator.
                TotalFiles = 0; DoneFiles = 0;
                foreach (string n in Items)
                {
                    string src = Path.Combine(oldDir, n);
                    if (Directory.Exists(src)) TotalFiles += CountFiles(src);
                }

                foreach (string n in Items)
                {
                    string src = Path.Combine(oldDir, n), dst = Path.Combine(newDir, n);
                    if (!Directory.Exists(src)) continue;
                    Phase = n;
                    if (Directory.Exists(dst)) Directory.Delete(dst, false);
                    bool done = false;
                    // SameVolume compares only path roots, so a rename can still fail; an
                    // IOException then falls through to copying.
                    if (!ForceCopy && SameVolume(src, dst))
                    {
                        try
                        {
                            // Counted before the move, since src no longer exists afterwards.
                            long c = CountFiles(src);
                            Directory.Move(src, dst);   // natychmiast, bez motania dyskiem
                            done = true;
                            DoneFiles += c;
                        }
                        catch (IOException) { }          // nie ten sam wolumin (lub zajęty) - kopiuj
                    }
                    if (done)
                    {
                        // Recorded so the catch block can move the folder back.
                        _moved.Add(n);
                        if (n == TestFailAfter) throw new IOException("test: błąd po " + n);
                        continue;
                    }
                    long files = CountFiles(src), bytes = CountBytes(src);
                    // Recorded before copying so that a failure partway through still lets the
                    // rollback delete the partial destination.
                    _copied.Add(n);
                    CopyTree(src, dst);
                    long files2 = CountFiles(dst), bytes2 = CountBytes(dst);
                    // For example, 1200 files and 5,000,000 B copied as 1199 files and 4,990,000 B
                    // throws with "1199/1200 plików".
                    if (files != files2 || bytes != bytes2)
                        throw new IOException(L.FU("kopia „{0}” niekompletna ({1}/{2} plików, {3}/{4} B)",
                            n, files2, files, bytes2, bytes));
                    if (n == TestFailAfter) throw new IOException("test: błąd po " + n);
                }

                Phase = "usuwanie starych kopii";
                // Originals are deleted only after every folder was verified; a failure here
                // leaves verified copies in both places, so the rollback no longer removes them:
                // a half-deleted original still exists but is no longer whole.
                string[] verified = _copied.ToArray();
                _copied.Clear();
                foreach (string n in verified) Directory.Delete(Path.Combine(oldDir, n), true);

                Phase = "kosz: ścieżki";
                // The data folder is already in newDir at this point, so the log is read from
                // there.
                string trashLog = Path.Combine(newDir, "data", "trash.tsv");
                RewriteTrashLog(trashLog, oldDir, newDir, oldLib, newLib);

                // oldDir is removed only if nothing else is left in it; errors are ignored because
                // the data is already in place.
                try { if (IsEmpty(oldDir)) Directory.Delete(oldDir, false); }
                catch { }
                Phase = "gotowe";
                return null;
            }
            catch (Exception ex)
            {
                // przenoszone całe katalogi wracają; kopie usuwamy z nowego miejsca
                foreach (string n in _moved)
                {
                    // Failures are swallowed so that every remaining folder is still attempted.
                    try { Directory.Move(Path.Combine(newDir, n), Path.Combine(oldDir, n)); }
                    catch { }
                }
                foreach (string n in _copied)
                {
                    // A new copy is deleted only while its original still exists, so the only
                    // complete copy is never removed.
                    try { if (Directory.Exists(Path.Combine(oldDir, n))) Directory.Delete(Path.Combine(newDir, n), true); }
                    catch { }
                }
                return ex.Message;
            }
            finally { _moved.Clear(); _copied.Clear(); }
        }

        // ścieżka folderu względem galerii (z ukośnikami "/"); gdy folder nie leży w galerii -
        // cała ścieżka, również z ukośnikami "/"
        public static string RelOf(string full, string lib)
        {
            // For example, full "D:\Lib\Trips\" with lib "D:\Lib" gives "Trips" when Cfg.IsUnder
            // is true; otherwise "E:\X" gives "E:/X".
            string p = full.TrimEnd('\\', '/');
            if (Cfg.IsUnder(p, lib))
            {
                string sub = p.Substring(lib.TrimEnd('\\', '/').Length);
                p = sub.TrimStart('\\', '/');
            }
            return p.Replace('\\', '/');
        }

        /// <summary>
        /// Returns how many path fields were changed; 0 when the file is missing or nothing
        /// matched, and in that case the file is left untouched.
        /// </summary>
        public static int RewriteTrashLog(string file, string oldDir, string newDir, string oldLib, string newLib)
        {
            if (!File.Exists(file)) return 0;
            // The trailing "/" stops prefix "A/B" from matching "A/BC/x".
            string oldRel = RelOf(oldDir, oldLib) + "/";
            string newRel = RelOf(newDir, newLib) + "/";
            string[] lines = File.ReadAllLines(file, Encoding.UTF8);
            int n = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                string[] f = lines[i].Split('\t');
                // Lines with fewer than four tab fields are kept as they are; only the third and
                // fourth fields are rewritten.
                if (f.Length < 4) continue;
                for (int j = 2; j <= 3; j++)
                {
                    // Unescaped before comparing and escaped again after; with oldRel "old/" and
                    // newRel "new/", "old/data/x.jpg" becomes "new/data/x.jpg".
                    string p = MediaIndex.Unesc(f[j]);
                    if (p.StartsWith(oldRel, StringComparison.OrdinalIgnoreCase))
                    {
                        f[j] = MediaIndex.Esc(newRel + p.Substring(oldRel.Length));
                        n++;
                    }
                }
                lines[i] = String.Join("\t", f);
            }
            if (n == 0) return 0;
            // The text goes to a temporary file first, then replaces the log; lines are joined
            // with "\n" and written as UTF-8 without BOM.
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, String.Join("\n", lines) + (lines.Length > 0 ? "\n" : ""), new UTF8Encoding(false));
            File.Delete(file);
            File.Move(tmp, file);
            return n;
        }

        static readonly List<string> _moved = new List<string>();
        static readonly List<string> _copied = new List<string>();

        static bool SameVolume(string a, string b)
        {
            try
            {
                // Any exception counts as a different volume, which sends the folder to the copy
                // path.
                string ra = Path.GetPathRoot(Path.GetFullPath(a));
                string rb = Path.GetPathRoot(Path.GetFullPath(b));
                return String.Equals(ra, rb, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        static bool IsEmpty(string dir)
        {
            // Stops at the first entry instead of listing the whole folder.
            using (IEnumerator<string> e = Directory.EnumerateFileSystemEntries(dir).GetEnumerator())
                return !e.MoveNext();
        }

        static long CountFiles(string dir)
        {
            long n = 0;
            // Counted recursively; directories are not counted, so empty subfolders do not affect
            // the check.
            foreach (string _ in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)) n++;
            return n;
        }

        static long CountBytes(string dir)
        {
            long n = 0;
            foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                n += new FileInfo(f).Length;
            return n;
        }

        static void CopyTree(string src, string dst)
        {
            // File.Copy is called with overwrite false, so an existing file throws and the error
            // reaches Move's rollback.
            Directory.CreateDirectory(dst);
            foreach (string d in Directory.GetDirectories(src))
                CopyTree(d, Path.Combine(dst, Path.GetFileName(d)));
            foreach (string f in Directory.GetFiles(src))
            {
                File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), false);
                Interlocked.Increment(ref DoneFiles);
            }
        }

        static string PhaseText()
        {
            string p = Phase;
            // Folder names are shown as they are; any other phase text goes through L.U.
            if (!String.IsNullOrEmpty(p) && Array.IndexOf(Items, p) < 0) return L.U(p);
            return p;
        }

        public static string MoveWithProgress(string oldDir, string newDir, string oldLib, string newLib)
        {
            string err = null;
            using (Form f = new Form())
            {
                f.Text = L.FU("{0} — przenoszenie danych", "Travel Gallery");
                // Without a control box the user cannot close the dialog; it closes itself once
                // the worker ends.
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.ControlBox = false;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.ClientSize = new Size(520, 110); f.Font = new Font("Segoe UI", 9f);
                Label t = new Label();
                t.Left = 14; t.Top = 14; t.Width = 492; t.Height = 40;
                t.Text = L.U("Przenoszę dane galerii:") + "\n" + oldDir + " → " + newDir;
                ProgressBar p = new ProgressBar();
                p.Left = 14; p.Top = 62; p.Width = 492; p.Height = 20; p.Style = ProgressBarStyle.Marquee;
                f.Controls.Add(t); f.Controls.Add(p);
                Thread th = new Thread(delegate () { err = Move(oldDir, newDir, oldLib, newLib); });
                th.IsBackground = true;
                System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer(); tm.Interval = 200;
                tm.Tick += delegate
                {
                    // The bar stays a marquee until the first file is counted; 30 of 120 done
                    // gives 25, and Math.Min caps it at 100.
                    if (TotalFiles > 0 && DoneFiles > 0)
                    {
                        p.Style = ProgressBarStyle.Continuous;
                        p.Value = (int)Math.Min(100, DoneFiles * 100 / TotalFiles);
                    }
                    t.Text = L.FU("Przenoszę dane galerii ({0}): {1} / {2} plików", PhaseText(), DoneFiles, TotalFiles)
                        + "\n" + oldDir + " → " + newDir;
                    // Closing the form ends ShowDialog.
                    if (!th.IsAlive) { tm.Stop(); f.Close(); }
                };
                // The thread starts on Shown, so the timer cannot close the form before it is
                // displayed.
                f.Shown += delegate { th.Start(); tm.Start(); };
                f.ShowDialog();
                // Join makes sure err is written before it is returned.
                th.Join();
            }
            return err;
        }
    }
}
