using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
namespace TravelGallery
{
    // Offline index of the media library: one row per file with every field filtering needs
    // (GPS, taken date, kind), built once by a background scan so the main thread never has to
    // touch 20k+ files for EXIF on every filter. Stored as TSV: metadata is small text, and the
    // format is human-readable/inspectable with any editor.
    public class MediaIndex
    {
        /// <summary>
        /// Items is the source of truth; ById and ByRel are lookups derived from it and stay stale
        /// until Rebuild runs after Items changes.
        /// </summary>
        public List<MediaItem> Items = new List<MediaItem>();
        public Dictionary<string, MediaItem> ById = new Dictionary<string, MediaItem>(StringComparer.Ordinal);
        /// <summary>
        /// Relative paths match case-insensitively, so two rows differing only in case collapse to
        /// one entry in ByRel.
        /// </summary>
        public Dictionary<string, MediaItem> ByRel = new Dictionary<string, MediaItem>(StringComparer.OrdinalIgnoreCase);
        public DateTime BuiltAt = DateTime.MinValue;

        // v2: adds the dsrc/gsrc provenance columns (a v1 row simply has fewer columns and its
        // date/geo attribute as EXIF-sourced, which is exactly what v1 stored).
        private const string Header = "#id\trel\tkind\ttaken\tdsrc\tlat\tlon\tgsrc\tw\th\tsize\tmtime\tdur\tcam";

        public void Rebuild()
        {
            // Fresh dictionaries replace the old ones; with duplicate ids or paths the later row
            // in Items wins.
            ById = new Dictionary<string, MediaItem>(Items.Count, StringComparer.Ordinal);
            ByRel = new Dictionary<string, MediaItem>(Items.Count, StringComparer.OrdinalIgnoreCase);
            foreach (MediaItem m in Items) { ById[m.Id] = m; ByRel[m.Rel] = m; }
        }

        public MediaItem Find(string id)
        {
            MediaItem m;
            // A null id returns null here rather than letting TryGetValue throw.
            return id != null && ById.TryGetValue(id, out m) ? m : null;
        }

        // ---- persistence ---------------------------------------------------------

