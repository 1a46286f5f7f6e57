using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
namespace TravelGallery
{
    // A user statement about one file. Absence of an entry means "no opinion", which is a
    // first-class state and must never be confused with a false/empty opinion.
    public class UserItem
    {
        /// <summary>
        /// Items with no favourite, no position and no note are left out on Save, which keeps "no
        /// opinion" distinct from a stored value.
        /// </summary>
        public bool Fav;
        public double Lat = double.NaN;  // NaN = no manual position
        public double Lon = double.NaN;
        public string Note;              // null = no note
        /// <summary>
        /// Src is saved only while a manual latitude exists; clearing the position drops it on the
        /// next save.
        /// </summary>
        public string Src;               // set when the position was copied from another file
    }

    public class FolderPlace
    {
        public string Name;              // set by the user, beats any OSM label
        public bool Manual;              // coordinates entered by hand (beat is not just a hint)
        public bool Skip;                // excluded from the smart approximation pass
        public double Lat = double.NaN;
        public double Lon = double.NaN;
    }

    public class HomeSetting
    {
        public string Mode = "auto";     // auto | manual | off
        public double Lat = double.NaN, Lon = double.NaN;
        public double Radius = 100;      // kilometres
        public bool Merge;
        /// <summary>
        /// The default home, auto mode with a 100 km radius, is not written, so the file carries no
        /// home section until the user changes it.
        /// </summary>
        public bool IsDefault { get { return Mode == "auto" && Radius == 100 && !Merge; } }
        public HomeSetting Copy()
        {
            // Get and Set hand out copies, so callers can never change the shared instance outside
            // the lock.
            return new HomeSetting { Mode = Mode, Lat = Lat, Lon = Lon, Radius = Radius, Merge = Merge };
        }
    }

    // ---- in-memory state -------------------------------------------------------
    //
    // One lock serialises all access. Everything that can race is a scan thread vs the UI
    // thread: scans READ, the UI writes, and Save serialises the same dictionaries.
    public static class UserData
    {
        private static readonly object Lock = new object();
        // Identity is the OrdinalIgnoreCase comparer (case-insensitive filesystems).
        public static Dictionary<string, UserItem> Items = new Dictionary<string, UserItem>(StringComparer.OrdinalIgnoreCase);
        public static Dictionary<string, FolderPlace> Folders = new Dictionary<string, FolderPlace>(StringComparer.OrdinalIgnoreCase);
        private static HomeSetting _home = new HomeSetting();
        private static bool _dirty;
        private static long _stamp;                        // disk timestamp after our last read or write

        public static HomeSetting GetHome() { lock (Lock) { return _home.Copy(); } }
        public static void SetHome(HomeSetting h) { lock (Lock) { _home = h.Copy(); _dirty = true; } }

        public static UserItem GetOrAdd(string rel)
        {
            lock (Lock)
            {
                UserItem u;
                // Entries created here, even empty ones, stay in memory; Save skips them while
                // they hold nothing.
                if (!Items.TryGetValue(rel, out u)) { u = new UserItem(); Items[rel] = u; }
                return u;
            }
        }

        public static UserItem Get(string rel)
        {
            lock (Lock) { UserItem u; return Items.TryGetValue(rel, out u) ? u : null; }
        }

        public static FolderPlace GetFolder(string folderRel)
        {
            lock (Lock) { FolderPlace p; return Folders.TryGetValue(folderRel, out p) ? p : null; }
        }

        public static void SetFolder(string folderRel, FolderPlace p)
        {
            lock (Lock) { Folders[folderRel] = p; _dirty = true; }
        }

        /// <summary>
        /// A copy of the pairs lets callers iterate without the lock, but the FolderPlace objects
        /// are still shared.
        /// </summary>
        public static List<KeyValuePair<string, FolderPlace>> FolderSnapshot()
        {
            lock (Lock) return new List<KeyValuePair<string, FolderPlace>>(Folders);
        }

        /// <summary>
        /// This sets the flag without taking the lock, unlike the other writers.
        /// </summary>
        public static void MarkDirty() { _dirty = true; }

        // ---- persistence ---------------------------------------------------------

        private static long DiskStamp()
        {
            try { return File.Exists(Cfg.UserFile) ? File.GetLastWriteTimeUtc(Cfg.UserFile).Ticks : 0; }
            catch { return 0; }
        }

        // Adopt another instance's (or another machine's) changes when the file moved on.
        // Only call this while holding NO Save in progress; newest writer wins by timestamp
        // (read -> modify -> rewrite, documented as last-writer-wins across instances).
        public static bool ReloadIfChanged()
        {
            // Unsaved local edits take priority: with _dirty set, the disk copy is not reloaded
            // and would overwrite them on the next Save.
            lock (Lock) { if (_dirty || DiskStamp() == _stamp) return false; }   // our own pending unsaved changes win
            Load();
            return true;
        }

