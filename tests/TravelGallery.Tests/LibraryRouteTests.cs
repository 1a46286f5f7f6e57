/*
 * Tests the server's routes over real HTTP against the shared gallery, each on its own files under
 * t-routes/. Add writes a file and waits for a rescan, then returns the index item, and InPayload
 * reads the whole payload to find one item by id. J checks the status code and parses the JSON
 * answer, while Get and Bytes are for raw bodies, ranges and headers. FromLan builds a separate
 * network namespace, opens the server to the network with a token and runs curl from there, so the
 * token rules can be tested from a second address. Many tests ask with ?lang= and compare the
 * error texts in that language.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using TravelGallery;
using Xunit;

namespace TravelGallery.Tests
{
    /// <summary>
    /// The free jobs of the web gallery through the running server over HTTP.
    /// Own files live under t-routes/ of the shared library.
    /// </summary>
    public class LibraryRouteTests
    {
        /// <summary>
        /// One client is shared by all tests of this class.
        /// </summary>
        static readonly HttpClient Http = new HttpClient();

        // 1. Browse: the payload carries what the gallery shows; thumbnails are JPEGs.
        [Fact]
        public void PayloadHasDatePositionAndSizeAndThumbIsJpeg()
        {
            MediaItem m = Add("t-routes/browse/a.jpg", Photo(Color.Orange, 48.8566, 2.3522));
            var it = InPayload(m.Id);
            Assert.Equal("p", Json.GetStr(it, "k", null));
            // The time comes from the DateTimeOriginal that Photo writes and is shown without a
            // time zone.
            Assert.Equal("2021-03-04T10:20:30", Json.GetStr(it, "t", null));
            Assert.Equal(48.8566, Json.GetNum(it, "lat", 0), 4);
            Assert.Equal(2.3522, Json.GetNum(it, "lon", 0), 4);
            // 640 by 480 is the size Photo always draws.
            Assert.Equal(640, Json.GetInt(it, "w", 0));
            Assert.Equal(480, Json.GetInt(it, "h", 0));
            // a file without a position carries no lat/lon
            Assert.Null(Json.Get(InPayload(Gallery.Item("home/plain.png").Id), "lat"));
            using (var r = Get("/api/thumb?id=" + m.Id + "&s=200"))
            {
                Assert.Equal(200, (int)r.StatusCode);
                Assert.Equal("image/jpeg", r.Content.Headers.ContentType.MediaType);
                // With s=200 the longer side of the 640 by 480 photo is scaled to 200; only that
                // side is checked.
                using (var bmp = new Bitmap(new MemoryStream(Bytes(r))))
                    Assert.Equal(200, Math.Max(bmp.Width, bmp.Height));
            }
            using (var r = Get("/api/thumb?id=nope")) Assert.Equal(404, (int)r.StatusCode);
        }

        // 2. View: the original, byte ranges for seeking, a video, the info panel.
        [Fact]
        public void FileServesOriginalWithRangesAndInfoDescribesIt()
        {
            // The bytes are kept so the served file can be compared with exactly what was written.
            byte[] jpg = Photo(Color.Teal, null, null);
            MediaItem p = Add("t-routes/view/p.jpg", jpg);
            MediaItem v = Add("t-routes/view/clip.mp4", Video());
            // The clip is read back from the library because its bytes come from ffmpeg and are
            // not known before.
            byte[] vid = File.ReadAllBytes(Cfg.FullPath(v.Rel));
            int len = jpg.Length;
            using (var r = Get("/api/file?id=" + p.Id))
            {
                Assert.Equal(200, (int)r.StatusCode);
                Assert.Equal("image/jpeg", r.Content.Headers.ContentType.MediaType);
                Assert.Contains("bytes", r.Headers.AcceptRanges);
                Assert.Equal(jpg, Bytes(r));
            }
            // Range ends are inclusive: 100-199 is 100 bytes.
            using (var r = Get("/api/file?id=" + v.Id, "bytes=100-199"))
            {
                Assert.Equal(206, (int)r.StatusCode);
                Assert.Equal("video/mp4", r.Content.Headers.ContentType.MediaType);
                Assert.Equal("bytes 100-199/" + vid.Length, r.Content.Headers.ContentRange.ToString());
                Assert.Equal(vid.Skip(100).Take(100).ToArray(), Bytes(r));
            }
            // A suffix range: for a file of len bytes it gives bytes len-10 to len-1.
            using (var r = Get("/api/file?id=" + p.Id, "bytes=-10"))   // the last 10 bytes
            {
                Assert.Equal(206, (int)r.StatusCode);
                Assert.Equal("bytes " + (len - 10) + "-" + (len - 1) + "/" + len, r.Content.Headers.ContentRange.ToString());
                Assert.Equal(jpg.Skip(len - 10).ToArray(), Bytes(r));
            }
            using (var r = Get("/api/file?id=" + p.Id, "bytes=" + len + "-"))   // past the end
            {
                Assert.Equal(416, (int)r.StatusCode);
                Assert.Equal("bytes */" + len, r.Content.Headers.ContentRange.ToString());
            }
            var info = J("GET", "/api/info?id=" + v.Id, null, 200);
            Assert.Equal("clip.mp4", Json.GetStr(info, "nazwa", null));
            Assert.True(Json.GetBool(info, "film", false));
            Assert.False(Json.GetBool(info, "brakPliku", true));
            Assert.Equal("nie ma pliku", Error(J("GET", "/api/file?id=nope&lang=pl", null, 404)));
            Assert.Equal("nie ma takiego pliku", Error(J("GET", "/api/info?id=nope&lang=pl", null, 404)));
        }

        // 3. Favourite and note: kept in data/user.json, read back as after a restart, shown in the payload.
        [Fact]
        public void FavouriteAndNoteAreKeptInUserJson()
        {
            MediaItem m = Add("t-routes/fav/f.jpg", Photo(Color.Gold, null, null));
            // An unknown id among the ids does not make the request fail.
            J("POST", "/api/fav", "{\"ids\":[\"" + m.Id + "\",\"nope\"],\"on\":true}", 200);
            J("POST", "/api/note", "{\"id\":\"" + m.Id + "\",\"note\":\"Zachód słońca\"}", 200);
            // user.json keeps items by relative path, not by id.
            var u = Json.GetObj(Json.GetObj(Json.ParseObj(File.ReadAllText(Cfg.UserFile)), "items"), m.Rel);
            Assert.True(Json.GetBool(u, "fav", false));
            Assert.Equal("Zachód słońca", Json.GetStr(u, "note", null));
            UserData.Load();
            // Load followed by InvalidatePayload makes the payload come from the reloaded data, as
            // after a restart.
            Server.InvalidatePayload();
            var it = InPayload(m.Id);
            Assert.True(Json.GetBool(it, "fav", false));
            Assert.Equal("Zachód słońca", Json.GetStr(it, "note", null));
            // a blank note clears it; with the favourite off nothing of the file stays in user.json
            J("POST", "/api/note", "{\"id\":\"" + m.Id + "\",\"note\":\"   \"}", 200);
            J("POST", "/api/fav", "{\"ids\":[\"" + m.Id + "\"],\"on\":false}", 200);
            // With the note blank and the favourite off, the item's whole entry is gone from
            // user.json, not just emptied.
            Assert.Null(Json.GetObj(Json.GetObj(Json.ParseObj(File.ReadAllText(Cfg.UserFile)), "items"), m.Rel));
            it = InPayload(m.Id);
            Assert.False(Json.GetBool(it, "fav", true));
            Assert.Equal("", Json.GetStr(it, "note", null));
            Assert.Equal("nie ma takiego pliku", Error(J("POST", "/api/note?lang=pl", "{\"id\":\"nope\",\"note\":\"x\"}", 404)));
        }

        // 4. Delete to the gallery trash, restore, empty.
        [Fact]
        public void DeleteGoesToTrashRestoreBringsItBackEmptyAsksFirst()
        {
            MediaItem m = Add("t-routes/trash/d.jpg", Photo(Color.Purple, null, null));
            string full = Cfg.FullPath(m.Rel);
            // One real id and one unknown id: the real one is deleted and the unknown one is
            // listed in errors.
            var del = J("POST", "/api/delete?lang=pl", "{\"ids\":[\"" + m.Id + "\",\"nope\"]}", 200);
            Assert.Equal(1, Json.GetInt(del, "deleted", 0));
            Assert.Equal("nope: nie ma w indeksie", Json.GetStr(Json.GetObjList(del, "errors").Single(), "error", null));
            Assert.Null(InPayload(m.Id));
            Assert.False(File.Exists(full));
            // The trash keeps the file's relative path under TrashDir.
            Assert.True(File.Exists(Path.Combine(Cfg.TrashDir, "t-routes", "trash", "d.jpg")));
            var entry = Json.GetObjList(J("GET", "/api/trash", null, 200), "entries").Single(e => Json.GetStr(e, "id", "") == m.Id);
            Assert.Equal(m.Rel, Json.GetStr(entry, "rel", null));
            // JsonWriter.Str adds the quotes and escapes the trash path for the JSON body.
            string restore = "{\"trashRel\":" + JsonWriter.Str(Json.GetStr(entry, "trashRel", null)) + "}";

            J("POST", "/api/trash/restore", restore, 200);
            Gallery.WaitScan();
            Assert.True(File.Exists(full));
            Assert.NotNull(InPayload(m.Id));
            // The same entry a second time no longer exists, so the answer is 400.
            Assert.Equal("nie ma takiego wpisu w koszu", Error(J("POST", "/api/trash/restore?lang=pl", restore, 400)));

            long size = new FileInfo(full).Length;
            J("POST", "/api/delete", "{\"ids\":[\"" + m.Id + "\"]}", 200);
            // Without confirm:true the empty is refused and the file stays in the trash.
            Assert.Equal("brak potwierdzenia", Error(J("POST", "/api/trash/empty?lang=pl", "{}", 400)));
            Assert.True(File.Exists(Path.Combine(Cfg.TrashDir, "t-routes", "trash", "d.jpg")));
            var purged = J("POST", "/api/trash/empty", "{\"confirm\":true}", 200);
            // At least, not exactly: the trash may still hold files that other tests deleted.
            Assert.True(Json.GetInt(purged, "files", 0) >= 1);
            Assert.True(Json.GetNum(purged, "bytes", 0) >= size);
            Assert.False(File.Exists(Path.Combine(Cfg.TrashDir, "t-routes", "trash", "d.jpg")));
            Assert.DoesNotContain(Json.GetObjList(J("GET", "/api/trash", null, 200), "entries"), e => Json.GetStr(e, "id", "") == m.Id);
        }

        // 4. Restore when a new file took the old place: both stay, the restored one gets " (1)".
        [Fact]
        public void RestoreOntoTakenNameKeepsBothFiles()
        {
            byte[] old = Photo(Color.Navy, null, null), fresh = Photo(Color.Lime, null, null);
            MediaItem m = Add("t-routes/clash/c.jpg", old);
            J("POST", "/api/delete", "{\"ids\":[\"" + m.Id + "\"]}", 200);
            string trashRel = Json.GetStr(Json.GetObjList(J("GET", "/api/trash", null, 200), "entries").First(e => Json.GetStr(e, "id", "") == m.Id), "trashRel", null);
            // A new file with the same name takes the deleted file's place before the restore.
            Add("t-routes/clash/c.jpg", fresh);
            J("POST", "/api/trash/restore", "{\"trashRel\":" + JsonWriter.Str(trashRel) + "}", 200);
            Gallery.WaitScan();
            Assert.Equal(fresh, File.ReadAllBytes(Cfg.FullPath("t-routes/clash/c.jpg")));
            // The restored file gets " (1)" before the extension, and the new file keeps the name.
            Assert.Equal(old, File.ReadAllBytes(Cfg.FullPath("t-routes/clash/c (1).jpg")));
            // Ids come from the relative path, so the renamed file is a new item in the index.
            Assert.NotNull(InPayload(MediaItem.MakeId("t-routes/clash/c (1).jpg")));
        }

        // 4. An index entry that points outside the library (next to it, same name prefix) is not deleted.
        [Fact]
        public void DeleteOfFileOutsideLibraryIsRefused()
        {
            Gallery.Start();
            // The root's folder name plus "2": a sibling folder whose name starts with the root's
            // name.
            string rel = "../" + Path.GetFileName(Cfg.Root) + "2/out.jpg";
            string outside = Cfg.FullPath(rel);
            Directory.CreateDirectory(Path.GetDirectoryName(outside));
            File.WriteAllBytes(outside, Photo(Color.Red, null, null));
            // Built by hand and added to the index, since a scan of the library would never find a
            // file outside it.
            var m = new MediaItem { Rel = rel, Id = MediaItem.MakeId(rel), Kind = "p" };
            Scanner.AddItems(new List<MediaItem> { m });
            try
            {
                var del = J("POST", "/api/delete?lang=pl", "{\"ids\":[\"" + m.Id + "\"]}", 200);
                Assert.Equal(0, Json.GetInt(del, "deleted", -1));
                Assert.Equal("sciezka poza folderem glownym", Json.GetStr(Json.GetObjList(del, "errors").Single(), "error", null));
                Assert.True(File.Exists(outside));
            }
            finally { Trash.RemoveFromIndex(new List<string> { m.Id }); }
        }

        // 5. Rescan and full re-index on request.
        [Fact]
        public void ScanOnRequestIndexesNewFile()
        {
            Gallery.Start();
            // Waits for any earlier scan, so the new file is found by the scan this test asks for.
            Gallery.WaitScan();
            Gallery.Write("t-routes/scan/new.jpg", Photo(Color.Brown, null, null));
            J("POST", "/api/scan", "{}", 200);
            Gallery.WaitScan();
            Assert.NotNull(InPayload(MediaItem.MakeId("t-routes/scan/new.jpg")));
            J("POST", "/api/scan", "{\"full\":true}", 200);
            Gallery.WaitScan();
            var scan = Json.GetObj(J("GET", "/api/status", null, 200), "scan");
            Assert.False(Json.GetBool(scan, "running", true));
            Assert.NotNull(InPayload(MediaItem.MakeId("t-routes/scan/new.jpg")));
            // Only POST starts a scan; GET gets 405.
            Assert.Equal("tylko POST", Error(J("GET", "/api/scan?lang=pl", null, 405)));
        }

        // 6. Search by content without Premium: no hits, the status text (the check stays).
        [Fact]
        public void SearchWithoutPremiumAnswersStatusText()
        {
            Gallery.Start();
            // A search term and an empty query get the same answer.
            foreach (string q in new[] { "morze", "" })
            {
                var o = J("GET", "/api/search?lang=pl&level=1&q=" + q, null, 200);
                // The key is there with a null value, which the page can tell apart from an empty
                // list of hits.
                Assert.True(o.ContainsKey("hits") && o["hits"] == null);
                Assert.Equal("funkcja Premium — odblokowuje ją zakup w aplikacji na telefonie", Json.GetStr(o, "text", null));
            }
        }

        // 8. The phone's purchase without a valid signature: refused with its reason, nothing unlocks.
        [Fact]
        public void LicenceWithBadSignatureIsRefusedAndNothingUnlocks()
        {
            Gallery.Start();
            // data is a JSON text carried as a string inside the body, next to a signature that
            // cannot check out.
            string buy = "{\"data\":" + JsonWriter.Str("{\"packageName\":\"x\",\"purchaseToken\":\"t\"}") + ",\"signature\":\"AAAA\",\"device\":\"phone\"}";
            Assert.Equal("invalid Google Play signature", Error(J("POST", "/api/licence?lang=en", buy, 400)));
            Assert.Equal("zly podpis Google Play", Error(J("POST", "/api/licence?lang=pl", buy, 400)));
            Assert.Equal("brak danych zakupu", Error(J("POST", "/api/licence?lang=pl", "{}", 400)));
            // The log line is built the same way the program builds it: the translated reason put
            // into the translated message.
            Assert.Contains(Logger.Snapshot(), l => l.Contains(L.FU("Premium: odrzucony zakup z telefonu - {0}", L.U("zly podpis Google Play"))));
            Assert.False(Json.GetBool(J("GET", "/api/status", null, 200), "premium", true));
            // Revoking a token that never unlocked anything gives ok false, with status 200.
            Assert.False(Json.GetBool(J("POST", "/api/licence/revoke", "{\"token\":\"t\"}", 200), "ok", true));
        }

        // 9. Usage reported by the page is kept for the next report (saved to usage-features.json).
        [Fact]
        public void UsageFromPageIsKept()
        {
            Gallery.Start();
            // The statistics file lives in the user's local application data, not in the gallery's
            // data folder.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TravelGallery", "usage-features.json");
            // Saving first puts the current counts into the file, so before is read from
            // up-to-date data.
            UsageStats.Save();
            long before = File.Exists(file) ? (long)Json.GetNum(Json.GetObj(Json.ParseObj(File.ReadAllText(file)), "f"), "t3routes_view", 0) : 0;
            // a bad key and a zero count are dropped
            J("POST", "/api/usage", "{\"f\":{\"t3routes_view\":3,\"Bad-Key\":1,\"t3routes_zero\":0},\"s\":{\"view\":\"trash\"}}", 200);
            UsageStats.Save();
            var o = Json.ParseObj(File.ReadAllText(file));
            // Counts are added, not replaced: the earlier total plus 3.
            Assert.Equal(before + 3, (long)Json.GetNum(Json.GetObj(o, "f"), "t3routes_view", 0));
            Assert.Null(Json.Get(Json.GetObj(o, "f"), "Bad-Key"));
            Assert.Null(Json.Get(Json.GetObj(o, "f"), "t3routes_zero"));
            Assert.Equal("trash", Json.GetStr(Json.GetObj(o, "s"), "view", null));
        }

        // 10. From another address the page and every route need the token; the phone link sets the cookie.
        [Fact]
        public void FromLanEveryRouteNeedsTokenAndPhoneLinkSetsCookie()
        {
            MediaItem m = Add("t-routes/lan/keep.jpg", Photo(Color.Olive, null, null));
            // One body file for every POST, with ids, confirm and on, so a route that got past the
            // token check would have what it needs to act.
            string body = Path.Combine(Path.GetTempPath(), "t3routes-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(body, "{\"ids\":[\"" + m.Id + "\"],\"confirm\":true,\"on\":true}");
            // A curl cookie file, written by -c and read by -b below.
            string jar = body + ".jar";
            try
            {
                FromLan((curl, tok) =>
                {
                    string gets = "/ /app.js /api/payload /api/status /api/thumb?id=" + m.Id + " /api/file?id=" + m.Id
                        + " /api/info?id=" + m.Id + " /api/trash /api/search?q=x /api/tiles /api/tile /api/refused /api/trips /api/google"
                        + " /api/google/files /api/google/status /api/nope";
                    string posts = "/api/scan /api/fav /api/note /api/delete /api/trash/restore /api/trash/empty /api/licence"
                        + " /api/licence/revoke /api/refused/clear /api/usage /api/home /api/location /api/folder /api/google/upload /api/google/delete";
                    // One curl run for each group; -w prints the status and a space after each
                    // transfer, so the output is the codes in URL order.
                    string codes = curl("-w \"%{http_code} \"" + string.Concat(gets.Split(' ').Select(p => " -o /dev/null \"URL" + p + "\"")))
                        + curl("-w \"%{http_code} \" -H \"Content-Type: application/json\" --data-binary @" + body
                        + string.Concat(posts.Split(' ').Select(p => " -o /dev/null URL" + p)));
                    // 17 GET paths and 15 POST paths give 32 times "403 ". Even /api/nope gets 403
                    // rather than 404, so the token is checked before any route is looked up.
                    Assert.Equal(string.Concat(Enumerable.Repeat("403 ", gets.Split(' ').Length + posts.Split(' ').Length)), codes);
                    Assert.True(File.Exists(Cfg.FullPath(m.Rel)));   // the token-less delete did nothing
                    Assert.Equal("403", curl("-o /dev/null -w %{http_code} \"URL/api/payload?t=wrong\""));
                    Assert.Equal("200", curl("-o /dev/null -w %{http_code} \"URL/api/payload?t=" + tok + "\""));
                    // the phone link: token once in the query, then the cookie is enough
                    Assert.Equal("200", curl("-c " + jar + " -o /dev/null -w %{http_code} \"URL/?t=" + tok + "\""));
                    Assert.Equal("200", curl("-b " + jar + " -o /dev/null -w %{http_code} URL/api/payload"));
                });
            }
            finally { File.Delete(body); File.Delete(jar); }
        }

        // 7. Refused requests: listed by address with the path, then cleared.
        [Fact]
        public void RefusedRequestIsListedAndCleared()
        {
            Gallery.Start();
            string who = null;
            // %{local_ip} is curl's own address inside the namespace, which is the address the
            // server records.
            FromLan((curl, tok) => { who = curl("-o /dev/null -w %{local_ip} URL/api/status"); });
            var ip = Json.GetObjList(J("GET", "/api/refused?lang=pl", null, 200), "ips").Single(a => Json.GetStr(a, "ip", "") == who);
            Assert.Contains("GET /api/status", Json.GetStrList(ip, "paths"));
            Assert.Contains("brak tokenu", Json.GetStrList(ip, "why"));
            J("POST", "/api/refused/clear", "{}", 200);
            // After the clear no address is listed at all, including this one.
            Assert.Empty(Json.GetObjList(J("GET", "/api/refused", null, 200), "ips"));
        }

        // ---------------------------------------------------------------- helpers

        static byte[] Photo(Color c, double? lat, double? lon)
        {
            // Every photo of these tests has the same date, which the browse test matches in the
            // payload.
            return Gallery.Jpeg(640, 480, c, new DateTime(2021, 3, 4, 10, 20, 30), lat, lon, 1);
        }

        // A one-second clip made by ffmpeg.
        static byte[] Video()
        {
            string f = Path.Combine(Path.GetTempPath(), "t3routes-" + Guid.NewGuid().ToString("N") + ".mp4");
            // A one-second 160 by 120 test pattern at 10 frames per second; check=true makes a
            // failed ffmpeg run fail the test.
            Run(Gallery.Tools("ffmpeg"), "-v error -f lavfi -i testsrc=size=160x120:rate=10 -t 1 -pix_fmt yuv420p " + f, true);
            byte[] b = File.ReadAllBytes(f);
            File.Delete(f);
            return b;
        }

        // Writes a file into the library and scans, as the program would find it.
        internal static MediaItem Add(string rel, byte[] data)
        {
            Gallery.Start();
            Gallery.WaitScan();
            Gallery.Write(rel, data);
            // Starts a scan that is not full and waits for it, so the new file is in the index
            // when it is looked up.
            Scanner.StartAsync(false);
            Gallery.WaitScan();
            MediaItem m = Gallery.Item(rel);
            Assert.NotNull(m);
            return m;
        }

        static Dictionary<string, object> J(string method, string path, string body, int status)
        {
            string text;
            int code = Gallery.Call(method, path, body, out text);
            // The failure message carries the method, path, status and body, so a wrong status
            // shows the server's reason.
            Assert.True(code == status, method + " " + path + ": " + code + " " + text);
            return Json.ParseObj(text);
        }

        static string Error(Dictionary<string, object> o) { return Json.GetStr(o, "error", null); }

        internal static Dictionary<string, object> InPayload(string id)
        {
            // Each call fetches the whole payload; null means the id is not in it.
            return Json.GetObjList(J("GET", "/api/payload", null, 200), "items").FirstOrDefault(i => Json.GetStr(i, "id", "") == id);
        }

        static HttpResponseMessage Get(string path, string range = null)
        {
            var r = new HttpRequestMessage(HttpMethod.Get, Gallery.Url.TrimEnd('/') + path);
            // TryAddWithoutValidation sends the Range text exactly as given.
            if (range != null) r.Headers.TryAddWithoutValidation("Range", range);
            return Http.SendAsync(r).Result;
        }

        static byte[] Bytes(HttpResponseMessage r) { return r.Content.ReadAsByteArrayAsync().Result; }

        static string Run(string file, string args, bool check)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // stderr is read in the background while stdout is read here, so a full stderr pipe
            // cannot block the process before stdout ends.
            var err = p.StandardError.ReadToEndAsync();
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.True(!check || p.ExitCode == 0, file + " " + args + ": " + err.Result);
            return o;
        }

        /// <summary>
        /// Runs body with a client on another address: a network namespace of its own joined by a veth
        /// pair (10.200.x.1 here, .2 there), the server open to the network with a token; curl(args)
        /// runs curl in the namespace with URL replaced by the server's address. Needs root, ip, curl.
        /// </summary>
        static void FromLan(Action<Func<string, string>, string> body)
        {
            Gallery.Start();
            Assert.True(Gallery.Tools("ip") != null && Gallery.Tools("curl") != null, "this test needs root, ip (iproute2) and curl");
            string n = Guid.NewGuid().ToString("N").Substring(0, 8), ns = "tg-" + n, va = "tg" + n + "a", vb = "tg" + n + "b";
            // One of 254 subnets; the /30 below holds exactly the two host addresses .1 and .2.
            int x = new Random().Next(1, 255);
            string here = "10.200." + x + ".1", there = "10.200." + x + ".2";
            try
            {
                Run("ip", "netns add " + ns, true);
                Run("ip", "link add " + va + " type veth peer name " + vb, true);
                Run("ip", "link set " + vb + " netns " + ns, true);
                Run("ip", "addr add " + here + "/30 dev " + va, true);
                Run("ip", "link set " + va + " up", true);
                Run("ip", "netns exec " + ns + " ip addr add " + there + "/30 dev " + vb, true);
                Run("ip", "netns exec " + ns + " ip link set " + vb + " up", true);
                Cfg.AllowLan = true;
                // These two settings and a token open the server to the network; the Start that
                // follows must keep the same URL.
                Server.SessionLocalOnly = false;
                Server.EnsureToken();
                Assert.Equal(Gallery.Url, Server.Start());
                string url = "http://" + here + ":" + Cfg.Port;
                // Every "URL" in the curl arguments becomes the server's address on this side of
                // the veth pair.
                body(a => Run("ip", "netns exec " + ns + " curl -s -m 20 " + a.Replace("URL", url), true), Server.Token);
            }
            finally
            {
                // Errors are ignored here, so cleanup still runs after a setup step that failed.
                Run("ip", "link del " + va, false);   // takes its peer along
                Run("ip", "netns del " + ns, false);
                Cfg.AllowLan = false;
                // AllowLan off and a restart close the server to the network again; if Start gives
                // null the old Url is kept.
                Gallery.Url = Server.Start() ?? Gallery.Url;
            }
        }
    }
}
