/*
 * Stores where the library and data folders live, a pending move source, and preferences
 * (language, update check, site, Nominatim) in one JSON file. Load and Save both go through
 * FilePath, which picks gallery.json beside the executable when that file exists and the per-user
 * copy otherwise. Load returns null for a missing, unparseable or incomplete file, and callers get
 * no partial config. CopyPrefs carries the preferences onto a fresh instance when the paths
 * change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace TravelGallery
{
    // The v2 configuration file: library/data/marker + lang / updates / site,
    // so those prefs survive the library moves that used to trigger the first-run wizard. 
    public class AppConfig
    {
        public string Library = "";
        public string Data = "";
        public string MoveFrom = "";
        public string MoveFromLib = "";
        // Carried across library changes. Defaults mirror Load's parse fallbacks so
        // a config missing one of these behaves exactly as one that explicitly set the default.
        public string Lang = "";
        public bool UpdateCheck = true;
        public string LastUpdateCheck = "";
        public string Site = "";
        public string Nominatim = "";

        public void CopyPrefs(AppConfig from)
        {
            // A null source leaves every preference as it is.
            if (from == null) return;
            Lang = from.Lang;
            UpdateCheck = from.UpdateCheck;
            LastUpdateCheck = from.LastUpdateCheck;
            Site = from.Site;
            Nominatim = from.Nominatim;
        }

        // ---- locations -------------------------------------

        public static string PortablePath
        {
            // Null when the executable path is unknown; FilePath then falls back to UserPath.
            get { return Program.ExePath == null ? null : Path.Combine(Path.GetDirectoryName(Program.ExePath), "gallery.json"); }
        }
        public static string UserPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Talravo", "TravelGallery", "gallery.json");
            }
        }

        // Where THIS process resolves configuration FROM: portable (beside the exe) wins when the
        // file exists, otherwise the per-user one.
        public static string FilePath
        {
            get
            {
                string p = PortablePath;
                // Portable mode depends on the file already existing, so a first Save with no
                // portable file writes to the per-user path.
                return (p != null && File.Exists(p)) ? p : UserPath;
            }
        }

        public static AppConfig Load()
        {
            try
            {
                string f = FilePath;
                if (!File.Exists(f)) return null;
                Dictionary<string, object> o = Json.ParseObj(File.ReadAllText(f, Encoding.UTF8));
                if (o == null) return null;
                AppConfig c = new AppConfig();
                c.Library = Json.GetStr(o, "library", "");
                c.Data = Json.GetStr(o, "data", "");
                c.MoveFrom = Json.GetStr(o, "moveFrom", "");
                c.MoveFromLib = Json.GetStr(o, "moveFromLib", "");
                c.Lang = Json.GetStr(o, "lang", "");
                c.UpdateCheck = Json.GetBool(o, "updateCheck", true);
                c.LastUpdateCheck = Json.GetStr(o, "lastUpdateCheck", "");
                c.Site = Json.GetStr(o, "site", "");
                c.Nominatim = Json.GetStr(o, "nominatim", "");
                // A config without both library and data counts as absent, the same as a missing
                // file.
                return c.Library.Length > 0 && c.Data.Length > 0 ? c : null;
            }
            catch { return null; }
        }

        public void Save()
        {
            string f = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            JsonWriter w = new JsonWriter(512);
            w.Obj();
            w.Prop("library", Library);
            w.Prop("data", Data);
            // moveFromLib is written only together with moveFrom, so an empty MoveFrom drops
            // MoveFromLib even when it is set.
            if (!string.IsNullOrEmpty(MoveFrom)) { w.Prop("moveFrom", MoveFrom); w.Prop("moveFromLib", MoveFromLib); }
            if (!string.IsNullOrEmpty(Lang)) w.Prop("lang", Lang);
            // Written only when false; an absent key reads back as true in Load, so the default
            // round-trips.
            if (!UpdateCheck) w.Prop("updateCheck", false);
            if (!string.IsNullOrEmpty(LastUpdateCheck)) w.Prop("lastUpdateCheck", LastUpdateCheck);
            if (!string.IsNullOrEmpty(Site)) w.Prop("site", Site);
            if (!string.IsNullOrEmpty(Nominatim)) w.Prop("nominatim", Nominatim);
            w.EndObj();
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(f, w.ToString(), new UTF8Encoding(false));
        }
    }
}
