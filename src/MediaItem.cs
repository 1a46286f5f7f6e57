/*
 * Describes one photo or video of the library by its relative path, with date, location, camera,
 * size and duration fields. Its Id comes from the lower-cased path alone, so paths that differ
 * only in letter case share an Id. Folder, FileName and Ext are split out of Rel at its last '/'
 * and '.'.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TravelGallery
{
    // Photo or video in the library.
    public class MediaItem
    {
        // Stable ID: hash of Rel (lowercase), see MakeId.
        public string Id;
        public string Rel;       // relative path with '/' separators
        public string Kind;      // "p" (photo) or "v" (video)
        /// <summary>
        /// MinValue means no date, and HasDate and Year test for it.
        /// </summary>
        public DateTime Taken = DateTime.MinValue;
        public string DateSrc = "";
        /// <summary>
        /// NaN means unknown, and HasGeo tests for it.
        /// </summary>
        public double Lat = Double.NaN;
        public double Lon = Double.NaN;
        public string GeoSrc = ""; // "exif" when taken from the file
        // coordinates stored in the file itself
        public double FileLat = Double.NaN;
        public double FileLon = Double.NaN;
        /// <summary>
        /// Coordinates read from the file also become the current Lat and Lon, with source "exif",
        /// and clear GeoUnknown.
        /// </summary>
        public void SetFileGeo(double lat, double lon)
        {
            FileLat = lat; FileLon = lon;
            Lat = lat; Lon = lon;
            GeoSrc = "exif"; GeoUnknown = false;
        }
        public bool HasFileGeo { get { return !Double.IsNaN(FileLat) && !Double.IsNaN(FileLon); } }
        public string Camera = "";
        public bool GeoUnknown = false;
        public int Width;
        public int Height;
        public long Size;          // bytes
        public long Mtime;
        public double Duration;

        public bool HasGeo { get { return !Double.IsNaN(Lat) && !Double.IsNaN(Lon); } }
        public bool HasDate { get { return Taken > DateTime.MinValue; } }
        public int Year { get { return HasDate ? Taken.Year : 0; } }

        public string Folder
        {
            // A top-level file such as "a.jpg" gives "".
            get { int i = Rel.LastIndexOf('/'); return i >= 0 ? Rel.Substring(0, i) : ""; }
        }

        public string FileName
        {
            get { int i = Rel.LastIndexOf('/'); return i >= 0 ? Rel.Substring(i + 1) : Rel; }
        }

        public string Ext
        {
            // Example: "Trip/IMG.JPG" gives "jpg", and a name without a dot gives "".
            get { string n = FileName; int i = n.LastIndexOf('.'); return i >= 0 ? n.Substring(i + 1).ToLowerInvariant() : ""; }
        }

        public static string MakeId(string rel)
        {
            using (SHA1 sha = SHA1.Create())
            {
                // Lower-casing first makes "Trip/A.JPG" and "trip/a.jpg" share an Id. The first 8
                // bytes of the SHA-1 hash give 16 hex characters.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(rel.ToLowerInvariant()));
                StringBuilder sb = new StringBuilder(16);
                for (int i = 0; i < 8; i++) { sb.Append(h[i].ToString("x2")); }
                return sb.ToString();
            }
        }
    }
}