        public void Save(string path)
        {
            // Writing to a side file first means a crash mid-write leaves the previous index
            // intact instead of a truncated one.
            string tmp = path + ".tmp";
            using (StreamWriter w = new StreamWriter(tmp, false, new UTF8Encoding(false)))
            {
                w.WriteLine(Header);
                // The build time is written in invariant "s" form so Load can parse it back
                // regardless of the machine's culture.
                w.WriteLine("#built\t" + DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
                foreach (MediaItem m in Items)
                {
                    // GPS is stored ONLY when it came from EXIF. Anchor- and folder-derived
                    // coords are meanings, not measurements, and GeoResolver recomputes them in
                    // milliseconds — persisting them would just make the data lie about its own
                    // provenance.
                    bool file = m.HasFileGeo;
                    w.Write(m.Id); w.Write('\t'); w.Write(Esc(m.Rel)); w.Write('\t');
                    w.Write(m.Kind); w.Write('\t');
                    // Dates use a fixed invariant pattern; an absent date is an empty field, which
                    // Load reads back as DateTime.MinValue.
                    w.Write(m.HasDate ? m.Taken.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : "");
                    w.Write('\t'); w.Write(m.DateSrc); w.Write('\t');
                    // Seven decimals keep roughly centimetre precision, e.g. 52.2296756, and drop
                    // trailing zeros to keep rows short.
                    w.Write(file ? m.FileLat.ToString("0.#######", CultureInfo.InvariantCulture) : "");
                    w.Write('\t');
                    w.Write(file ? m.FileLon.ToString("0.#######", CultureInfo.InvariantCulture) : "");
                    w.Write('\t');
                    // "exif" marks stored coordinates, "?" marks an unknown determination, and
                    // empty means neither; Load depends on these three values.
                    w.Write(file ? "exif" : (m.GeoUnknown ? "?" : ""));
                    w.Write('\t');
                    w.Write(m.Width.ToString(CultureInfo.InvariantCulture)); w.Write('\t');
                    w.Write(m.Height.ToString(CultureInfo.InvariantCulture)); w.Write('\t');
                    w.Write(m.Size.ToString(CultureInfo.InvariantCulture)); w.Write('\t');
                    w.Write(m.Mtime.ToString(CultureInfo.InvariantCulture)); w.Write('\t');
                    // Duration keeps two decimals, e.g. 12.345 becomes "12.35".
                    w.Write(m.Duration.ToString("0.##", CultureInfo.InvariantCulture)); w.Write('\t');
                    w.Write(Esc(m.Camera));
                    w.Write('\n');
                }
            }
            // File.Move fails if the target exists on .NET Framework, so the old file is removed
            // first; a failure between the two lines leaves only the .tmp file.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        public static MediaIndex Load(string path)
        {
            MediaIndex idx = new MediaIndex();
            // A missing file yields an empty index rather than an error, which is the first-run
            // state.
            if (!File.Exists(path)) return idx;
            try
            {
                using (StreamReader r = new StreamReader(path, Encoding.UTF8))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        // Blank lines and '#' lines are skipped, so the header and #built line
                        // never become items.
                        if (line.Length == 0) continue;
                        if (line[0] == '#')
                        {
                            DateTime built;
                            if (line.StartsWith("#built\t") &&
                                DateTime.TryParse(line.Substring(7), CultureInfo.InvariantCulture,
                                                  DateTimeStyles.None, out built)) idx.BuiltAt = built;
                            continue;
                        }
                        string[] row = line.Split('\t');
                        // Rows with fewer than 13 columns are dropped silently; the 14th column,
                        // camera, is optional.
                        if (row.Length < 13) continue;
                        MediaItem m = new MediaItem();
                        m.Id = row[0];
                        m.Rel = Unesc(row[1]);
                        m.Kind = row[2];
                        // The taken date is parsed by the EXIF date parser, so the stored format
                        // must stay one it accepts.
                        m.Taken = row[3].Length > 0 ? ExifReader.ParseExifDate(row[3]) : DateTime.MinValue;
                        m.DateSrc = row[4];                       // "exif" on v1 rows
                        m.Lat = ParseD(row[5]); m.Lon = ParseD(row[6]);
                        m.GeoSrc = row[7];                        // "exif" on v1 rows
                        if (m.GeoSrc == "exif" && m.HasGeo)
                        {
                            m.FileLat = m.Lat; m.FileLon = m.Lon;
                        }
                        else
                        {
                            // "?" (or a v1 empty-but-confirmed row): the determination is not
                            // recorded, so geoResolved stays false and the resolver gets a
                            // shot on the next view. Anchor/folder values are never loaded.
                            m.GeoUnknown = m.GeoSrc.Length > 0;
                            m.Lat = double.NaN; m.Lon = double.NaN;
                            m.GeoSrc = "";
                        }
                        m.Width = ParseI(row[8]); m.Height = ParseI(row[9]);
                        m.Size = ParseL(row[10]); m.Mtime = ParseL(row[11]);
                        // An empty or unparsable duration is NaN from ParseD and is normalised to
                        // 0 on the next line.
                        m.Duration = ParseD(row[12]);
                        if (double.IsNaN(m.Duration)) m.Duration = 0;
                        m.Camera = row.Length > 13 ? Unesc(row[13]) : "";
                        idx.Items.Add(m);
                    }
                }
                // Lookups are rebuilt only after every row has loaded; if anything throws first,
                // the catch returns the partial Items with empty lookups.
                idx.Rebuild();
            }
            catch { }
            return idx;
        }

        private static double ParseD(string s)
        {
            // Null or empty input becomes NaN, which callers treat as "no value" rather than zero.
            if (string.IsNullOrEmpty(s)) return double.NaN;
            double v; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : double.NaN;
        }
        /// <summary>
        /// Unparsable integers become 0, so a damaged width, size or mtime silently reads as zero.
        /// </summary>
        private static int ParseI(string s) { int v; return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0; }
        private static long ParseL(string s) { long v; return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0; }

        // Fields are tab-separated, so tabs/newlines inside a path are escaped. Escaping is
        // skipped entirely for the overwhelmingly common already-clean path.
        public static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.IndexOf('\t') < 0 && s.IndexOf('\\') < 0 && s.IndexOf('\n') < 0 && s.IndexOf('\r') < 0) return s;
            // Backslash is escaped first; otherwise the backslashes added for \t, \r and \n would
            // be doubled again.
            return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }
        public static string Unesc(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // A trailing lone backslash, or one before an unknown letter, is kept literally,
                // so Unesc(Esc(s)) always returns s.
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    if (c == 't') sb.Append('\t');
                    else if (c == 'n') sb.Append('\n');
                    else if (c == 'r') sb.Append('\r');
                    else if (c == '\\') sb.Append('\\');
                    else { sb.Append('\\'); sb.Append(c); }
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
