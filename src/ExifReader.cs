/*
 * Reads capture date, orientation, camera name, pixel size, GPS position and the location of an
 * embedded JPEG preview from JPEG and TIFF-structured files by parsing their bytes directly, and
 * also builds a labelled list of all tags for display. Read checks the first two bytes. JPEG files
 * are walked segment by segment until an APP1 Exif payload, whose TIFF body goes to ParseTiff,
 * while TIFF files are loaded up to MaxTiffBuffer bytes and parsed from offset zero. ParseTiff
 * visits IFD0, then the Exif and GPS sub-IFDs that IFD0 pointed to, then IFD1, and ParseIfd writes
 * into one shared ExifInfo, so the order of these calls decides which date and size win. Dump,
 * DumpTiff and DumpIfd repeat the same walk but turn each entry into a text row, and JpegSize is a
 * lighter walk that stops at the first frame header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TravelGallery
{
    /// <summary>
    /// Minimal EXIF reader, enough for: capture time, orientation, camera, dimensions and the
    /// GPS position. No ExifTool, no external binaries.
    /// Handles JPEG (APP1 marker) and TIFF based files (plain TIFF and TIFF based RAW variants).
    /// </summary>
    public static class ExifReader
    {
        /// <summary>
        /// Upper bound of 1 MiB on how many bytes of a TIFF-structured file, and of a dumped APP1
        /// payload, are loaded. Tags or previews whose offsets point past this buffer read as 0 or
        /// null rather than throwing.
        /// </summary>
        internal const int MaxTiffBuffer = 1048576;

        /// <summary>
        /// Always returns an ExifInfo. Unreadable, too short or unrecognised files give the freshly
        /// constructed object, and a failure part-way keeps whatever fields were already filled,
        /// because the catch below swallows every exception.
        /// </summary>
        public static ExifInfo Read(string path)
        {
            var info = new ExifInfo();
            try
            {
                // FileShare.ReadWrite lets the file be read while another process holds it open
                // for writing; SequentialScan suits the forward-only segment walk.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan))
                {
                    // FF D8 is the JPEG start-of-image marker; "II" (49 49) or "MM" (4D 4D) is the
                    // TIFF byte-order mark. The stream is left just after these two bytes, which
                    // ReadJpeg relies on.
                    int b0 = fs.ReadByte(), b1 = fs.ReadByte();
                    if (b0 < 0 || b1 < 0) return info;
                    if (b0 == 0xFF && b1 == 0xD8) { ReadJpeg(fs, info); }
                    else if ((b0 == 0x49 && b1 == 0x49) || (b0 == 0x4D && b1 == 0x4D)) { ReadTiffFile(fs, info); }
                }
            }
            catch { }
            return info;
        }

        // ---- JPEG: walk segments until APP1/Exif, then parse the embedded TIFF body
        private static void ReadJpeg(FileStream fs, ExifInfo info)
        {
            var buf = new byte[4];
            long guard = 0;
            // The guard counts loop passes, and each pass consumes at least one byte, so the walk
            // gives up after 4096 passes. Stray non-FF bytes skipped one by one also use up
            // passes.
            while (guard++ < 4096)
            {
                int b = fs.ReadByte();
                if (b < 0) return;
                if (b != 0xFF) continue;
                // Extra FF bytes are fill allowed before a marker code, so they are consumed until
                // the real marker byte, or -1 at end of stream, appears.
                int m = fs.ReadByte();
                while (m == 0xFF) m = fs.ReadByte();
                if (m < 0) return;
                if (m == 0xD8 || m == 0x01) continue; // SOI / TEM have no length
                if (m >= 0xD0 && m <= 0xD7) continue;        // RST markers have no length
                // Stops at end-of-image or start-of-scan, because entropy-coded image data follows
                // SOS and has no segment structure to walk.
                if (m == 0xD9 || m == 0xDA) return;          // EOI / start of scan
                if (fs.Read(buf, 0, 2) != 2) return;
                // The big-endian length counts its own two bytes, so the payload is two shorter: a
                // length of 00 11 (17) means 15 payload bytes starting at segpos.
                int seglen = (buf[0] << 8) | buf[1];
                if (seglen < 2) return;
                long segpos = fs.Position;
                int paylen = seglen - 2;
                // An APP1 (E1) payload that starts with "Exif" and a NUL is followed by one
                // padding byte. The TIFF header therefore sits at payload index 6, which is file
                // offset segpos + 6.
                if (m == 0xE1 && paylen > 8)
                {
                    // The whole payload is read into a zero-filled array. After a short read the
                    // missing tail stays zero, so directories reaching into it come out empty.
                    byte[] payload = new byte[paylen];
                    int got = ReadFull(fs, payload, 0, paylen);
                    if (got >= 8 && payload[0] == (byte)'E' && payload[1] == (byte)'x'
                        && payload[2] == (byte)'i' && payload[3] == (byte)'f' && payload[4] == 0)
                    {
                        // segpos + 6 becomes fileBase, which later turns thumbnail offsets into
                        // file positions. If FF E1 starts at file offset 2, segpos is 6 and the
                        // TIFF header is at file offset 12.
                        ParseTiff(payload, 6, segpos + 6, info);
                    }
                }
                else if (IsSof(m) && paylen >= 5)
                {
                    // Dimensions from the frame header
                    byte[] sof = new byte[5];
                    // A frame header payload is the sample precision byte, then height and width
                    // as big-endian 16-bit values: 08 01 E0 02 80 gives height 480 and width 640.
                    // These values overwrite sizes already taken from EXIF tags.
                    if (ReadFull(fs, sof, 0, 5) == 5)
                    {
                        int height = (sof[1] << 8) | sof[2];
                        int width = (sof[3] << 8) | sof[4];
                        if (width > 0 && height > 0) { info.Width = width; info.Height = height; }
                    }
                }
                // Seeks to the next segment from the saved payload start, so skipped, partly read
                // and fully read segments all land on the next marker.
                fs.Position = segpos + paylen;
            }
        }

        /// <summary>
        /// C0 to CF are the start-of-frame markers except C4 (Huffman tables), C8 (reserved) and CC
        /// (arithmetic coding conditioning), which share the range but carry no frame header.
        /// </summary>
        internal static bool IsSof(int marker)
        {
            if (marker < 0xC0 || marker > 0xCF) return false;
            return marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. Returns the number actually
        /// read, which is below count only at end of stream; callers compare it with what they
        /// need.
        /// </summary>
        internal static int ReadFull(Stream s, byte[] buf, int off, int count)
        {
            int total = 0;
            while (total < count)
            {
                int r = s.Read(buf, off + total, count - total);
                if (r <= 0) break;
                total += r;
            }
            return total;
        }

        /// <summary>
        /// The TIFF header is at file offset 0, so tiffBase and fileBase are both 0 and thumbnail
        /// offsets are already file positions. A 25 MB file yields only a 1,048,576-byte buffer,
        /// and the int cast is safe because of that cap.
        /// </summary>
        private static void ReadTiffFile(FileStream fs, ExifInfo info)
        {
            // Rewinds past the two byte-order bytes that Read consumed, since ParseTiff needs the
            // buffer to start at the header.
            fs.Position = 0;
            int take = (int)Math.Min(fs.Length, MaxTiffBuffer);
            var buf = new byte[take];
            ReadFull(fs, buf, 0, take);
            ParseTiff(buf, 0, 0, info);
        }

        // ---- TIFF body parsing
        private static void ParseTiff(byte[] buf, int tiffBase, long fileBase, ExifInfo info)
        {
            // The full 8-byte header must fit at tiffBase: byte order (2 bytes), magic (2) and the
            // IFD0 offset (4).
            if (tiffBase + 8 > buf.Length) return;
            bool le;
            if (buf[tiffBase] == 0x49 && buf[tiffBase + 1] == 0x49) le = true;
            else if (buf[tiffBase] == 0x4D && buf[tiffBase + 1] == 0x4D) le = false;
            else return;
            int magic = U16(buf, tiffBase + 2, le);
            // 42 = classic TIFF, 20306 / 21330 = RAW variants
            if (magic != 42 && magic != 0x4F52 && magic != 0x5352) return;
            // The IFD0 offset is relative to tiffBase. A value of 0, which is also what an
            // out-of-range read returns, means there is no directory.
            long ifd0 = U32(buf, tiffBase + 4, le);
            if (ifd0 <= 0) return;
            // ParseIfd reports the Exif and GPS sub-IFD offsets and the next-IFD (IFD1) pointer
            // back through these refs. Only the IFD0 call fills them; the later calls pass
            // throwaway locals.
            long exifIfd = 0, gpsIfd = 0, ifdOff = 0;
            ParseIfd(buf, tiffBase, fileBase, le, ifd0, info, 0, ref exifIfd, ref gpsIfd, ref ifdOff);
            // The Exif sub-IFD is parsed after IFD0, so its DateTimeOriginal and pixel dimensions
            // replace what IFD0 set.
            if (exifIfd > 0) { long a = 0, b = 0, c = 0; ParseIfd(buf, tiffBase, fileBase, le, exifIfd, info, 1, ref a, ref b, ref c); }
            if (gpsIfd > 0) { long a = 0, b = 0, c = 0; ParseIfd(buf, tiffBase, fileBase, le, gpsIfd, info, 2, ref a, ref b, ref c); }
            // IFD1 thumbnail chain, only if IFD0 had none
            if (ifdOff > 0 && !info.HasThumb) { long a = 0, b = 0, c = 0; ParseIfd(buf, tiffBase, fileBase, le, ifdOff, info, 3, ref a, ref b, ref c); }
        }

        // kind: 0 = IFD0/chain, 1 = Exif sub IFD, 2 = GPS sub IFD, 3 = IFD1 (thumbnail only), 4 = SubIFD (thumbnail only)
        private static void ParseIfd(byte[] buf, int tiffBase, long fileBase, bool le, long ifdOffset,
                                     ExifInfo info, int kind, ref long exifIfd, ref long gpsIfd, ref long nextIfd)
        {
            // Absolute position of the directory in buf. The layout is a 2-byte entry count, then
            // 12-byte entries, then a 4-byte next-IFD offset.
            int p = (int)(tiffBase + ifdOffset);
            if (p < 0 || p + 2 > buf.Length) return;
            int count = U16(buf, p, le);
            // An entry count of zero or above 4096 is taken as garbage, and the directory is
            // ignored.
            if (count <= 0 || count > 4096) return;
            int entries = p + 2;
            // If the declared entries plus the trailing pointer do not fit, count is cut to what
            // fits. With a 100-byte buffer and entries starting at 10, a count of 10 needs 134
            // bytes and becomes (100 - 10 - 4) / 12 = 7.
            if (entries + count * 12 + 4 > buf.Length) {
                count = (buf.Length - entries - 4) / 12;
                if (count < 0) count = 0;
            }
            // Thumbnail candidate for this one directory, where -1 and 0 mean not seen. It is
            // copied into info after the loop only if it beats the preview stored there.
            long thumbOffset = -1;
            int thumbLength = 0;
            string make = null, model = null;
            // GPS refs live as separate entries and must be read before the coords
            string latRef = null, lonRef = null;
            // NaN marks a coordinate that was not found. A position is stored only when both
            // latitude and longitude were read.
            double gpsLat = double.NaN, gpsLon = double.NaN;
            long subIfd = 0;
            bool altBelow = false;
            for (int i = 0; i < count; i++)
            {
                // Each entry has a tag (2 bytes), a type (2), a count (4) and a 4-byte field. That
                // field holds the value when it fits and otherwise an offset to it, which is why
                // the readers get voff rather than a value.
                int e = entries + i * 12;
                if (e + 12 > buf.Length) break;
                int tag = U16(buf, e, le);
                int type = U16(buf, e + 2, le);
                long cnt = U32(buf, e + 4, le);
                int voff = e + 8;

                if (kind == 0)
                {
                    switch (tag)
                    {
                        case 0x010F: make = ReadAscii(buf, tiffBase, le, type, cnt, voff); break;   // Make
                        case 0x0110: model = ReadAscii(buf, tiffBase, le, type, cnt, voff); break;  // Model
                        // Orientation values outside 1 to 8 fall back to 1 through
                        // ClampOrientation, including the 0 that an unreadable entry gives.
                        case 0x0112: info.Orientation = ClampOrientation((int)ReadNum(buf, tiffBase, le, type, cnt, voff, 0)); break; // Orientation
                        // Both tags are checked against info.HasDate at the moment each one is
                        // read. A DateTimeOriginal found later in the Exif sub-IFD replaces this
                        // value unconditionally.
                        case 0x0132: // DateTime
                        case 0x9003: // DateTimeOriginal
                            if (!info.HasDate) info.Taken = ParseExifDate(ReadAscii(buf, tiffBase, le, type, cnt, voff));
                            break;
                        // Only the offsets are stored here; ParseTiff parses the sub-IFDs after
                        // this directory is finished.
                        case 0x8769: exifIfd = ReadOffset(buf, tiffBase, le, type, cnt, voff); break;
                        case 0x8825: gpsIfd = ReadOffset(buf, tiffBase, le, type, cnt, voff); break; // GPSInfo
                        // Tag 0x014A holds the SubIFDs offset, kept in subIfd;
                        // it is followed as kind 4 at the end of this method,
                        // only for IFD0, so previews in SubIFDs compete with IFD1 for the largest
                        // thumbnail. With two or more SubIFDs the field points at their offset
                        // list, and the first of them is taken.
                        case 0x014A: subIfd = U32(buf, ValuePos(buf, tiffBase, le, type, cnt, voff), le); break; // SubIFDs (RAW previews)
                        // The offset is relative to the TIFF header and becomes a file position
                        // only when it is committed after the loop.
                        case 0x0201: thumbOffset = ReadOffset(buf, tiffBase, le, type, cnt, voff); break;      // ThumbnailOffset
                        case 0x0202: thumbLength = (int)ReadNum(buf, tiffBase, le, type, cnt, voff, 0); break; // ThumbnailLength
                        // ImageWidth and ImageLength only fill a size that is still zero, so a
                        // size already set is kept.
                        case 0x0100: if (info.Width == 0) info.Width = (int)ReadNum(buf, tiffBase, le, type, cnt, voff, 0); break;  // ImageWidth
                        case 0x0101: if (info.Height == 0) info.Height = (int)ReadNum(buf, tiffBase, le, type, cnt, voff, 0); break; // ImageLength
                    }
                }
                else if (kind == 1)
                {
                    switch (tag)
                    {
                        // DateTimeOriginal here always replaces the date, while DateTimeDigitized
                        // only fills a missing one.
                        case 0x9003: info.Taken = ParseExifDate(ReadAscii(buf, tiffBase, le, type, cnt, voff)); break; // DateTimeOriginal
                        case 0x9004: if (!info.HasDate) info.Taken = ParseExifDate(ReadAscii(buf, tiffBase, le, type, cnt, voff)); break; // DateTimeDigitized
                        // The current Width and Height are passed as the default, so an unreadable
                        // value keeps the earlier size instead of zeroing it.
                        case 0xA002: info.Width = (int)ReadNum(buf, tiffBase, le, type, cnt, voff, info.Width); break;  // PixelXDimension
                        case 0xA003: info.Height = (int)ReadNum(buf, tiffBase, le, type, cnt, voff, info.Height); break; // PixelYDimension
                        case 0x8825: gpsIfd = ReadOffset(buf, tiffBase, le, type, cnt, voff); break; // GPSInfo
                    }
                }
                else if (kind == 2)
                {
                    switch (tag)
                    {
                        // The ref entries are ASCII letters and are only stored here. They are
                        // applied after the loop, so their order relative to the coordinate
                        // entries does not matter.
                        case 0x0001: latRef = ReadAscii(buf, tiffBase, le, type, cnt, voff); break;
                        case 0x0002: gpsLat = ReadDms(buf, tiffBase, le, type, cnt, voff); break;
                        case 0x0003: lonRef = ReadAscii(buf, tiffBase, le, type, cnt, voff); break;
                        case 0x0004: gpsLon = ReadDms(buf, tiffBase, le, type, cnt, voff); break;
                        // A reference of 1 sets altBelow, and the sign is applied after the loop
                        // once the altitude is known.
                        case 0x0005: altBelow = ReadNum(buf, tiffBase, le, type, cnt, voff, 0) == 1; break; // GPSAltitudeRef
                        // The altitude is the first rational of the entry; a type other than
                        // rational gives NaN.
                        case 0x0006: info.Alt = ReadRational(buf, tiffBase, le, type, cnt, voff, 0); break; // GPSAltitude
                    }
                }
                else // kind 3 / 4: thumbnail tags only
                {
                    // IFD1 and SubIFD directories contribute only the thumbnail offset and length.
                    if (tag == 0x0201) thumbOffset = ReadOffset(buf, tiffBase, le, type, cnt, voff);
                    else if (tag == 0x0202) thumbLength = (int)ReadNum(buf, tiffBase, le, type, cnt, voff, 0);
                }
            }

            if (kind == 0)
            {
                // read the next IFD pointer (IFD1) right after this IFD
                int nextPtr = entries + count * 12;
                // Only IFD0 reports its next-IFD pointer. It is read right after the entries,
                // using the count as possibly reduced above.
                if (nextPtr + 4 <= buf.Length) nextIfd = U32(buf, nextPtr, le);
                // combine Make + Model into a single string
                if (make != null || model != null)
                {
                    // The trimmed Make and Model are joined by a space and trimmed again, so a
                    // missing part leaves no stray space: Make null and Model "X100V" give
                    // "X100V".
                    string cam = ((make == null ? "" : make.Trim()) + " " + (model == null ? "" : model.Trim())).Trim();
                    if (cam.Length > 0) info.Camera = cam;
                }
            }

            // Altitude reference 1 means below sea level.
            if (kind == 2 && altBelow) info.Alt = -info.Alt;
            // After the S and W signs are applied, the position is stored only within ±90 and
            // ±180, and not when both axes are within 0.0001 of zero. A GPS block of all zeros
            // therefore leaves Lat and Lon untouched.
            if (kind == 2 && !double.IsNaN(gpsLat) && !double.IsNaN(gpsLon))
            {
                // The refs are matched by first letter after trimming and upper-casing: latitude
                // 52.51 with ref "s" becomes -52.51.
                if (latRef != null && latRef.Trim().ToUpperInvariant().StartsWith("S")) gpsLat = -gpsLat;
                if (lonRef != null && lonRef.Trim().ToUpperInvariant().StartsWith("W")) gpsLon = -gpsLon;
                if (Math.Abs(gpsLat) <= 90 && Math.Abs(gpsLon) <= 180 && !(Math.Abs(gpsLat) < 0.0001 && Math.Abs(gpsLon) < 0.0001))
                { info.Lat = gpsLat; info.Lon = gpsLon; }
            }

            // Keep the largest embedded preview this TIFF exposes
            if (thumbOffset > 0 && thumbLength > 64 && thumbLength > info.ThumbLength)
            {
                // fileBase turns the header-relative offset into a file position: a TIFF header at
                // file offset 12 and a thumbnail offset of 512 store 524. A preview must exceed 64
                // bytes and be longer than the stored one.
                info.ThumbOffset = fileBase + thumbOffset;
                info.ThumbLength = thumbLength;
            }

            // SubIFD, usually pointing at a large embedded preview in RAW files
            if (subIfd > 0 && kind == 0) { long a = 0, b = 0, c = 0; ParseIfd(buf, tiffBase, fileBase, le, subIfd, info, 4, ref a, ref b, ref c); }
        }

        /// <summary>
        /// Valid EXIF orientations are 1 to 8; anything else becomes 1.
        /// </summary>
        private static int ClampOrientation(int o) { return (o >= 1 && o <= 8) ? o : 1; }

        // ---- value reading primitives ----
        internal static int TypeSize(int type)
        {
            // Byte sizes of the TIFF field types. Types 5 and 10 are unsigned and signed rationals
            // made of two 32-bit parts. Unknown types count as one byte.
            switch (type)
            {
                case 1: case 2: case 6: case 7: return 1;
                case 3: case 8: return 2;
                case 4: case 9: case 11: case 13: return 4;
                case 5: case 10: case 12: return 8;
                default: return 1;
            }
        }

        // Absolute buf position where the value bytes live (inline or via offset)
        internal static int ValuePos(byte[] buf, int tiffBase, bool le, int type, long cnt, int valOff)
        {
            // Values of at most 4 bytes sit inside the entry; larger ones are stored elsewhere,
            // and the entry holds their offset from the TIFF header. Type 3 with count 1 is 2
            // bytes and is read at valOff, while type 5 with count 3 is 24 bytes, so the offset is
            // followed. The result may lie outside buf, and callers check it or rely on the bounds
            // checks in U16 and U32.
            long total = (long)TypeSize(type) * cnt;
            if (total <= 4) return valOff;
            long off = U32(buf, valOff, le);
            return (int)((long)tiffBase + off);
        }

        internal static long ReadOffset(byte[] buf, int tiffBase, bool le, int type, long cnt, int valOff)
        {
            // Type and count are not consulted; the 4-byte field is taken as a 32-bit offset as
            // stored.
            return U32(buf, valOff, le);
        }

        /// <summary>
        /// Reads the first value of the entry as a double. ASCII, floating-point and other types it
        /// has no case for, and positions outside buf, give def.
        /// </summary>
        private static double ReadNum(byte[] buf, int tiffBase, bool le, int type, long cnt, int valOff, double def)
        {
            int p = ValuePos(buf, tiffBase, le, type, cnt, valOff);
            if (p < 0 || p >= buf.Length) return def;
            try
            {
                switch (type)
                {
                    case 1: case 6: case 7: return buf[p];
                    case 3: return U16(buf, p, le);
                    // Signed types reinterpret the raw bits: type 8 bytes FF FF read as -1 rather
                    // than 65535.
                    case 8: return (short)U16(buf, p, le);
                    case 4: return U32(buf, p, le);
                    case 9: return unchecked((int)U32(buf, p, le));
                    case 5: case 10: return ReadRationalAt(buf, p, le, type == 10);
                }
                return def;
            }
            catch { return def; }
        }

        /// <summary>
        /// Reads the index-th rational of an entry, each 8 bytes long with the numerator first;
        /// index 2 reads bytes 16 to 23 from the value start. Non-rational types and positions
        /// outside buf give NaN.
        /// </summary>
        internal static double ReadRational(byte[] buf, int tiffBase, bool le, int type, long cnt, int valOff, int index)
        {
            if (type != 5 && type != 10) return double.NaN;
            int p = ValuePos(buf, tiffBase, le, type, cnt, valOff);
            p += index * 8;
            if (p < 0 || p + 8 > buf.Length) return double.NaN;
            return ReadRationalAt(buf, p, le, type == 10);
        }

        /// <summary>
        /// For signed rationals both 32-bit halves are reinterpreted as int. A zero denominator
        /// yields 0 rather than NaN or infinity, so 0/0 reads as 0 and 1/250 reads as 0.004.
        /// </summary>
        private static double ReadRationalAt(byte[] buf, int p, bool le, bool signed)
        {
            if (p + 8 > buf.Length) return double.NaN;
            long num = U32(buf, p, le), den = U32(buf, p + 4, le);
            if (signed) { num = (int)num; den = (int)den; }
            if (den == 0) return 0;
            return (double)num / (double)den;
        }

        // Up to three rationals: degrees + minutes/60 + seconds/3600 (GPS)
        private static double ReadDms(byte[] buf, int tiffBase, bool le, int type, long cnt, int valOff)
        {
            // 52/1, 30/1 and 36/1 give 52 + 30/60 + 36/3600 = 52.51. A missing or unreadable
            // minutes or seconds part counts as 0, but an unreadable degrees part makes the result
            // NaN, which leaves the position unset.
            if ((type != 5 && type != 10) || cnt < 1) return double.NaN;
            double d = ReadRational(buf, tiffBase, le, type, cnt, valOff, 0);
            double m = cnt > 1 ? ReadRational(buf, tiffBase, le, type, cnt, valOff, 1) : 0;
            double s = cnt > 2 ? ReadRational(buf, tiffBase, le, type, cnt, valOff, 2) : 0;
            if (double.IsNaN(d)) return double.NaN;
            if (double.IsNaN(m)) m = 0; if (double.IsNaN(s)) s = 0;
            return d + m / 60.0 + s / 3600.0;
        }

        /// <summary>
        /// Counts of 0 or below, or above 4096, give null. Reading stops at the first NUL or the
        /// end of buf: count 6 over "Canon" plus NUL gives "Canon", and a value that starts with
        /// NUL gives null. Strings of four bytes or fewer are read from inside the entry through
        /// ValuePos.
        /// </summary>
        internal static string ReadAscii(byte[] buf, int tiffBase, bool le, int type, long cnt, int valOff)
        {
            if (cnt <= 0 || cnt > 4096) return null;
            int p = ValuePos(buf, tiffBase, le, type, cnt, valOff);
            if (p < 0 || p >= buf.Length) return null;
            int take = (int)Math.Min(cnt, buf.Length - p);
            int len = take;
            for (int i = 0; i < take; i++) { if (buf[p + i] == 0) { len = i; break; } }
            if (len <= 0) return null;
            try { return System.Text.Encoding.ASCII.GetString(buf, p, len); }
            catch { return null; }
        }

        /// <summary>
        /// Out-of-range positions return 0 instead of throwing, and callers treat that as a missing
        /// value or offset. Bytes 2A 00 read as 42 little-endian and as 10752 big-endian.
        /// </summary>
        internal static int U16(byte[] b, int p, bool le)
        {
            if (p < 0 || p + 2 > b.Length) return 0;
            return le ? (b[p] | (b[p + 1] << 8)) : ((b[p] << 8) | b[p + 1]);
        }

        /// <summary>
        /// Same bounds rule as U16. The uint cast keeps values from 0x80000000 upward positive in
        /// the long, so the result is never negative.
        /// </summary>
        internal static long U32(byte[] b, int p, bool le)
        {
            if (p < 0 || p + 4 > b.Length) return 0;
            if (le) return (long)(uint)(b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24));
            return (long)(uint)((b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3]);
        }

        // "2023:05:14 08:12:31" -> DateTime; returns MinValue when unparsable
        public static DateTime ParseExifDate(string s)
        {
            // DateTime.MinValue is the not-found result for null, empty, shorter than 10
            // characters or unparsable text, and for years outside 1900 to 2100.
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            // Strips surrounding whitespace, then NUL padding left by fixed-length EXIF fields.
            s = s.Trim().Trim((char)0);
            if (s.Length < 10) return DateTime.MinValue;
            // The colon-separated EXIF layouts are tried first, then dash-separated ISO-like forms
            // with a space or "T", then date-only forms.
            string[] fmts = { "yyyy:MM:dd HH:mm:ss", "yyyy:MM:dd HH:mm", "yyyy-MM-dd HH:mm:ss",
                              "yyyy-MM-ddTHH:mm:ss", "yyyy:MM:dd", "yyyy-MM-dd" };
            DateTime dt;
            if (DateTime.TryParseExact(s, fmts, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowInnerWhite | DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite
                | DateTimeStyles.NoCurrentDateDefault, out dt))
            {
                if (dt.Year < 1900 || dt.Year > 2100) return DateTime.MinValue;
                return dt;
            }
            // A general parse in the invariant culture is the fallback for other layouts, with the
            // same year range.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dt))
            {
                if (dt.Year < 1900 || dt.Year > 2100) return DateTime.MinValue;
                return dt;
            }
            return DateTime.MinValue;
        }

        // Extract the embedded EXIF thumbnail as raw bytes (a JPEG); null when absent
        public static byte[] ExtractEmbeddedThumb(string path, ExifInfo info)
        {
            // Uses the file positions and length that Read stored, so info has to come from the
            // same file. A range past the end of the file, a short read, or data not starting with
            // the JPEG start bytes FF D8 all give null.
            if (info == null || !info.HasThumb) return null;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (info.ThumbOffset + info.ThumbLength > fs.Length) return null;
                    fs.Position = info.ThumbOffset;
                    byte[] data = new byte[info.ThumbLength];
                    if (ReadFull(fs, data, 0, data.Length) != data.Length) return null;
                    if (data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8) return data;
                    return null;
                }
            }
            catch { return null; }
        }

        // ========================================================================
        // EXIF dump: every tag, grouped per IFD, for the "Info" screen.
        private static readonly Dictionary<int, string> Tags = BuildTags();
        /// <summary>
        /// Maps tag numbers to display names for TagName. GPS tags are numbered from 0 inside their
        /// own IFD and so have a separate table.
        /// </summary>
        private static readonly Dictionary<int, string> GpsTags = BuildGpsTags();

        /// <summary>
        /// Rows pair a "group · tag name" label with a formatted value. An exception ends the walk
        /// and is added as one more row holding its message, after the rows already collected.
        /// </summary>
        public static List<KeyValuePair<string, string>> Dump(string path)
        {
            var rows = new List<KeyValuePair<string, string>>();
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan))
                {
                    int b0 = fs.ReadByte(), b1 = fs.ReadByte();
                    if (b0 == 0xFF && b1 == 0xD8) { DumpJpeg(fs, rows); }
                    else if ((b0 == 0x49 && b1 == 0x49) || (b0 == 0x4D && b1 == 0x4D))
                    {
                        // Rewinds past the sniffed bytes so DumpTiff sees the TIFF header at index
                        // 0.
                        fs.Position = 0;
                        int take = (int)Math.Min(fs.Length, MaxTiffBuffer);
                        var buf = new byte[take];
                        ReadFull(fs, buf, 0, take);
                        DumpTiff(buf, 0, rows);
                    }
                }
            }
            catch (Exception ex) { rows.Add(new KeyValuePair<string, string>(L.T("blad odczytu"), ex.Message)); }
            return rows;
        }

        /// <summary>
        /// Same segment walk and stop rules as ReadJpeg, but results become rows: the Exif body
        /// goes through DumpTiff, and the frame size becomes a "width × height" row.
        /// </summary>
        private static void DumpJpeg(FileStream fs, List<KeyValuePair<string, string>> rows)
        {
            var buf = new byte[2];
            long guard = 0;
            while (guard++ < 4096)
            {
                int b = fs.ReadByte();
                if (b < 0) return;
                if (b != 0xFF) continue;
                int m = fs.ReadByte();
                while (m == 0xFF) m = fs.ReadByte();
                if (m < 0) return;
                if (m == 0xD8 || m == 0x01) continue;
                if (m >= 0xD0 && m <= 0xD7) continue;
                if (m == 0xD9 || m == 0xDA) return;
                if (fs.Read(buf, 0, 2) != 2) return;
                int seglen = (buf[0] << 8) | buf[1];
                if (seglen < 2) return;
                long segpos = fs.Position;
                int paylen = seglen - 2;
                if (m == 0xE1 && paylen > 8)
                {
                    byte[] payload = new byte[Math.Min(paylen, MaxTiffBuffer)];
                    int got = ReadFull(fs, payload, 0, payload.Length);
                    if (got >= 8 && payload[0] == (byte)'E' && payload[1] == (byte)'x'
                        && payload[2] == (byte)'i' && payload[3] == (byte)'f' && payload[4] == 0)
                        DumpTiff(payload, 6, rows);
                }
                else if (IsSof(m) && paylen >= 5)
                {
                    byte[] sof = new byte[5];
                    if (ReadFull(fs, sof, 0, 5) == 5)
                    {
                        int height = (sof[1] << 8) | sof[2];
                        int width = (sof[3] << 8) | sof[4];
                        if (width > 0 && height > 0) rows.Add(new KeyValuePair<string, string>(
                            L.T("JPEG · Wymiary z naglowka"), width.ToString(CultureInfo.InvariantCulture) + " × " + height.ToString(CultureInfo.InvariantCulture)));
                    }
                }
                fs.Position = segpos + paylen;
            }
        }

        /// <summary>
        /// Checks the byte order and IFD0 offset like ParseTiff but not the magic number. Groups
        /// are listed in the order IFD0, Exif, GPS, Interop, IFD1.
        /// </summary>
        private static void DumpTiff(byte[] buf, int tiffBase, List<KeyValuePair<string, string>> rows)
        {
            if (tiffBase + 8 > buf.Length) return;
            bool le;
            if (buf[tiffBase] == 0x49 && buf[tiffBase + 1] == 0x49) le = true;
            else if (buf[tiffBase] == 0x4D && buf[tiffBase + 1] == 0x4D) le = false;
            else return;
            long ifd0 = U32(buf, tiffBase + 4, le);
            if (ifd0 <= 0) return;
            long exifIfd = 0, gpsIfd = 0, interop = 0, ifd1 = 0;
            // IFD0 fills the Exif, GPS, Interop and next-IFD offsets. Only the Exif call gets the
            // real interop ref, because the Interop pointer sits inside the Exif IFD; the other
            // refs go to shared throwaway locals.
            DumpIfd(buf, tiffBase, le, ifd0, "IFD0", rows, ref exifIfd, ref gpsIfd, ref interop, ref ifd1);
            long x = 0, y = 0, n = 0, z = 0;
            if (exifIfd > 0) DumpIfd(buf, tiffBase, le, exifIfd, "Exif", rows, ref x, ref y, ref interop, ref z);
            if (gpsIfd > 0) DumpIfd(buf, tiffBase, le, gpsIfd, "GPS", rows, ref x, ref y, ref n, ref z);
            if (interop > 0) DumpIfd(buf, tiffBase, le, interop, "Interop", rows, ref x, ref y, ref n, ref z);
            if (ifd1 > 0) DumpIfd(buf, tiffBase, le, ifd1, L.T("IFD1 (miniatura w pliku)"), rows, ref x, ref y, ref n, ref z);
        }

        private static void DumpIfd(byte[] buf, int tiffBase, bool le, long ifdOffset, string group,
                                    List<KeyValuePair<string, string>> rows,
                                    ref long exifIfd, ref long gpsIfd, ref long interop, ref long next)
        {
            // Same directory bounds check and count reduction as ParseIfd.
            int p = (int)(tiffBase + ifdOffset);
            if (p < 0 || p + 2 > buf.Length) return;
            int count = U16(buf, p, le);
            if (count <= 0 || count > 4096) return;
            int entries = p + 2;
            if (entries + count * 12 + 4 > buf.Length) count = Math.Max(0, (buf.Length - entries - 4) / 12);
            // The group name selects GPS mode. In that mode names come from GpsTags, and no
            // sub-IFD pointers are pulled out.
            bool gps = (group == "GPS");
            for (int i = 0; i < count; i++)
            {
                int e = entries + i * 12;
                if (e + 12 > buf.Length) break;
                int tag = U16(buf, e, le);
                int type = U16(buf, e + 2, le);
                long cnt = U32(buf, e + 4, le);
                int voff = e + 8;
                // Pointer tags become offsets for DumpTiff to follow and are not listed as rows
                // themselves.
                if (!gps && tag == 0x8769) { exifIfd = ReadOffset(buf, tiffBase, le, type, cnt, voff); continue; }
                if (!gps && tag == 0x8825) { gpsIfd = ReadOffset(buf, tiffBase, le, type, cnt, voff); continue; }
                if (!gps && tag == 0xA005) { interop = ReadOffset(buf, tiffBase, le, type, cnt, voff); continue; }
                string val = FormatValue(buf, tiffBase, le, type, cnt, voff);
                // Entries whose value formats to null or empty, such as unsupported types, are
                // left out.
                if (val == null || val.Length == 0) continue;
                rows.Add(new KeyValuePair<string, string>(group + " · " + TagName(tag, gps), val));
            }
            // IFD1 pointer sits right after the entries
            int np = entries + count * 12;
            // The next-IFD pointer is read for every group, but DumpTiff follows only the one from
            // IFD0.
            if (np + 4 <= buf.Length) next = U32(buf, np, le);
        }

        // One printable line per value: at most 8 values, cut at 160 characters.
        private static string FormatValue(byte[] buf, int tiffBase, bool le, int type, long cnt, int valOff)
        {
            // An empty count gives no row. ASCII is returned trimmed, type 7 is handled as an
            // opaque blob, and the remaining types are printed as numbers.
            if (cnt <= 0) return null;
            if (type == 2)
            {
                string txt = ReadAscii(buf, tiffBase, le, type, cnt, valOff);
                return txt == null ? null : txt.Trim();
            }
            if (type == 7) // binary blob: MakerNote etc.
            {
                // Undefined-type values of up to 8 bytes are shown as text when every byte is
                // printable ASCII (32 to 126), as for a 4-byte version field. Anything longer, or
                // with other bytes, is shown only as its byte count.
                if (cnt <= 8)
                {
                    int p = ValuePos(buf, tiffBase, le, type, cnt, valOff);
                    if (p >= 0 && p + cnt <= buf.Length)
                    {
                        var sb0 = new System.Text.StringBuilder();
                        bool printable = true;
                        for (int i = 0; i < cnt; i++) { byte c = buf[p + i]; if (c < 32 || c > 126) { printable = false; break; } sb0.Append((char)c); }
                        if (printable && sb0.Length > 0) return sb0.ToString();
                    }
                }
                return L.F("({0} bajtow)", cnt.ToString(CultureInfo.InvariantCulture));
            }
            // A SHORT entry with count 12 prints its first 8 numbers, then a suffix carrying 12.
            // Rationals go through ReadRational with the index and print up to six decimals, so
            // 1/250 shows as 0.004 and an unreadable one as "?".
            long show = Math.Min(cnt, 8);
            var sb = new System.Text.StringBuilder();
            for (long i = 0; i < show; i++)
            {
                if (sb.Length > 0) sb.Append(", ");
                if (type == 5 || type == 10)
                {
                    double v = ReadRational(buf, tiffBase, le, type, cnt, valOff, (int)i);
                    sb.Append(double.IsNaN(v) ? "?" : v.ToString("0.######", CultureInfo.InvariantCulture));
                }
                else
                {
                    // The element position is the value start plus i times the element size: the
                    // third SHORT (i = 2) sits 4 bytes in.
                    int q = ValuePos(buf, tiffBase, le, type, cnt, valOff) + (int)i * TypeSize(type);
                    if (q < 0 || q >= buf.Length) { sb.Append('?'); continue; }
                    double num;
                    switch (type)
                    {
                        case 1: case 6: num = buf[q]; break;
                        case 3: num = U16(buf, q, le); break;
                        case 8: num = (short)U16(buf, q, le); break;
                        case 4: num = U32(buf, q, le); break;
                        case 9: num = unchecked((int)U32(buf, q, le)); break;
                        // Types without a case here, such as the floating-point types, make the
                        // whole value null, so DumpIfd drops the row.
                        default: return null;
                    }
                    sb.Append(num.ToString("0.######", CultureInfo.InvariantCulture));
                }
            }
            if (cnt > show) sb.Append(L.F(", … ({0} wartosci)", cnt.ToString(CultureInfo.InvariantCulture)));
            string result = sb.ToString();
            return result.Length > 160 ? result.Substring(0, 160) + "…" : result;
        }

        /// <summary>
        /// Tags missing from the tables are shown by number: tag 0xA500 becomes "Tag 0xA500".
        /// </summary>
        private static string TagName(int tag, bool gps)
        {
            string n;
            if (gps) { if (GpsTags.TryGetValue(tag, out n)) return n; }
            else if (Tags.TryGetValue(tag, out n)) return n;
            return "Tag 0x" + tag.ToString("X4", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One table serves every group that is not GPS, including Interop and IFD1. Tags not in it
        /// fall back to the hex form in TagName.
        /// </summary>
        private static Dictionary<int, string> BuildTags()
        {
            var t = new Dictionary<int, string>();
            t[0x0100] = "ImageWidth"; t[0x0101] = "ImageLength"; t[0x0102] = "BitsPerSample"; t[0x0103] = "Compression";
            t[0x0106] = "PhotometricInterpretation"; t[0x010E] = "ImageDescription"; t[0x010F] = "Make"; t[0x0110] = "Model";
            t[0x0111] = "StripOffsets"; t[0x0112] = "Orientation"; t[0x0115] = "SamplesPerPixel"; t[0x0116] = "RowsPerStrip";
            t[0x0117] = "StripByteCounts"; t[0x011A] = "XResolution"; t[0x011B] = "YResolution"; t[0x011C] = "PlanarConfiguration";
            t[0x0128] = "ResolutionUnit"; t[0x0131] = "Software"; t[0x0132] = "DateTime"; t[0x013B] = "Artist";
            t[0x013E] = "WhitePoint"; t[0x013F] = "PrimaryChromaticities"; t[0x014A] = "SubIFDs";
            t[0x0201] = "ThumbnailOffset"; t[0x0202] = "ThumbnailLength";
            t[0x0211] = "YCbCrCoefficients"; t[0x0213] = "YCbCrPositioning"; t[0x0214] = "ReferenceBlackWhite";
            t[0x8298] = "Copyright"; t[0x829A] = "ExposureTime"; t[0x829D] = "FNumber"; t[0x8822] = "ExposureProgram";
            t[0x8824] = "SpectralSensitivity"; t[0x8827] = "ISO"; t[0x8830] = "SensitivityType"; t[0x8832] = "RecommendedExposureIndex";
            t[0x9000] = "ExifVersion"; t[0x9003] = "DateTimeOriginal"; t[0x9004] = "DateTimeDigitized"; t[0x9010] = "OffsetTime";
            t[0x9011] = "OffsetTimeOriginal"; t[0x9012] = "OffsetTimeDigitized";
            t[0x9101] = "ComponentsConfiguration"; t[0x9102] = "CompressedBitsPerPixel"; t[0x9201] = "ShutterSpeedValue";
            t[0x9202] = "ApertureValue"; t[0x9203] = "BrightnessValue"; t[0x9204] = "ExposureBiasValue"; t[0x9205] = "MaxApertureValue";
            t[0x9206] = "SubjectDistance"; t[0x9207] = "MeteringMode"; t[0x9208] = "LightSource"; t[0x9209] = "Flash";
            t[0x920A] = "FocalLength"; t[0x9214] = "SubjectArea"; t[0x927C] = "MakerNote"; t[0x9286] = "UserComment";
            t[0x9290] = "SubSecTime"; t[0x9291] = "SubSecTimeOriginal"; t[0x9292] = "SubSecTimeDigitized";
            t[0xA000] = "FlashpixVersion"; t[0xA001] = "ColorSpace"; t[0xA002] = "PixelXDimension"; t[0xA003] = "PixelYDimension";
            t[0xA004] = "RelatedSoundFile"; t[0xA20E] = "FocalPlaneXResolution"; t[0xA20F] = "FocalPlaneYResolution";
            t[0xA210] = "FocalPlaneResolutionUnit"; t[0xA214] = "SubjectLocation"; t[0xA215] = "ExposureIndex"; t[0xA217] = "SensingMethod";
            t[0xA300] = "FileSource"; t[0xA301] = "SceneType"; t[0xA302] = "CFAPattern"; t[0xA401] = "CustomRendered";
            t[0xA402] = "ExposureMode"; t[0xA403] = "WhiteBalance"; t[0xA404] = "DigitalZoomRatio"; t[0xA405] = "FocalLengthIn35mmFilm";
            t[0xA406] = "SceneCaptureType"; t[0xA407] = "GainControl"; t[0xA408] = "Contrast"; t[0xA409] = "Saturation";
            t[0xA40A] = "Sharpness"; t[0xA40C] = "SubjectDistanceRange"; t[0xA420] = "ImageUniqueID";
            t[0xA430] = "CameraOwnerName"; t[0xA431] = "BodySerialNumber"; t[0xA432] = "LensSpecification"; t[0xA433] = "LensMake";
            t[0xA434] = "LensModel"; t[0xA435] = "LensSerialNumber"; t[0xA460] = "CompositeImage";
            return t;
        }

        /// <summary>
        /// Looked up only when DumpIfd runs in GPS mode.
        /// </summary>
        private static Dictionary<int, string> BuildGpsTags()
        {
            var t = new Dictionary<int, string>();
            t[0x00] = "GPSVersionID"; t[0x01] = "GPSLatitudeRef"; t[0x02] = "GPSLatitude"; t[0x03] = "GPSLongitudeRef";
            t[0x04] = "GPSLongitude"; t[0x05] = "GPSAltitudeRef"; t[0x06] = "GPSAltitude"; t[0x07] = "GPSTimeStamp";
            t[0x08] = "GPSSatellites"; t[0x09] = "GPSStatus"; t[0x0A] = "GPSMeasureMode"; t[0x0B] = "GPSDOP";
            t[0x0C] = "GPSSpeedRef"; t[0x0D] = "GPSSpeed"; t[0x0E] = "GPSTrackRef"; t[0x0F] = "GPSTrack";
            t[0x10] = "GPSImgDirectionRef"; t[0x11] = "GPSImgDirection"; t[0x12] = "GPSMapDatum"; t[0x17] = "GPSDestBearingRef";
            t[0x18] = "GPSDestBearing"; t[0x1D] = "GPSDateStamp"; t[0x1F] = "GPSHPositioningError";
            return t;
        }

        // Fast dimension-only read for the viewer (reads the necessary SOF header)
        public static bool JpegSize(string path, out int w, out int h)
        {
            // w and h stay 0 whenever the method returns false.
            w = 0; h = 0;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 8192, FileOptions.SequentialScan))
                {
                    // The start marker FF D8 is required and consumed here, so unlike ReadJpeg the
                    // loop has no D8 case.
                    if (fs.ReadByte() != 0xFF || fs.ReadByte() != 0xD8) return false;
                    var buf = new byte[2];
                    long guard = 0;
                    while (guard++ < 4096)
                    {
                        int b = fs.ReadByte();
                        if (b < 0) return false;
                        if (b != 0xFF) continue;
                        int m = fs.ReadByte();
                        while (m == 0xFF) m = fs.ReadByte();
                        if (m < 0) return false;
                        if (m == 0x01) continue;
                        if (m == 0xD9 || m == 0xDA) return false;
                        if (m >= 0xD0 && m <= 0xD7) continue;         // RST, no length
                        if (fs.Read(buf, 0, 2) != 2) return false;
                        int seglen = (buf[0] << 8) | buf[1];
                        if (seglen < 2) return false;
                        long segpos = fs.Position;
                        // Returns at the first frame header, using the same byte layout as
                        // ReadJpeg. Success means a positive width and height; EXIF data is never
                        // parsed here.
                        if (IsSof(m) && seglen - 2 >= 5)
                        {
                            var sof = new byte[5];
                            if (ReadFull(fs, sof, 0, 5) != 5) return false;
                            h = (sof[1] << 8) | sof[2];
                            w = (sof[3] << 8) | sof[4];
                            return w > 0 && h > 0;
                        }
                        // Skips the payload: seglen includes the two length bytes already read, so
                        // seglen - 2 bytes remain.
                        fs.Position = segpos + seglen - 2;
                    }
                }
            }
            catch { }
            return false;
        }
    }
}
