/*
 * Checks the program's static stores against the files behind them: settings.json, gallery.json
 * beside the exe, user.json, geocache.json, the language texts, library path checks, the
 * data-folder move and the server's start and stop. Every test first calls Gallery.Start, so all
 * of them share one booted program and one library. Each test saves the values it changes and puts
 * them back in finally, because the next test sees the same static fields and files. Tests that
 * replace user.json or geocache.json call WaitGeo first, so a running place-name pass cannot save
 * its own copy over the test's file in the middle of the test.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TravelGallery;
using Xunit;

namespace TravelGallery.Tests
{
    // Settings files, user data, place names, languages, library paths and the server's start/stop.
    public class CoreTests
    {
        // A place-name run started by the first scan saves geocache.json and user.json when it ends.
        static void WaitGeo()
        {
            // Polls 600 times at 50 ms, about 30 seconds at most, then returns even if
            // Geo.IsRunning is still true, so a stuck run slows the test down but does not hang
            // it.
            for (int i = 0; i < 600 && Geo.IsRunning; i++) Thread.Sleep(50);
        }

        [Fact]
        public void SettingsTogglesComeBackFromSettingsFile()
        {
            Gallery.Start();
            // These are the values the rest of the test process expects, so they are captured
            // before anything is changed and restored in finally.
            bool watcher = Server.WantWatcher, videos = Server.WantVideos, geo = Geo.Enabled, usage = UsageStats.Enabled, session = Server.SessionOnlyPort;
            string trash = Trash.Mode;
            try
            {
                // as the window sets them; the statistics toggle saves settings.json itself
                Server.SessionOnlyPort = false;
                // These four must be set before SetEnabled, because that call's save is what
                // writes them into settings.json.
                Server.WantWatcher = false; Server.WantVideos = false; Geo.Enabled = false; Trash.Mode = "windows";
                UsageStats.SetEnabled(false);
                // Opposite values set in memory only: each one can pass the asserts below only if
                // LoadSettings really read it back from the file.
                Server.WantWatcher = true; Server.WantVideos = true; Geo.Enabled = true; Trash.Mode = "kosz"; UsageStats.Enabled = true;
                // Zeroed so the assert below shows LoadSettings filled SettingsPort in from
                // Cfg.Port rather than keeping an earlier value.
                Server.SettingsPort = 0;
                Server.LoadSettings();
                Assert.False(Server.WantWatcher);
                Assert.False(Server.WantVideos);
                Assert.False(Geo.Enabled);
                Assert.Equal("windows", Trash.Mode);
                Assert.False(UsageStats.Enabled);
                Assert.Equal(Cfg.Port, Server.SettingsPort);

                // a broken file changes nothing; an unknown delete mode is the gallery's own trash
                File.WriteAllText(Cfg.SettingsFile, "{\"watcher\":true,");
                Server.LoadSettings();
                Assert.False(Server.WantWatcher);
                // Trash.Mode is "windows" at this point, so the "kosz" result is the fallback for
                // an unknown mode, not a value left over from before.
                File.WriteAllText(Cfg.SettingsFile, "{\"trash\":\"shred\"}");
                Server.LoadSettings();
                Assert.Equal("kosz", Trash.Mode);
            }
            finally
            {
                // SetEnabled runs last, so its save writes the restored toggles to settings.json
                // rather than the test's values.
                Server.WantWatcher = watcher; Server.WantVideos = videos; Geo.Enabled = geo; Trash.Mode = trash;
                Server.SessionOnlyPort = session;
                UsageStats.SetEnabled(usage);
            }
        }

        [Fact]
        public void GalleryJsonBesideExeKeepsFoldersLanguageSiteAndUpdateCheck()
        {
            Gallery.Start();
            // A fresh temp folder named with 8 hex characters of a GUID, so it never collides with
            // Gallery's own folder.
            string dir = Path.Combine(Path.GetTempPath(), "tg-t2core-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            string exe = Program.ExePath;
            bool updates = Updates.Enabled;
            // AppConfig looks for gallery.json beside Program.ExePath, so pointing it here lets
            // the test write that file without touching the shared one.
            Program.ExePath = Path.Combine(dir, "TravelGallery.exe");
            try
            {
                // the portable file wins once it exists, even broken: then there is no config (first run)
                File.WriteAllText(Path.Combine(dir, "gallery.json"), "{\"library\": ");
                Assert.Null(AppConfig.Load());
                // Save writes beside ExePath, the same file the failing Load just read, and
                // replaces the broken text.
                new AppConfig { Library = Cfg.Root, Data = Cfg.AppDir, Lang = "en", Site = "http://127.0.0.1:9/" }.Save();
                Updates.SetEnabled(false);   // the window's update toggle rewrites gallery.json
                AppConfig c = AppConfig.Load();
                Assert.Equal(Cfg.Root, c.Library);
                Assert.Equal(Cfg.AppDir, c.Data);
                Assert.Equal("http://127.0.0.1:9/", c.Site);
                // False here shows SetEnabled(false) rewrote gallery.json while keeping the
                // library, data and site fields from the Save before it.
                Assert.False(c.UpdateCheck);
                Assert.Equal("en", Program.SavedLanguage());

                // without the data folder the config counts as absent
                new AppConfig { Library = Cfg.Root }.Save();
                Assert.Null(AppConfig.Load());
            }
            finally
            {
                Program.ExePath = exe;
                // A plain assignment restores the in-memory toggle only; the gallery.json it would
                // write is in the temp folder, which is deleted next.
                Updates.Enabled = updates;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void UserDataKeepsFavouriteNotePositionFolderAndHomeMerge()
        {
            Gallery.Start();
            // Waits for any place-name run first, since such a run saves user.json when it ends
            // and would overwrite the test's file.
            WaitGeo();
            UserData.Save(true);
            // The file as it stands now; finally writes this text back and reloads it, so later
            // tests get the same user data.
            string before = File.ReadAllText(Cfg.UserFile);
            const string rel = "t-t2core/user.jpg";
            try
            {
                UserItem u = UserData.GetOrAdd(rel);
                // The note holds a quote, a newline and non-ASCII letters, so the round trip also
                // checks how user.json escapes text.
                u.Fav = true; u.Note = "Koloseum \"nocą\"\nłódź"; u.Lat = 41.8902; u.Lon = 12.4922; u.Src = "2023/Rome/rome1.jpg";
                UserData.SetFolder("t-t2core", new FolderPlace { Name = "Rzym", Manual = true, Lat = 41.9, Lon = 12.5 });
                UserData.SetHome(new HomeSetting { Mode = "manual", Lat = 52.23, Lon = 21.01, Radius = 50, Merge = true });
                UserData.Save(false);
                // Clears the home setting in memory, so every home value asserted below has to
                // come back from the file through Load.
                UserData.SetHome(new HomeSetting());
                UserData.Load();
                UserItem back = UserData.Get(rel);
                // NotSame shows Load built new objects from the file rather than keeping the one
                // this test changed.
                Assert.NotSame(u, back);
                Assert.True(back.Fav);
                Assert.Equal(u.Note, back.Note);
                Assert.Equal(41.8902, back.Lat, 6);
                Assert.Equal("2023/Rome/rome1.jpg", back.Src);
                FolderPlace f = UserData.GetFolder("t-t2core");
                Assert.Equal("Rzym", f.Name);
                Assert.True(f.Manual);
                HomeSetting h = UserData.GetHome();
                Assert.Equal("manual", h.Mode);
                Assert.Equal(21.01, h.Lon, 6);
                Assert.Equal(50, h.Radius);
                Assert.True(h.Merge);

                // a broken file leaves what is in memory and is kept aside before a save replaces it
                string broken = "{\"items\":{\"" + rel + "\":{\"fav\":fals";
                File.WriteAllText(Cfg.UserFile, broken);
                UserData.Load();
                // Fav and Merge still true show that the failed Load left the earlier in-memory
                // data as it was.
                Assert.True(UserData.Get(rel).Fav);
                Assert.True(UserData.GetHome().Merge);
                // This save copies the broken text to user.json plus ".uszkodzony" before
                // replacing the file, as the assert after it checks.
                UserData.Save(true);
                Assert.Equal(broken, File.ReadAllText(Cfg.UserFile + ".uszkodzony"));

                // a save that cannot write is made by the next one
                Directory.CreateDirectory(Cfg.UserFile + ".tmp");
                UserData.GetOrAdd(rel).Note = "drugi zapis";
                // MarkDirty gives Save(false) a change to write.
                UserData.MarkDirty();
                UserData.Save(false);
                Directory.Delete(Cfg.UserFile + ".tmp");
                // There is no MarkDirty before this save, so it can write only if the failed save
                // left the data marked as still unsaved.
                UserData.Save(false);
                Assert.Contains("drugi zapis", File.ReadAllText(Cfg.UserFile));
            }
            finally
            {
                if (Directory.Exists(Cfg.UserFile + ".tmp")) Directory.Delete(Cfg.UserFile + ".tmp");
                File.Delete(Cfg.UserFile + ".uszkodzony");
                File.WriteAllText(Cfg.UserFile, before);
                UserData.Load();
            }
        }

        [Fact]
        public void GeocacheNamesAreUsedAndCountedInPlacesTile()
        {
            Gallery.Start();
            WaitGeo();
            // When there is no geocache.json yet, "{}" is kept, so finally leaves an empty cache
            // rather than no file.
            string before = File.Exists(Cfg.GeoFile) ? File.ReadAllText(Cfg.GeoFile) : "{}";
            string ui = L.Ui;
            try
            {
                // One city cell and one country cell, keyed with Geo's own key functions for 41.9,
                // 12.5; Count is 2 because it counts cells, not names.
                File.WriteAllText(Cfg.GeoFile, "{\"cells\":{\"" + Geo.CityKey(41.9, 12.5) + "\":{\"n\":\"Roma\",\"k\":\"Italia\",\"cc\":\"it\"},\""
                                               + Geo.CountryKey(41.9, 12.5) + "\":{\"k\":\"Italia\"}}}");
                Geo.Load();
                Assert.Equal(2, Geo.Count);
                Assert.Equal("Italia, Roma", Geo.BestLabel(41.9, 12.5));
                // This point lies in the same country cell but in a city cell with no entry, so
                // only the country name is given.
                Assert.Equal("Italia", Geo.BestLabel(41.3, 12.9));   // same country cell, town not named
                // A point in neither cell gives null rather than an empty label.
                Assert.Null(Geo.BestLabel(-33.9, 151.2));
                // English is set so the places tile text can be matched; its number 2 is
                // Geo.Count.
                L.Ui = "en";
                Assert.Contains("named areas 2", StatusText.Places());

                // a broken file gives no names rather than an error
                File.WriteAllText(Cfg.GeoFile, "{\"cells\":{\"c:1:1\":");
                Geo.Load();
                // Count drops from 2 to 0, so a broken file also clears the cells that were loaded
                // before it.
                Assert.Equal(0, Geo.Count);
            }
            finally
            {
                File.WriteAllText(Cfg.GeoFile, before);
                Geo.Load();
                L.Ui = ui;
            }
        }

        // Place names from the server that "nominatim" in gallery.json names: a town's cells get "country, town",
        // a sea photo's cells are kept without a name and counted as failures.
        [Fact]
        public void PlaceNamesAskNominatimSettingAndReachGeocacheAndPayload()
        {
            Gallery.Start();
            WaitGeo();
            // A local HTTP listener that answers the way Nominatim's reverse lookup does; its
            // address goes into gallery.json below.
            var nominatim = new HttpListener();
            string url = "http://127.0.0.1:" + Gallery.FreePort();
            nominatim.Prefixes.Add(url + "/");
            nominatim.Start();
            // Serves requests until finally closes the listener; GetContext then throws and the
            // thread ends. IsBackground keeps it from holding the process open.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = nominatim.GetContext(); } catch { return; }
                    // in Nominatim's shape: a town on land, no address at sea (the sea photo is at 30 N)
                    bool land = double.Parse(c.Request.QueryString["lat"], CultureInfo.InvariantCulture) > 35;
                    // Only /reverse answers 200; an error body for a sea point still comes with
                    // status 200, as in the comment above.
                    Gallery.Reply(c, c.Request.Url.AbsolutePath == "/reverse" ? 200 : 404, "application/json", Encoding.UTF8.GetBytes(land
                        ? "{\"address\":{\"city\":\"Roma\",\"country\":\"Italia\"}}" : "{\"error\":\"Unable to geocode\"}"));
                }
            }) { IsBackground = true }.Start();
            // gallery.json, geocache.json, the Nominatim address and Geo.Enabled are saved here
            // and put back in finally.
            string gallery = AppConfig.FilePath, config = File.ReadAllText(gallery), before = File.Exists(Cfg.GeoFile) ? File.ReadAllText(Cfg.GeoFile) : "{}";
            string server = Geo.Nominatim;
            bool geo = Geo.Enabled;
            try
            {
                AppConfig c = AppConfig.Load();
                c.Nominatim = url + "/";
                c.Save();
                // Reading the address back through Load also shows that Save kept the new
                // nominatim field.
                Geo.Nominatim = AppConfig.Load().Nominatim;   // as Boot takes it at start
                MediaItem sea = LibraryRouteTests.Add("t-t2core/sea.jpg", Gallery.Jpeg(640, 480, Color.Aqua, new DateTime(2022, 8, 1, 15, 0, 0), 30.0, -40.0, 1));
                Geo.Enabled = true;
                Geo.StartAsync();
                WaitGeo();

                var cells = Json.GetObj(Json.ParseObj(File.ReadAllText(Cfg.GeoFile)), "cells");
                Assert.Equal("Roma", Json.GetStr(Json.GetObj(cells, Geo.CityKey(41.9, 12.5)), "n", null));
                Assert.Equal("Italia", Json.GetStr(Json.GetObj(cells, Geo.CountryKey(41.9, 12.5)), "k", null));
                Assert.Empty(Json.GetObj(cells, Geo.CityKey(30.0, -40.0)));
                Assert.Empty(Json.GetObj(cells, Geo.CountryKey(30.0, -40.0)));
                // Two failures: the sea photo's city cell and its country cell, each answered with
                // an error body.
                Assert.Equal(2, Geo.Progress.Failures);
                // Those error answers count as failures of single cells; the run as a whole still
                // reports no error.
                Assert.Null(Geo.Progress.Error);
                // rome1 was written at 41.9, 12.5, so the name saved for those cells reaches its
                // item in the payload.
                Assert.Equal("Italia, Roma", Json.GetStr(LibraryRouteTests.InPayload(Gallery.Item("2023/Rome/rome1.jpg").Id), "place", null));
                Assert.Null(Json.Get(LibraryRouteTests.InPayload(sea.Id), "place"));
            }
            finally
            {
                File.WriteAllText(gallery, config);
                Geo.Nominatim = server;
                Geo.Enabled = geo;
                File.WriteAllText(Cfg.GeoFile, before);
                Geo.Load();
                // Closing the listener ends the serving thread above.
                nominatim.Close();
            }
        }

        [Fact]
        public void LanguageSwitchesWindowTextsAndFollowsRequestLang()
        {
            Gallery.Start();
            string ui = L.Ui, text;
            try
            {
                L.Ui = "en";
                Assert.Contains("named areas", StatusText.Places());
                // In English PU picks the singular for 1 and the plural for other counts, and
                // translates the Polish forms it is given.
                Assert.Equal("file", L.PU(1, "plik", "pliki", "plików"));
                Assert.Equal("files", L.PU(3, "plik", "pliki", "plików"));
                L.Ui = "pl";
                Assert.Contains("nazwanych obszarów", StatusText.Places());
                // The Polish forms follow the last digit unless the number ends in 12 to 14: 3 and
                // 22 take "pliki", while 12 and 25 take "plików".
                Assert.Equal("pliki", L.PU(3, "plik", "pliki", "plików"));
                Assert.Equal("plików", L.PU(12, "plik", "pliki", "plików"));
                Assert.Equal("pliki", L.PU(22, "plik", "pliki", "plików"));
                Assert.Equal("plików", L.PU(25, "plik", "pliki", "plików"));

                // ?lang= of a request beats the window's language
                Assert.Equal(404, Gallery.Call("GET", "/api/nope?lang=en", null, out text));
                Assert.Contains("unknown endpoint", text);
                // Without ?lang= the answer is in the window's language, which is Polish at this
                // point.
                Gallery.Call("GET", "/api/nope", null, out text);
                Assert.Contains("nieznany endpoint", text);
            }
            finally { L.Ui = ui; }
        }

        [Fact]
        public void LibraryPathsUseThisSystemsSeparatorAndStayInsideRoot()
        {
            Gallery.Start();
            // The relative path uses '/' and FullPath turns it into a full path with this system's
            // separator; the file exists only if that is done right.
            string rome = Cfg.FullPath("2023/Rome/rome1.jpg");
            Assert.True(File.Exists(rome));
            Assert.True(Cfg.IsInsideRoot(rome));
            // ".." that climbs back into the library still counts as inside the root.
            Assert.True(Cfg.IsInsideRoot(Cfg.FullPath("2023/../home/plain.png")));
            Assert.False(Cfg.IsInsideRoot(Cfg.FullPath("../data/data/settings.json")));
            // A sibling folder whose name starts with the root's name, so a plain text-prefix
            // check would wrongly count it as inside.
            Assert.False(Cfg.IsInsideRoot(Cfg.Root + "2" + Path.DirectorySeparatorChar + "x.jpg"));
            Assert.True(Cfg.IsInsideRoot(Cfg.Root));
            // An empty relative path gives null rather than the root.
            Assert.Null(Cfg.FullPath(""));
        }

        // Moving the data folder by copying: an original that cannot be deleted whole (a file marked
        // immutable, so this needs root) leaves the checked copy in the new folder.
        [Fact]
        public void DataMoveThatCannotDeleteAnOriginalKeepsTheCheckedCopy()
        {
            Gallery.Start();
            string dir = Path.Combine(Path.GetTempPath(), "tg-move-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // held is the file that gets marked immutable below, so the old folder cannot be
            // deleted whole.
            string from = Path.Combine(dir, "old"), to = Path.Combine(dir, "new"), held = Path.Combine(from, "data", "b.tsv");
            Directory.CreateDirectory(Path.Combine(from, "data"));
            File.WriteAllText(Path.Combine(from, "data", "a.json"), "a");
            File.WriteAllText(held, "b");
            // Runs chattr on held and returns its exit code; +i sets the immutable flag and -i
            // clears it.
            int Chattr(string flag) { var p = System.Diagnostics.Process.Start("chattr", flag + " \"" + held + "\""); p.WaitForExit(); return p.ExitCode; }
            // Makes Move take the copying path that this test is about.
            DataMover.ForceCopy = true;
            try
            {
                // Exit code 0 is asserted so the test fails at once when it lacks root, instead of
                // checking a move that could delete everything.
                Assert.Equal(0, Chattr("+i"));
                // Both files must be in the new folder afterwards, even though deleting the old
                // folder could not finish.
                Assert.NotNull(DataMover.Move(from, to, Gallery.Root, Gallery.Root));
                Assert.Equal("a", File.ReadAllText(Path.Combine(to, "data", "a.json")));
                Assert.Equal("b", File.ReadAllText(Path.Combine(to, "data", "b.tsv")));
            }
            finally
            {
                DataMover.ForceCopy = false;
                // The flag is cleared first; Directory.Delete could not remove the immutable file
                // otherwise.
                Chattr("-i");
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ServerStopsStartsServesPageAndSkipsTakenPort()
        {
            Gallery.Start();
            // The current port is kept so finally can start the server on it again.
            int port = new Uri(Gallery.Url).Port;
            string text;
            try
            {
                Server.Stop();
                Assert.False(Server.Running);
                // With the server stopped nothing answers, so the request throws WebException with
                // no response, which Gallery.Http lets through.
                Assert.Throws<WebException>(() => Gallery.Call("GET", "/", null, out text));
                Assert.Equal(Gallery.Url, Server.Start());
                Assert.Equal(200, Gallery.Call("GET", "/", null, out text));
                // The page must name app.js with WebFiles.Stamp in place of the {{v}} marker.
                Assert.Contains("app.js?v=" + WebFiles.Stamp, text);
                Assert.DoesNotContain("{{v}}", text);

                // A port known to be free, then held by a second listener so the server cannot
                // bind it.
                int taken = Gallery.FreePort();
                var other = new TcpListener(IPAddress.Loopback, taken);
                other.Start();
                try
                {
                    Cfg.Port = taken;
                    string url = Server.Start();
                    // Start skips the taken port and binds a higher one, updating Cfg.Port to it.
                    Assert.True(Cfg.Port > taken);
                    Assert.Equal("http://localhost:" + Cfg.Port + "/", url);
                    // StartWarn names the port that was taken.
                    Assert.Contains(taken.ToString(), Server.StartWarn);
                }
                finally { other.Stop(); }
            }
            finally
            {
                Cfg.Port = port;
                // Restarting on the saved port must also clear StartWarn, as the asserts after the
                // try show.
                Server.Start();
            }
            Assert.True(Server.Running);
            Assert.Equal("", Server.StartWarn);
        }
    }
}
