using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TravelGallery
{
    public class Trip
    {
        public DateTime From, To;
        public int Files { get { return Members.Count; } }
        /// <summary>
        /// Counts calendar days inclusive, so a trip from 23:00 to 01:00 the next day is 2 days.
        /// </summary>
        public int Days { get { return (int)Math.Floor((To.Date - From.Date).TotalDays) + 1; } }
        /// <summary>
        /// Number of geotagged files the trip was built from; Files also counts the untagged ones
        /// added later.
        /// </summary>
        public int WithGeo;
        /// <summary>
        /// Plain mean of the geotagged positions, set in Finish.
        /// </summary>
        public double Lat, Lon;
        public string Label = ""; // glowne kraje, wg udzialu plikow (max 5)
        public string Places = ""; // rozpoznane miejscowosci, do 4, od najczestszej
        public string Country = "";
        public string ThumbId = "";
        public List<int> Members = new List<int>();
    }

    public class HomeInfo
    {
        public string Src = "none";    // none | auto | manual | off
        public string Mode = "auto";
        public double Lat = double.NaN, Lon = double.NaN;
        /// <summary>
        /// Kilometres; Detect accepts a setting from 1 to 5000 and otherwise uses HomeRadiusKm.
        /// </summary>
        public double Radius = 100;
        public int Best;               // ile plikow w najczestszym punkcie bazy
        public int Near;               // ile plikow mialo pozycje przy bazie
        public bool Merge;
    }
}