        public static void Load()
        {
            try
            {
                // The stamp is taken before reading, so a write that lands during the read shows
                // up as a change on the next check.
                _stamp = DiskStamp();
                if (!File.Exists(Cfg.UserFile)) return;
                Dictionary<string, object> root = Json.ParseObj(File.ReadAllText(Cfg.UserFile, Encoding.UTF8));
                if (root == null) throw new FormatException(L.U("niepoprawny JSON"));
                Dictionary<string, object> items = Json.GetObj(root, "items");
                Dictionary<string, UserItem> ni = new Dictionary<string, UserItem>(StringComparer.OrdinalIgnoreCase);
                if (items != null) foreach (KeyValuePair<string, object> kv in items)
                {
                    Dictionary<string, object> d = kv.Value as Dictionary<string, object>;
                    if (d == null) continue;
                    UserItem u = new UserItem();
                    u.Fav = Json.GetBool(d, "fav", false);
                    u.Lat = Json.GetNum(d, "lat", double.NaN);
                    u.Lon = Json.GetNum(d, "lon", double.NaN);
                    u.Note = Json.GetStr(d, "note", null);
                    u.Src = Json.GetStr(d, "src", null);
                    ni[kv.Key] = u;
                }
                Dictionary<string, object> folders = Json.GetObj(root, "folders");
                Dictionary<string, FolderPlace> nf = new Dictionary<string, FolderPlace>(StringComparer.OrdinalIgnoreCase);
                if (folders != null) foreach (KeyValuePair<string, object> kv in folders)
                {
                    Dictionary<string, object> d = kv.Value as Dictionary<string, object>;
                    if (d == null) continue;
                    FolderPlace p = new FolderPlace();
                    p.Lat = Json.GetNum(d, "lat", double.NaN);
                    p.Lon = Json.GetNum(d, "lon", double.NaN);
                    p.Name = Json.GetStr(d, "name", null);
                    p.Manual = Json.GetBool(d, "manual", false);
                    p.Skip = Json.GetBool(d, "skip", false);
                    nf[kv.Key] = p;
                }
                HomeSetting nh = new HomeSetting();
                Dictionary<string, object> home = Json.GetObj(root, "home");
                if (home != null)
                {
                    string m = Json.GetStr(home, "mode", "auto");
                    // Unknown modes fall back to "auto".
                    nh.Mode = (m == "manual" || m == "off") ? m : "auto";
                    nh.Lat = Json.GetNum(home, "lat", double.NaN);
                    nh.Lon = Json.GetNum(home, "lon", double.NaN);
                    nh.Radius = Json.GetNum(home, "radius", 100);
                    nh.Merge = Json.GetBool(home, "merge", false);
                    // Manual mode without both coordinates cannot work, so it falls back to auto.
                    if (nh.Mode == "manual" && (double.IsNaN(nh.Lat) || double.IsNaN(nh.Lon))) nh.Mode = "auto";
                }
                // All three collections are swapped in under the lock at once; any parse error
                // leaves the previous state untouched.
                lock (Lock) { Items = ni; Folders = nf; _home = nh; }
            }
            catch (Exception ex)
            {
                // The unreadable file is kept aside before the next save replaces it.
                Logger.Warn("user.json: " + ex.Message);
                try { File.Copy(Cfg.UserFile, Cfg.UserFile + ".uszkodzony", true); } catch { }
            }
        }

        public static void Save(bool force)
        {
            lock (Lock)
            {
                if (!_dirty && !force) return;
                // The flag is cleared before writing; if the write fails, the catch sets it again
                // so the next save retries the changes.
                _dirty = false;
                try
                {
                    JsonWriter w = new JsonWriter(65536);
                    w.Obj();
                    w.ObjProp("items");
                    foreach (KeyValuePair<string, UserItem> kv in Items)
                    {
                        UserItem u = kv.Value;
                        // Only Lat decides whether a position exists; a lone Lon with a NaN Lat is
                        // not saved.
                        if (!u.Fav && double.IsNaN(u.Lat) && string.IsNullOrEmpty(u.Note)) continue;
                        w.ObjProp(kv.Key);
                        if (u.Fav) w.Prop("fav", true);
                        if (!double.IsNaN(u.Lat)) w.Prop("lat", u.Lat, 7);
                        if (!double.IsNaN(u.Lon)) w.Prop("lon", u.Lon, 7);
                        if (!string.IsNullOrEmpty(u.Note)) w.Prop("note", u.Note);
                        if (!string.IsNullOrEmpty(u.Src) && !double.IsNaN(u.Lat)) w.Prop("src", u.Src);
                        w.EndObj();
                    }
                    w.EndObj();
                    w.ObjProp("folders");
                    // Folders are always written, even with every field empty, so an entry keeps
                    // the folder known.
                    foreach (KeyValuePair<string, FolderPlace> kv in Folders)
                    {
                        FolderPlace p = kv.Value;
                        w.ObjProp(kv.Key);
                        if (!double.IsNaN(p.Lat)) w.Prop("lat", p.Lat, 7);
                        if (!double.IsNaN(p.Lon)) w.Prop("lon", p.Lon, 7);
                        if (!string.IsNullOrEmpty(p.Name)) w.Prop("name", p.Name);
                        if (p.Manual) w.Prop("manual", true);
                        if (p.Skip) w.Prop("skip", true);  // an excluded coordinate is still personal data
                        w.EndObj();
                    }
                    w.EndObj();
                    if (!_home.IsDefault)
                    {
                        w.ObjProp("home");
                        w.Prop("mode", _home.Mode);
                        // Coordinates are written only in manual mode; auto and off compute or
                        // ignore home, so stale values are not kept.
                        if (_home.Mode == "manual") { w.Prop("lat", _home.Lat, 7); w.Prop("lon", _home.Lon, 7); }
                        w.Prop("radius", _home.Radius, 1);
                        if (_home.Merge) w.Prop("merge", true);
                        w.EndObj();
                    }
                    w.EndObj();
                    string tmp = Cfg.UserFile + ".tmp";
                    File.WriteAllText(tmp, w.ToString(), new UTF8Encoding(false));
                    if (File.Exists(Cfg.UserFile)) File.Delete(Cfg.UserFile);
                    File.Move(tmp, Cfg.UserFile);
                    // The stamp is recorded after the write so ReloadIfChanged does not mistake
                    // our own save for another writer's.
                    _stamp = DiskStamp();
                }
                catch (Exception ex) { _dirty = true; Logger.Warn("user.json: " + ex.Message); }
            }
        }
    }
}
