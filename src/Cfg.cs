/*
 * Holds the program's paths and network settings as static state. Init resolves the library root
 * and the data folder to full paths, derives the data, index, cache, thumbnail, video, trash and
 * bin folders from them, and creates the folders that must exist. Folders it cannot create are
 * collected in InitWarn instead of stopping start-up. Most getters build on DataDir, so Init must
 * run before they are read. The remaining helpers turn library-relative paths into full ones and
 * test, by case-insensitive prefix, whether a path lies under the library, the data folder or a
 * OneDrive folder.
 */
using System;
using System.IO;
using System.Text;

namespace TravelGallery
{
    // Sciezki programu TravelGallery.
    //
    // Folder danych (domyslnie TravelGalleryData):
    //   <dane>\data\         indeks, ustawienia
    //   <dane>\thumbnails\   miniatury
    //   <dane>\trash\        kosz
	public static class Cfg
	{
        public const string DefaultDataName = "TravelGalleryData";
		public static string Root;        // biblioteka ze zdjeciami
		public static string AppDir;      // folder danych programu
		public static string WebDir;      // statyczne pliki przegladarki
		public static string DataDir;     // AppDir\data: indeks, ustawienia
		public static string CacheDir;    // pamiec podreczna
		public static string ThumbDir;    // miniatury
		public static string TrashDir;    // kosz
		public static string BinDir;      // AppDir\bin
		public static string FfmpegPath;
		public static string FfprobePath;
        /// <summary>
        /// Read by Init, so it must be set before Init. When set, the cache folder comes from it,
        /// and thumbnails and 720p video go inside it instead of inside AppDir.
        /// </summary>
        public static string CacheOverride;
        /// <summary>
        /// The thumbs folder inside the per-library cache. It is null when CacheOverride is in
        /// effect.
        /// </summary>
        public static string LegacyThumbDir;
        public static string VideoDir;

        public static string IndexDir      { get { return Path.Combine(DataDir, "indeks"); } }
        public static string IndexFile     { get { return Path.Combine(IndexDir, MachineKey + ".tsv"); } } // osobny indeks dla kazdego komputera
        public static string LegacyIndexFile { get { return Path.Combine(DataDir, "index.tsv"); } }
        /// <summary>
        /// The machine name with every character other than a letter, digit, '-' or '_' replaced by
        /// '_', so it can be used as a file name. For example, "PC.Home" gives "PC_Home". An empty
        /// name falls back to "komputer".
        /// </summary>
        public static string MachineKey
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (char c in Environment.MachineName)
                {
                    sb.Append(Char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
                }
                return sb.Length > 0 ? sb.ToString() : "komputer";
            }
        }
		public static string UserFile      { get { return Path.Combine(DataDir, "user.json"); } }
		public static string GeoFile       { get { return Path.Combine(DataDir, "geocache.json"); } }
		public static string TrashLogFile  { get { return Path.Combine(DataDir, "trash.tsv"); } }
        public static string SettingsFile  { get { return Path.Combine(DataDir, "settings.json"); } }

        // Pamiec podreczna dla biblioteki w LocalApplicationData, nazwana od jej sciezki.
        public static string CacheRootFor(string root)
        {
            // Example: "C:\Photos\Trip\" becomes "C--Photos-Trip". The trailing backslash is
            // trimmed, then ':', '\' and '/' each become '-'.
            string name = Path.GetFullPath(root).TrimEnd('\\').Replace(":", "-").Replace("\\", "-").Replace("/", "-");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TravelGallery", name);
        }

		/// <summary>
		/// Sets every folder field from its arguments and CacheOverride, and stores port and
		/// allowLan.
		/// </summary>
		public static void Init(string root, string dataDir, string webDir, int port, bool allowLan)
		{
            // The trailing backslash is trimmed so that prefix checks such as IsInsideRoot can
            // append one separator without doubling it.
            Root = Path.GetFullPath(root).TrimEnd('\\');
			AppDir = Path.GetFullPath(dataDir).TrimEnd('\\');
			WebDir = String.IsNullOrEmpty(webDir) ? null : Path.GetFullPath(webDir).TrimEnd('\\');
			DataDir = Path.Combine(AppDir, "data");
            CacheDir = String.IsNullOrEmpty(CacheOverride) ? CacheRootFor(Root) : Path.GetFullPath(CacheOverride);
            if (String.IsNullOrEmpty(CacheOverride))
            {
                ThumbDir = Path.Combine(AppDir, "thumbnails");
                VideoDir = Path.Combine(AppDir, "video720");
                LegacyThumbDir = Path.Combine(CacheDir, "thumbs");
            }
            else
            {
                ThumbDir = Path.Combine(CacheDir, "thumbs");
                VideoDir = Path.Combine(CacheDir, "video720");
                LegacyThumbDir = null;
            }
            TrashDir = Path.Combine(AppDir, "trash");
            BinDir = Path.Combine(AppDir, "bin");
			Port = port;
			AllowLan = allowLan;
            // Only these four folders are created here. TrashDir and BinDir are left as paths.
            Mkdir(DataDir);
            Mkdir(IndexDir);
            Mkdir(ThumbDir);
            Mkdir(VideoDir);
        }

