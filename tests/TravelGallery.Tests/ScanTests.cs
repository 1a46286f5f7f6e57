using System;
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
            Assert.Equal(41.9, rome.Lat, 3);
            // without WIC (Mono) a PNG stays in the index
            Assert.NotNull(Gallery.Item("home/plain.png"));
        }
    }
}
