using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TravelGallery
{
    public class Trip
    {
        public DateTime From, To;
        public int Files { get { return Members.Count; } }
        /// <summary>
        /// Counts calendar days inclusive, so a trip from 23:00 to 01:00 the next day is 2 days.
        /// </summary>
        public int Days { get { return (int)Math.Floor((To.Date - From.Date).TotalDays) + 1; } }
        /// <summary>
        /// Number of geotagged files the trip was built from; Files also counts the untagged ones
        /// added later.
        /// </summary>
        public int WithGeo;
        /// <summary>
        /// Plain mean of the geotagged positions, set in Finish.
        /// </summary>
        public double Lat, Lon;
        public string Label = ""; // glowne kraje, wg udzialu plikow (max 5)
        public string Places = ""; // rozpoznane miejscowosci, do 4, od najczestszej
        public string Country = "";
        public string ThumbId = "";
        public List<int> Members = new List<int>();
    }

    public class HomeInfo
    {
        public string Src = "none";    // none | auto | manual | off
        public string Mode = "auto";
        public double Lat = double.NaN, Lon = double.NaN;
        /// <summary>
        /// Kilometres; Detect accepts a setting from 1 to 5000 and otherwise uses HomeRadiusKm.
        /// </summary>
        public double Radius = 100;
        public int Best;               // ile plikow w najczestszym punkcie bazy
        public int Near;               // ile plikow mialo pozycje przy bazie
    }

    public static class Trips
    {
        // progi heurystyki
        public static double HomeRadiusKm = 100; // promien wokol bazy
        public static int MinHomeFiles = 20;
        public static double GapDays = 2.0;
        public static int MinFiles = 8;
        public static double MinHours = 6;
        public static double JumpKm = 500, JumpGapDays = 1.0;
        public static double NearKm = 150; // tyle od poprzedniego pliku uznajemy za te sama okolice
        public static double FlyKmh = 800; // wiecej niz tyle km/h = nie da sie dojechac
        public static double ParallelKm = 300; // tyle dalej w ciagu 3 h = rownolegla wycieczka
        public static int MaxCountries = 5;
        public static int MinCountryFiles = 3; // udzial kraju w wycieczce
        public static int MaxPlacesChars = 40;

        public static List<Trip> Detect(MediaIndex idx)
        {
            HomeInfo home;
            return Detect(idx, UserData.GetHome(), out home);
        }

        /// <summary>
        /// Home is found before the mode is checked, so home.Best is filled in even when detection
        /// is off or the home is set by hand.
        /// </summary>
        public static List<Trip> Detect(MediaIndex idx, HomeSetting hs, out HomeInfo home)
        {
            var trips = new List<Trip>();
            home = new HomeInfo();
            home.Mode = hs.Mode;
            // A radius outside 1-5000 km falls back to HomeRadiusKm.
            home.Radius = hs.Radius >= 1 && hs.Radius <= 5000 ? hs.Radius : HomeRadiusKm;
            if (idx == null) return trips;

            List<MediaItem> all = idx.Items;
            var geo = new List<int>();
            for (int i = 0; i < all.Count; i++)
                if (all[i].HasDate && all[i].HasGeo) geo.Add(i);

            double hlat, hlon;
            int best;
            bool found = FindHome(all, geo, out hlat, out hlon, out best);
            home.Best = best;
            if (hs.Mode == "off") { home.Src = "off"; return trips; }
            // A manual mode with a NaN coordinate is handled like auto: it uses the found home or
            // stops with "none".
            if (hs.Mode == "manual" && !double.IsNaN(hs.Lat) && !double.IsNaN(hs.Lon)) { home.Src = "manual"; hlat = hs.Lat; hlon = hs.Lon; }
            else if (found) home.Src = "auto";
            else { home.Src = "none"; return trips; }
            home.Lat = hlat; home.Lon = hlon;
            double radius = home.Radius;

            var away = new List<int>();
            foreach (int i in geo)
                if (Km(all[i].Lat, all[i].Lon, hlat, hlon) > radius) away.Add(i);
            home.Near = geo.Count - away.Count;

            // Checks all geotagged files, not only those away from home; small away sets are
            // filtered later by Finish and MinFiles.
            if (geo.Count < MinFiles) return trips;

            // 1) pliki poza baza, wg czasu
            away.Sort(delegate(int a, int b) { return all[a].Taken.CompareTo(all[b].Taken); });

            // 2) ciagi zdarzen scalane w wycieczki
            List<Chain> chains = Chains(away, all);
            List<List<int>> streams = Streams(chains, all);

            var candidates = new List<Trip>();
            foreach (List<int> pts in streams) Finish(candidates, pts, all);

            // pliki bez GPS z folderow wycieczki, z jej okresu
            foreach (Trip t in candidates)
            {
                var folds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (int i in t.Members) folds.Add(all[i].Folder);
                // Adds untagged but dated files that fall in the trip's time span and sit in a
                // folder that holds one of its geotagged files.
                for (int i = 0; i < all.Count; i++)
                {
                    MediaItem m = all[i];
                    if (m.HasGeo || !m.HasDate) continue;
                    if (m.Taken < t.From || m.Taken > t.To) continue;
                    if (!folds.Contains(m.Folder)) continue;
                    t.Members.Add(i);
                }
                t.Members.Sort(delegate(int a, int b) { return all[a].Taken.CompareTo(all[b].Taken); });
            }

            foreach (Trip t in candidates)
            {
                // Counted after the untagged files are added, so they can lift a trip over
                // MinFiles.
                if (t.Files < MinFiles) continue;
                PickCover(t, all);
                // opis tylko na geotagach
                var away2 = new List<MediaItem>();
                // Countries and places come only from geotagged members, since untagged ones have
                // no position.
                foreach (int i in t.Members) if (all[i].HasGeo) away2.Add(all[i]);
                Name(t, away2);
                trips.Add(t);
            }
            // Newest trips first.
            trips.Sort(delegate(Trip a, Trip b) { return b.From.CompareTo(a.From); });
            return trips;
        }

        private class Chain { public List<int> Pts = new List<int>(); public MediaItem Last; }

        // Czy da sie dojechac: blisko (NearKm) albo dosc czasu na przelot z predkoscia FlyKmh.
        private static bool Reachable(MediaItem a, MediaItem b)
        {
            double d = Km(a.Lat, a.Lon, b.Lat, b.Lon);
            if (d <= NearKm) return true;
            // Besides travel time the hop needs a fixed hour; e.g. 1200 km needs at least 1 +
            // 1200/800 = 2.5 h between files.
            return Math.Abs((b.Taken - a.Taken).TotalHours) >= 1.0 + d / FlyKmh;
        }

        // Ciagi krokow: nowy krok co najwyzej GapDays dni od poprzedniego, bez skoku ponad JumpKm
        // po luce dluzszej niz JumpGapDays, i osiagalny z plikow ciagu z ostatnich 6 godzin.
        private static List<Chain> Chains(List<int> away, List<MediaItem> all)
        {
            var chains = new List<Chain>();
            var open = new List<Chain>();
            foreach (int i in away)
            {
                MediaItem m = all[i];
                Chain best = null;
                double bv = double.MaxValue;
                // Walks backwards so RemoveAt on a chain that has gone stale keeps later indices
                // valid.
                for (int j = open.Count - 1; j >= 0; j--)
                {
                    Chain c = open[j];
                    double gap = (m.Taken - c.Last.Taken).TotalDays;
                    double dist = Km(c.Last.Lat, c.Last.Lon, m.Lat, m.Lon);
                    // A chain idle longer than GapDays is closed for good, since files come in
                    // time order.
                    if (gap > GapDays) { open.RemoveAt(j); continue; }
                    if (gap > JumpGapDays && dist > JumpKm) continue;
                    bool ok = true;
                    for (int k = c.Pts.Count - 1; k >= 0 && ok; k--)
                    {
                        MediaItem p = all[c.Pts[k]];
                        // Only files in the last 6 hours are checked; older points in the chain do
                        // not block the file.
                        if ((m.Taken - p.Taken).TotalHours > 6) break;
                        ok = Reachable(p, m);
                    }
                    if (!ok) continue;
                    // Picks the chain with the slowest implied speed; the 1-minute floor and +0.5
                    // h keep equal times from dividing by zero: 30 km at 0 h gives 30 / (1/60 +
                    // 0.5) ≈ 58 km/h.
                    double v = dist / (Math.Max(1.0 / 60, (m.Taken - c.Last.Taken).TotalHours) + 0.5);
                    if (v < bv) { bv = v; best = c; }
                }
                // A file that fits no open chain starts a new one.
                if (best == null) { best = new Chain(); chains.Add(best); open.Add(best); }
                best.Pts.Add(i);
                best.Last = m;
            }
            return chains;
        }

        // Scalanie ciagow w wycieczki: ciag dolacza do wycieczki o najmniejszej predkosci przejscia,
        // o ile nie jest z nia rownolegly.
        private static List<List<int>> Streams(List<Chain> chains, List<MediaItem> all)
        {
            var strms = new List<List<int>>();
            foreach (Chain ch in chains)
            {
                MediaItem first = all[ch.Pts[0]];
                List<int> best = null;
                double bv = double.MaxValue;
                foreach (List<int> pts in strms)
                {
                    if (Parallel(ch.Pts, pts, all)) continue;
                    MediaItem end = all[pts[0]];
                    // The join point is the trip's last file not after the chain's first, so a
                    // chain can merge into a trip whose files overlap it in time.
                    for (int j = 0; j < pts.Count; j++) { if (all[pts[j]].Taken > first.Taken) break; end = all[pts[j]]; }
                    // Clamped at 0 so a chain starting before the trip is seen as touching it.
                    double gap = Math.Max(0, (first.Taken - end.Taken).TotalDays);
                    double dist = Km(end.Lat, end.Lon, first.Lat, first.Lon);
                    if (gap > GapDays) continue;
                    if (gap > JumpGapDays && dist > JumpKm) continue;
                    // +0.5 h keeps the ratio finite when the gap is zero.
                    double v = dist / (gap * 24 + 0.5);
                    if (v < bv) { bv = v; best = pts; }
                }
                if (best == null) { best = new List<int>(); strms.Add(best); }
                best.AddRange(ch.Pts);
                // Re-sorted so merged chains interleave by time, which Parallel and the next join
                // lookup need.
                best.Sort(delegate(int a, int b) { return all[a].Taken.CompareTo(all[b].Taken); });
            }
            return strms;
        }

        // rownolegla wycieczka: pliki, przy ktorych w ciagu 3 h wycieczka ma plik dalej niz ParallelKm
        private static bool Parallel(List<int> pts, List<int> trip, List<MediaItem> all)
        {
            int n = 0, j = 0;
            foreach (int i in pts)
            {
                MediaItem cur = all[i];
                while (j < trip.Count && all[trip[j]].Taken < cur.Taken) j++;
                for (int k = j; k < trip.Count; k++)
                {
                    MediaItem o = all[trip[k]];
                    if ((o.Taken - cur.Taken).TotalHours > 3) break;
                    if (Km(o.Lat, o.Lon, cur.Lat, cur.Lon) > ParallelKm) { n++; break; }
                }
            }
            // Parallel when at least 3 files, and at least a quarter of them, have a far-off trip
            // file within 3 h; e.g. 12 files need n >= 3, 20 files need n >= 5.
            return n >= 3 && n * 4 >= pts.Count;
        }

        private static void Finish(List<Trip> trips, List<int> away, List<MediaItem> all)
        {
            // A stream of fewer than 3 geotagged files, or one lasting under MinHours, is not a
            // trip.
            if (away.Count < 3) return;
            DateTime from = all[away[0]].Taken, to = all[away[away.Count - 1]].Taken;
            if ((to - from).TotalHours < MinHours) return;

            var t = new Trip();
            t.From = from; t.To = to; t.WithGeo = away.Count;
            double slat = 0, slon = 0;
            foreach (int i in away) { slat += all[i].Lat; slon += all[i].Lon; }
            // An arithmetic mean of degrees; a trip spanning the ±180° meridian averages to a
            // point far from its files.
            t.Lat = slat / away.Count; t.Lon = slon / away.Count;
            t.Members.AddRange(away);
            trips.Add(t);
        }

        private static void PickCover(Trip t, List<MediaItem> all)
        {
            string first = null;
            foreach (int i in t.Members)
            {
                MediaItem m = all[i];
                // Only items of kind "p" are covers; if none exist the first member of any kind is
                // used.
                if (m.Kind != "p") continue;
                if (first == null) first = m.Id;
                // A member that already has a cached 200-size thumbnail is preferred, so the cover
                // shows without generating one.
                if (File.Exists(Thumbs.CachePath(m.Id, 200))) { t.ThumbId = m.Id; return; }
            }
            t.ThumbId = first ?? (t.Members.Count > 0 ? all[t.Members[0]].Id : "");
        }

        // Baza = najczestsza komorka Geo.CityKey.
        // Zwraca false przy za malej liczbie plikow bazowych - nie ma co zgadywac.
        private static bool FindHome(List<MediaItem> all, List<int> geo, out double lat, out double lon, out int best)
        {
            lat = 0; lon = 0; best = 0;
            var count = new Dictionary<string, int>(StringComparer.Ordinal);
            var lats = new Dictionary<string, double>(StringComparer.Ordinal);
            var lons = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (int i in geo)
            {
                MediaItem m = all[i];
                string k = Geo.CityKey(m.Lat, m.Lon);
                int c; count.TryGetValue(k, out c); count[k] = c + 1;
                double s; lats.TryGetValue(k, out s); lats[k] = s + m.Lat;
                lons.TryGetValue(k, out s); lons[k] = s + m.Lon;
            }
            string bestKey = null;
            {
                int bc = 0;
                // On a tie the first key met in dictionary order wins.
                foreach (var kv in count) if (kv.Value > bc) { bc = kv.Value; bestKey = kv.Key; }
                best = bc;
                if (bestKey == null || bc < MinHomeFiles) return false;
                // Home is the mean position of the files in the winning cell, not the cell's
                // centre.
                lat = lats[bestKey] / bc; lon = lons[bestKey] / bc;
                return true;
            }
        }

        private static void Name(Trip t, List<MediaItem> away)
        {
            var cnt = new Dictionary<string, int>(StringComparer.Ordinal);
            var pl = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (MediaItem m in away)
            {
                string c = "";
                GeoCell city = Geo.City(m.Lat, m.Lon);
                if (city != null && !string.IsNullOrEmpty(city.Country)) c = city.Country;
                // Falls back to the country lookup when the city cell gives none.
                if (c.Length == 0) { GeoCell ce = Geo.Country(m.Lat, m.Lon); if (ce != null && !string.IsNullOrEmpty(ce.Country)) c = ce.Country; }
                if (c.Length > 0) Bump(cnt, c);
                // A city named the same as its country is not counted as a place; " (..)" suffixes
                // are dropped so variants count together.
                if (city != null && !string.IsNullOrEmpty(city.Name) && city.Name != c) Bump(pl, ShortName(city.Name));
            }
            List<string> cs = CountryList(cnt);
            t.Country = cs.Count > 0 ? cs[0] : "";
            t.Label = string.Join(", ", cs.ToArray());
            t.Places = PlaceList(pl);
            if (t.Label.Length == 0)
            {
                // With no country, places become the label, else the mean position, e.g. "48.85,
                // 2.35"; Places is then cleared so it does not repeat the label.
                t.Label = t.Places.Length > 0 ? t.Places : t.Lat.ToString("0.00", CultureInfo.InvariantCulture) + ", " + t.Lon.ToString("0.00", CultureInfo.InvariantCulture);
                t.Places = "";
            }
        }

        // Maks MaxCountries krajow, w kolejnosci wg udzialu plikow.
        // Pierwszy kraj zawsze, kolejne z co najmniej MinCountryFiles plikami; nadmiar jako " +n".
        private static List<string> CountryList(Dictionary<string, int> d)
        {
            var o = new List<string>();
            int over = 0;
            foreach (var kv in Sorted(d))
            {
                // Sorted descending, so the first country under MinCountryFiles ends the list;
                // smaller ones are not counted in "+n".
                if (o.Count > 0 && kv.Value < MinCountryFiles) break;
                if (o.Count >= MaxCountries) { over++; continue; }
                o.Add(kv.Key);
            }
            // E.g. seven countries of 3+ files each give five names, the last ending in " +2".
            if (over > 0) o[o.Count - 1] += " +" + over;
            return o;
        }

        private static string PlaceList(Dictionary<string, int> d)
        {
            string s = "";
            int n = 0;
            foreach (var kv in Sorted(d))
            {
                if (n >= 4) break;
                // After the first place, only places seen at least twice are listed.
                if (n > 0 && kv.Value < 2) break;
                string next = n == 0 ? kv.Key : s + ", " + kv.Key;
                // A place that would push the text past MaxPlacesChars is skipped, but a shorter
                // one later may still fit.
                if (n > 0 && next.Length > MaxPlacesChars) continue;
                s = next; n++;
            }
            return s;
        }

        private static string ShortName(string name)
        {
            int i = name.IndexOf(" (", StringComparison.Ordinal);
            // Cuts only when " (" is after the first character, so a name starting with it stays
            // whole.
            return i > 0 ? name.Substring(0, i) : name;
        }

        private static void Bump(Dictionary<string, int> d, string key)
        {
            int c; d.TryGetValue(key, out c); d[key] = c + 1;
        }

        private static List<KeyValuePair<string, int>> Sorted(Dictionary<string, int> d)
        {
            var a = new List<KeyValuePair<string, int>>(d);
            a.Sort(delegate(KeyValuePair<string, int> x, KeyValuePair<string, int> y)
            {
                int c = y.Value.CompareTo(x.Value);
                // Most files first; ties go in ordinal name order so labels stay the same between
                // runs.
                return c != 0 ? c : string.CompareOrdinal(x.Key, y.Key);
            });
            return a;
        }

        /// <summary>
        /// Great-circle distance in km on a sphere of radius 6371 km (haversine); e.g. one degree
        /// of latitude is about 111.2 km.
        /// </summary>
        public static double Km(double lat1, double lon1, double lat2, double lon2)
        {
            double R = 6371.0;
            double dLat = (lat2 - lat1) * Math.PI / 180.0;
            double dLon = (lon2 - lon1) * Math.PI / 180.0;
            double a = Math.Sin(dLat / 2.0) * Math.Sin(dLat / 2.0) +
                       Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0) *
                       Math.Sin(dLon / 2.0) * Math.Sin(dLon / 2.0);
            return 2.0 * R * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1.0 - a));
        }
    }
}