        /// <summary>
        /// A failure is not thrown. Each failed folder is appended to InitWarn with its exception
        /// message, joined by " · ".
        /// </summary>
        static void Mkdir(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                InitWarn += (InitWarn.Length > 0 ? " · " : "") + dir + " (" + ex.Message + ")";
            }
        }

		/// <summary>
		/// Default port until Init overwrites it.
		/// </summary>
		public static int Port = 8777;
		public static bool AllowLan = false;

        // Foldery, ktorych nie udalo sie utworzyc przy starcie.
        public static string InitWarn = "";

		// Sciezka wzgledna biblioteki (z '/') na pelna; null dla pustej.
		public static string FullPath(string rel)
		{
			if (String.IsNullOrEmpty(rel))
			{
				return null;
			}
			// Example: with Root "D:\Photos", "2023/rome/a.jpg" becomes
			// "D:\Photos\2023\rome\a.jpg". GetFullPath also resolves any ".." segments.
			string full = Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));
			return Path.GetFullPath(full);
		}

        // Czy folder danych lezy wewnatrz biblioteki.
        public static bool DataInsideLibrary { get { return IsUnder(AppDir, Root); } }

        // Czy biblioteka lezy w prywatnym OneDrive, a dane w niej; root i data to sciezki wzgledne.
        public static bool PersonalOneDrive(out string root, out string data)
        {
            root = data = null;
            // OneDriveConsumer is preferred. Otherwise OneDrive is used, unless it lies under
            // OneDriveCommercial.
            string od = Environment.GetEnvironmentVariable("OneDriveConsumer");
            if (String.IsNullOrEmpty(od))
            {
                od = Environment.GetEnvironmentVariable("OneDrive");
                string cm = Environment.GetEnvironmentVariable("OneDriveCommercial");
                if (!String.IsNullOrEmpty(cm) && IsUnder(od, cm)) { od = null; }
            }
            if (String.IsNullOrEmpty(od) || !IsUnder(Root, od) || !DataInsideLibrary) { return false; }
            root = RelPath(Root, od);
            data = RelPath(AppDir, Root);
            // True only when both parts are non-empty, meaning the library is not the OneDrive
            // folder itself and the data folder is not the library itself.
            return root.Length > 0 && data.Length > 0;
        }

        /// <summary>
        /// Callers check IsUnder first. It cuts dir's length off path, trims separators and
        /// switches to '/'. Example: path "C:\OD\Photos\Trip" with dir "C:\OD" gives "Photos/Trip".
        /// </summary>
        static string RelPath(string path, string dir)
        {
            string p = path.TrimEnd('\\', '/');
            string d = dir.TrimEnd('\\', '/');
            string x = p.Substring(d.Length);
            return x.Trim('\\', '/').Replace('\\', '/');
        }

        // Czy plik lezy w folderze danych programu.
        public static bool IsInDataDir(string fullPath)
        {
            return !String.IsNullOrEmpty(AppDir) && IsUnder(fullPath, AppDir);
        }

        // Czy sciezka lezy w folderze dir lub nim jest (bez rozrozniania wielkosci liter).
        public static bool IsUnder(string path, string dir)
        {
            if (String.IsNullOrEmpty(path) || String.IsNullOrEmpty(dir)) { return false; }
            char sep = Path.DirectorySeparatorChar;
            string p = path.TrimEnd('\\', '/');
            string d = dir.TrimEnd('\\', '/');
            // Appending the separator keeps "D:\Photos2" from matching dir "D:\Photos", while
            // "D:\Photos\" still matches because both sides are trimmed first.
            return p.Equals(d, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(d + sep, StringComparison.OrdinalIgnoreCase);
        }

		/// <summary>
		/// Unlike IsUnder, it first normalises fullPath with GetFullPath, so ".." segments are
		/// resolved before the comparison. It relies on Root already being set by Init.
		/// </summary>
		public static bool IsInsideRoot(string fullPath)
		{
			if (String.IsNullOrEmpty(fullPath))
			{
				return false;
			}
			string full = Path.GetFullPath(fullPath);
			return full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || String.Equals(full, Root, StringComparison.OrdinalIgnoreCase);
		}
	}
}
