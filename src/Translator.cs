/*
 * Translates Polish text to English with an encoder–decoder model and scores how Polish a string
 * looks. The Translator constructor loads separate source and target tokenizer models, a shared
 * piece-to-id vocabulary and the two model sessions. PolishScore compares how well the source and
 * target tokenizers explain the same normalized text. Translate splits the source with
 * EncodeUnigram, encodes it once, then decodes greedily, rerunning the decoder on the whole prefix
 * at each step. SentencePiece parses a protobuf model file and offers a Viterbi unigram split and
 * a pair-merging split that falls back to byte pieces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TravelGallery
{
    /// <summary>
    /// OPUS-MT pl→en: enkoder i dekoder ONNX + SentencePiece z osobnymi modelami dla źródła i celu
    /// oraz wspólnym słownikiem vocab.json. Dekoder: wejścia input_ids, encoder_hidden_states,
    /// encoder_attention_mask, wyjście logits.
    /// </summary>
    internal sealed class Translator : IDisposable
    {
        /// <summary>
        /// Id that ends the source sequence and also stops decoding.
        /// </summary>
        private const int EosId = 0;
        private const int PadId = 63429;                 // dekoder sam zaczyna od <pad> (decoder_start_token_id)
        /// <summary>
        /// Caps decoding steps, so the output has at most 64 tokens.
        /// </summary>
        private const int MaxOut = 64;
        /// <summary>
        /// Any of these letters makes PolishScore return 9 at once.
        /// </summary>
        private const string PolishLetters = "ąćęłńóśźżĄĆĘŁŃÓŚŹŻ";

        private readonly OrtSession _enc, _dec;
        private readonly SentencePiece _src, _tgt;
        private readonly string[] _inv;                  // id dekodera → tekst
        private readonly int _unk;
        private readonly Dictionary<string, int> _vocab = new Dictionary<string, int>();

        public Translator(string dir)
        {
            _src = new SentencePiece(Path.Combine(dir, "opus-pl-en-source.spm"));
            _tgt = new SentencePiece(Path.Combine(dir, "opus-pl-en-target.spm"));

            // The vocabulary maps piece text to id. _inv is sized by the largest id, so ids absent
            // from the file leave null entries, which Translate skips.
            var json = File.ReadAllText(Path.Combine(dir, "opus-pl-en-vocab.json"), Encoding.UTF8);
            int max = 0;
            foreach (var kv in Json.ParseObj(json))
            {
                int id = Convert.ToInt32(kv.Value);
                _vocab[kv.Key] = id;
                if (id > max) max = id;
            }
            _inv = new string[max + 1];
            foreach (var kv in _vocab) _inv[kv.Value] = kv.Key;
            // Throws if the vocabulary has no "<unk>" entry.
            _unk = _vocab["<unk>"];

            _enc = new OrtSession(Path.Combine(dir, "opus-pl-en-encoder.onnx"));
            _dec = new OrtSession(Path.Combine(dir, "opus-pl-en-decoder.onnx"));
        }

        /// <summary>Normalizacja jak w SentencePiece: NFKC, "▁" na początku, odstępy → ▁.</summary>
        private static string Norm(string s)
        {
            // Example: "  ala  ma\tkota " becomes "▁ala▁ma▁kota": outer whitespace is trimmed, and
            // each run of inner whitespace becomes one ▁.
            var sb = new StringBuilder("▁");
            bool sp = false;
            s = s.Normalize(NormalizationForm.FormKC).Trim();
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (char.IsWhiteSpace(ch)) { sp = true; continue; }
                if (sp) { sb.Append('▁'); sp = false; }
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>Polskie litery dają od razu 9; w przeciwnym razie różnica wyników słowników
        /// polskiego i angielskiego na znak.</summary>
        public double PolishScore(string q)
        {
            q = q.Trim();
            if (q.Length == 0) return 0;
            // Skips the model comparison: 9 is far above the -0.7 threshold that ContentEngine
            // uses.
            if (q.IndexOfAny(PolishLetters.ToCharArray()) >= 0) return 9;
            var key = Norm(q);
            double plen;
            // Both calls score the same normalized key. The piece lists are discarded and only the
            // Viterbi scores are kept.
            _src.EncodeUnigram(key, out plen);
            double enlen;
            _tgt.EncodeUnigram(key, out enlen);
            int n = new StringInfo(q).LengthInTextElements;
            // Divides by text elements so long and short queries are comparable; a positive value
            // means the source model explains the text better. Example: scores of -30 and -36 over
            // 12 characters give 0.5.
            return (plen - enlen) / n;
        }

        public string Translate(string text, out double conf)
        {
            conf = 0;
            text = text.Trim();
            if (text.Length == 0) return "";
            // Adds a final period unless the text already ends with '.', '?' or '!'.
            if (text[text.Length - 1] != '.' && text[text.Length - 1] != '?' && text[text.Length - 1] != '!') text += ".";
            double sc;
            var pieces = _src.EncodeUnigram(Norm(text), out sc);
            var ids = new long[pieces.Count + 1];
            for (int i = 0; i < pieces.Count; i++)
                ids[i] = _vocab.TryGetValue(pieces[i], out int id) ? id : _unk;
            // </s> na końcu źródła
            ids[pieces.Count] = EosId;
            long T = ids.Length;
            var mask = new long[T];
            // Every position holds a real token, so the mask is all ones.
            for (int i = 0; i < T; i++) mask[i] = 1;

            // koder raz dla całego źródła – dekoder potem zna pełen kontekst
            long[] shE;
            var henc = _enc.Run(new[] { new OrtIn("input_ids", ids, new long[] { 1, T }),
                new OrtIn("attention_mask", mask, new long[] { 1, T }) }, "last_hidden_state", out shE);
            // Poszukiwanie zachłanne, dekoder liczony od zera na każdym kroku.
            var dec = new List<long> { PadId };
            // scn sums the log-probability of each chosen token, and n counts steps, including the
            // step that picks the end id.
            double scn = 0; int n = 0;
            for (int step = 0; step < MaxOut; step++)
            {
                var d = dec.ToArray();
                long[] shl;
                // The full decoder prefix is passed at each step with no cached state, so step k
                // processes k tokens, for at most 64 steps.
                var pred = _dec.Run(new[] { new OrtIn("encoder_attention_mask", mask, new long[] { 1, T }),
                    new OrtIn("input_ids", d, new long[] { 1, d.Length }),
                    new OrtIn("encoder_hidden_states", henc, shE) }, "logits", out shl);
                // log_softmax najlepszego tokenu na ostatniej pozycji
                int V = (int)shl[2];
                // Logits have shape [1, prefix length, V]; only the row for the last position is
                // read.
                int off = (d.Length - 1) * V, best = 0;
                float mx = float.NegativeInfinity;
                // The pad id is left out of both the choice and the normalization, so it is never
                // emitted. Ties keep the lower id.
                for (int v = 0; v < V; v++) if (v != PadId && pred[off + v] > mx) { mx = pred[off + v]; best = v; }
                double lse = 0;
                for (int v = 0; v < V; v++) if (v != PadId) lse += Math.Exp(pred[off + v] - mx);
                // The log_softmax of the best token is mx - (mx + log lse) = -log lse. When all
                // other tokens are negligible, lse is about 1 and the step adds about 0.
                scn -= Math.Log(lse);
                n++;
                // Id 0 is EosId; it is scored but not appended.
                if (best == 0) break;
                dec.Add(best);
            }
            conf = n > 0 ? scn / n : 0;             // im bliżej 0 tym pewniejsza odpowiedź
            var sb = new StringBuilder();
            // Starts at 1 to skip the leading pad token. Unknown, out-of-range and unmapped ids
            // are dropped.
            for (int i = 1; i < dec.Count; i++)
            {
                int id = (int)dec[i];
                if (id != _unk && id < _inv.Length && _inv[id] != null) sb.Append(_inv[id]);
            }
            // ▁ marks word starts, so replacing it with spaces rebuilds the words. A leading "- "
            // and trailing periods and spaces are then stripped.
            var outStr = sb.ToString().Replace('▁', ' ').Trim();
            if (outStr.StartsWith("- ")) outStr = outStr.Substring(2);
            return outStr.TrimEnd('.', ' ');
        }

        public void Dispose() { _enc.Dispose(); _dec.Dispose(); }
    }

    /// <summary>
    /// Czytnik modelu SentencePiece (protobuf) z podziałem Unigram (Viterbi) i BPE;
    /// obsługuje kawałki użytkownika i kawałki bajtowe &lt;0xNN&gt;.
    /// </summary>
    internal sealed class SentencePiece
    {
        /// <summary>
        /// Piece type codes as stored in field 3 of each piece entry; a piece with no type counts
        /// as Normal.
        /// </summary>
        private const int Normal = 1, Unknown = 2, UserDefined = 4, ByteType = 6;
        private readonly List<string> _pieces = new List<string>();
        private readonly List<float> _scores = new List<float>();
        private readonly Dictionary<string, int> _id = new Dictionary<string, int>();
        /// <summary>
        /// Maps a byte value to the id of its "&lt;0xNN&gt;" piece; EncodeBpe uses it for tokens
        /// absent from _id.
        /// </summary>
        private readonly Dictionary<int, int> _byte = new Dictionary<int, int>();
        /// <summary>
        /// User-defined pieces grouped by first char and sorted longest first, so EncodeBpe tries
        /// the longest match first.
        /// </summary>
        private readonly Dictionary<char, List<string>> _user = new Dictionary<char, List<string>>();
        /// <summary>
        /// Longest Normal or UserDefined piece in UTF-16 chars; it bounds the substring search in
        /// EncodeUnigram.
        /// </summary>
        private readonly int _maxLen;
        private readonly int _unk;
        /// <summary>
        /// Lowest score among Normal and UserDefined pieces, never above 0. The penalty for an
        /// unknown character is based on it.
        /// </summary>
        private readonly float _min;

        public SentencePiece(string path)
        {
            var b = File.ReadAllBytes(path);
            int p = 0;
            float min = 0;
            int maxlen = 0;
            int unk = 0;
            while (p < b.Length)
            {
                // A top-level field 1 with wire type 2 is one piece entry; every other field is
                // skipped by its wire type.
                ulong key = Varint(b, ref p);
                int field = (int)(key >> 3), wire = (int)(key & 7);
                if (wire == 2)
                {
                    int len = (int)Varint(b, ref p);
                    int end = p + len;
                    if (field == 1)
                    {
                        string piece = ""; float score = 0; int t = Normal;
                        while (p < end)
                        {
                            ulong k2 = Varint(b, ref p);
                            int f2 = (int)(k2 >> 3), w2 = (int)(k2 & 7);
                            // Inside an entry, field 1 is the piece text, field 2 a 4-byte float
                            // score and field 3 the varint type; other fields are skipped.
                            if (f2 == 1 && w2 == 2) { int n = (int)Varint(b, ref p); piece = Encoding.UTF8.GetString(b, p, n); p += n; }
                            else if (f2 == 2 && w2 == 5) { score = BitConverter.ToSingle(b, p); p += 4; }
                            else if (f2 == 3 && w2 == 0) t = (int)Varint(b, ref p);
                            else Skip(b, ref p, w2);
                        }
                        // The id is the entry's position in the file, counted for every type, so
                        // ids match the model's own numbering.
                        int id = _pieces.Count;
                        _pieces.Add(piece); _scores.Add(score);
                        if (t == Normal || t == UserDefined)
                        {
                            // Only Normal and UserDefined pieces are matched by text; when two
                            // pieces share the same text, the first id wins.
                            if (!_id.ContainsKey(piece)) _id[piece] = id;
                            if (score < min) min = score;
                            if (piece.Length > maxlen) maxlen = piece.Length;
                        }
                        if (t == UserDefined && piece.Length > 0)
                        {
                            List<string> l;
                            if (!_user.TryGetValue(piece[0], out l)) _user[piece[0]] = l = new List<string>();
                            l.Add(piece);
                        }
                        if (t == ByteType && piece.Length == 6 && piece.StartsWith("<0x"))
                            _byte[int.Parse(piece.Substring(3, 2), NumberStyles.HexNumber)] = id;
                        if (t == Unknown) unk = id;
                    }
                    // Jumps to the end of the entry whatever the inner loop consumed.
                    p = end;
                }
                else Skip(b, ref p, wire);
            }
            // Longest first: with user pieces "ab" and "abc", "abc" is tried first.
            foreach (var l in _user.Values) l.Sort((x, y) => y.Length.CompareTo(x.Length));
            _min = min;
            _maxLen = maxlen;
            _unk = unk;
        }

        private static ulong Varint(byte[] b, ref int p)
        {
            ulong r = 0; int sh = 0; byte c;
            // Each byte carries seven bits, low group first, and a set high bit means more bytes
            // follow. Bytes 0x96 0x01 give 0x16 + (1 << 7) = 150.
            do { c = b[p++]; r |= (ulong)(c & 0x7F) << sh; sh += 7; } while ((c & 0x80) != 0);
            return r;
        }

        private static void Skip(byte[] b, ref int p, int wire)
        {
            // Wire types 0, 1, 2 and 5 are skipped by their encoded size; any other wire type
            // throws.
            if (wire == 0) Varint(b, ref p);
            else if (wire == 1) p += 8;
            else if (wire == 2) { int n = (int)Varint(b, ref p); p += n; }
            else if (wire == 5) p += 4;
            else throw new Exception("SentencePiece: zły plik");
        }

        /// <summary>Podział na znaki z zachowaniem par surogatów.</summary>
        private static List<string> Chars(string s)
        {
            var r = new List<string>(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // Keeps a surrogate pair as one element, so a character outside the basic plane is
                // never split in half.
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                { r.Add(s.Substring(i, 2)); i++; }
                else r.Add(s[i].ToString());
            }
            return r;
        }

        public List<string> EncodeUnigram(string text, out double score)
        {
            var ch = Chars(text);
            int n = ch.Count;
            // best[i] is the highest total score covering the first i elements, prev[i] is where
            // the last piece of that path starts, and isUnk[i] tells whether that piece is the
            // unknown fallback.
            var best = new double[n + 1];
            var prev = new int[n + 1];
            var isUnk = new bool[n + 1];
            for (int i = 1; i <= n; i++) best[i] = double.NegativeInfinity;
            var sb = new StringBuilder();
            for (int i = 0; i < n; i++)
            {
                // Positions that no path reaches are skipped; position 0 starts at score 0.
                if (double.IsNegativeInfinity(best[i])) continue;
                sb.Length = 0;
                int id;
                // Grows the candidate one element at a time, up to _maxLen chars, and tries every
                // vocabulary piece that starts at i.
                for (int j = i; j < n && sb.Length < _maxLen; j++)
                {
                    sb.Append(ch[j]);
                    if (_id.TryGetValue(sb.ToString(), out id))
                    {
                        double s = best[i] + _scores[id];
                        if (s > best[j + 1]) { best[j + 1] = s; prev[j + 1] = i; isUnk[j + 1] = false; }
                    }
                }
                // znak spoza słownika – <unk> z wynikiem min - 10
                double u = best[i] + _min - 10;
                // Any element can be taken alone as unknown, so best[n] is always finite. min - 10
                // ranks this below any known piece of one element; for example, min -15 gives -25
                // per unknown character.
                if (u > best[i + 1]) { best[i + 1] = u; prev[i + 1] = i; isUnk[i + 1] = true; }
            }
            // For empty text n is 0, so the score is 0 and the list is empty.
            score = best[n];
            var rev = new List<string>();
            bool pu = false;
            // Walks back from the end, so a run of unknown characters adds <unk> once, and Reverse
            // restores the order. Example: with x and y as pieces and two unknown characters
            // between them, the result is x, <unk>, y.
            for (int i = n; i > 0; i = prev[i])
            {
                if (!isUnk[i]) { rev.Add(string.Concat(ch.GetRange(prev[i], i - prev[i]))); pu = false; }
                else
                {
                    // wiele nieznanych znaków pod rząd tworzy jeden <unk>
                    if (!pu) rev.Add(_pieces[_unk]);
                    pu = true;
                }
            }
            rev.Reverse();
            return rev;
        }

        /// <summary>BPE bez kolejki: scalaj sąsiednią parę o najwyższym wyniku, aż scalanie
        /// będzie niemożliwe.</summary>
        public List<int> EncodeBpe(string text)
        {
            // Spaces become ▁ and the text is capped at 512 chars. It is then split into
            // user-defined pieces by longest match, or into single characters with surrogate pairs
            // kept whole.
            var s = text.Replace(' ', '▁');
            if (s.Length > 512) s = s.Substring(0, 512);   // zbyt długi tekst jest ucinany
            var tok = new List<string>();
            for (int i = 0; i < s.Length;)
            {
                string best = null;
                List<string> us;
                if (_user.TryGetValue(s[i], out us))
                    foreach (var u in us)
                        if (string.CompareOrdinal(s, i, u, 0, u.Length) == 0) { best = u; break; }
                if (best == null) best = char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]) ? s.Substring(i, 2) : s[i].ToString();
                tok.Add(best);
                i += best.Length;
            }
            // Each pass merges the adjacent pair whose joined text has the highest score; ties go
            // to the leftmost pair. Example: if "ab" scores -1 and "bc" scores -2, "a b c" becomes
            // "ab c". The loop stops at one token or when no adjacent pair forms a known piece.
            while (tok.Count > 1)
            {
                int bi = -1; double bs = double.NegativeInfinity;
                for (int i = 0; i + 1 < tok.Count; i++)
                {
                    int id;
                    if (_id.TryGetValue(tok[i] + tok[i + 1], out id) && _scores[id] > bs) { bs = _scores[id]; bi = i; }
                }
                if (bi < 0) break;
                tok[bi] = tok[bi] + tok[bi + 1];
                tok.RemoveAt(bi + 1);
            }
            var res = new List<int>(tok.Count);
            foreach (var t in tok)
            {
                int id;
                // Known tokens map directly. Any other token becomes one id per UTF-8 byte, with
                // <unk> for bytes that have no piece; for example, an unknown "é" gives two
                // byte-piece ids.
                if (_id.TryGetValue(t, out id)) { res.Add(id); continue; }
                // brak w słowniku: kawałki bajtowe <0xNN>
                int b;
                foreach (var by in Encoding.UTF8.GetBytes(t)) res.Add(_byte.TryGetValue(by, out b) ? b : _unk);
            }
            return res;
        }
    }
}
