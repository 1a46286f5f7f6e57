using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using TravelGallery;
using Xunit;

namespace TravelGallery.Tests
{
    // Without WIC (Mono) photos go through the GDI fallback and video posters are ffmpeg's frame.
    public class ThumbTests
    {
        // Rendered now, not taken from the cache the background pre-render may have filled.
        static Bitmap Fresh(MediaItem m, int size)
        {
            File.Delete(Thumbs.CachePath(m.Id, Thumbs.NormalizeSize(size)));
            return new Bitmap(new MemoryStream(Thumbs.Get(m, size)));
        }

        [Fact]
        public void PhotoThumbnailsAreScaledAndTurnedByExifOrientation()
        {
            Gallery.Start();
            // stored 480x640 with orientation 6 (turn right): 200x150, the blue left half on top
            using (Bitmap b = Fresh(Gallery.Item("2023/Rome/rome2.jpg"), 200))
            {
                Assert.Equal(new Size(200, 150), b.Size);
                Color top = b.GetPixel(100, 30), bottom = b.GetPixel(100, 120);
                Assert.True(top.B > 180 && top.R < 80 && top.G < 80, "top " + top);
                Assert.True(bottom.R > 220 && bottom.G > 220 && bottom.B > 220, "bottom " + bottom);
            }
            // a PNG is not enlarged
            using (Bitmap b = Fresh(Gallery.Item("home/plain.png"), 200))
            {
                Assert.Equal(new Size(64, 40), b.Size);
                Color c = b.GetPixel(32, 20);
                Assert.True(c.G > c.R && c.G > c.B, "png " + c);
            }
        }

        // A RAW file with two or more SubIFDs lists their offsets elsewhere; the first one holds the preview.
        [Fact]
        public void RawPreviewIsFoundInTheFirstOfSeveralSubIfds()
        {
            byte[] preview = Gallery.Jpeg(160, 120, Color.Red, null, null, null, 1);
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(new byte[] { (byte)'I', (byte)'I', 42, 0 }); w.Write(8);
            // IFD0 at 8: SubIFDs, two of type IFD, listed at 26
            w.Write((ushort)1); w.Write((ushort)0x014A); w.Write((ushort)13); w.Write(2); w.Write(26); w.Write(0);
            w.Write(34); w.Write(64);
            // 34: the preview's offset (82) and length; 64: the raw image's IFD
            w.Write((ushort)2); w.Write((ushort)0x0201); w.Write((ushort)4); w.Write(1); w.Write(82);
            w.Write((ushort)0x0202); w.Write((ushort)4); w.Write(1); w.Write(preview.Length); w.Write(0);
            w.Write((ushort)1); w.Write((ushort)0x0100); w.Write((ushort)4); w.Write(1); w.Write(6000); w.Write(0);
            w.Write(preview);
            string path = Path.Combine(Path.GetTempPath(), "t15-" + Guid.NewGuid().ToString("N") + ".nef");
            File.WriteAllBytes(path, ms.ToArray());
            try
            {
                ExifInfo ex = ExifReader.Read(path);
                Assert.Equal(82, ex.ThumbOffset);
                Assert.Equal(preview, ExifReader.ExtractEmbeddedThumb(path, ex));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void VideoIsIndexedThroughFfprobeAndGetsFfmpegPoster()
        {
            Gallery.Start();
            Assert.NotNull(Cfg.FfmpegPath);
            const string rel = "t-t2core/clip.mp4";
            string tmp = Path.Combine(Path.GetTempPath(), "t2core-" + Guid.NewGuid().ToString("N") + ".mp4");
            var p = Process.Start(new ProcessStartInfo(Cfg.FfmpegPath,
                "-loglevel error -y -f lavfi -i testsrc=size=320x240:rate=10 -t 4 -pix_fmt yuv420p \"" + tmp + "\"") { UseShellExecute = false });
            Assert.True(p.WaitForExit(60000) && p.ExitCode == 0);
            string full = Path.Combine(Gallery.Root, "t-t2core", "clip.mp4");
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            if (File.Exists(full)) File.Delete(full);
            File.Move(tmp, full);   // whole, so a scan started by the watcher never sees half a file

            MediaItem v = null;
            for (int i = 0; i < 3 && v == null; i++)
            {
                Gallery.WaitScan();
                Scanner.StartAsync(false);
                Gallery.WaitScan();
                v = Gallery.Item(rel);
            }
            Assert.NotNull(v);
            Assert.Equal("v", v.Kind);
            Assert.Equal(4.0, v.Duration, 1);   // ffprobe writes "duration": "4.000000"
            Assert.Equal(320, v.Width);
            Assert.Equal(240, v.Height);
            // the frame keeps its own width under 400 (the grey placeholder would be 400x300)
            using (Bitmap b = Fresh(v, 400)) Assert.Equal(new Size(320, 240), b.Size);
        }

        // A copy hardly smaller than its MP4 original gives way to the original only when that is H.264/AAC.
        [Fact]
        public void VideoCopyOfAnOriginalInAnotherCodecIsKeptByTidy()
        {
            Gallery.Start();
            const string rel = "t-tidy/mpeg4.mp4";
            string copy = Video.PathFor(MediaItem.MakeId(rel)), full = Path.Combine(Gallery.Root, "t-tidy", "mpeg4.mp4");
            string tmp = Path.Combine(Path.GetTempPath(), "t15-" + Guid.NewGuid().ToString("N") + ".mp4");
            var p = Process.Start(new ProcessStartInfo(Cfg.FfmpegPath,
                "-loglevel error -y -f lavfi -i testsrc=size=320x240:rate=10 -t 4 -c:v mpeg4 \"" + tmp + "\"") { UseShellExecute = false });
            Assert.True(p.WaitForExit(60000) && p.ExitCode == 0);
            // the copy is there before the original, so the 720p pass finds the video ready
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(tmp, copy, true);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.Move(tmp, full);
            try
            {
                Gallery.WaitScan();
                Scanner.Run(false);
                MediaItem v = Gallery.Item(rel);
                Assert.True(Video.FitsAsIs(v));
                long freed; int dropped;
                Video.Tidy(new List<MediaItem> { v }, out freed, out dropped);
                Assert.True(Video.Has(v));
                Assert.False(Video.NotNeeded(v));
            }
            finally
            {
                File.Delete(full);
                File.Delete(copy);
                File.Delete(Video.MarkerFor(MediaItem.MakeId(rel)));
                Scanner.Run(false);
            }
        }
    }
}
