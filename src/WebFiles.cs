using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace TravelGallery
{
    /// <summary>
    /// Embedded web UI access. The web files are embedded as resources
    /// named "web/...". The stamp changes on every rebuild, so the UI
    /// can bust caches (index.html?v=STAMP).
    /// </summary>
    public static class WebFiles
    {
        private static string _stamp;

        public static string Stamp
        {
            get
            {
                // Not locked; two threads may both compute the stamp, and either may win. Both
                // values are the same unless the fallback runs.
                if (_stamp == null)
                {
                    // Assembly MVID differs per build; fall back to the current time.
                    try { _stamp = Assembly.GetExecutingAssembly().ManifestModule.ModuleVersionId.ToString("N").Substring(0, 12); }
                    catch { _stamp = DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture); }
                }
                return _stamp;
            }
        }

        public static bool Embedded { get { return Get("index.html") != null; } }

        private static readonly Dictionary<string, byte[]> _cache = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        private static readonly object Lk = new object();

        public static byte[] Get(string rel)
        {
            // Resource names always use forward slashes with a "web/" prefix, so "\css\a.css" and
            // "/css/a.css" both become "web/css/a.css". A null rel throws here, before the lock.
            string name = "web/" + rel.Replace('\\', '/').TrimStart('/');
            lock (Lk)
            {
                byte[] hit;
                if (_cache.TryGetValue(name, out hit)) return hit;
                try
                {
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                    {
                        if (s != null)
                        {
                            using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); hit = ms.ToArray(); }
                        }
                    }
                }
                catch { hit = null; }
                // Misses are cached as null too, so a missing file is looked up in the assembly
                // only once, and Embedded stays cheap on repeated calls.
                _cache[name] = hit;
                return hit;
            }
        }
    }
}
