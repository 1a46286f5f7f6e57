/*
 * Runs two xUnit tests against the shared gallery that Gallery.Start brings up. The first checks
 * that a scan indexes photos in nested folders with their EXIF time and GPS position. The second
 * writes two index files into Cfg.IndexDir. With Scanner.LoadFromDisk and Scanner.Run it checks
 * that the fresh file's entry gets the thumbnail rebuilt and that the stale file's entry never
 * reaches the index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using TravelGallery;
using Xunit;

namespace TravelGallery.Tests
{
    public class ScanTests
    {
        [Fact]
        public void ScanIndexesPhotosInSubfoldersWithExifDateAndPosition()
        {
            Gallery.Start();
            MediaItem rome = Gallery.Item("2023/Rome/rome1.jpg");
            Assert.NotNull(rome);
            Assert.Equal(new DateTime(2023, 5, 10, 12, 0, 0), rome.Taken);
            Assert.True(rome.HasGeo);
            // The last argument is a precision of 3 decimal places, so the latitude only has to
            // round to 41.900.
            Assert.Equal(41.9, rome.Lat, 3);
            // without WIC (Mono) a PNG stays in the index
            Assert.NotNull(Gallery.Item("home/plain.png"));
        }

        // Another computer's index: its entry for a file changed there (the file synced here keeps that
        // computer's time) replaces this one's and renews the thumbnail; an index older than 14 days is not read.
        [Fact]
        public void OtherComputersFreshIndexRenewsThumbnailAndStaleOneIsIgnored()
        {
            Gallery.Start();
            const string rel = "t-peer/peer.jpg";
            string full = Gallery.Write(rel, Gallery.Jpeg(640, 480, Color.Red, null, null, null, 1));
            string fresh = Path.Combine(Cfg.IndexDir, "t-fresh.tsv"), stale = Path.Combine(Cfg.IndexDir, "t-stale.tsv");
            try
            {
                // Wait for any watcher-started scan to finish before the explicit Run, so the red
                // photo is indexed and its thumbnail cached.
                Gallery.WaitScan();
                Scanner.Run(false);
                MediaItem m = Gallery.Item(rel);
                // Pixel (10,70) of the 200 px thumbnail is red, which gives the baseline that
                // later turns blue.
                using (var b = new Bitmap(new MemoryStream(Thumbs.Get(m, 200)))) Assert.True(b.GetPixel(10, 70).R > 180);

                File.WriteAllBytes(full, Gallery.Jpeg(640, 480, Color.Blue, null, null, null, 1));
                File.SetLastWriteTimeUtc(full, DateTime.UtcNow.AddDays(-1));
                var fi = new FileInfo(full);
                // Size and Mtime are read back from the rewritten file, so this entry matches
                // exactly what is now on disk.
                new MediaIndex { Items = new List<MediaItem> { new MediaItem { Id = m.Id, Rel = rel, Kind = m.Kind,
                    Size = fi.Length, Mtime = fi.LastWriteTimeUtc.Ticks, Width = 640, Height = 480 } } }.Save(fresh);
                new MediaIndex { Items = new List<MediaItem> { new MediaItem { Id = MediaItem.MakeId("t-peer/gone.jpg"), Rel = "t-peer/gone.jpg",
                    Kind = m.Kind, Size = 5000, Mtime = fi.LastWriteTimeUtc.Ticks, Width = 640, Height = 480 } } }.Save(stale);
                // The stale index file's own write time is set 20 days back, and that is what
                // makes it too old.
                File.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-20));

                Scanner.LoadFromDisk();
                Assert.Null(Gallery.Item("t-peer/gone.jpg"));
                // The rescan picks up the fresh entry, so the next Thumbs.Get must return the blue
                // image, not the cached red one.
                Scanner.Run(false);
                using (var b = new Bitmap(new MemoryStream(Thumbs.Get(Gallery.Item(rel), 200)))) Assert.True(b.GetPixel(10, 70).B > 180);
            }
            finally
            {
                File.Delete(fresh);
                File.Delete(stale);
                Directory.Delete(Path.GetDirectoryName(full), true);
                // Rescanning after the deletes drops t-peer from the index so later tests do not
                // see it.
                Scanner.Run(false);
            }
        }
    }
}
