/*
 * Checks the Premium features of the gallery: that their server routes answer 403 with a fixed
 * message while no purchase is active, and what the classes behind them do when called directly.
 * Trips and home detection, saved file and folder positions, visited countries, Google Timeline
 * exports, and map tiles are each tested with items or files built in the test. Google routes are
 * served by a test listener that calls GoogleTimeline the same way, so uploads go over real HTTP.
 * Tests that change user.json copy it first and write it back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using TravelGallery;
using Xunit;

namespace TravelGallery.Tests
{
    /// <summary>
    /// The Premium routes stay shut without a purchase; behind the check the project's own classes
    /// (Trips, UserData, GoogleTimeline, Scanner.ApplyLocations, Countries) are called directly; map tiles through
    /// the running server's free routes. The licence is never touched.
    /// </summary>
    public class PremiumTests
    {
        /// <summary>
        /// The exact error text every locked route must return when asked with lang=pl.
        /// </summary>
        const string PremiumText = "funkcja Premium — odblokowuje ją zakup w aplikacji na telefonie";

        [Fact]
        public void EveryPremiumRouteWithoutPurchaseAnswers403WithThePremiumText()
        {
            // Each test calls Gallery.Start first, since Gallery.Call and the Cfg paths rely on
            // the running server. Licence.Active must be false, or the 403 checks below would not
            // apply.
            Gallery.Start();
            Assert.False(Licence.Active);
            // The first letter of each entry picks the HTTP method (G for GET, P for POST); the
            // rest is the route path.
            string[] routes = { "G/api/trips", "P/api/home", "P/api/location", "P/api/folder", "G/api/google", "G/api/google/files",
                                "G/api/google/status", "P/api/google/upload", "P/api/google/delete" };
            foreach (string r in routes)
            {
                string text;
                bool post = r[0] == 'P';
                // Substring(1) drops the method letter and lang=pl asks for the Polish message.
                // POST routes get an empty JSON object as body, so the 403 does not depend on the
                // body.
                Assert.Equal(403, Gallery.Call(post ? "POST" : "GET", r.Substring(1) + "?lang=pl", post ? "{}" : null, out text));
                Assert.Equal(PremiumText, Json.GetStr(Json.ParseObj(text), "error", null));
            }
        }

        // ---- trips and home

        [Fact]
        public void TripsFoundAroundAManualHomeSavedInUserJson()
        {
            Gallery.Start();
            MediaIndex idx = Index(TripItems());
            // Saves the current user data and keeps a copy of user.json, which the finally block
            // writes back.
            string saved = KeepUserFile();
            try
            {
                // A manual home in Warsaw with a 100 km radius; the five TripItems home photos lie
                // within about 4 km of it.
                UserData.SetHome(new HomeSetting { Mode = "manual", Lat = 52.23, Lon = 21.01, Radius = 100 });
                UserData.Save(true);
                // Clears the home in memory before Load, so the asserts can only pass if the
                // setting was written to and read back from the file.
                UserData.SetHome(new HomeSetting());
                UserData.Load();                        // the home comes back from user.json
                HomeInfo home;
                List<Trip> trips = Trips.Detect(idx, UserData.GetHome(), out home);
                Assert.Equal("manual", home.Src);
                Assert.Equal(52.23, home.Lat, 5);
                // Near counts the photos inside the home radius: all five home photos.
                Assert.Equal(5, home.Near);
                Assert.Equal(2, trips.Count);
                Assert.Equal(new DateTime(2023, 8, 1, 8, 0, 0), trips[0].From);   // newest first: Paris, then Rome
                // Rome spans 8 steps of 6 hours from 10 May 08:00 to 12 May 08:00, which touches
                // three calendar days.
                Assert.Equal(3, trips[1].Days);
                Assert.Equal(9, trips[1].WithGeo);
                Assert.Equal(10, trips[1].Files);                                 // + the dated photo without a position in its folder
                // Members holds positions in idx.Items, so the item is looked up by its path and
                // turned into its index.
                Assert.Contains(idx.Items.IndexOf(idx.ByRel["t-t4prem/rome/nogeo.jpg"]), trips[1].Members);
            }
            finally { RestoreUserFile(saved); }
        }

        /// <summary>
        /// Invalid home settings do not raise errors here; the saved setting or the detected home
        /// falls back to a working value.
        /// </summary>
        [Fact]
        public void HomeSettingsThatCannotWorkFallBack()
        {
            // The checks "zly tryb", "wskaz miejsce domu" and "promien 1-5000 km" sit in Server.Home (private, behind
            // the licence); reachable are the fallbacks of UserData.Load and Trips.Detect for the same bad settings.
            Gallery.Start();
            // The invalid settings are written straight into user.json, so the real file must be
            // kept and restored.
            string saved = KeepUserFile();
            try
            {
                // Mode is manual and a radius is set, but there is no lat or lon, so there is no
                // home point.
                File.WriteAllText(Cfg.UserFile, "{\"home\":{\"mode\":\"manual\",\"radius\":50}}");
                UserData.Load();
                Assert.Equal("auto", UserData.GetHome().Mode);                 // manual without a point
                // The radius is kept even though the mode falls back.
                Assert.Equal(50, UserData.GetHome().Radius);
                File.WriteAllText(Cfg.UserFile, "{\"home\":{\"mode\":\"daleko\"}}");
                UserData.Load();
                Assert.Equal("auto", UserData.GetHome().Mode);                 // unknown mode
            }
            finally { RestoreUserFile(saved); }
            // This part uses no user.json: Trips.Detect takes the HomeSetting directly.
            MediaIndex idx = Index(TripItems());
            HomeInfo home;
            // Lon is not set and Radius 6000 is above 5000. The asserts show both the fallback to
            // auto and the default radius.
            Assert.Empty(Trips.Detect(idx, new HomeSetting { Mode = "manual", Lat = 52.23, Radius = 6000 }, out home));
            Assert.Equal("none", home.Src);                                     // manual without a point is auto: none in 5 home photos
            Assert.Equal(Trips.HomeRadiusKm, home.Radius);                      // radius outside 1-5000 km
            // With mode off there is no home to measure from, so no trips are found.
            Assert.Empty(Trips.Detect(idx, new HomeSetting { Mode = "off" }, out home));
            Assert.Equal("off", home.Src);
        }

        // ---- places

        [Fact]
        public void PositionsOfFilesAndFoldersAreSavedAndAppliedThenCleared()
        {
            // a has its own file position, b sits in a subfolder of a manual folder, and c sits in
            // a folder that only has a hint.
            Gallery.Start();
            MediaItem a = Item("t-t4prem/loc/a.jpg", 50.06, 19.94), b = Item("t-t4prem/loc/sub/b.jpg", double.NaN, 0),
                      c = Item("t-t4prem/hint/c.jpg", double.NaN, 0);
            MediaIndex idx = Index(new List<MediaItem> { a, b, c });
            UserItem u = UserData.GetOrAdd(a.Rel);
            // A user position recorded with source google overrides a's EXIF position.
            u.Lat = 48.8566; u.Lon = 2.3522; u.Src = "google";
            UserData.SetFolder("t-t4prem/loc", new FolderPlace { Manual = true, Lat = 41.9, Lon = 12.5 });
            UserData.SetFolder("t-t4prem/hint", new FolderPlace { Lat = 45, Lon = 9 });        // not manual: only a hint
            // The argument to Save differs from the true used in KeepUserFile; in both cases the
            // following Load reads the saved state back.
            UserData.Save(false);
            UserData.Load();                                                                 // through user.json
            // ApplyLocations sets each item's position and source from the user file, the folder
            // places and the file's own geo data.
            Scanner.ApplyLocations(idx);
            Assert.Equal(48.8566, a.Lat, 4);
            Assert.Equal("google", a.GeoSrc);
            Assert.Equal(41.9, b.Lat, 4);                                                    // from the parent folder
            Assert.Equal("recznie", b.GeoSrc);
            // The hint folder does not give c a position, because only manual folders pass their
            // place on.
            Assert.False(c.HasGeo);

            u = UserData.GetOrAdd(a.Rel);
            // NaN position and a null source empty the user entry; UserData.Get below shows it is
            // then not kept.
            u.Lat = double.NaN; u.Lon = double.NaN; u.Src = null;
            // Folders is a collection of places keyed by folder path; removing keys from it
            // directly needs MarkDirty so the next Save writes the change.
            UserData.Folders.Remove("t-t4prem/loc");
            UserData.Folders.Remove("t-t4prem/hint");
            UserData.MarkDirty();
            UserData.Save(false);
            UserData.Load();
            Scanner.ApplyLocations(idx);
            Assert.Null(UserData.Get(a.Rel));                                                // nothing left to save for it
            Assert.Equal(50.06, a.Lat, 4);                                                   // back to the file's own
            Assert.Equal("exif", a.GeoSrc);
            // Without its parent folder's manual place, b has no position again.
            Assert.False(b.HasGeo);
        }

        [Fact]
        public void VisitedCountriesCountedFromTheWorldBorders()
        {
            Gallery.Start();
            // Two Rome photos, one Paris photo, a point in the open Atlantic and one item without
            // a position.
            MediaIndex idx = Index(new List<MediaItem> {
                Item("t-t4prem/c/rome1.jpg", 41.9, 12.5), Item("t-t4prem/c/rome2.jpg", 41.89, 12.49),
                Item("t-t4prem/c/paris.jpg", 48.8566, 2.3522), Item("t-t4prem/c/atlantic.jpg", 30, -40),
                Item("t-t4prem/c/none.jpg", double.NaN, 0) });
            // The two Rome photos give one country and Paris another; the ocean point and the item
            // without a position add none, so the count is 2.
            Assert.Equal(2, Countries.PlaceCountryCount(idx));
        }

        // ---- Google Timeline

        const string Ios = "[{\"startTime\":\"2024-03-01T10:00:00.000+01:00\",\"endTime\":\"2024-03-01T11:00:00.000+01:00\","
            + "\"visit\":{\"hierarchyLevel\":\"0\",\"topCandidate\":{\"semanticType\":\"Home\",\"placeLocation\":\"geo:52.2297,21.0122\"}}},"
            + "{\"startTime\":\"2024-03-01T11:00:00.000+01:00\",\"endTime\":\"2024-03-01T11:30:00.000+01:00\","
            + "\"activity\":{\"start\":\"geo:52.2297,21.0122\",\"end\":\"geo:52.25,21.0\"}}]";
        /// <summary>
        /// Android-style export: a timelinePath with two points, a top-level visit, and a visit at
        /// hierarchyLevel 1 with the same times.
        /// </summary>
        const string Android = "{\"semanticSegments\":[{\"startTime\":\"2024-03-02T10:00:00.000+01:00\",\"endTime\":\"2024-03-02T12:00:00.000+01:00\","
            + "\"timelinePath\":[{\"point\":\"52.2297°, 21.0122°\",\"time\":\"2024-03-02T10:05:00.000+01:00\"},{\"point\":\"52.24°, 21.03°\",\"time\":\"2024-03-02T10:20:00.000+01:00\"}]},"
            + "{\"startTime\":\"2024-03-02T12:00:00.000+01:00\",\"endTime\":\"2024-03-02T13:00:00.000+01:00\",\"visit\":{\"topCandidate\":{\"placeLocation\":{\"latLng\":\"52.24°, 21.03°\"}}}},"
            + "{\"startTime\":\"2024-03-02T12:00:00.000+01:00\",\"endTime\":\"2024-03-02T13:00:00.000+01:00\",\"visit\":{\"hierarchyLevel\":\"1\",\"topCandidate\":{\"placeLocation\":{\"latLng\":\"52.24°, 21.03°\"}}}}],"
            + "\"userLocationProfile\":{\"frequentPlaces\":[]}}";
        /// <summary>
        /// Takeout Records: positions in E7 (522297000 is 52.2297), time as ISO text or epoch
        /// milliseconds (1709460600000 is 2024-03-03 10:10 UTC), and a third reading with accuracy
        /// 900.
        /// </summary>
        const string Records = "{\"locations\":[{\"latitudeE7\":522297000,\"longitudeE7\":210122000,\"accuracy\":20,\"timestamp\":\"2024-03-03T10:00:00Z\"},"
            + "{\"latitudeE7\":522400000,\"longitudeE7\":210300000,\"accuracy\":20,\"timestampMs\":\"1709460600000\"},"
            + "{\"latitudeE7\":522500000,\"longitudeE7\":210400000,\"accuracy\":900,\"timestamp\":\"2024-03-03T10:20:00Z\"}]}";

        [Fact]
        public void GoogleExportsUploadedListedReplacedDeletedAndRestored()
        {
            Gallery.Start();
            // A Local listener with GoogleRoutes takes each upload; it is closed when the using
            // block ends.
            using (var g = new Local(GoogleRoutes))
            {
                string text;
                Assert.Equal(200, Upload(g, "name=t4prem-ios.json", Ios, out text));
                // A successful upload replies with the name under which the file was stored.
                Assert.Equal("t4prem-ios.json", text);
                // The query is URL-encoded C:\Takeout\t4prem-android.json; only the part after the
                // last backslash is kept.
                Assert.Equal(200, Upload(g, "name=C%3A%5CTakeout%5Ct4prem-android.json", Android, out text));   // a Windows path: only the name
                Assert.Equal("t4prem-android.json", text);
                Assert.Equal(200, Upload(g, "name=t4prem-records.json", Records, out text));
                AssertFile("t4prem-ios.json", "iOS", 4, 1);                 // a visit is two points, plus the activity's ends
                AssertFile("t4prem-android.json", "Android", 4, 1);         // the nested visit (level 1) is not one
                AssertFile("t4prem-records.json", "Takeout Records", 2, 0); // a reading over 200 m accuracy is dropped
                // Points and Visits are totals over all loaded files, and other tests may add
                // files, so only a lower bound is checked.
                Assert.True(GoogleTimeline.Points > 0 && GoogleTimeline.Visits >= 2);

                // With replace, the new content takes the old file's name and the name argument
                // nowy.json is not used.
                Assert.Equal(200, Upload(g, "name=nowy.json&replace=t4prem-ios.json", Records, out text));
                Assert.Equal("t4prem-ios.json", text);
                AssertFile("t4prem-ios.json", "Takeout Records", 2, 0);
                Assert.NotNull(TrashOf("t4prem-ios.json"));                // the replaced one went to the trash

                // Deleting removes the file from FilesJson and records it in the trash log, which
                // the restore below relies on.
                GoogleTimeline.Delete("t4prem-android.json");
                Assert.Null(GFile("t4prem-android.json"));
                TrashEntry e = TrashOf("t4prem-android.json");
                // Restore goes through the running server's trash route with the entry's TrashRel,
                // quoted by JsonWriter.Str.
                Assert.Equal(200, Gallery.Call("POST", "/api/trash/restore", "{\"trashRel\":" + JsonWriter.Str(e.TrashRel) + "}", out text));
                Gallery.WaitScan();
                // The restore does not reload the timeline by itself: the test waits for the scan
                // and then forces a reload before asserting.
                GoogleTimeline.ReloadIfChanged(true);                       // as the 30 s sync tick does
                AssertFile("t4prem-android.json", "Android", 4, 1);
            }
        }

        [Fact]
        public void TrackIsServedGzippedWithETagAnd304()
        {
            Gallery.Start();
            using (var g = new Local(GoogleRoutes))
            {
                string text;
                Assert.Equal(200, Upload(g, "name=t4prem-track.json", Records, out text));
                byte[] body; WebHeaderCollection h;
                // /google goes to GoogleTimeline.Handle, which returns the combined track
                // compressed with gzip.
                Assert.Equal(200, Gallery.Http("GET", g.Url + "google", null, null, out body, out h));
                Assert.Equal("gzip", h["Content-Encoding"]);
                string etag = h["ETag"];
                // The ETag is quoted and starts with g; it must differ from the fixed "g-pusty"
                // tag, since a track has just been uploaded.
                Assert.StartsWith("\"g", etag);
                Assert.NotEqual("\"g-pusty\"", etag);
                string json;
                // The body is decompressed by hand; the meta.points count in it must equal
                // GoogleTimeline.Points.
                using (var z = new StreamReader(new GZipStream(new MemoryStream(body), CompressionMode.Decompress), Encoding.UTF8)) json = z.ReadToEnd();
                Dictionary<string, object> meta = Json.GetObj(Json.ParseObj(json), "meta");
                Assert.Equal(GoogleTimeline.Points, Json.GetInt(meta, "points", -1));
                // Sending the current ETag back gives 304 with the same ETag and an empty body.
                Assert.Equal(304, Gallery.Http("GET", g.Url + "google", null, etag, out body, out h));
                Assert.Equal(etag, h["ETag"]);
                Assert.Empty(body);
                // A tag that does not match gives the full 200 response again.
                Assert.Equal(200, Gallery.Http("GET", g.Url + "google", null, "\"inny\"", out body, out h));
            }
        }

        [Fact]
        public void GoogleUploadAndDeleteRefuseWhatIsNotAnExport()
        {
            Gallery.Start();
            using (var g = new Local(GoogleRoutes))
            {
                string text;
                // Each bad upload must return 400 with its message; GoogleRoutes turns the
                // InvalidOperationException into that reply.
                Assert.Equal(400, Upload(g, "name=trasa.zip", Records, out text));
                Assert.StartsWith("To nie jest plik .json", text);
                Assert.Equal(400, Upload(g, "name=t4prem-empty.json", "", out text));
                Assert.Equal("pusty plik", text);
                Assert.Equal(400, Upload(g, "name=t4prem-bad.json", "hello", out text));
                Assert.StartsWith("to nie wyglada na eksport osi czasu Google", text);
                // Valid JSON in which no Timeline format finds any point or visit.
                Assert.Equal(400, Upload(g, "name=t4prem-none.json", "{\"locations\":[],\"other\":{\"a\":[1,2]}}", out text));
                Assert.Equal("w pliku nie ma zadnych punktow ani miejsc osi czasu Google", text);
                // Replacing a file that does not exist is refused, even though the body is a valid
                // export.
                Assert.Equal(400, Upload(g, "name=a.json&replace=t4prem-gone.json", Records, out text));
                Assert.Equal("nie ma juz pliku t4prem-gone.json - odswiez liste", text);
                // None of the refused uploads may appear in the file list, and no .czesc file may
                // be left in the folder.
                foreach (string n in new[] { "t4prem-bad.json", "t4prem-none.json", "a.json" }) Assert.Null(GFile(n));
                Assert.Empty(Directory.GetFiles(GoogleTimeline.Dir, "*.czesc"));   // no part left behind
            }
            // L.Cur is set so Delete throws its Polish messages on this thread, and reset in
            // finally so other tests are not affected.
            L.Cur = "pl";
            try
            {
                // A name that climbs out of the Google folder is refused before anything is
                // deleted.
                Assert.Equal("zła nazwa pliku", Assert.Throws<InvalidOperationException>(() => GoogleTimeline.Delete("../user.json")).Message);
                Assert.Equal("nie ma juz pliku t4prem-gone.json", Assert.Throws<InvalidOperationException>(() => GoogleTimeline.Delete("t4prem-gone.json")).Message);
            }
            finally { L.Cur = null; }

            // a file in trash/google missing from the trash log is adopted, its name and time read back
            string dir = Path.Combine(Cfg.TrashDir, GoogleTimeline.TrashId);
            // The file is placed in the trash folder for Google files without a trash log entry.
            Directory.CreateDirectory(dir);
            // The name holds the date, the time as HHmmss, a counter in brackets and the file
            // name. AdoptTrash reads the time back to 10:15:00 and the name back to
            // t4prem-lost.json.
            File.WriteAllText(Path.Combine(dir, "2024-01-02 101500 (2) t4prem-lost.json"), Records);
            GoogleTimeline.AdoptTrash();
            TrashEntry e = TrashOf("t4prem-lost.json");
            Assert.Equal(new DateTime(2024, 1, 2, 10, 15, 0), e.When);
        }

        // ---- map tiles (free routes)

        [Fact]
        public void TileListAndATileFetchedOnceThenServedFromCache()
        {
            Gallery.Start();
            // The tile site only runs while the test runs. It listens on Gallery.TilePort, the
            // port where the server looks for the local provider.
            byte[] png = Gallery.Png(16, 16, Color.Orange);
            using (var site = new Local(Gallery.TilePort, c =>
            {
                // Only tile 3/4/2 returns an image; every other path returns an HTML page with
                // status 200.
                bool tile = c.Request.Url.AbsolutePath == "/3/4/2.png";          // any other tile: a page, not an image
                Gallery.Reply(c, 200, tile ? "image/png" : "text/html", tile ? png : Encoding.UTF8.GetBytes("<html></html>"));
            }))
            {
                string text;
                Assert.Equal(200, Gallery.Call("GET", "/api/tiles", null, out text));
                List<Dictionary<string, object>> list = Json.GetObjList(Json.ParseObj(text), "providers");
                // The provider list is a free route, so this works without a purchase.
                Assert.Single(list);                                        // "hidden" (map:false) is left out
                Assert.Equal("local", Json.GetStr(list[0], "id", null));
                Assert.Equal(19, Json.GetInt(list[0], "maxNative", 0));

                string tile = Gallery.Url.TrimEnd('/') + "/api/tile?p=";
                byte[] body; WebHeaderCollection h;
                // The same tile is fetched twice; both replies must carry the same PNG bytes.
                for (int i = 0; i < 2; i++)
                {
                    Assert.Equal(200, Gallery.Http("GET", tile + "local&z=3&x=4&y=2", null, null, out body, out h));
                    Assert.Equal("image/png", h["Content-Type"]);
                    Assert.Equal(png, body);
                }
                // Hits counts requests to the tile site, so 1 shows that the second reply came
                // from the cache.
                Assert.Equal(1, site.Hits);                                 // the second came from the cache
                // The cache file is stored under tiles, then a folder for the provider, then z, x
                // and y.
                Assert.True(File.Exists(Path.Combine(Cfg.CacheDir, "tiles", "local-1", "3", "4", "2")));

                // An unknown provider gives 404.
                Assert.Equal(404, Gallery.Http("GET", tile + "nope&z=3&x=4&y=2", null, null, out body, out h));
                // At zoom 3 there are 8 tiles per row, numbered 0 to 7, so x=8 is out of range and
                // gets 404 without a fetch.
                Assert.Equal(404, Gallery.Http("GET", tile + "local&z=3&x=8&y=2", null, null, out body, out h));
                // Tile 3/5/2 gets an HTML page from the site; the server answers 502 instead of
                // passing the page on.
                Assert.Equal(502, Gallery.Http("GET", tile + "local&z=3&x=5&y=2", null, null, out body, out h));
                Assert.False(File.Exists(Path.Combine(Cfg.CacheDir, "tiles", "local-1", "3", "5", "2")));   // a page is no tile
            }
        }

        // ================================================================ helpers

        static List<MediaItem> TripItems()
        {
            // Five home photos five days apart near Warsaw, then nine Rome photos and nine Paris
            // photos taken six hours apart, with latitudes 0.002 degrees apart.
            var list = new List<MediaItem>();
            for (int i = 0; i < 5; i++) list.Add(Item("t-t4prem/home/h" + i + ".jpg", 52.23 + i * 0.01, 21.01, new DateTime(2023, 3, 1 + i * 5, 12, 0, 0)));
            for (int i = 0; i < 9; i++)
            {
                list.Add(Item("t-t4prem/rome/r" + i + ".jpg", 41.9 + i * 0.002, 12.5, new DateTime(2023, 5, 10, 8, 0, 0).AddHours(6 * i)));
                list.Add(Item("t-t4prem/paris/p" + i + ".jpg", 48.85 + i * 0.002, 2.35, new DateTime(2023, 8, 1, 8, 0, 0).AddHours(6 * i)));
            }
            // A dated photo in the Rome folder with no position, taken during the Rome trip.
            list.Add(Item("t-t4prem/rome/nogeo.jpg", double.NaN, 0, new DateTime(2023, 5, 11, 10, 0, 0)));
            return list;
        }

        /// <summary>
        /// A NaN latitude means no position. Photos without a date get 1 June 2023.
        /// </summary>
        static MediaItem Item(string rel, double lat, double lon, DateTime? taken = null)
        {
            // Id is derived from the path by MediaItem.MakeId, and Kind "p" is used for every test
            // item.
            var m = new MediaItem { Rel = rel, Id = MediaItem.MakeId(rel), Kind = "p", Taken = taken ?? new DateTime(2023, 6, 1) };
            // SetFileGeo stores the position as the file's own, which ApplyLocations reports as
            // the source exif.
            if (!double.IsNaN(lat)) m.SetFileGeo(lat, lon);
            return m;
        }

        static MediaIndex Index(List<MediaItem> items)
        {
            var idx = new MediaIndex { Items = items };
            // Rebuild fills the lookups such as ByRel from Items; tests that look items up by path
            // need it.
            idx.Rebuild();
            return idx;
        }

        // user.json is shared with the other tests: flushed and kept, then put back.
        static string KeepUserFile()
        {
            // Save(true) writes the in-memory state first, so the copy taken matches what is in
            // memory.
            UserData.Save(true);
            return File.ReadAllText(Cfg.UserFile);
        }

        static void RestoreUserFile(string text)
        {
            // Writes the copied text back and reloads it, so memory and file agree again for later
            // tests.
            File.WriteAllText(Cfg.UserFile, text);
            UserData.Load();
        }

        // Stands in for the server's /api/google routes (private, behind the licence): the same calls, on a listener of the test.
        static void GoogleRoutes(HttpListenerContext c)
        {
            L.Cur = "pl";
            // Any path other than /google counts as an upload, which is why Upload posts to
            // /upload.
            if (c.Request.Url.AbsolutePath == "/google") { GoogleTimeline.Handle(c); return; }
            int code = 200; string text;
            // Upload returns the stored name as plain text; an InvalidOperationException becomes a
            // 400 with its message as body.
            try { text = GoogleTimeline.Upload(c.Request); }
            catch (InvalidOperationException e) { code = 400; text = e.Message; }
            Gallery.Reply(c, code, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        static int Upload(Local g, string query, string body, out string text)
        {
            byte[] data; WebHeaderCollection h;
            // Gallery.Http sends the body as UTF-8 bytes; the reply bytes are decoded back into
            // text for the asserts.
            int code = Gallery.Http("POST", g.Url + "upload?" + query, Encoding.UTF8.GetBytes(body), null, out data, out h);
            text = Encoding.UTF8.GetString(data);
            return code;
        }

        static Dictionary<string, object> GFile(string name)
        {
            // Searches the file list from FilesJson by name and returns null when no entry
            // matches.
            foreach (var f in Json.GetObjList(Json.ParseObj(GoogleTimeline.FilesJson()), "files"))
                if (Json.GetStr(f, "name", "") == name) return f;
            return null;
        }

        static void AssertFile(string name, string format, int points, int visits)
        {
            // Fails when the file is missing; -1 as the fallback makes a missing count fail the
            // assert.
            Dictionary<string, object> f = GFile(name);
            Assert.NotNull(f);
            Assert.Equal(format, Json.GetStr(f, "format", null));
            Assert.Equal(points, Json.GetInt(f, "points", -1));
            Assert.Equal(visits, Json.GetInt(f, "visits", -1));
        }

        static TrashEntry TrashOf(string name)
        {
            // Matches only trash entries with the Google trash id whose path ends in /google/ and
            // the file name.
            foreach (TrashEntry e in Trash.Log())
                if (e.Id == GoogleTimeline.TrashId && e.Rel.EndsWith("/google/" + name, StringComparison.Ordinal)) return e;
            return null;
        }

        /// <summary>A listener of the test's own on 127.0.0.1; Hits counts the requests it got.</summary>
        sealed class Local : IDisposable
        {
            /// <summary>
            /// One listener per instance on its own port; Dispose closes it.
            /// </summary>
            readonly HttpListener _l = new HttpListener();
            public readonly string Url;
            /// <summary>
            /// Updated with Interlocked on the listener thread, because the test thread reads it
            /// while requests come in.
            /// </summary>
            public int Hits;

            /// <summary>
            /// Without a port given, the listener takes a free port from Gallery.FreePort.
            /// </summary>
            public Local(Action<HttpListenerContext> handle) : this(Gallery.FreePort(), handle) { }

            public Local(int port, Action<HttpListenerContext> handle)
            {
                Url = "http://127.0.0.1:" + port + "/";
                _l.Prefixes.Add(Url);
                _l.Start();
                new Thread(() =>
                {
                    while (true)
                    {
                        HttpListenerContext c;
                        // Once Dispose closes the listener, GetContext throws and the background
                        // thread ends.
                        try { c = _l.GetContext(); } catch { return; }
                        Interlocked.Increment(ref Hits);
                        // A handler that throws gets a 500 and the connection is closed, so the
                        // client is not left waiting; errors while doing so are ignored.
                        try { handle(c); } catch { try { c.Response.StatusCode = 500; c.Response.Close(); } catch { } }
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose() { _l.Close(); }
        }
    }
}
