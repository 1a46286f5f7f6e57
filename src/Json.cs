/*
 * Recursive-descent JSON reader that walks the text with one index passed by ref. Value dispatches
 * on the next non-space character to object, array, string, literal or number parsing, and each
 * step advances the index past what it consumed. Parse requires the whole text to be one value
 * followed only by whitespace and reports malformed input with FormatException, which ParseObj
 * turns into null. The Get helpers read typed values from the resulting dictionaries and return a
 * default instead of throwing when a key is missing or has another type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TravelGallery
{
    /// <summary>
    /// Czytnik JSON. Obiekty to Dictionary&lt;string, object&gt;, tablice object[], liczby long
    /// albo double, dalej bool, string i null. Każdy getter przyjmuje o == null.
    /// </summary>
    public static class Json
    {
        /// <summary>Null (nie wyjątek) dla null, błędnego tekstu albo tekstu, który nie jest obiektem.</summary>
        public static Dictionary<string, object> ParseObj(string s)
        {
            // Valid JSON whose top level is an array or a scalar also yields null through the as
            // cast.
            try { return Parse(s) as Dictionary<string, object>; }
            catch (FormatException) { return null; }
        }

        /// <summary>Całość tekstu jako jedna wartość; FormatException przy błędzie.</summary>
        public static object Parse(string s)
        {
            // Null input returns null without throwing, while an empty or whitespace-only string
            // reaches Value and throws.
            if (s == null) return null;
            int i = 0;
            object v = Value(s, ref i);
            Ws(s, ref i);
            if (i < s.Length) throw new FormatException("json: tekst po wartosci");
            return v;
        }

        public static object Get(object o, string key)
        {
            var d = o as Dictionary<string, object>;
            object v;
            // A missing key, a null key or a non-object o all give null, which cannot be told
            // apart from an explicit JSON null.
            return d != null && key != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static Dictionary<string, object> GetObj(object o, string key) { return Get(o, key) as Dictionary<string, object>; }

        /// <summary>
        /// A non-string value such as a number or bool gives def, not its text.
        /// </summary>
        public static string GetStr(object o, string key, string def) { return Get(o, key) as string ?? def; }

        /// <summary>Liczba albo tekst z liczbą (ffprobe pisze "duration":"12.3").</summary>
        public static double GetNum(object o, string key, double def)
        {
            object v = Get(o, key);
            if (v is long) return (long)v;
            if (v is double) return (double)v;
            double r;
            if (v is string && double.TryParse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture, out r)) return r;
            return def;
        }

        public static int GetInt(object o, string key, int def)
        {
            double v = GetNum(o, key, double.NaN);
            // Fractions truncate toward zero (2.9 becomes 2, -2.9 becomes -2). The NaN default
            // marks a missing or unparsable value, and numbers outside the int range also fall
            // back to def.
            return double.IsNaN(v) || v < int.MinValue || v > int.MaxValue ? def : (int)v;
        }

        public static bool GetBool(object o, string key, bool def)
        {
            object v = Get(o, key);
            return v is bool ? (bool)v : def;
        }

        public static List<Dictionary<string, object>> GetObjList(object o, string key)
        {
            var r = new List<Dictionary<string, object>>();
            var a = Get(o, key) as object[];
            // Non-object elements are skipped, so the list can be shorter than the array.
            if (a != null) foreach (object v in a) if (v is Dictionary<string, object>) r.Add((Dictionary<string, object>)v);
            return r;
        }

        public static List<string> GetStrList(object o, string key)
        {
            var r = new List<string>();
            var a = Get(o, key) as object[];
            if (a != null) foreach (object v in a) if (v is string) r.Add((string)v);
            return r;
        }

        /// <summary>
        /// U+FEFF is skipped too, so text starting with a byte-order mark parses.
        /// </summary>
        static void Ws(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r' || s[i] == '\uFEFF')) i++;
        }

        static FormatException Bad(int i) { return new FormatException("json: blad w znaku " + i); }

        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) throw Bad(i);
            char c = s[i];
            if (c == '{')
            {
                // Keys compare ordinally, and a duplicate key overwrites the earlier value.
                var d = new Dictionary<string, object>(StringComparer.Ordinal);
                i++; Ws(s, ref i);
                // The empty object is handled up front so the loop below can demand a key.
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw Bad(i);
                    string k = Str(s, ref i);
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw Bad(i);
                    i++;
                    d[k] = Value(s, ref i);
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return d; }
                    throw Bad(i);
                }
            }
            if (c == '[')
            {
                var a = new List<object>();
                i++; Ws(s, ref i);
                // The empty array is handled here so the loop below always expects a value.
                if (i < s.Length && s[i] == ']') { i++; return a.ToArray(); }
                while (true)
                {
                    // Elements are collected in a list and returned as object[], the type
                    // GetObjList and GetStrList cast to.
                    a.Add(Value(s, ref i));
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return a.ToArray(); }
                    throw Bad(i);
                }
            }
            if (c == '"') return Str(s, ref i);
            // Literals are matched ordinally at i; anything else goes to Num, which throws when no
            // number is there.
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            return Num(s, ref i);
        }

        static bool Word(string s, ref int i, string w)
        {
            // A truncated literal such as "tru" compares unequal, so it does not match.
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        static object Num(string s, ref int i)
        {
            int st = i;
            bool real = false;
            if (i < s.Length && s[i] == '-') i++;
            while (i < s.Length)
            {
                char c = s[i];
                if (c >= '0' && c <= '9') { i++; continue; }
                // '+' and '-' after the first character are accepted only once a '.', 'e' or 'E'
                // has been seen, so 1e-5 is read whole while 1-5 stops at the '-'.
                if (c == '.' || c == 'e' || c == 'E' || ((c == '+' || c == '-') && real)) { real = true; i++; continue; }
                break;
            }
            string t = s.Substring(st, i - st);
            long l; double d;
            // Integers that fit in a long stay long; larger ones fall through to double, so
            // 9223372036854775808 becomes 9.2233720368547758E18.
            if (!real && long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            if (t.Length > 0 && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            throw Bad(st);
        }

        static string Str(string s, ref int i)
        {
            // Called with i on the opening quote; it returns with i just past the closing quote.
            i++; // "
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw Bad(i);
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    // Other escapes, including \" \\ and \/, append the character itself.
                    default: sb.Append(e); break;
                }
            }
            // Reached when the text ends before a closing quote.
            throw Bad(i);
        }
    }
}
