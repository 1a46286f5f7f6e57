using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace TravelGallery
{
    /// Duplikaty: ten sam plik zapisany wiele razy (te same albumy na dysk + pamiec
    /// iPhone'a, kopie w roznych folderach, itp.). Kandydaci wedlug rozmiaru, potem
    /// kontrola poczatku pliku (256 KB).
    /// Pliki w chmurze sa pominiete (sciagniecie na sile zapchaloby dysk).
    public static class Tools
    {
        public static List<List<MediaItem>> FindDuplicates(MediaIndex idx)
        {
            var groups = new List<List<MediaItem>>();
            // tylko pliki >= 8 KB (mniejsze to zwykle miniaturki/ikony wewnatrz aplikacji)
            var bySize = new Dictionary<long, List<MediaItem>>();
            foreach (MediaItem m in idx.Items)
            {
                // Files under 8192 bytes are never compared.
                if (m.Size < 8192) continue;
                List<MediaItem> l;
                if (!bySize.TryGetValue(m.Size, out l)) { l = new List<MediaItem>(); bySize[m.Size] = l; }
                l.Add(m);
            }
            var sizes = new List<long>();
            foreach (KeyValuePair<long, List<MediaItem>> kv in bySize)
                if (kv.Value.Count >= 2 && kv.Value.Count <= 40) sizes.Add(kv.Key);
            sizes.Sort(); sizes.Reverse(); // najpierw najwieksze (film ma wieksze znaczenie)
            // The budget counts candidate files, not pairs; it is checked before a group, so the
            // last group may go past it.
            int budget = 12000; // ile porownac na skanowanie
            foreach (long sz in sizes)
            {
                List<MediaItem> cands = bySize[sz];
                if (budget <= 0) break;
                budget -= cands.Count;

                var byHead = new Dictionary<string, List<MediaItem>>(StringComparer.Ordinal);
                foreach (MediaItem m in cands)
                {
                    string p = Cfg.FullPath(m.Rel);
                    if (Cloud.IsCloudOnlyPath(p)) continue;
                    // Only the first 256 KB is hashed, so two files of the same size that differ
                    // only after that are reported as duplicates.
                    string h = HeadHash(p);
                    // Unreadable or empty files give null and are left out of every group.
                    if (h == null) continue;
                    List<MediaItem> l;
                    if (!byHead.TryGetValue(h, out l)) { l = new List<MediaItem>(); byHead[h] = l; }
                    l.Add(m);
                }
                foreach (KeyValuePair<string, List<MediaItem>> kv in byHead)
                    if (kv.Value.Count > 1) groups.Add(kv.Value);
                // Checked after each size group, so the result can go a little past 800 groups.
                if (groups.Count > 800) break; // wiecej raportow nie ma sensu
            }
            return groups;
        }
        static string HeadHash(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan))
                using (MD5 md5 = MD5.Create())
                {
                    byte[] buf = new byte[256 * 1024];
                    // A single Read may return fewer than 256 KB even from a larger file; only the
                    // bytes read are hashed.
                    int n = fs.Read(buf, 0, buf.Length);
                    if (n <= 0) return null;
                    byte[] h = md5.ComputeHash(buf, 0, n);
                    return BitConverter.ToString(h).Replace("-", "");
                }
            }
            catch { return null; }
        }
    }
}
