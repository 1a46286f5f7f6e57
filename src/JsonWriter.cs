/*
 * Builds compact JSON text in one StringBuilder. A stack holds one flag per open object or array,
 * recording whether that container already has a member. Next reads the flag to decide whether a
 * comma comes first, Open pushes a fresh false and Close pops it. Every value or property writer
 * goes through Next, and strings go through Quote for escaping. Each Obj, Arr, ObjProp or ArrProp
 * must be matched by EndObj or EndArr, because Close pops the stack and throws when it is empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TravelGallery
{
    /// <summary>
    /// Zwięzły zapis JSON (bez spacji), przecinki same. Każda metoda zwraca ten sam obiekt, więc
    /// wywołania da się łączyć.
    /// </summary>
    public class JsonWriter
    {
        /// <summary>
        /// Every writer method appends here and the Buffer property exposes it, so ToString returns
        /// all text written so far.
        /// </summary>
        readonly StringBuilder _sb;
        // Dla każdego otwartego obiektu / tablicy: czy ma już element (wtedy następny po przecinku).
        readonly Stack<bool> _has = new Stack<bool>();

        /// <summary>
        /// The default capacity of 256 characters only sizes the first buffer; larger output grows
        /// it.
        /// </summary>
        public JsonWriter() : this(256) { }
        public JsonWriter(int capacity) { _sb = new StringBuilder(capacity); }

        /// <summary>Surowy bufor - na długie ciągi liczb pisane bez narzutu metod.</summary>
        public StringBuilder Buffer { get { return _sb; } }

        public override string ToString() { return _sb.ToString(); }

        /// <summary>
        /// At top level the stack is empty and nothing is written. Otherwise the top flag is
        /// replaced by true: the first Val in a new Arr sees false and writes no comma, and the
        /// second sees true and writes ','.
        /// </summary>
        void Next()
        {
            if (_has.Count == 0) return;
            if (_has.Pop()) _sb.Append(',');
            _has.Push(true);
        }

        /// <summary>
        /// The name counts as the member, so it calls Next and the value written after it adds no
        /// comma of its own.
        /// </summary>
        JsonWriter Name(string name)
        {
            Next();
            Quote(_sb, name);
            _sb.Append(':');
            return this;
        }

        /// <summary>
        /// Open does not call Next, so Obj and Arr call it first, while ObjProp and ArrProp rely on
        /// Name having done so.
        /// </summary>
        JsonWriter Open(char c) { _sb.Append(c); _has.Push(false); return this; }
        JsonWriter Close(char c) { _has.Pop(); _sb.Append(c); return this; }

        public JsonWriter Obj() { Next(); return Open('{'); }
        public JsonWriter EndObj() { return Close('}'); }
        public JsonWriter Arr() { Next(); return Open('['); }
        public JsonWriter EndArr() { return Close(']'); }
        public JsonWriter ObjProp(string name) { return Name(name).Open('{'); }
        public JsonWriter ArrProp(string name) { return Name(name).Open('['); }

        public JsonWriter Prop(string name, string value) { Name(name); Quote(_sb, value); return this; }
        public JsonWriter Prop(string name, bool value) { Name(name)._sb.Append(value ? "true" : "false"); return this; }
        public JsonWriter Prop(string name, int value) { Name(name)._sb.Append(value.ToString(CultureInfo.InvariantCulture)); return this; }
        public JsonWriter Prop(string name, long value) { Name(name)._sb.Append(value.ToString(CultureInfo.InvariantCulture)); return this; }

        /// <summary>Liczba z najwyżej tyloma miejscami po przecinku; NaN i nieskończoność jako null.</summary>
        public JsonWriter Prop(string name, double value, int decimals)
        {
            Name(name);
            // JSON has no literal for NaN or infinity, so these become null. Otherwise the pattern
            // "0." plus decimals '#' drops trailing zeros: with decimals 2, 3.14159 gives "3.14"
            // and 2.0 gives "2"; decimals of 0 or less round to a whole number.
            if (double.IsNaN(value) || double.IsInfinity(value)) _sb.Append("null");
            else _sb.Append(value.ToString(decimals > 0 ? "0." + new string('#', decimals) : "0", CultureInfo.InvariantCulture));
            return this;
        }

        /// <summary>Gotowy tekst JSON jako wartość.</summary>
        public JsonWriter PropRaw(string name, string rawJson) { Name(name)._sb.Append(rawJson); return this; }

        /// <summary>
        /// Val writes bare array elements and calls Next for the comma, like Name does for
        /// properties.
        /// </summary>
        public JsonWriter Val(string value) { Next(); Quote(_sb, value); return this; }
        public JsonWriter Val(int value) { Next(); _sb.Append(value.ToString(CultureInfo.InvariantCulture)); return this; }
        public JsonWriter Val(long value) { Next(); _sb.Append(value.ToString(CultureInfo.InvariantCulture)); return this; }

        /// <summary>Tekst w cudzysłowie, ucieczki jak w Prop; null jako null.</summary>
        public static string Str(string s)
        {
            // The capacity guess is the length plus two quotes; a null string writes the four
            // characters of null.
            var sb = new StringBuilder((s == null ? 4 : s.Length) + 2);
            Quote(sb, s);
            return sb.ToString();
        }

        static void Quote(StringBuilder sb, string s)
        {
            // Null becomes an unquoted null rather than an empty string.
            if (s == null) { sb.Append("null"); return; }
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        // znaki sterujące oraz separatory wierszy, które psują JavaScript
                        if (c < ' ' || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
