using System;
using System.Collections.Generic;
using System.Globalization;

namespace TravelGallery
{
    /// <summary>
    /// Tłumaczenia. Kluczem jest polski tekst ze źródeł; po polsku, dla nieznanego klucza albo null
    /// zwraca go bez zmian. Ui to język okna, zasobnika i logu; Cur to język bieżącego żądania HTTP
    /// (ustawia go serwer, bez niego obowiązuje Ui).
    /// </summary>
    public static class L
    {
        // Wypełniana raz, potem tylko czytana z wielu wątków.
        static readonly Dictionary<string, string> En = Fill();

        static Dictionary<string, string> Fill()
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            LangEn.FillGui(d);
            LangEn.FillServer(d);
            return d;
        }

        static string _ui = Auto();
        [ThreadStatic] static string _cur;

        /// <summary>Zawsze "pl" albo "en".</summary>
        public static string Ui
        {
            get { return _ui; }
            set { _ui = Norm(value) ?? _ui; }
        }

        /// <summary>Język żądania w tym wątku; bez ustawienia - Ui.</summary>
        public static string Cur
        {
            get { return _cur ?? _ui; }
            set { _cur = Norm(value); }
        }

        public static CultureInfo UiCulture { get { return CultureFor(Ui); } }
        public static CultureInfo Culture { get { return CultureFor(Cur); } }

        static CultureInfo CultureFor(string lang)
        {
            return CultureInfo.GetCultureInfo(lang == "pl" ? "pl-PL" : "en-US");
        }

        /// <summary>"pl" / "en", albo null dla null, "" i nieznanego.</summary>
        public static string Norm(string lang)
        {
            if (string.IsNullOrEmpty(lang)) return null;
            lang = lang.Trim().ToLowerInvariant();
            return lang == "pl" || lang == "en" ? lang : null;
        }

        /// <summary>Null, "" i nieznany język zostawiają Ui bez zmian.</summary>
        public static void SetUi(string lang) { Ui = lang; }

        /// <summary>"" = automatycznie (język interfejsu Windows), inaczej podany.</summary>
        public static void ChooseUi(string lang) { Ui = string.IsNullOrEmpty(lang) ? Auto() : lang; }

        static string Auto()
        {
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pl" ? "pl" : "en";
        }

        static string In(string lang, string s)
        {
            string t;
            if (s == null || lang == "pl" || !En.TryGetValue(s, out t)) return s;
            return t;
        }

        public static string U(string s) { return In(Ui, s); }
        public static string FU(string fmt, params object[] a) { return string.Format(UiCulture, U(fmt), a); }
        public static string T(string s) { return In(Cur, s); }
        public static string F(string fmt, params object[] a) { return string.Format(Culture, T(fmt), a); }

        /// <summary>
        /// Liczebnik po polsku: 1 plik, 2-4 pliki (bez 12-14), 5 plików. Po angielsku klucz
        /// "jeden|kilka|wiele" daje "one|many"; pierwsza część tylko dla 1.
        /// </summary>
        public static string PU(int n, string one, string few, string many)
        {
            if (Ui == "en")
            {
                string t;
                if (En.TryGetValue(one + "|" + few + "|" + many, out t))
                {
                    string[] p = t.Split('|');
                    return n == 1 ? p[0] : p[p.Length - 1];
                }
            }
            if (n == 1) return one;
            int d = n % 10, h = n % 100;
            return d >= 2 && d <= 4 && (h < 12 || h > 14) ? few : many;
        }
    }
}
