/*
 * Keeps the Premium state in static fields guarded by Sync. Load reads licence.json at start-up,
 * ReloadIfChanged reads it again when its write time differs, Activate stores a purchase sent from
 * a phone, and Revoke deletes it. A licence is marked valid only after Check passes: Check
 * verifies the RSA-SHA1 signature of the purchase JSON against PlayKey, then checks the package,
 * product, purchase state and token. A one-time product never expires. A subscription is valid for
 * SubDays from the stored renewal time, so Valid is recomputed from the clock on every read.
 * _lastActive remembers the last announced state, so only changes are reported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TravelGallery
{
    // Licencja Premium Travel Galerii.
    //
    // Zakup z Google Play przychodzi z aplikacji Android, serwer sprawdza podpis i zapisuje
    // go w licence.json obok danych. Jak plik jest i jest wazny, jest Premium. Jak go nie ma, nie ma.
    public static class Licence
    {
        // Klucz publiczny RSA aplikacji w Google Play (schemat licencjonowania). Nie jest
        // tajemnica, wiec idzie w kodzie. Nim sprawdza sie podpis pary JSON + signature z zakupu.
        public const string PlayKey = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAl6l/OQ+OZtBhE6zEeu3V"
                                    + "DCxPcEs/GexaHWHYfQgKMq+ASWjDMyrb9hKhgHQOSK96YYbFPCCLQKqY3s7fDP1z"
                                    + "pwvvEbaxXqQlJnuzfD8X6R69bZjehf86t9f1k0t8HavBGx5G2GaexjFbRIivY8cs"
                                    + "u0O53m7CnAY55X6xo8+lOXa/kY9cO/+qXIQVQv+kATdgF7Ir2mUN4yGdZnkRWhIB"
                                    + "jbGzHF5juCzaRQB1BNhFmOdfWaTNc1zvcHQCBe+FVkrn3dnl+S/ud4xjpONiPGer"
                                    + "MJH//RK42NQ/0EMCsu6Adc35+FDSwFis9oCSuZytcpp2hVmYUR2ClB7IkXIr+MAx"
                                    + "4QIDAQAB";

        /// <summary>
        /// Compared exactly with packageName in the signed purchase data.
        /// </summary>
        public const string Package    = "com.talravo.gallery";
        public const string Product    = "travel_gallery_premium";      // jednorazowa, na zawsze
        public const string SubProduct = "travel_gallery_premium_sub";  // 30 dni, odnawialna
        public const int SubDays = 30;  // dni waznosci subskrypcji od odnowienia

        // Od ilu dni do wygasniecia subskrypcji zaczyna sie ostrzezenie.
        public const int WarnDays = 5;

        /// <summary>
        /// Set once a licence has passed Check. For a subscription it stays true after expiry,
        /// which lets Kind tell "expired" from "free".
        /// </summary>
        static bool           _valid;
        static bool           _sub;         // subskrypcja (30 dni, bez wieczystej licencji)
        static bool           _lastActive;  // ostatnio ogloszony stan
        /// <summary>
        /// UTC renewal time of a subscription. It is MinValue for a one-time purchase.
        /// </summary>
        static DateTime       _renewed = DateTime.MinValue;
        /// <summary>
        /// purchaseToken of the stored purchase. Activate compares it to recognise a renewal, and
        /// Revoke requires it to match.
        /// </summary>
        static string         _token   = "";
        static string         _activated = "";
        static string         _device    = "";
        static readonly object Sync    = new object();
        static DateTime       _mtime   = DateTime.MinValue; // czas zapisu pliku przy ostatnim odczycie

        /// <summary>
        /// When true, Active and Kind report a fully unlocked build whatever the file holds.
        /// </summary>
        public static readonly bool FromSource = false;

        public static string FilePath
        {
            get { return System.IO.Path.Combine(Cfg.DataDir, "licence.json"); }
        }

        /// <summary>
        /// A subscription counts only while the clock is before Until. A one-time purchase needs
        /// only _valid.
        /// </summary>
        static bool Valid
        {
            get { return _valid && (!_sub || DateTime.UtcNow < Until); }
        }

        // Czy wolno korzystac z funkcji Premium. W wersji ze zrodel zawsze.
        public static bool Active
        {
            get { return FromSource || Valid; }
        }

        // Czy jest wazny zakup lub subskrypcja
        public static bool Purchased { get { return Valid; } }

        // Czy to subskrypcja (terminowa, wygasa) a nie jednorazowy zakup (nigdy nie wygasa)
        public static bool Subscription { get { return _valid && _sub; } }

        // Do kiedy wazna subskrypcja; MinValue, gdy jej nie ma.
        public static DateTime Until
        {
            get { return _valid && _sub ? _renewed.AddDays(SubDays) : DateTime.MinValue; }
        }

        // Until w milisekundach od 1970; 0, gdy brak subskrypcji.
        public static long UntilMs
        {
            get
            {
                DateTime u = Until;
                // Milliseconds since 1970-01-01 UTC. _renewed is parsed or taken as UTC, so the
                // difference is an exact offset.
                return u == DateTime.MinValue ? 0 : (long)(u - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            }
        }

        // Dni do wygasniecia subskrypcji; -1, gdy to nie subskrypcja.
        public static int DaysLeft
        {
            get
            {
                if (!Subscription) { return -1; }
                double d = (Until - DateTime.UtcNow).TotalDays;
                // Partial days round up. For example, 4.2 days left gives 5, so Expiring turns
                // true once at most WarnDays (5) days remain, and 5.1 days still gives 6. After
                // expiry it reports 0.
                return d <= 0 ? 0 : (int)Math.Ceiling(d);
            }
        }

        // Czy subskrypcja wkrotce wygasa
        public static bool Expiring { get { return Subscription && DaysLeft <= WarnDays; } }

        // sub, lifetime, expired, free, source
        public static string Kind
        {
            get
            {
                // Order matters. A valid licence is checked first, then a loaded but expired
                // subscription. FromSource decides between "source" and "free" only when no
                // licence was loaded.
                if (Purchased) { return Subscription ? "sub" : "lifetime"; }
                if (Subscription) { return "expired"; }
                return FromSource ? "source" : "free";
            }
        }

        public static string Activated { get { return _activated; } }
        public static string Device    { get { return _device; } }

        // Wczytuje licencje przy starcie i opisuje jej stan w dzienniku.
        public static void Load()
        {
            // _lastActive is set under the lock together with the read, so the first
            // ReloadIfChanged compares against the start-up state and does not announce it again.
            lock (Sync)
            {
                ReadFile();
                _lastActive = Valid;
            }
            if (Valid && _sub)
            {
                Logger.Info(L.FU("Premium: subskrypcja z Google Play, na serwerze do {0}",
                    Until.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            }
            else if (Valid)
            {
                Logger.Info(L.FU("Premium: zakup z Google Play ({0})", _activated));
            }
            else if (_valid && _sub)
            {
                Logger.Warn(L.U("Premium: subskrypcja na serwerze wygasla - polacz telefon z aktywna subskrypcja"));
            }
            else if (FromSource)
            {
                Logger.Info(L.U("Premium: wersja ze zrodel (TravelGallery.cmd) - wszystkie funkcje"));
            }
            else
            {
                Logger.Info(L.U("Premium: wersja darmowa - zakup w aplikacji Android odblokuje funkcje Premium po polaczeniu z serwerem"));
            }
        }

        // Wczytuje licencje ponownie, gdy plik sie zmienil. Zwraca true, gdy zmienil sie stan Premium.
        public static bool ReloadIfChanged()
        {
            // MinValue stands for a missing file. A deleted file then differs from the stored
            // _mtime and triggers a re-read, and a file that stays missing matches the MinValue
            // set by ReadFile. Any error while reading the time skips this round.
            DateTime m = DateTime.MinValue;
            try { if (System.IO.File.Exists(FilePath)) { m = System.IO.File.GetLastWriteTimeUtc(FilePath); } }
            catch { return false; }

            bool reloaded, active;
            lock (Sync)
            {
                reloaded = (m != _mtime);
                if (reloaded)
                {
                    ReadFile();
                }
                // Checked even without a re-read, because a subscription can expire by the clock
                // alone. That case reaches the expiry warning below.
                active = Valid;
                if (active == _lastActive)
                {
                    return false;
                }
                _lastActive = active;
            }

            // Logging happens outside the lock so that Sync is held only for the state change.
            if (reloaded)
            {
                Logger.Info(active
                    ? L.U("Premium: licencja przyszla z innego komputera")
                    : L.U("Premium: licencja usunieta na innym komputerze"));
            }
            else
            {
                Logger.Warn(L.U("Premium: subskrypcja na serwerze wygasla - polacz telefon z aktywna subskrypcja"));
            }
            return true;
        }

        static void ReadFile()
        {
            // Every field is reset first, so a missing, unreadable or rejected file leaves no
            // licence.
            _valid = false;
            _sub = false;
            _renewed = DateTime.MinValue;
            _token = "";
            _activated = "";
            _device = "";
            _mtime = DateTime.MinValue;
            string path = FilePath;
            if (!System.IO.File.Exists(path)) { return; }
            try
            {
                // _mtime is taken before parsing. A file that fails Check is therefore not read
                // again until its write time changes.
                _mtime = System.IO.File.GetLastWriteTimeUtc(path);
                Dictionary<string, object> obj = Json.ParseObj(System.IO.File.ReadAllText(path, Encoding.UTF8));
                string tok;
                bool sub;
                string why = Check(Json.GetStr(obj, "data", ""), Json.GetStr(obj, "signature", ""), out tok, out sub);
                if (why != null)
                {
                    Logger.Warn(L.FU("licence.json: {0}", L.U(why)));
                    return;
                }
                if (sub)
                {
                    DateTime renewed;
                    // A time without a zone is assumed to be UTC, and any zoned time is converted
                    // to UTC.
                    if (!DateTime.TryParse(Json.GetStr(obj, "renewed", ""), CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out renewed))
                    {
                        Logger.Warn(L.U("licence.json: subskrypcja bez daty odnowienia"));
                        return;
                    }
                    // A renewal date too far ahead would extend Until beyond 30 days from now, so
                    // the file is rejected.
                    if (!RenewedOk(renewed, DateTime.UtcNow))
                    {
                        Logger.Warn(L.U("licence.json: data odnowienia subskrypcji z przyszłości - licencja nieważna"));
                        return;
                    }
                    _renewed = renewed;
                }
                _valid = true;
                _sub = sub;
                _token = tok;
                _activated = Json.GetStr(obj, "activated", "");
                _device = Json.GetStr(obj, "device", "");
            }
            catch (Exception ex)
            {
                Logger.Warn(L.FU("licence.json: {0}", ex.Message));
            }
        }

        // Data odnowienia moze lezec najwyzej dobe w przyszlosci (roznice zegarow).
        static bool RenewedOk(DateTime renewedUtc, DateTime nowUtc)
        {
            // Example: a renewal 20 hours ahead of the clock passes, and one 30 hours ahead fails.
            return renewedUtc <= nowUtc.AddDays(1);
        }

        // Sprawdza zakup z Google Play. Zwraca null, gdy jest dobry, a w przeciwnym razie powod.
        public static string Check(string data, string signature, out string token)
        {
            bool sub;
            return Check(data, signature, out token, out sub);
        }

        // Jak wyzej; sub mowi, czy to subskrypcja
        public static string Check(string data, string signature, out string token, out bool sub)
        {
            token = "";
            sub = false;
            if (PlayKey.Length == 0)
            {
                return "ten serwer nie ma jeszcze klucza Google Play - zakupu nie da sie sprawdzic";
            }
            // An empty data or signature string is rejected before any crypto work.
            if (String.IsNullOrEmpty(data) || String.IsNullOrEmpty(signature))
            {
                return "brak danych zakupu";
            }
            // The signature is checked on the raw data string before parsing, so every field read
            // below comes from the signed text.
            if (!Verify(data, signature))
            {
                return "zly podpis Google Play";
            }
            Dictionary<string, object> obj;
            try { obj = Json.ParseObj(data); }
            catch { obj = null; }
            if (obj == null)
            {
                return "nieczytelne dane zakupu";
            }
            // podpis Google jest prawdziwy, ale zakup moze byc innej aplikacji
            if (Json.GetStr(obj, "packageName", "") != Package)
            {
                return "zakup innej aplikacji";
            }
            // Both the list form productIds and the single productId are gathered. If both
            // products appear, the one-time Product wins and sub stays false.
            List<string> ids = Json.GetStrList(obj, "productIds") ?? new List<string>();
            string one = Json.GetStr(obj, "productId", "");
            if (one.Length > 0) { ids.Add(one); }
            if (ids.Contains(Product)) { sub = false; }
            else if (ids.Contains(SubProduct)) { sub = true; }
            else { return "to nie jest zakup Premium"; }

            // A missing purchaseState reads as 0, which is accepted as paid.
            if (Json.GetInt(obj, "purchaseState", 0) != 0)
            {
                return "zakup nie jest jeszcze oplacony";
            }
            token = Json.GetStr(obj, "purchaseToken", "");
            if (token.Length == 0)
            {
                return "brak danych zakupu";
            }
            return null;
        }

        // Zapisuje zakup przyslany z telefonu. Zwraca null albo powod odmowy.
        public static string Activate(string data, string signature, string device)
        {
            string tok;
            bool sub;
            // A rejected purchase returns Check's reason and leaves the stored state untouched.
            string why = Check(data, signature, out tok, out sub);
            if (why != null)
            {
                return why;
            }
            lock (Sync)
            {
                // Wieczysta licencja juz jest - nic do zmiany.
                if (_valid && !_sub) { return null; }
                // Ta sama subskrypcja przyszla ponownie - to przedluzenie.
                bool reserve = _valid && _sub && sub && _token == tok;
                // Inside the lock: a stored lifetime licence makes any later purchase a no-op, and
                // a repeated subscription with the same token counts as a renewal.
                DateTime now = DateTime.UtcNow;
                // A renewal keeps the original activation stamp. Anything else gets the current
                // local time.
                string activated = (reserve && _activated.Length > 0) ? _activated : DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                JsonWriter w = new JsonWriter();
                w.Obj();
                w.Prop("v", 2);
                w.Prop("data", data);
                w.Prop("signature", signature);
                w.Prop("activated", activated);
                w.Prop("device", device ?? "");
                // Only subscriptions store "renewed". Each activation sets it to now, so Until
                // becomes now plus SubDays.
                if (sub) { w.Prop("renewed", now.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)); }
                w.EndObj();

                string path = FilePath;
                // The full text is written to a .tmp file first, and licence.json is then replaced
                // by moving it into place.
                string tmp = path + ".tmp";
                System.IO.File.WriteAllText(tmp, w.ToString(), new UTF8Encoding(false));
                if (System.IO.File.Exists(path)) { System.IO.File.Delete(path); }
                System.IO.File.Move(tmp, path);
                // The new write time is remembered so that the next ReloadIfChanged does not
                // mistake this write for a change made on another computer.
                _mtime = System.IO.File.GetLastWriteTimeUtc(path);

                _valid = true;
                _sub = sub;
                _renewed = sub ? now : DateTime.MinValue;
                _token = tok;
                _activated = activated;
                _device = device ?? "";
                // Marked as already announced, because the log lines below report this change.
                _lastActive = true;
                string name = String.IsNullOrEmpty(device) ? "?" : Logger.P(device);
                if (reserve)
                {
                    Logger.Info(L.FU("Premium: subskrypcja przedluzona do {0} - telefon {1}",
                        Until.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), name));
                }
                else if (sub)
                {
                    Logger.Info(L.FU("Premium: aktywne do {0} - subskrypcja z Google Play przyszla z telefonu {1}",
                        Until.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), name));
                }
                else
                {
                    Logger.Info(L.FU("Premium: aktywne - zakup z Google Play przyszedl z telefonu {0}", name));
                }
                Server.InvalidatePayload();
                return null;
            }
        }

        // Usuwa licencje po zwrocie lub koncu subskrypcji w Google Play, o ile token sie zgadza.
        public static bool Revoke(string token)
        {
            lock (Sync)
            {
                // A token that differs from the stored one is refused, so the refund of a
                // different purchase leaves this licence in place.
                if (!_valid || String.IsNullOrEmpty(token) || token != _token)
                {
                    return false;
                }
                // If the delete fails, the in-memory state is kept and false is returned.
                try { System.IO.File.Delete(FilePath); }
                catch (Exception ex)
                {
                    Logger.Warn(L.FU("licence.json: {0}", ex.Message));
                    return false;
                }
                bool wasSub = _sub;
                _valid = false;
                _sub = false;
                _renewed = DateTime.MinValue;
                _token = "";
                _activated = "";
                _device = "";
                _mtime = DateTime.MinValue;
                _lastActive = false;
                Logger.Info(wasSub
                    ? L.U("Premium: subskrypcja zakonczona w Google Play - licencja usunieta")
                    : L.U("Premium: zakup cofniety w Google Play (zwrot) - licencja usunieta"));
                Server.InvalidatePayload();
                return true;
            }
        }

        // Sprawdza podpis Google Play (SHA1 z RSA) kluczem PlayKey. Kazdy blad to zly podpis.
        static bool Verify(string data, string signatureB64)
        {
            try
            {
                // The signature is PKCS#1 v1.5 with SHA-1 over the UTF-8 bytes of data. Any
                // exception, such as bad Base64, a malformed key or a wrong signature length, ends
                // as false.
                RSAParameters p = ReadPublicKey(Convert.FromBase64String(PlayKey));
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                using (SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider())
                {
                    // Keeps the imported key out of the system key store.
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(p);
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(data), sha, Convert.FromBase64String(signatureB64));
                }
            }
            catch { return false; }
        }

        // Klucz w DER: SEQUENCE {SEQUENCE {OID, NULL}, BIT STRING {SEQUENCE {INTEGER modulus, INTEGER exponent}}}.
        static RSAParameters ReadPublicKey(byte[] der)
        {
            // Walks the DER by hand. The algorithm SEQUENCE is skipped by its length without
            // checking the OID, and the first byte of the BIT STRING (the unused-bit count) must
            // be 0.
            int i = 0;
            Tag(der, ref i, 0x30);
            Len(der, ref i);
            Tag(der, ref i, 0x30);
            int skip = Len(der, ref i);
            i += skip;
            Tag(der, ref i, 0x03);
            Len(der, ref i);
            if (der[i++] != 0) { throw new FormatException("bit string"); }
            Tag(der, ref i, 0x30);
            Len(der, ref i);
            return new RSAParameters
            {
                Modulus  = Int(der, ref i),
                Exponent = Int(der, ref i),
            };
        }

        static void Tag(byte[] b, ref int i, byte tag)
        {
            if (b[i++] != tag) { throw new FormatException("DER"); }
        }

        // Dlugosc DER w formie krotkiej lub dlugiej (do 3 bajtow).
        static int Len(byte[] b, ref int i)
        {
            // In short form, a byte below 0x80 is the length itself. In long form, the low 7 bits
            // give how many big-endian bytes follow. Example: 0x82 0x01 0x0F gives 271.
            int n = b[i++];
            if (n < 0x80) { return n; }
            int known = n & 0x7F, len = 0;
            if (known > 3) { throw new FormatException("DER"); }
            for (int k = 0; k < known; k++) { len = (len << 8) | b[i++]; }
            return len;
        }

        // INTEGER DER; wiodace zera sa obcinane.
        static byte[] Int(byte[] b, ref int i)
        {
            Tag(b, ref i, 0x02);
            int len = Len(b, ref i);
            int start = i;
            i += len;
            // A DER INTEGER gets a leading 0x00 when its top bit is set, and RSAParameters expects
            // the bare magnitude. i has already moved past the whole field, so trimming affects
            // only the copy.
            while (len > 1 && b[start] == 0) { start++; len--; }
            byte[] v = new byte[len];
            System.Buffer.BlockCopy(b, start, v, 0, len);
            return v;
        }
    }
}
