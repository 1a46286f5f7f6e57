/*
 * Splits a media index into trips away from home. Items with both a date and a location give a
 * home point, taken from a manual setting or from the largest Geo.CityKey cell (at least
 * MinHomeFiles items), and each such item farther than the home radius becomes an away point. Away
 * points are taken in time order and greedily joined into chains. Chains are then joined into
 * streams unless they run in parallel far apart, and each long enough stream becomes a Trip. A
 * trip then gains dated items without a location from its folders and time window, a cover and a
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TravelGallery
{
    public static class Trips
    {
        /// <summary>
        /// Tuning thresholds are mutable statics read on every call, so a change affects all later
        /// detections.
        /// </summary>
        public static int MinHomeFiles = 20;
        /// <summary>
        /// A time gap between away points of more than this many days ends a chain unless Bridge
        /// allows it.
        /// </summary>
        public static double GapDays = 2;
        public static int MinFiles = 8;
        public static double MinHours = 6;
        /// <summary>
        /// Together with JumpGapDays: a gap of more than one day (and at most GapDays) with a move
        /// of more than 500 km keeps a point out of a chain or stream.
        /// </summary>
        public static double JumpKm = 500;
        public static double JumpGapDays = 1;
        /// <summary>
        /// MergeKm and MergeMaxDays bound the gaps that Bridge may span.
        /// </summary>
        public static double MergeKm = 95;
        public static double MergeMaxDays = 4.5;
        public static double NearKm = 150;
        public static double FlyKmh = 800;
        public static double ParallelKm = 300;
        public static int MaxCountries = 5;
        public static int MinCountryFiles = 3;
        public static int MaxPlacesChars = 40;

        /// <summary>
        /// Radius used when the setting is outside 1..5000 km.
        /// </summary>
        public static double HomeRadiusKm = 100;

        /// <summary>
        /// Uses the stored home setting and discards the home details.
        /// </summary>
        public static List<Trip> Detect(MediaIndex idx)
        {
            HomeInfo h;
            return Detect(idx, UserData.GetHome(), out h);
        }

        /// <summary>
        /// Returns trips newest first and always fills home, even on early returns.
        /// </summary>
        public static List<Trip> Detect(MediaIndex idx, HomeSetting hs, out HomeInfo home)
        {
            List<Trip> trips = new List<Trip>();
            home = new HomeInfo();
            // A radius of 0 or 9000 falls back to HomeRadiusKm, so it becomes 100.
            home.Mode = hs.Mode; home.Merge = hs.Merge; home.Radius = (hs.Radius >= 1 && hs.Radius <= 5000) ? hs.Radius : HomeRadiusKm;
            // A null index returns before Src and coordinates are set.
            if (idx == null) return trips;
            List<MediaItem> items = idx.Items;
            List<int> geo = new List<int>();
            // geo holds indexes into items. Only dated, located items take part in home finding
            // and chaining.
            for (int i = 0; i < items.Count; i++) if (items[i].HasDate && items[i].HasGeo) geo.Add(i);
            double hl, hg; int best;
            // Runs even in off or manual mode, so home.Best always reports the largest cell count.
            bool found = FindHome(items, geo, out hl, out hg, out best);
            home.Best = best;
            if (hs.Mode == "off") { home.Src = "off"; return trips; }
            // Manual mode with a NaN coordinate falls through to the auto-detected home.
            if (hs.Mode == "manual" && !double.IsNaN(hs.Lat) && !double.IsNaN(hs.Lon)) { home.Src = "manual"; hl = hs.Lat; hg = hs.Lon; }
            else if (found) { home.Src = "auto"; }
            else { home.Src = "none"; return trips; }
            home.Lat = hl; home.Lon = hg;
            double rad = home.Radius;
            List<int> away = new List<int>();
            // Only strictly farther than the radius counts as away. A point exactly at the radius
            // is near.
            foreach (int i in geo) if (Km(items[i].Lat, items[i].Lon, hl, hg) > rad) away.Add(i);
            home.Near = geo.Count - away.Count;
            // The minimum is checked against all located items, not just away ones.
            if (geo.Count < MinFiles) return trips;

            // Chains, Bridge and Streams all rely on away being in time order.
            away.Sort(delegate(int a, int b) { return items[a].Taken.CompareTo(items[b].Taken); });
            // With merging off, br is null and no gap longer than GapDays is ever spanned.
            Bridge br = hs.Merge ? new Bridge(geo, away, items) : null;
            List<Trip> raw = new List<Trip>();
            foreach (List<int> pts in Streams(Chains(away, items, br), items, br)) Finish(raw, pts, items);

            // Adds dated items without a location that fall within the trip window and sit in a
            // folder already used by a member.
            foreach (Trip t in raw)
            {
                // Folder names match regardless of letter case.
                HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (int i in t.Members) have.Add(items[i].Folder);
                for (int i = 0; i < items.Count; i++)
                {
                    MediaItem it = items[i];
                    if (it.HasGeo || !it.HasDate) continue;
                    if (it.Taken < t.From || it.Taken > t.To) continue;
                    if (have.Contains(it.Folder)) t.Members.Add(i);
                }
                // Re-sorted because the added items were appended after the located ones.
                t.Members.Sort(delegate(int a, int b) { return items[a].Taken.CompareTo(items[b].Taken); });
            }
            foreach (Trip t in raw)
            {
                // Trips are filtered only after the additions above, and cover and naming are
                // skipped for dropped ones.
                if (t.Files < MinFiles) continue;
                PickCover(t, items);
                List<MediaItem> geoMembers = new List<MediaItem>();
                foreach (int i in t.Members) if (items[i].HasGeo) geoMembers.Add(items[i]);
                // Naming looks only at located members.
                Name(t, geoMembers);
                trips.Add(t);
            }
            trips.Sort(delegate(Trip a, Trip b) { return b.From.CompareTo(a.From); });
            return trips;
        }

        /// <summary>
        /// Assigns each away point, in time order, to the active chain with the lowest score that
        /// passes the gap, jump and reachability checks, or starts a new chain. A chain whose gap
        /// exceeds GapDays without a bridge is dropped from active for good, since later points
        /// only widen the gap.
        /// </summary>
        static List<Chain> Chains(List<int> away, List<MediaItem> items, Bridge br)
        {
            List<Chain> all = new List<Chain>();
            List<Chain> active = new List<Chain>();
            foreach (int i in away)
            {
                MediaItem it = items[i];
                Chain best = null; double bestScore = double.MaxValue;
                // Walks backwards so RemoveAt does not skip entries.
                for (int c = active.Count - 1; c >= 0; c--)
                {
                    Chain ch = active[c];
                    double gap = (it.Taken - ch.Last.Taken).TotalDays;
                    double d = Km(ch.Last.Lat, ch.Last.Lon, it.Lat, it.Lon);
                    if (gap > GapDays) { if (br != null && br.Ok(ch.LastIdx, i)) { } else { active.RemoveAt(c); continue; } }
                    else if (gap > JumpGapDays && d > JumpKm) continue;
                    bool ok = true;
                    // Checks the chain's points from newest back, stopping at the first one more
                    // than 6 hours older. Any unreachable point in that window rejects the chain.
                    for (int j = ch.Pts.Count - 1; j >= 0 && ok; j--)
                    {
                        MediaItem q = items[ch.Pts[j]];
                        if ((it.Taken - q.Taken).TotalHours > 6) break;
                        ok = Reachable(q, it);
                    }
                    if (!ok) continue;
                    // Speed-like score in km per hour, with at least one minute plus half an hour.
                    // For example, 120 km after 1.5 h scores 60, while 10 km after 0 h scores
                    // about 19.4, so the nearer chain wins.
                    double score = d / (Math.Max(1.0 / 60, (it.Taken - ch.Last.Taken).TotalHours) + 0.5);
                    if (score < bestScore) { bestScore = score; best = ch; }
                }
                if (best == null) { best = new Chain(); all.Add(best); active.Add(best); }
                best.Pts.Add(i); best.Last = it; best.LastIdx = i;
            }
            return all;
        }

        /// <summary>
        /// Pts are in time order. Last and LastIdx mirror its newest point.
        /// </summary>
        class Chain { public MediaItem Last; public int LastIdx; public List<int> Pts = new List<int>(); }

        /// <summary>
        /// Decides whether a gap longer than GapDays between two away points may be treated as
        /// continuous.
        /// </summary>
        class Bridge
        {
            readonly List<MediaItem> _items;
            /// <summary>
            /// Maps each item index to its position in the time-sorted away list.
            /// </summary>
            readonly Dictionary<int, int> _pos = new Dictionary<int, int>();
            /// <summary>
            /// Sorted times of located items within the home radius.
            /// </summary>
            readonly List<DateTime> _home = new List<DateTime>();

            public Bridge(List<int> geo, List<int> away, List<MediaItem> items)
            {
                _items = items;
                for (int i = 0; i < away.Count; i++) _pos[away[i]] = i;
                foreach (int i in geo) if (!_pos.ContainsKey(i)) _home.Add(items[i].Taken);
                _home.Sort();
            }

            /// <summary>
            /// Requires next to follow prev directly in away order, within MergeMaxDays and under
            /// MergeKm, with no home-side item strictly between them. The binary search finds the
            /// first home time after p.Taken. For example, with p at day 0, n at day 3 and a home
            /// photo at day 1.5, it returns false.
            /// </summary>
            public bool Ok(int prev, int next)
            {
                int a, b;
                if (!_pos.TryGetValue(prev, out a) || !_pos.TryGetValue(next, out b) || b != a + 1) return false;
                MediaItem p = _items[prev], n = _items[next];
                if ((n.Taken - p.Taken).TotalDays > MergeMaxDays) return false;
                if (Km(p.Lat, p.Lon, n.Lat, n.Lon) >= MergeKm) return false;
                int lo = 0, hi = _home.Count;
                while (lo < hi)
                {
                    int mid = (lo + hi) / 2;
                    if (_home[mid] <= p.Taken) lo = mid + 1; else hi = mid;
                }
                return lo >= _home.Count || _home[lo] >= n.Taken;
            }
        }

        /// <summary>
        /// Points within NearKm are always reachable. Otherwise the hour gap must be at least 1 +
        /// km/FlyKmh, so 1200 km needs 2.5 h.
        /// </summary>
        static bool Reachable(MediaItem a, MediaItem b)
        {
            double d = Km(a.Lat, a.Lon, b.Lat, b.Lon);
            return d <= NearKm || Math.Abs((b.Taken - a.Taken).TotalHours) >= 1 + d / FlyKmh;
        }

        /// <summary>
        /// Joins chains, in creation order, into streams. Each chain is compared with the stream
        /// point at or before its first point, using the same gap, jump and bridge rules as Chains.
        /// A stream running in parallel far away is skipped. Streams are re-sorted after each
        /// append.
        /// </summary>
        static List<List<int>> Streams(List<Chain> chains, List<MediaItem> items, Bridge br)
        {
            List<List<int>> streams = new List<List<int>>();
            foreach (Chain ch in chains)
            {
                MediaItem first = items[ch.Pts[0]];
                List<int> best = null; double bestScore = double.MaxValue;
                foreach (List<int> s in streams)
                {
                    if (Parallel(ch.Pts, s, items)) continue;
                    // If every stream point is later than the chain start, prev stays s[0] and the
                    // gap clamps to 0.
                    int prev = s[0];
                    foreach (int k in s)
                    {
                        if (items[k].Taken > first.Taken) break;
                        prev = k;
                    }
                    MediaItem p = items[prev];
                    double gap = Math.Max(0, (first.Taken - p.Taken).TotalDays);
                    double d = Km(p.Lat, p.Lon, first.Lat, first.Lon);
                    if (gap > GapDays) { if (br == null || !br.Ok(prev, ch.Pts[0])) continue; }
                    else if (gap > JumpGapDays && d > JumpKm) continue;
                    double score = d / (gap * 24 + 0.5);
                    if (score < bestScore) { bestScore = score; best = s; }
                }
                if (best == null) { best = new List<int>(); streams.Add(best); }
                best.AddRange(ch.Pts);
                best.Sort(delegate(int a, int b) { return items[a].Taken.CompareTo(items[b].Taken); });
            }
            return streams;
        }

        /// <summary>
        /// Counts chain points that have some stream point taken within the next 3 hours more than
        /// ParallelKm away. Both lists are time-sorted, so p only moves forward. Parallel means at
        /// least 3 such points and at least a quarter of the chain, so 3 of 10 qualifies.
        /// </summary>
        static bool Parallel(List<int> pts, List<int> trip, List<MediaItem> items)
        {
            int far = 0, p = 0;
            for (int c = 0; c < pts.Count; c++)
            {
                MediaItem a = items[pts[c]];
                while (p < trip.Count && items[trip[p]].Taken < a.Taken) p++;
                for (int j = p; j < trip.Count; j++)
                {
                    MediaItem b = items[trip[j]];
                    if ((b.Taken - a.Taken).TotalHours > 3) break;
                    if (Km(b.Lat, b.Lon, a.Lat, a.Lon) > ParallelKm) { far++; break; }
                }
            }
            return far >= 3 && far * 4 >= pts.Count;
        }

        /// <summary>
        /// Keeps only streams with at least 3 points spanning MinHours. The centre is the plain
        /// mean of latitudes and longitudes.
        /// </summary>
        static void Finish(List<Trip> trips, List<int> away, List<MediaItem> items)
        {
            if (away.Count < 3) return;
            DateTime a = items[away[0]].Taken, b = items[away[away.Count - 1]].Taken;
            if ((b - a).TotalHours < MinHours) return;
            Trip t = new Trip();
            t.From = a; t.To = b; t.WithGeo = away.Count;
            double sl = 0, so = 0;
            foreach (int i in away) { sl += items[i].Lat; so += items[i].Lon; }
            t.Lat = sl / away.Count; t.Lon = so / away.Count;
            t.Members.AddRange(away);
            trips.Add(t);
        }

        /// <summary>
        /// Prefers the earliest photo that already has a 200-size cached thumbnail. Otherwise it
        /// takes the first photo, then the first member, then an empty id.
        /// </summary>
        static void PickCover(Trip t, List<MediaItem> items)
        {
            string photo = null;
            foreach (int i in t.Members)
            {
                MediaItem m = items[i];
                if (m.Kind != "p") continue;
                if (photo == null) photo = m.Id;
                if (File.Exists(Thumbs.CachePath(m.Id, 200))) { t.ThumbId = m.Id; return; }
            }
            t.ThumbId = photo ?? (t.Members.Count > 0 ? items[t.Members[0]].Id : "");
        }

        /// <summary>
        /// Counts and sums coordinates per Geo.CityKey cell and returns the mean point of the
        /// fullest cell. best is reported even when it is below MinHomeFiles. Ties keep whichever
        /// key the dictionary yields first. An empty geo list returns false with best 0.
        /// </summary>
        static bool FindHome(List<MediaItem> items, List<int> geo, out double lat, out double lon, out int best)
        {
            lat = lon = 0;
            best = 0;
            Dictionary<string, int> count = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, double> sl = new Dictionary<string, double>(StringComparer.Ordinal);
            Dictionary<string, double> so = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (int i in geo)
            {
                MediaItem m = items[i];
                string k = Geo.CityKey(m.Lat, m.Lon);
                int c; count.TryGetValue(k, out c);
                count[k] = c + 1;
                double s; sl.TryGetValue(k, out s); sl[k] = s + m.Lat;
                so.TryGetValue(k, out s); so[k] = s + m.Lon;
            }
            string bestKey = null;
            foreach (var p in count)
                if (p.Value > best) { best = p.Value; bestKey = p.Key; }
            if (bestKey == null || best < MinHomeFiles) return false;
            lat = sl[bestKey] / best; lon = so[bestKey] / best;
            return true;
        }

        /// <summary>
        /// The country comes from the city cell, with the country lookup as a fallback. City names
        /// equal to the country are not tallied as places. With no country, the label becomes the
        /// places or the two-decimal centre, and Places is cleared.
        /// </summary>
        static void Name(Trip t, List<MediaItem> away)
        {
            Dictionary<string, int> cTally = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, int> pTally = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (MediaItem m in away)
            {
                string cc = "";
                GeoCell c = Geo.City(m.Lat, m.Lon);
                if (c != null && !string.IsNullOrEmpty(c.Country)) cc = c.Country;
                if (cc.Length == 0)
                {
                    GeoCell c2 = Geo.Country(m.Lat, m.Lon);
                    if (c2 != null && !string.IsNullOrEmpty(c2.Country)) cc = c2.Country;
                }
                if (cc.Length > 0) Bump(cTally, cc);
                if (c != null && !string.IsNullOrEmpty(c.Name) && c.Name != cc) Bump(pTally, ShortName(c.Name));
            }
            List<string> countries = CountryList(cTally);
            t.Country = countries.Count > 0 ? countries[0] : "";
            t.Label = string.Join(", ", countries.ToArray());
            t.Places = PlaceList(pTally);
            if (t.Label.Length == 0)
            {
                t.Label = t.Places.Length > 0 ? t.Places : t.Lat.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ", " + t.Lon.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                t.Places = "";
            }
        }

        /// <summary>
        /// Counts are sorted descending. The first country is always kept. Later ones need
        /// MinCountryFiles, and any past MaxCountries are counted and shown as " +n" on the last
        /// name, so six qualifying countries give five names with the fifth ending " +1".
        /// </summary>
        static List<string> CountryList(Dictionary<string, int> tally)
        {
            List<string> names = new List<string>();
            int leftover = 0;
            foreach (var kv in Sorted(tally))
            {
                if (names.Count > 0 && kv.Value < MinCountryFiles) continue;
                if (names.Count >= MaxCountries) { leftover++; continue; }
                names.Add(kv.Key);
            }
            if (leftover > 0) names[names.Count - 1] += " +" + leftover;
            return names;
        }

        /// <summary>
        /// The first place is always kept even if long. After that, the list stops at the first
        /// count below 2 and stops at NAME_MAX names. A name that would push the text past
        /// MaxPlacesChars is skipped while shorter ones are still tried.
        /// </summary>
        static string PlaceList(Dictionary<string, int> tally)
        {
            string joined = ""; int shown = 0;
            foreach (var kv in Sorted(tally))
            {
                if (shown >= NAME_MAX) break;
                if (shown > 0 && kv.Value < 2) break;
                string next = shown == 0 ? kv.Key : joined + NAME_SEP + kv.Key;
                if (shown > 0 && next.Length > MaxPlacesChars) continue;
                joined = next;
                shown++;
            }
            return joined;
        }

        const int NAME_MAX = 4;
        const string NAME_SEP = ", ";

        /// <summary>
        /// "Springfield (North)" becomes "Springfield". A name starting with " (" is left whole
        /// because cut must be above 0.
        /// </summary>
        static string ShortName(string name)
        {
            int cut = name.IndexOf(" (", StringComparison.Ordinal);
            return cut > 0 ? name.Substring(0, cut) : name;
        }

        static void Bump(Dictionary<string, int> d, string key)
        {
            int c; d.TryGetValue(key, out c);
            d[key] = c + 1;
        }

        /// <summary>
        /// Orders by count descending, then by key ordinally, so the output is the same for any
        /// dictionary order.
        /// </summary>
        static List<KeyValuePair<string, int>> Sorted(Dictionary<string, int> d)
        {
            List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>(d);
            list.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b)
            {
                int cmp = b.Value.CompareTo(a.Value);
                return cmp != 0 ? cmp : string.CompareOrdinal(a.Key, b.Key);
            });
            return list;
        }

        /// <summary>
        /// Haversine distance, where 12742 is twice the mean Earth radius of 6371 km.
        /// </summary>
        public static double Km(double lat1, double lon1, double lat2, double lon2)
        {
            double rad = Math.PI / 180.0;
            double dLat = (lat2 - lat1) * rad, dLon = (lon2 - lon1) * rad;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 12742 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }
    }
}
