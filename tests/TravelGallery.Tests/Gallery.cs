/*
 * Builds one library with sample photos in a temp folder and boots the program on it the way it
 * starts normally, then gives the tests helpers for HTTP calls, ports, paths and made-up images.
 * Start is guarded by a lock and by Url, so every test calls it first and only the first call does
 * the work. Inside Start the order matters: library files, the tiles list in the cache folder,
 * gallery.json beside a fake exe path and settings.json are written before Boot.Run reads them,
 * and WaitScan then waits for the first scan. Jpeg builds its EXIF block by hand as a
 * little-endian TIFF structure and puts it in an APP1 segment right after the JPEG start marker.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TravelGallery;
using Xunit;

// The program keeps its state in static classes: every test runs in one collection, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TravelGallery.Tests
{
    /// <summary>
    /// A made-up library in a temp folder, started once as the program starts it (Boot.Run):
    /// settings, index, server on a free port of this computer, first scan finished.
    /// </summary>
    public static class Gallery
    {
        /// <summary>
        /// Url stays null until Start has booted the program, and it is what later calls check to
        /// skip the setup.
        /// </summary>
        public static string Root, Data, Url;
        /// <summary>Port of a map provider on this computer: the saved tiles list names it before start (TileProxy reads it).</summary>
        public static int TilePort;
        /// <summary>
        /// Taken by Start so that two callers cannot both build the library.
        /// </summary>
        static readonly object Sync = new object();

        public static void Start()
        {
            lock (Sync)
            {
                if (Url != null) return;
                string dir = Path.Combine(Path.GetTempPath(), "tg-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Root = Path.Combine(dir, "lib");
                Data = Path.Combine(dir, "data");
                // Two Rome photos with a date and a GPS position, the second one portrait with
                // orientation 6, and a PNG without EXIF.
                Write("2023/Rome/rome1.jpg", Jpeg(640, 480, Color.Red, new DateTime(2023, 5, 10, 12, 0, 0), 41.9, 12.5, 1));
                Write("2023/Rome/rome2.jpg", Jpeg(480, 640, Color.Blue, new DateTime(2023, 5, 11, 9, 30, 0), 41.89, 12.49, 6));
                Write("home/plain.png", Png(64, 40, Color.Green));
                // The port is chosen before tiles.json is written because the provider URL in that
                // file contains it.
                TilePort = FreePort();
                string cache = Cfg.CacheRootFor(Root);
                Directory.CreateDirectory(cache);
                // Two providers: "local" on TilePort, and "hidden" on port 1 with "map" set to
                // false.
                File.WriteAllText(Path.Combine(cache, "tiles.json"), "{\"providers\":[{\"id\":\"local\",\"rev\":\"1\",\"name\":\"Lokalny\",\"url\":\"http://127.0.0.1:"
                    + TilePort + "/{z}/{x}/{y}.png\"},{\"id\":\"hidden\",\"url\":\"http://127.0.0.1:1/{z}/{x}/{y}.png\",\"map\":false}]}");
                // the site (a closed port) and place names (off) stay on this computer
                Program.ExePath = Path.Combine(dir, "TravelGallery.exe");
                // The site points at a free port with nothing listening on it, so nothing leaves
                // this computer.
                File.WriteAllText(Path.Combine(dir, "gallery.json"), new JsonWriter().Obj().Prop("library", Root).Prop("data", Data)
                    .Prop("site", "http://127.0.0.1:" + FreePort()).EndObj().ToString());
                Directory.CreateDirectory(Path.Combine(Data, "data"));
                // Place names are off from the start, so the first scan does not begin a run that
                // asks a real server.
                File.WriteAllText(Path.Combine(Data, "data", "settings.json"), "{\"geo\":false}");
                // Tools returns null when ffmpeg or ffprobe is not on PATH, and that null is
                // passed to Boot.Run as it is.
                Url = Boot.Run(Root, Data, null, FreePort(), false, Tools("ffmpeg"), Tools("ffprobe"));
                WaitScan();
            }
        }

        public static void WaitScan()
        {
            // The first pause gives a scan that was just requested time to set IsScanning; then it
            // polls up to 600 times at 50 ms.
            Thread.Sleep(100);
            for (int i = 0; i < 600 && Scanner.IsScanning; i++) Thread.Sleep(50);
        }

        public static MediaItem Item(string rel)
        {
            MediaItem m;
            // Looks the item up in the index by relative path; null means the scan has not indexed
            // it.
            return Scanner.Current.ByRel.TryGetValue(rel, out m) ? m : null;
        }

        public static string Write(string rel, byte[] data)
        {
            // Relative paths are written with '/' and turned into this system's separator here.
            string full = Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, data);
            return full;
        }

        public static string Tools(string name)
        {
            // Searches each PATH folder for an exact file name, with no extension added; an empty
            // PATH or no match gives null.
            foreach (string d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                if (d.Length > 0 && File.Exists(Path.Combine(d, name))) return Path.Combine(d, name);
            return null;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once so the
            // caller can bind that port next.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>An HTTP call to the running server; status and body.</summary>
        public static int Call(string method, string path, string body, out string text)
        {
            byte[] data; WebHeaderCollection h;
            // Url ends with '/' and paths begin with '/', so the trailing one is trimmed to avoid
            // a double slash.
            int code = Http(method, Url.TrimEnd('/') + path, body == null ? null : Encoding.UTF8.GetBytes(body), null, out data, out h);
            text = Encoding.UTF8.GetString(data);
            return code;
        }

        /// <summary>A call to this computer: status, body as sent (no decompression), headers.</summary>
        public static int Http(string method, string url, byte[] body, string ifNoneMatch, out byte[] data, out WebHeaderCollection headers)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = 30000;
            // Without decompression the body is returned as the server sent it, so compressed
            // answers can be checked byte for byte.
            req.AutomaticDecompression = DecompressionMethods.None;
            if (ifNoneMatch != null) req.Headers["If-None-Match"] = ifNoneMatch;
            if (body != null)
            {
                req.ContentType = "application/json";
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            HttpWebResponse res;
            try { res = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { res = (HttpWebResponse)ex.Response; }
            using (res)
            using (var ms = new MemoryStream())
            {
                res.GetResponseStream().CopyTo(ms);
                data = ms.ToArray();
                headers = res.Headers;
                return (int)res.StatusCode;
            }
        }

        /// <summary>The answer of a test's own listener.</summary>
        public static void Reply(HttpListenerContext c, int code, string type, byte[] data)
        {
            // Errors from a client that has gone away are swallowed, so a closed connection cannot
            // end the listener's thread.
            try
            {
                c.Response.StatusCode = code;
                c.Response.ContentType = type;
                c.Response.ContentLength64 = data.Length;
                c.Response.OutputStream.Write(data, 0, data.Length);
                c.Response.Close();
            }
            catch { }
        }

        /// <summary>A PNG of noise in the colour (a plain one would be under the scanner's 1 KB floor).</summary>
        public static byte[] Png(int w, int h, Color c)
        {
            // Seeded with w*h, so the same size always gives the same bytes; each channel is XORed
            // with a value from 0 to 63 and stays within 0 to 255.
            var rnd = new Random(w * h);
            using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            using (var ms = new MemoryStream())
            {
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        bmp.SetPixel(x, y, Color.FromArgb(c.R ^ rnd.Next(64), c.G ^ rnd.Next(64), c.B ^ rnd.Next(64)));
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A JPEG whose left half is the colour and right half white, with an EXIF block:
        /// orientation, DateTimeOriginal and (when lat is given) a GPS position.
        /// </summary>
        public static byte[] Jpeg(int w, int h, Color c, DateTime? taken, double? lat, double? lon, int orientation)
        {
            byte[] jpg;
            using (var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
            using (var g = Graphics.FromImage(bmp))
            using (var ms = new MemoryStream())
            {
                g.Clear(Color.White);
                using (var br = new SolidBrush(c)) g.FillRectangle(br, 0, 0, w / 2, h);
                bmp.Save(ms, ImageFormat.Jpeg);
                jpg = ms.ToArray();
            }
            // IFD0 starts with the orientation: type 3, one value, two bytes, padded to four later
            // by Ifd.
            var ifd0 = new List<Tag> { new Tag(0x0112, 3, 1, BitConverter.GetBytes((ushort)orientation)) };
            var exif = new List<Tag>();
            var gps = new List<Tag>();
            if (taken.HasValue)
                exif.Add(new Tag(0x9003, 2, 20, Encoding.ASCII.GetBytes(taken.Value.ToString("yyyy:MM:dd HH:mm:ss") + "\0")));
            if (lat.HasValue)
            {
                gps.Add(new Tag(0x0001, 2, 2, Encoding.ASCII.GetBytes(lat.Value < 0 ? "S\0" : "N\0")));
                // Type 5 with count 3 matches Dms, which gives three pairs of numerator and
                // denominator, 24 bytes stored after the entries.
                gps.Add(new Tag(0x0002, 5, 3, Dms(Math.Abs(lat.Value))));
                gps.Add(new Tag(0x0003, 2, 2, Encoding.ASCII.GetBytes(lon.Value < 0 ? "W\0" : "E\0")));
                gps.Add(new Tag(0x0004, 5, 3, Dms(Math.Abs(lon.Value))));
            }
            // IFD0 points at the Exif and GPS IFDs, laid out one after another.
            int Size(List<Tag> t) { int n = 2 + t.Count * 12 + 4; foreach (var x in t) if (x.Data.Length > 4) n += x.Data.Length; return n; }
            // The pointer values are empty until the sizes are known; the next lines fill them in.
            ifd0.Add(new Tag(0x8769, 4, 1, new byte[4]));
            if (gps.Count > 0) ifd0.Add(new Tag(0x8825, 4, 1, new byte[4]));
            int oExif = 8 + Size(ifd0);
            // Index 1 is the Exif pointer and index 2 the GPS pointer, because orientation is
            // always the first entry.
            ifd0[1].Data = BitConverter.GetBytes(oExif);
            if (gps.Count > 0) ifd0[2].Data = BitConverter.GetBytes(oExif + Size(exif));
            var tiff = new MemoryStream();
            // The TIFF header: "II" for little-endian, the number 42, and IFD0 at offset 8.
            // BitConverter writes little-endian on the usual platforms, which matches "II".
            tiff.Write(new byte[] { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0 }, 0, 8);
            Ifd(tiff, ifd0); Ifd(tiff, exif); if (gps.Count > 0) Ifd(tiff, gps);
            byte[] t2 = tiff.ToArray();
            var app1 = new MemoryStream();
            // The APP1 length counts its own two bytes, the six bytes of "Exif\0\0" and the TIFF
            // data, but not the marker.
            int len = 2 + 6 + t2.Length;
            app1.Write(new byte[] { 0xFF, 0xE1, (byte)(len >> 8), (byte)len }, 0, 4);
            app1.Write(Encoding.ASCII.GetBytes("Exif\0\0"), 0, 6);
            app1.Write(t2, 0, t2.Length);
            var all = new MemoryStream();
            // APP1 goes in right after the two-byte start marker of the JPEG, before the encoder's
            // own segments.
            all.Write(jpg, 0, 2);
            app1.WriteTo(all);
            all.Write(jpg, 2, jpg.Length - 2);
            return all.ToArray();
        }

        class Tag
        {
            public ushort Id, Type; public int Count; public byte[] Data;
            public Tag(int id, int type, int count, byte[] data) { Id = (ushort)id; Type = (ushort)type; Count = count; Data = data; }
        }

        /// <summary>
        /// Writes one IFD at the stream's position. Offsets count from the start of the stream,
        /// which is the TIFF header, so extra is where this IFD's longer data begins.
        /// </summary>
        static void Ifd(MemoryStream s, List<Tag> tags)
        {
            long start = s.Position;
            int extra = (int)start + 2 + tags.Count * 12 + 4;
            var tail = new MemoryStream();
            s.Write(BitConverter.GetBytes((ushort)tags.Count), 0, 2);
            foreach (Tag t in tags)
            {
                s.Write(BitConverter.GetBytes(t.Id), 0, 2);
                s.Write(BitConverter.GetBytes(t.Type), 0, 2);
                s.Write(BitConverter.GetBytes(t.Count), 0, 4);
                // Values of up to 4 bytes sit in the entry itself, left-aligned and padded with
                // zeros; longer ones get an offset into the tail.
                if (t.Data.Length <= 4) { var v = new byte[4]; Array.Copy(t.Data, v, t.Data.Length); s.Write(v, 0, 4); }
                else { s.Write(BitConverter.GetBytes(extra + (int)tail.Length), 0, 4); tail.Write(t.Data, 0, t.Data.Length); }
            }
            // A next-IFD offset of 0, so each IFD is the last in its own chain; the Exif and GPS
            // IFDs are reached only through the pointers in IFD0.
            s.Write(new byte[4], 0, 4);
            tail.WriteTo(s);
        }

        static byte[] Dms(double v)
        {
            var b = new List<byte>();
            // Splits the absolute value into whole degrees, whole minutes and hundredths of
            // seconds. For 12.5: d = 12, m = 30.0, mi = 30, sec100 = 0, which gives 12/1, 30/1 and
            // 0/100.
            int d = (int)v; double m = (v - d) * 60; int mi = (int)m; int sec100 = (int)Math.Round((m - mi) * 60 * 100);
            foreach (var r in new[] { new[] { d, 1 }, new[] { mi, 1 }, new[] { sec100, 100 } })
            { b.AddRange(BitConverter.GetBytes(r[0])); b.AddRange(BitConverter.GetBytes(r[1])); }
            return b.ToArray();
        }
    }
}
