/*
 * Turns photos and search queries into unit-length vectors of Dim floats so they can be compared
 * by dot product. The text model and the tokenizer load in the constructor. The image model loads
 * on the first Image call; ReleaseVision drops it, and the next Image call loads it again. Query
 * builds on Text: it averages the vectors of prompts made from Bank once, may translate the query
 * first, embeds the query through Prompt, subtracts that average and renormalises. Vision,
 * ReleaseVision, Translator and Dispose guard their lazy fields with a lock on this instance.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace TravelGallery
{
    /// <summary>
    /// SigLIP 2 B/16-256: obraz i tekst do jednego wspólnego wektora.
    /// Zapytanie po polsku idzie najpierw przez tłumacza OPUS-MT na angielski.
    /// </summary>
    internal sealed class ContentEngine : IDisposable
    {
        /// <summary>
        /// Length of every vector the models return, the same 768 that ContentVectors.Dim uses.
        /// </summary>
        public const int Dim = 768;
        private const int Size = 256;
        /// <summary>
        /// Fixed token length the text model receives; shorter inputs are padded with zero ids.
        /// </summary>
        private const int TextLen = 64;
        /// <summary>
        /// Token id appended after the text tokens as the end marker.
        /// </summary>
        private const int Eos = 1;
        /// <summary>
        /// Threshold on Translator.PolishScore: a query is translated only when its score is above
        /// -0.7.
        /// </summary>
        private const double Mixed = 0.7;

        private readonly string _dir;
        private OrtSession _vision;       // w RAM tylko wtedy, gdy jest co indeksować
        private readonly OrtSession _text;
        private readonly SentencePiece _tok;
        private Translator _mt;
        /// <summary>
        /// Average of the Bank prompt vectors, filled on the first Query call and reused
        /// afterwards.
        /// </summary>
        private float[] _textMean;

        public ContentEngine(string dir)
        {
            _dir = dir;
            Ort.Load(Path.Combine(dir, "onnxruntime.dll"));
            _text = new OrtSession(Path.Combine(dir, "siglip2-text.onnx"));
            _tok = new SentencePiece(Path.Combine(dir, "siglip2-tokenizer.model"));
        }

        /// <summary>
        /// Creates the vision session on first use; the lock stops two concurrent callers from each
        /// loading a copy.
        /// </summary>
        private OrtSession Vision()
        {
            lock (this)
            {
                if (_vision == null) _vision = new OrtSession(Path.Combine(_dir, "siglip2-vision.onnx"));
                return _vision;
            }
        }

        /// <summary>Puszcza wizję po skończonym indeksowaniu – tekst został.</summary>
        public void ReleaseVision()
        {
            lock (this)
                if (_vision != null) { _vision.Dispose(); _vision = null; }
        }

        /// <summary>
        /// Created only when Query first needs a translation, and kept until Dispose.
        /// </summary>
        public Translator Translator()
        {
            lock (this)
            {
                if (_mt == null) _mt = new Translator(_dir);
                return _mt;
            }
        }

        /// <summary>Skalowanie do 256×256 (bilinear), kanały RGB w zakresie [-1, 1].</summary>
        public float[] Image(Bitmap src)
        {
            // Three planes of 256×256 values, each stored row by row: red first, then green, then
            // blue.
            var t = new float[3 * Size * Size];
            using (var dst = new Bitmap(Size, Size, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(dst))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    using (var ia = new ImageAttributes())
                    {
                        // Krawędź – odbicie, nie sztuczna czerń.
                        ia.SetWrapMode(WrapMode.TileFlipXY);
                        // Stretches the whole source to 256×256 without keeping the aspect ratio,
                        // so a 4000×3000 photo is squeezed horizontally.
                        g.DrawImage(src, new Rectangle(0, 0, Size, Size), 0, 0, src.Width, src.Height,
                            GraphicsUnit.Pixel, ia);
                    }
                }
                var bd = dst.LockBits(new Rectangle(0, 0, Size, Size), ImageLockMode.ReadOnly,
                    PixelFormat.Format24bppRgb);
                try
                {
                    // Copies one scan line at a time because Stride can be padded past 3×256
                    // bytes.
                    var row = new byte[bd.Stride];
                    int plane = Size * Size;
                    for (int y = 0; y < Size; y++)
                    {
                        Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), row, 0, bd.Stride);
                        for (int x = 0; x < Size; x++)
                        {
                            int i = y * Size + x;
                            // A 24bpp bitmap stores each pixel as blue, green, red, so offset 2 is
                            // red. A byte of 0 gives -1, 255 gives 1, and 128 gives about 0.0039.
                            t[i] = row[x * 3 + 2] / 127.5f - 1f;
                            t[plane + i] = row[x * 3 + 1] / 127.5f - 1f;
                            t[2 * plane + i] = row[x * 3 + 0] / 127.5f - 1f;
                        }
                    }
                }
                finally { dst.UnlockBits(bd); }
            }
            long[] od;
            // Sends a batch of one image in channel-first layout; the pooled output is then scaled
            // to unit length.
            var o = Vision().Run(new[] { new OrtIn("pixel_values", t, new long[] { 1, 3, Size, Size }) },
                "pooler_output", out od);
            return Unit(o);
        }

        public float[] Text(string q)
        {
            // The query is lowercased and then split with the BPE tokenizer.
            var keys = _tok.EncodeBpe(q.ToLowerInvariant());
            // Leaves room for the end marker: 100 tokens are cut to 63, and Eos makes 64; 5 tokens
            // become 6 ids followed by 58 zero ids.
            if (keys.Count > TextLen - 1) keys.RemoveRange(TextLen - 1, keys.Count - (TextLen - 1));
            keys.Add(Eos);
            var ids = new long[TextLen];
            for (int i = 0; i < keys.Count; i++) ids[i] = keys[i];
            long[] od;
            var o = _text.Run(new[] { new OrtIn("input_ids", ids, new long[] { 1, TextLen }) },
                "pooler_output", out od);
            return Unit(o);
        }

        /// <summary>Wektor zapytania (po angielsku, gdy trzeba było przetłumaczyć) z odjętym
        /// średnim wektorem zdań z banku.</summary>
        public float[] Query(string q, bool polishUser, out string english)
        {
            // Bank has 71 words, so the first call runs the text model 71 extra times. Each unit
            // vector is divided by 71 before it is summed.
            var mean = _textMean;
            if (mean == null)
            {
                mean = new float[Dim];
                foreach (var b in Bank)
                {
                    var v = Text(Prompt(b));
                    for (int i = 0; i < Dim; i++) mean[i] += v[i] / Bank.Length;
                }
                _textMean = mean;
            }
            english = null;
            // Only a Polish user's text that scores above -0.7 is translated; an empty translation
            // falls back to the original query.
            if (polishUser && Translator().PolishScore(q) > -Mixed)
            {
                double conf;
                english = Translator().Translate(q, out conf);
                if (english.Length == 0) english = null;
            }
            var t = Text(Prompt(english ?? q));
            // Subtracting the average prompt removes the direction every photo description shares
            // and keeps what is specific to this query. ContentVectors.Above subtracts the mean of
            // the stored image vectors in the same way.
            for (int i = 0; i < Dim; i++) t[i] -= mean[i];
            return Unit(t);
        }

        private static string Prompt(string s)
        {
            // Example: "  The old bridge. " becomes "The old bridge", loses "The " and ends as
            // "this is a photo of old bridge.". The article check ignores case, and only the first
            // matching article is removed.
            s = s.Trim().TrimEnd('.', ' ');
            var l = s.ToLowerInvariant();
            foreach (var p in new[] { "the ", "a ", "an " })
                if (l.StartsWith(p)) { s = s.Substring(p.Length); break; }
            return "this is a photo of " + s + ".";
        }

        internal static float[] Unit(float[] v)
        {
            // Sums in double. For [3, 4] the sum is 25, the factor is 0.2, and the result is [0.6,
            // 0.8]; the input array is left unchanged.
            double n = 0;
            foreach (float f in v) n += f * f;
            float s = (float)(1.0 / Math.Sqrt(n));
            var r = new float[v.Length];
            for (int i = 0; i < v.Length; i++) r[i] = v[i] * s;
            return r;
        }

        public void Dispose()
        {
            // Frees the vision session if it is loaded, then the text session, then the translator
            // if one was created.
            ReleaseVision();
            _text.Dispose();
            lock (this) if (_mt != null) { _mt.Dispose(); _mt = null; }
        }

        /// <summary>
        /// Generic subject words. Their prompt vectors are averaged into the mean that Query
        /// subtracts.
        /// </summary>
        private static readonly string[] Bank = {
            "beach","sea","mountains","forest","lake","river","city","street","building","church",
            "castle","bridge","tower","museum","market","harbor","boat","car","train","airplane","road",
            "sunset","night","snow","rain","sky","clouds","flowers","tree","garden","park","field",
            "desert","cave","waterfall","island","rock","people","family","child","friends","selfie",
            "dog","cat","bird","horse","food","pizza","coffee","cake","restaurant","kitchen","room",
            "bed","hotel","pool","sport","bicycle","concert","party","wedding","christmas","document",
            "screenshot","sign","statue","painting","shop","toy","phone","computer"};
    }
}
