using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using TravelGallery;
using Xunit;

namespace TravelGallery.Tests
{
    /// <summary>
    /// The maker's site played by a listener on this computer: download.php?info=1, tiles.php, the tile proxy
    /// /tile/t5site/..., stats.php, and /direct/... as the provider's own address (the built-in list's).
    /// The program is pointed at it as a user does: "site" in a gallery.json beside the exe, read by
    /// TileProxy.SiteBase (tiles, stats) and Updates.Site; TileProxy is started again to take the new site.
    /// </summary>
    public sealed class SiteFixture : IDisposable
    {
        readonly HttpListener _l = new HttpListener();
        public readonly string Url, Dir, ListFile;
        public readonly byte[] ProxyPng = Gallery.Png(8, 8, Color.Orange), DirectPng = Gallery.Png(8, 8, Color.Navy);
        public volatile string Version = "1.0.0";
        public volatile int ProxyCode = 200;
        public volatile string ProxyType = "image/png";
        public readonly List<string> Got = new List<string>();   // "GET /path" or "POST /path body"
        readonly string _exe, _list;

        public SiteFixture()
        {
            Gallery.Start();
            Url = "http://127.0.0.1:" + Gallery.FreePort();
            _l.Prefixes.Add(Url + "/");
            _l.Start();
            new Thread(() => { while (true) { HttpListenerContext c; try { c = _l.GetContext(); } catch { return; } Handle(c); } }) { IsBackground = true }.Start();

            Dir = Path.Combine(Path.GetTempPath(), "t5site-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(Dir, "web", "vendor"));
            File.WriteAllText(Path.Combine(Dir, "web", "vendor", "tiles-default.json"), Providers(Url + "/direct"));
            _exe = Program.ExePath;
            Program.ExePath = Path.Combine(Dir, "TravelGallery.exe");
            Point(Url);
            Directory.CreateDirectory(Cfg.CacheDir);   // as Program.Main makes it
            ListFile = Path.Combine(Cfg.CacheDir, "tiles.json");
            _list = File.Exists(ListFile) ? File.ReadAllText(ListFile) : null;
            RestartTiles(Path.Combine(Dir, "web"));
        }

        public void Dispose()
        {
            Program.ExePath = _exe;
            Updates.Site = Updates.DefaultSite;
            if (_list != null) File.WriteAllText(ListFile, _list); else File.Delete(ListFile);
            RestartTiles(null);   // the list other tests saved, the built-in list, the default site
            _l.Close();
        }

        static string Providers(string url)
        {
            return "{\"providers\":[{\"id\":\"t5site\",\"rev\":\"1\",\"name\":\"T5\",\"nameEn\":\"T5\",\"url\":\"" + url + "/{z}/{x}/{y}.png\"}]}";
        }

        /// <summary>"site" in gallery.json beside the exe, and Updates.Site as Updates.Start sets it.</summary>
        public void Point(string site)
        {
            File.WriteAllText(Path.Combine(Dir, "gallery.json"), "{\"library\":" + JsonWriter.Str(Cfg.Root) + ",\"data\":"
                + JsonWriter.Str(Cfg.AppDir) + ",\"site\":\"" + site + "\"}");
            Updates.Site = site;
        }

        // TileProxy.Start runs once a process; its proxy prefix and built-in list are taken there.
        static void RestartTiles(string webDir)
        {
            Set("_timer", null);
            Set("_tried", DateTime.UtcNow.Ticks);   // its first tick skips the refresh: Refresh() does it here
            string web = Cfg.WebDir;
            Cfg.WebDir = webDir;
            try { TileProxy.Start(); } finally { Cfg.WebDir = web; }
        }

        /// <summary>The list refresh (once a minute at most) run now.</summary>
        public void Refresh()
        {
            // the start's own refresh (of the default site) may still be running
            for (int i = 0; i < 400 && (int)Field("_refreshing").GetValue(null) != 0; i++) Thread.Sleep(50);
            Set("_tried", 0L);
            typeof(TileProxy).GetMethod("TryRefresh", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        static FieldInfo Field(string name) { return typeof(TileProxy).GetField(name, BindingFlags.NonPublic | BindingFlags.Static); }
        static void Set(string field, object v) { Field(field).SetValue(null, v); }

        void Handle(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath, body;
            using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            lock (Got) Got.Add(c.Request.HttpMethod + " " + path + (body.Length > 0 ? " " + body : ""));
            if (path == "/tiles.php") Gallery.Reply(c, 200, "application/json", Encoding.UTF8.GetBytes(Providers(Url + "/tile/t5site")));
            else if (path == "/download.php") Gallery.Reply(c, 200, "application/json", Encoding.UTF8.GetBytes("{\"version\":\"" + Version + "\"}"));
            else if (path == "/stats.php") Gallery.Reply(c, 200, "application/json", Encoding.UTF8.GetBytes("{\"ok\":true}"));
            else if (path.StartsWith("/tile/")) Gallery.Reply(c, ProxyCode, ProxyType, ProxyType == "image/png" ? ProxyPng : Encoding.UTF8.GetBytes("<html>busy</html>"));
            else if (path.StartsWith("/direct/")) Gallery.Reply(c, 200, "image/png", DirectPng);
            else Gallery.Reply(c, 404, "text/plain", new byte[0]);
        }

        public int Count(string request) { lock (Got) return Got.Count(g => g == request); }
        public int Reports { get { lock (Got) return Got.Count(g => g.StartsWith("POST /stats.php ")); } }

        /// <summary>The last report that reached stats.php.</summary>
        public Dictionary<string, object> LastStats()
        {
            lock (Got) return Json.ParseObj(Got.Last(g => g.StartsWith("POST /stats.php ")).Substring(16));
        }
    }

    public class SiteTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture _site;
        public SiteTests(SiteFixture site) { _site = site; }

        // 1. Update check: a newer version is offered (event for the balloon), the same one is "current".
        [Fact]
        public void UpdateCheckOffersNewerVersionAndReportsCurrent()
        {
            var seen = new List<string>();
            Action<string, bool> on = (v, manual) => { lock (seen) seen.Add(v + (manual ? " manual" : "")); };
            Updates.NewVersion += on;
            try
            {
                _site.Version = "v" + AppVersion.Current + ".1";
                Check();
                Assert.Null(Updates.Error);
                Assert.True(Updates.UpdateAvailable);
                Assert.Equal(AppVersion.Current + ".1", Updates.Latest);
                Assert.Equal(new[] { AppVersion.Current + ".1 manual" }, seen);

                _site.Version = AppVersion.Current;
                Check();
                Assert.Null(Updates.Error);
                Assert.False(Updates.UpdateAvailable);
                Assert.Single(seen);
                Assert.True(DateTime.UtcNow - Updates.LastCheck < TimeSpan.FromMinutes(1));
            }
            finally { Updates.NewVersion -= on; }
        }

        // 2. Usage statistics: on, the report carries tile counters, page features and state; off, nothing
        // is sent and what was pending is dropped.
        [Fact]
        public void UsageReportReachesSiteWhenOnAndNothingWhenOff()
        {
            _site.Refresh();
            UsageStats.SetEnabled(true);
            Assert.Equal(200, Tile(3, 5, 1, out _));
            Page("{\"f\":{\"t5site_map\":2},\"s\":{\"t5site_view\":\"map\",\"t5site_dark\":true}}");
            UsageStats.Send(5000);
            Assert.Null(UsageStats.LastError);
            var r = _site.LastStats();
            Assert.Equal(4, Json.GetInt(r, "v", 0));
            var tiles = (object[])Json.Get(Json.GetObj(r, "tiles"), "t5site");
            Assert.True(Convert.ToInt64(tiles[1]) >= 1);                   // fetched from the site
            Assert.Equal(2, Json.GetInt(Json.GetObj(r, "f"), "t5site_map", 0));
            var s = Json.GetObj(r, "s");
            Assert.Equal("map", Json.GetStr(s, "t5site_view", null));
            Assert.True(Json.GetBool(s, "t5site_dark", false));
            Assert.Equal("free", Json.GetStr(s, "prem", null));
            Assert.True(Json.GetNum(s, "photos_geo", -1) >= 2);

            Assert.Equal(200, Tile(3, 6, 1, out _));
            Page("{\"f\":{\"t5site_map\":5}}");
            int sent = _site.Reports;
            UsageStats.SetEnabled(false);
            UsageStats.Send(5000);
            Assert.Equal(200, Tile(3, 7, 1, out _));                       // counted while off: never reported
            Assert.Equal(sent, _site.Reports);
            UsageStats.SetEnabled(true);
            UsageStats.Send(5000);
            r = _site.LastStats();
            Assert.Null(Json.Get(Json.GetObj(r, "tiles"), "t5site"));
            Assert.Null(Json.Get(Json.GetObj(r, "f"), "t5site_map"));
        }

        // 3. Map tiles: list from tiles.php into tiles.json; a tile through the proxy once, then from the
        // cache; the window's counters count both.
        [Fact]
        public void TileListRefreshedAndTileFetchedOnceThenFromCache()
        {
            _site.Refresh();
            Assert.Contains(_site.Url + "/tile/t5site/{z}/{x}/{y}.png", File.ReadAllText(_site.ListFile));
            string text;
            Assert.Equal(200, Gallery.Call("GET", "/api/tiles", null, out text));
            Assert.Contains("\"t5site\"", text);

            TileProxy.Stat before = Stat();
            byte[] body;
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(200, Tile(4, 3, 7, out body));
                Assert.Equal(_site.ProxyPng, body);
            }
            Assert.Equal(1, _site.Count("GET /tile/t5site/4/3/7.png"));
            Assert.Equal(0, _site.Count("GET /direct/4/3/7.png"));
            Assert.True(File.Exists(Path.Combine(Cfg.CacheDir, "tiles", "t5site-1", "4", "3", "7")));
            TileProxy.Stat after = Stat();
            Assert.Equal(new long[] { 2, 1, 1, 0 }, new[] { after.Requests - before.Requests, after.Hits - before.Hits,
                after.Fetches - before.Fetches, after.Failed - before.Failed });
        }

        // A 5xx from the proxy falls back to the provider's own address; a page instead of an image is no tile.
        [Fact]
        public void ProxyErrorFallsBackDirectAndNonImageFails()
        {
            _site.Refresh();
            byte[] body;
            try
            {
                _site.ProxyCode = 503;
                Assert.Equal(200, Tile(5, 1, 1, out body));
                Assert.Equal(_site.DirectPng, body);
                Assert.Equal(1, _site.Count("GET /tile/t5site/5/1/1.png"));
                Assert.Equal(1, _site.Count("GET /direct/5/1/1.png"));

                _site.ProxyCode = 200;
                _site.ProxyType = "text/html";
                TileProxy.Stat before = Stat();
                Assert.Equal(502, Tile(5, 2, 1, out body));
                Assert.Equal(0, _site.Count("GET /direct/5/2/1.png"));      // the proxy answered: not down
                Assert.False(File.Exists(Path.Combine(Cfg.CacheDir, "tiles", "t5site-1", "5", "2", "1")));
                Assert.Equal(1, Stat().Failed - before.Failed);
            }
            finally { _site.ProxyCode = 200; _site.ProxyType = "image/png"; }
        }

        // Site down: the check fails and keeps what it knew, the report waits for the next send, the saved
        // list stays and tiles go straight to the provider.
        [Fact]
        public void SiteDownKeepsStateAndTilesGoDirect()
        {
            _site.Refresh();
            UsageStats.SetEnabled(true);
            string list = File.ReadAllText(_site.ListFile), latest = Updates.Latest;
            _site.Point("http://127.0.0.1:" + Gallery.FreePort());
            try
            {
                Check();
                Assert.NotNull(Updates.Error);
                Assert.Equal(latest, Updates.Latest);

                Page("{\"f\":{\"t5site_down\":1}}");
                UsageStats.Send(3000);
                Assert.NotNull(UsageStats.LastError);

                _site.Refresh();
                Assert.Equal(list, File.ReadAllText(_site.ListFile));
                byte[] body;
                Assert.Equal(200, Tile(6, 2, 3, out body));
                Assert.Equal(_site.DirectPng, body);
                Assert.Equal(0, _site.Count("GET /tile/t5site/6/2/3.png"));
            }
            finally { _site.Point(_site.Url); }
            UsageStats.Send(5000);
            Assert.Null(UsageStats.LastError);
            Assert.Equal(1, Json.GetInt(Json.GetObj(_site.LastStats(), "f"), "t5site_down", 0));
        }

        // ---- helpers

        static void Check()
        {
            Updates.Error = null;
            DateTime last = Updates.LastCheck;
            Updates.CheckAsync(true);
            for (int i = 0; i < 400 && (Updates.Checking || (Updates.LastCheck == last && Updates.Error == null)); i++) Thread.Sleep(50);
        }

        static void Page(string json)
        {
            string text;
            Assert.Equal(200, Gallery.Call("POST", "/api/usage", json, out text));
        }

        static TileProxy.Stat Stat()
        {
            long size, max;
            return TileProxy.Stats(out size, out max).First(s => s.Name == "T5");
        }

        static int Tile(int z, int x, int y, out byte[] body)
        {
            WebHeaderCollection h;
            return Gallery.Http("GET", Gallery.Url.TrimEnd('/') + "/api/tile?p=t5site&z=" + z + "&x=" + x + "&y=" + y, null, null, out body, out h);
        }
    }
}
