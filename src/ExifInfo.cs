/*
 * Holds photo metadata, where NaN coordinates, DateTime.MinValue and a -1 thumbnail offset mark
 * missing values.
 */
using System;
using System.Drawing.Imaging;

namespace TravelGallery
{
    public class ExifInfo
    {
        public DateTime Taken = DateTime.MinValue;
        public double Lat = Double.NaN, Lon = Double.NaN, Alt = Double.NaN;
        public int Orientation = 1;
        public int Width, Height;
        public string Camera;
        public long ThumbOffset = -1;
        public int ThumbLength;
        public bool HasGps { get { return !Double.IsNaN(Lat) && !Double.IsNaN(Lon); } }
        public bool HasDate { get { return Taken > DateTime.MinValue; } }
        /// <summary>
        /// An embedded thumbnail counts only with a positive offset and more than 64 bytes.
        /// </summary>
        public bool HasThumb { get { return ThumbOffset > 0 && ThumbLength > 64; } }
    }
}
