/*
 * Builds an in-memory MediaIndex of dated, geotagged photos, with no files behind them, and passes
 * it to Trips.Detect with the Merge setting on or off. The tests check how home is found from the
 * largest group of photos at one place and how journeys away from it are split into trips. They
 * also check that two parts of one journey are joined only when merging is on and no photo at home
 * falls between them.
 */
using System;
using System.Collections.Generic;
using TravelGallery;
using Xunit;

namespace TravelGallery.Tests
{
    public class TripsTests
    {
        /// <summary>
        /// Each journey gets 8 photos 2 hours apart from these starts, so its last photo is at
        /// start plus 14 hours.
        /// </summary>
        static readonly DateTime Rome = new DateTime(2021, 6, 1, 8, 0, 0), Paris = new DateTime(2021, 8, 1, 8, 0, 0),
                                 KrakowA = new DateTime(2021, 9, 1, 8, 0, 0), KrakowB = new DateTime(2021, 9, 4, 8, 0, 0);

        // Home (Warsaw): 20 photos in January. Journeys of 8 photos over 14 hours: Rome, Paris,
        // and Kraków in two parts 2.4 days apart (over GapDays, under MergeMaxDays, a few km apart).
        static MediaIndex Library(params DateTime[] homeExtra)
        {
            var idx = new MediaIndex();
            void Add(DateTime t, double lat, double lon)
            {
                // The running item count in the name keeps every Rel and Id distinct, even for
                // equal times.
                string rel = "trips/" + t.ToString("yyyyMMdd_HHmm") + "_" + idx.Items.Count + ".jpg";
                idx.Items.Add(new MediaItem { Rel = rel, Id = MediaItem.MakeId(rel), Kind = "p", Taken = t, Lat = lat, Lon = lon });
            }
            // 20 home photos at Warsaw, one a day at noon from 2 to 21 January.
            for (int i = 0; i < 20; i++) Add(new DateTime(2021, 1, 2 + i, 12, 0, 0), 52.23, 21.01);
            foreach (DateTime t in homeExtra) Add(t, 52.23, 21.01);
            for (int i = 0; i < 8; i++)
            {
                Add(Rome.AddHours(2 * i), 41.9, 12.5);
                Add(Paris.AddHours(2 * i), 48.86, 2.35);
                Add(KrakowA.AddHours(2 * i), 50.06, 19.94);
                Add(KrakowB.AddHours(2 * i), 50.05, 19.96);
            }
            idx.Rebuild();
            return idx;
        }

        static List<Trip> Detect(MediaIndex idx, bool merge, out HomeInfo home)
        {
            return Trips.Detect(idx, new HomeSetting { Merge = merge }, out home);
        }

        [Fact]
        public void HomeAndJourneysFoundAndPauseAtHomeBridgedOnlyWithMerge()
        {
            Gallery.Start();   // trip covers look for thumbnails in the data folder
            HomeInfo home;
            List<Trip> off = Detect(Library(), false, out home);
            Assert.Equal("auto", home.Src);
            Assert.Equal(52.23, home.Lat, 3);
            Assert.Equal(20, home.Near);
            // Trips come newest first, and without merging the two Kraków parts stay separate.
            Assert.Equal(new[] { KrakowB, KrakowA, Paris, Rome }, off.ConvertAll(t => t.From));
            Assert.All(off, t => Assert.Equal(8, t.Files));

            List<Trip> on = Detect(Library(), true, out home);
            Assert.True(home.Merge);
            Assert.Equal(new[] { KrakowA, Paris, Rome }, on.ConvertAll(t => t.From));
            // 8 + 8 photos from both Kraków parts. The end is KrakowB + 14 h, the 8th photo at i =
            // 7. The trip covers 4 days, 1 to 4 September.
            Assert.Equal(16, on[0].Files);
            Assert.Equal(KrakowB.AddHours(14), on[0].To);
            Assert.Equal(4, on[0].Days);
        }

        [Fact]
        public void PauseWithPhotosAtHomeIsNotBridged()
        {
            Gallery.Start();
            HomeInfo home;
            // A home photo on 3 September, between the two Kraków parts, keeps them apart even
            // with Merge on.
            List<Trip> on = Detect(Library(new DateTime(2021, 9, 3, 12, 0, 0)), true, out home);
            Assert.Equal(new[] { KrakowB, KrakowA, Paris, Rome }, on.ConvertAll(t => t.From));

            // too few photos at one place: no home, no trips
            var idx = Library();
            // Only 10 Warsaw photos, 12 to 21 January, remain, half of what made home "auto"
            // above.
            idx.Items.RemoveRange(0, 10);
            Assert.Empty(Detect(idx, true, out home));
            Assert.Equal("none", home.Src);
        }
    }
}
