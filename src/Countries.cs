/*
 * Counts how many distinct countries a media index's places fall in. It resolves each geotagged
 * item to a country key by testing its coordinates against border polygons read from a GeoJSON
 * file. PlaceCountryCount groups items by place label, calls Of for each item and keeps the most
 * frequent country key per place. Of consults a memo, then tests the lazily loaded areas with
 * Inside, and falls back to Nearest within NearKm. The area list, the memo and the cached result
 * are static, and in this class they are reached only through PlaceCountryCount under its lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TravelGallery
{
    public static class Countries
    {
        // Granice krajów do geokodowania.
        const double NearKm = 5;

        /// <summary>
        /// One GeoJSON feature. Several features can share a Key after Merge, and each is still
        /// kept as its own Area.
        /// </summary>
        class Area
        {
            public string Key;
            /// <summary>
            /// Box is the union of every ring box, as minLng, minLat, maxLng, maxLat. Boxes holds
            /// the same four values per ring, in the same order as Rings.
            /// </summary>
            public double[] Box;                      // bbox wieloczęści
            /// <summary>
            /// Each ring is flattened as lng0, lat0, lng1, lat1 and so on.
            /// </summary>
            public List<double[]> Rings = new List<double[]>();   // lng,lat, jedna na część
            public List<double[]> Boxes = new List<double[]>();
        }
        /// <summary>
        /// Filled by the first successful Load and reused. It stays null after a failed load, so
        /// the next call tries again.
        /// </summary>
        static List<Area> _areas;

        /// <summary>
        /// Reads from disk under Cfg.WebDir when that is set, and otherwise through WebFiles.
        /// Returns null when the file is not there.
        /// </summary>
        static string ReadGeoJson()
        {
            if (Cfg.WebDir != null)
            {
                string p = Path.Combine(Cfg.WebDir, "vendor", "world.geo.json");
                return File.Exists(p) ? File.ReadAllText(p, Encoding.UTF8) : null;
            }
            byte[] b = WebFiles.Get("vendor/world.geo.json");
            return b == null ? null : Encoding.UTF8.GetString(b);
        }

        /// <summary>
        /// Invariant culture keeps numeric text from being parsed with the machine's decimal
        /// separator.
        /// </summary>
        static double D(object o) { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }

        static List<Area> Load()
        {
            if (_areas != null) return _areas;
            var list = new List<Area>();
            var geo = Json.ParseObj(ReadGeoJson());
            var feats = geo == null ? null : Json.Get(geo, "features") as object[];
            // A file with no features array ends here. The exception propagates to
            // PlaceCountryCount, which reports -1.
            if (feats == null) throw new Exception("brak pliku granic");
            foreach (var fo in feats)
            {
                var f = fo as Dictionary<string, object>;
                if (f == null) continue;
                var props = Json.Get(f, "properties") as Dictionary<string, object>;
                var geom = Json.Get(f, "geometry") as Dictionary<string, object>;
                if (props == null || geom == null) continue;
                string name = Json.Get(props, "name") as string ?? "";
                string key;
                // Names in Merge map to a shared country key and any other name is its own key,
                // e.g. "Walloon" becomes "Belgium".
                if (!Merge.TryGetValue(name, out key)) key = name;
                var coords = Json.Get(geom, "coordinates") as object[];
                string type = Json.Get(geom, "type") as string;
                if (coords == null) continue;
                var a = new Area { Key = key };
                // A Polygon is a list of rings and a MultiPolygon is a list of polygons; both are
                // flattened here into one ring list.
                if (type == "Polygon")
                    foreach (object ring in coords) AddRing(a, ring as object[]);
                else if (type == "MultiPolygon")
                    foreach (object part in coords)
                    {
                        var pa = part as object[];
                        if (pa != null) foreach (object ring in pa) AddRing(a, ring as object[]);
                    }
                // Features whose rings were all rejected by AddRing are dropped.
                if (a.Rings.Count == 0) continue;
                // Starts at the opposite extremes of the coordinate range so that the first ring
                // box replaces them.
                double mnx = 180, mny = 90, mxx = -180, mxy = -90;
                foreach (double[] q in a.Boxes)
                {
                    mnx = Math.Min(mnx, q[0]); mny = Math.Min(mny, q[1]);
                    mxx = Math.Max(mxx, q[2]); mxy = Math.Max(mxy, q[3]);
                }
                a.Box = new[] { mnx, mny, mxx, mxy };
                list.Add(a);
            }
            _areas = list;
            return list;
        }

        /// <summary>
        /// A ring with fewer than three points, or with any point that is not an array of at least
        /// two values, is skipped whole rather than added in part.
        /// </summary>
        static void AddRing(Area a, object[] pts)
        {
            if (pts == null || pts.Length < 3) return;
            var flat = new double[pts.Length * 2];
            double mnx = 180, mny = 90, mxx = -180, mxy = -90;
            for (int i = 0; i < pts.Length; i++)
            {
                var p = pts[i] as object[];
                if (p == null || p.Length < 2) return;
                double x = D(p[0]), y = D(p[1]);
                flat[2 * i] = x; flat[2 * i + 1] = y;
                if (x < mnx) mnx = x; if (x > mxx) mxx = x;
                if (y < mny) mny = y; if (y > mxy) mxy = y;
            }
            a.Rings.Add(flat);
            a.Boxes.Add(new[] { mnx, mny, mxx, mxy });
        }

        /// <summary>
        /// Rounds the coordinate to 0.001 degree before both the memo lookup and the geometry test,
        /// so nearby photos share one result. Returns an empty string when nothing lies within
        /// NearKm.
        /// </summary>
        static string Of(double lat, double lon)
        {
            // Memo key from the rounded thousandths, e.g. 50.06143, 19.93658 gives 50061 * 1000000
            // + 19937 = 50061019937. Longitude thousandths never exceed 180000, so different
            // points do not collide.
            long k = (long)Math.Round(lat * 1000) * 1000000L + (long)Math.Round(lon * 1000);
            string hit;
            if (Memo.TryGetValue(k, out hit)) return hit;
            double lat2 = Math.Round(lat * 1000) / 1000, lon2 = Math.Round(lon * 1000) / 1000;
            var all = Load();
            Area best = null;
            foreach (Area a in all)
                if (Inside(a, lat2, lon2)) { best = a; break; }
            if (best == null) best = Nearest(all, lat2, lon2, NearKm);
            string r = best == null ? "" : best.Key;
            // Misses are memoised too, so a point far from every border is searched only once.
            Memo[k] = r;
            return r;
        }

        /// <summary>
        /// Even-odd ray casting summed over every ring of the area, so an inner ring toggles a
        /// point back outside. The area box and then each ring box reject points cheaply first.
        /// </summary>
        static bool Inside(Area a, double lat, double lon)
        {
            double[] bb = a.Box;
            if (lon < bb[0] || lon > bb[2] || lat < bb[1] || lat > bb[3]) return false;
            bool inside = false;
            for (int r = 0; r < a.Rings.Count; r++)
            {
                double[] bx = a.Boxes[r];
                if (lon < bx[0] || lon > bx[2] || lat < bx[1] || lat > bx[3]) continue;
                double[] ring = a.Rings[r];
                int n = ring.Length / 2, j = n - 1;
                for (int i = 0; i < n; i++)
                {
                    double xi = ring[2 * i], yi = ring[2 * i + 1];
                    double xj = ring[2 * j], yj = ring[2 * j + 1];
                    // Counts an edge that crosses the horizontal line through lat where the
                    // crossing lies east of lon. A horizontal edge fails the first test, so the
                    // division never sees yj == yi.
                    if ((yi > lat) != (yj > lat) && lon < (xj - xi) * (lat - yi) / (yj - yi) + xi)
                        inside = !inside;
                    j = i;
                }
            }
            return inside;
        }

        /// <summary>
        /// Works in a flat kilometre plane centred on the point and returns the area owning the
        /// closest ring edge within maxKm, or null.
        /// </summary>
        static Area Nearest(List<Area> all, double lat, double lon, double maxKm)
        {
            // Longitude degrees shrink with the cosine of latitude, e.g. 111.32 * cos 60° is about
            // 55.7 km.
            double kmPerDegLon = 111.32 * Math.Cos(lat * Math.PI / 180), kmPerDegLat = 110.57;
            // limit shrinks to the best distance found so far, so later boxes and segments are
            // pruned more tightly.
            double limit = maxKm, limit2 = maxKm * maxKm;
            Area best = null;
            foreach (Area a in all)
            {
                double[] bb = a.Box;
                if (lon < bb[0] - limit / kmPerDegLon || lon > bb[2] + limit / kmPerDegLon ||
                    lat < bb[1] - limit / kmPerDegLat || lat > bb[3] + limit / kmPerDegLat) continue;
                for (int r = 0; r < a.Rings.Count; r++)
                {
                    double[] bx = a.Boxes[r];
                    if (lon < bx[0] - limit / kmPerDegLon || lon > bx[2] + limit / kmPerDegLon ||
                        lat < bx[1] - limit / kmPerDegLat || lat > bx[3] + limit / kmPerDegLat) continue;
                    double[] ring = a.Rings[r];
                    // Vertices become kilometre offsets from the query point, which is the origin.
                    double px = (ring[0] - lon) * kmPerDegLon, py = (ring[1] - lat) * kmPerDegLat;
                    for (int i = 1; i < ring.Length / 2; i++)
                    {
                        double qx = (ring[2 * i] - lon) * kmPerDegLon, qy = (ring[2 * i + 1] - lat) * kmPerDegLat;
                        // Skips a segment when both ends lie beyond the limit on the same side,
                        // e.g. limit 5 with px 6 and qx 8.
                        if (px > limit && qx > limit || px < -limit && qx < -limit ||
                            py > limit && qy > limit || py < -limit && qy < -limit)
                        {
                            px = qx; py = qy; continue;
                        }
                        double dx = qx - px, dy = qy - py;
                        double seg = dx * dx + dy * dy;
                        // Projects the origin onto the segment and clamps it to the ends. For
                        // example, p (3,4) and q (3,-4) give t = 32/64 = 0.5, closest point (3,0)
                        // and d2 = 9.
                        double t = seg > 0 ? -(px * dx + py * dy) / seg : 0;
                        if (t < 0) t = 0; else if (t > 1) t = 1;
                        double cx = px + t * dx, cy = py + t * dy;
                        double d2 = cx * cx + cy * cy;
                        // Strict comparison keeps the earlier area on an equal distance.
                        if (d2 < limit2) { limit2 = d2; limit = Math.Sqrt(d2); best = a; }
                        px = qx; py = qy;
                    }
                }
            }
            return best;
        }

        static readonly Dictionary<string, string> Merge = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "Fed. of Bos. & Herz.", "Bosnia and Herzegovina" }, { "Rep. Srpska", "Bosnia and Herzegovina" },
            { "Serbia", "Serbia" }, { "Vojvodina", "Serbia" },
            { "Flemish", "Belgium" }, { "Walloon", "Belgium" }, { "Brussels", "Belgium" },
        };

        // Etykieta miejsca: najpierw komórka miasta, potem komórka kraju,
        // a bez nich same współrzędne.
        static string PlaceLabel(MediaItem m)
        {
            GeoCell g = Geo.Lookup(Geo.CityKey(m.Lat, m.Lon));
            if (g != null && g.Label != null) return g.Label;
            g = Geo.Lookup(Geo.CountryKey(m.Lat, m.Lon));
            if (g != null && g.Label != null) return g.Label;
            // Fallback label at three decimals, e.g. "50.061, 19.937", so unlabelled items group
            // by rounded position.
            return m.Lat.ToString("0.000", CultureInfo.InvariantCulture) + ", " +
                m.Lon.ToString("0.000", CultureInfo.InvariantCulture);
        }

        // Ile różnych krajów wychodzi z miejsc: w każdym miejscu liczy się
        // kraj występujący najczęściej. -1 przy błędzie.
        static readonly object Sync = new object();
        /// <summary>
        /// The index instance and item count behind _result. A count of -1 means nothing has been
        /// computed yet.
        /// </summary>
        static MediaIndex _forIdx; // służy do poznania zmian indeksu
        static int _forCount = -1, _result = -1;
        /// <summary>
        /// Kept for the life of the process and never cleared.
        /// </summary>
        static readonly Dictionary<long, string> Memo = new Dictionary<long, string>();

        /// <summary>
        /// Returns the cached result while the same index instance has the same item count. Changed
        /// contents with an unchanged count still return the old value.
        /// </summary>
        public static int PlaceCountryCount(MediaIndex idx)
        {
            lock (Sync)
            {
                if (idx == _forIdx && idx.Items.Count == _forCount) return _result;
                int res;
                try
                {
                    var byPlace = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
                    foreach (MediaItem m in idx.Items)
                    {
                        if (!m.HasGeo) continue;
                        // Tallies country keys per place label.
                        string place = PlaceLabel(m), ck = Of(m.Lat, m.Lon);
                        Dictionary<string, int> c;
                        if (!byPlace.TryGetValue(place, out c))
                        {
                            c = new Dictionary<string, int>(StringComparer.Ordinal);
                            byPlace[place] = c;
                        }
                        int n;
                        c.TryGetValue(ck, out n);
                        c[ck] = n + 1;
                    }
                    var countries = new HashSet<string>(StringComparer.Ordinal);
                    foreach (Dictionary<string, int> c in byPlace.Values)
                    {
                        string best = null;
                        int bestN = -1;
                        foreach (KeyValuePair<string, int> kv in c)
                            if (kv.Value > bestN) { bestN = kv.Value; best = kv.Key; }
                        // A place whose top key is empty, meaning no country was found, adds
                        // nothing.
                        if (!string.IsNullOrEmpty(best)) countries.Add(best);
                    }
                    res = countries.Count;
                }
                catch (Exception e)
                {
                    Logger.Error("kraje miejsc", e);
                    // Any failure, including a missing border file, yields -1, which is cached
                    // like a success until the index changes.
                    res = -1;
                }
                _forIdx = idx;
                _forCount = idx.Items.Count;
                _result = res;
                return res;
            }
        }
    }
}
