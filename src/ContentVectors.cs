/*
 * Keeps one quantized vector per photo id in memory and appends new vectors to a binary file. Put
 * quantizes a vector, stores it through Add and queues its bytes in _pending. Flush later appends
 * the queued bytes and writes the header only into an absent or empty file. Load replays the file
 * through the same Add, so a repeated id keeps its last vector. Above scores every row against a
 * query vector after subtracting the mean of all rows, which Mean caches until the next Add.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TravelGallery
{
    /// <summary>
    /// Wektory treści zdjęć: 768 wymiarów skwantowanych do sbyte ze skalą na wiersz,
    /// dopisywane do pliku z nagłówkiem "SIGLIP2b".
    /// </summary>
    internal sealed class ContentVectors
    {
        public const int Dim = 768;
        private const string MagicText = "SIGLIP2b";
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes(MagicText);

        private readonly string _file;
        private float[] _mean;
        /// <summary>
        /// Maps each id to its row index in _ids, _scales and _data.
        /// </summary>
        private readonly Dictionary<string, int> _pos = new Dictionary<string, int>();
        private readonly List<string> _ids = new List<string>();
        /// <summary>
        /// Starts with room for 4096 rows, and Add doubles it when full; _data holds Dim signed
        /// bytes per row.
        /// </summary>
        private float[] _scales = new float[4096];
        private sbyte[] _data = new sbyte[4096 * Dim];
        /// <summary>
        /// Records added since the last Flush, already in the file's record format.
        /// </summary>
        private readonly MemoryStream _pending = new MemoryStream();

        private ContentVectors(string file)
        {
            _file = file;
        }

        public int Count
        {
            get { lock (this) return _ids.Count; }
        }

        public bool Has(string id)
        {
            lock (this) return _pos.ContainsKey(id);
        }

        public void Put(string id, float[] v)
        {
            // Per-row scale that maps the largest magnitude to 127. With max 0.25 the scale is
            // 0.25/127 ≈ 0.00197, so 0.1 becomes round(50.8) = 51. An all-zero vector gets scale 1
            // and stays zero.
            float max = 0f;
            for (int i = 0; i < Dim; i++) max = Math.Max(max, Math.Abs(v[i]));
            float sc = max > 0f ? max / 127f : 1f;
            var q = new sbyte[Dim];
            for (int i = 0; i < Dim; i++)
                q[i] = (sbyte)Math.Max(-127, Math.Min(127, (int)Math.Round(v[i] / sc)));
            lock (this)
            {
                Add(id, sc, q);
                var w = new BinaryWriter(_pending);
                var name = Encoding.UTF8.GetBytes(id);
                // Record layout: one length byte, the UTF-8 id, a 4-byte float scale, then 768 raw
                // bytes. Load reads the fields in the same order.
                w.Write((byte)name.Length);
                w.Write(name);
                w.Write(sc);
                var raw = new byte[Dim];
                Buffer.BlockCopy(q, 0, raw, 0, Dim);
                w.Write(raw);
                w.Flush();
            }
        }

        private void Add(string id, float sc, sbyte[] q)
        {
            // Any change invalidates the cached mean.
            _mean = null;
            int row;
            // A known id reuses its row, so its vector is overwritten in place rather than
            // duplicated.
            if (!_pos.TryGetValue(id, out row))
            {
                row = _ids.Count;
                if (row == _scales.Length)
                {
                    // Both arrays grow together, for example from 4096 to 8192 rows.
                    Array.Resize(ref _scales, row * 2);
                    Array.Resize(ref _data, row * 2 * Dim);
                }
                _ids.Add(id);
                _pos[id] = row;
            }
            _scales[row] = sc;
            Buffer.BlockCopy(q, 0, _data, row * Dim, Dim);
        }

        private float[] Mean()
        {
            if (_mean != null) return _mean;
            var sum = new double[Dim];
            for (int r = 0; r < _ids.Count; r++)
            {
                int off = r * Dim;
                float sc = _scales[r];
                // Dequantizes each row before averaging; with no rows, every component is 0.
                for (int i = 0; i < Dim; i++) sum[i] += _data[off + i] * sc;
            }
            _mean = new float[Dim];
            for (int i = 0; i < Dim; i++) _mean[i] = _ids.Count > 0 ? (float)(sum[i] / _ids.Count) : 0f;
            return _mean;
        }

        /// <summary>Zdjęcia, których podobieństwo do zapytania (po odjęciu średniej) jest co najmniej thr.</summary>
        public List<ContentSearch.Hit> Above(float[] t, float thr)
        {
            var res = new List<ContentSearch.Hit>();
            lock (this)
            {
                var mean = Mean();
                float bias = 0f;
                // The query t is fixed, so dot(v - mean, t) equals dot(v, t) minus dot(mean, t),
                // and the mean term is computed once for all rows.
                for (int i = 0; i < Dim; i++) bias += mean[i] * t[i];
                for (int r = 0; r < _ids.Count; r++)
                {
                    int off = r * Dim;
                    float s = 0f;
                    for (int i = 0; i < Dim; i++) s += _data[off + i] * t[i];
                    // The integer dot product is scaled back by the row's scale before the bias is
                    // removed. Results come out in row order, unsorted.
                    s = s * _scales[r] - bias;
                    if (s >= thr) res.Add(new ContentSearch.Hit { Id = _ids[r], Score = s });
                }
            }
            return res;
        }

        public void Flush()
        {
            byte[] buf;
            lock (this)
            {
                // Takes the pending bytes and clears the buffer under the lock, then writes
                // outside it, so Put does not wait for disk I/O.
                buf = _pending.ToArray();
                _pending.SetLength(0);
            }
            if (buf.Length == 0) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                // The header goes only at the start of a new or empty file; otherwise records are
                // appended after the existing ones.
                bool fresh = !File.Exists(_file) || new FileInfo(_file).Length == 0;
                using (var fs = new FileStream(_file, FileMode.Append, FileAccess.Write))
                {
                    if (fresh) fs.Write(Magic, 0, Magic.Length);
                    fs.Write(buf, 0, buf.Length);
                }
            }
            catch (Exception ex)
            {
                // After a failure the drained bytes are not queued again, and the rows stay in
                // memory.
                Logger.Warn("content: " + ex.Message);
            }
        }

        public static ContentVectors Load(string file)
        {
            var cv = new ContentVectors(file);
            if (!File.Exists(file)) return cv;
            long good = 0;
            try
            {
                using (var r = new BinaryReader(new BufferedStream(File.OpenRead(file), 65536)))
                {
                    var head = r.ReadBytes(Magic.Length);
                    // A missing or wrong header gives an empty store and leaves the file
                    // untouched.
                    if (head.Length != Magic.Length || Encoding.ASCII.GetString(head) != MagicText) return cv;
                    good = Magic.Length;
                    var q = new sbyte[Dim];
                    while (true)
                    {
                        int len;
                        // End of file exactly at a record boundary ends the loop normally.
                        try { len = r.ReadByte(); }
                        catch (EndOfStreamException) { break; }
                        var name = r.ReadBytes(len);
                        float sc = r.ReadSingle();
                        var raw = r.ReadBytes(Dim);
                        // ReadBytes returns fewer bytes at end of file instead of throwing, so a
                        // short read is turned into the same exception that a short ReadSingle
                        // throws.
                        if (name.Length != len || raw.Length != Dim) throw new EndOfStreamException();
                        Buffer.BlockCopy(raw, 0, q, 0, Dim);
                        cv.Add(Encoding.UTF8.GetString(name), sc, q);
                        // Counts the bytes of complete records. The 8-byte header plus one record
                        // with a 10-byte id gives 8 + 1 + 10 + 4 + 768 = 791.
                        good += 1 + len + 4 + Dim;
                    }
                }
            }
            catch (EndOfStreamException)
            {
                // urwany ostatni wpis – plik przycinany do ostatniego całego
                try
                {
                    // Cuts off the partial record so later Flush appends start at a record
                    // boundary. A failure here is ignored, and the loaded rows are still returned.
                    using (var fs = new FileStream(file, FileMode.Open)) fs.SetLength(good);
                }
                catch { }
            }
            catch (Exception ex)
            {
                Logger.Warn("content: " + ex.Message);
            }
            return cv;
        }
    }
}
