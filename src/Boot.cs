using System;

namespace TravelGallery
{
    /// Calosc inicjalizacji silnika - wydzielona z formularza,
    /// zeby byla dostepna i dla trybu usługi
    public static class Boot
    {
        public static string Run(string root, string dataDir, string webDir, int port, bool allowLan,
                                 string ffmpeg, string ffprobe)
        {
            Cfg.Init(root, dataDir, webDir, port, allowLan);
            return Start(port, allowLan, ffmpeg, ffprobe);
        }

        static string Start(int port, bool allowLan, string ffmpeg, string ffprobe)
        {
            Cfg.FfmpegPath = ffmpeg; Cfg.FfprobePath = ffprobe;
            Server.LoadSettings();
            // 8777 is taken as the default: only then does a valid saved port (1024 to 65535)
            // replace it; any other given port is used for this session only.
            if (port == 8777 && Server.SettingsPort >= 1024 && Server.SettingsPort <= 65535)
                Cfg.Port = Server.SettingsPort;
            else if (port != 8777)
                Server.SessionOnlyPort = true; // chwilowe porty zwyczajnie nie ida w ustawienia
            // Settings can only turn LAN access off, never on when the caller did not ask.
            if (!Server.WantLan) Cfg.AllowLan = false;
            // Uzytkownicy zalogowani w tej kopii aplikacji
            UserData.Load();
            // Licencja
            Licence.Load();
            Geo.Load();   // lokalizacje zlaczone z kolekcja GPS na bazie zdjecia
            // The place-name server from "nominatim" in gallery.json, taken once as Updates.Start takes "site".
            AppConfig ac = AppConfig.Load();
            if (ac != null && !string.IsNullOrEmpty(ac.Nominatim)) Geo.Nominatim = ac.Nominatim;
            // Edycja osi czasu Google - poprawki usera + zadanie dokladania lokalizacji
            // w tle, dzialajace miedzy restartami
            GoogleTimeline.Start();
            GoogleTimeline.AdoptTrash();
            Scanner.LoadFromDisk();

            // With LAN on and no usable token, a temporary one is set before the server starts so
            // it never runs open; EnsureToken later swaps it for a kept one.
            if (allowLan && Server.Token.Length < 8)
                Server.Token = "tymczasowy-" + Guid.NewGuid().ToString("N");

            // Started after settings, users, licence and index are loaded, so the first requests
            // see them.
            string url = Server.Start();

            Scanner.StartAsync(false);
            ContentSearch.Init(); // wyszukiwarka treści plików
            if (Server.WantWatcher) Watcher.Start();
            SharedSync.Start();
            TileProxy.Start(); // cache kafelki mapy w tle
            UsageStats.Start();
            // Reads Cfg.AllowLan rather than the argument, since the settings may have turned LAN
            // off above.
            if (Cfg.AllowLan) EnsureToken();

            return url;
        }

        /// W trybie udostepnienia w sieci generuje token i zapisuje go - wszyscy musza
        /// go znac, bez niego logowanie nie dziala.
        public static void EnsureToken()
        {
            // The temporary token is cleared so Server.EnsureToken makes and saves a real one
            // instead of keeping it.
            if (Server.Token.StartsWith("tymczasowy-")) Server.Token = "";
            Server.EnsureToken();
        }

        public static bool Lan { get { return Cfg.AllowLan; } }
        public static string LanError { get { return Server.LanError; } }
        public static string Token { get { return Server.Token; } }
        public static int IndexedCount { get { return Scanner.Current.Items.Count; } }
        public static bool Scanning { get { return Scanner.IsScanning; } }
        public static string ScanPhase { get { return Scanner.Progress.Phase; } }
        public static int ScanDone { get { return Scanner.Progress.Done; } }
        public static int ScanTotal { get { return Scanner.Progress.Total; } }
        public static int CloudSkipped { get { return Scanner.Progress.CloudSkipped; } }

        public static string PrewarmStatus
        {
            get
            {
                string s = Prewarm.Running ? (Server.PhaseText(Prewarm.Phase) + ": " + Prewarm.Done + " / " + Prewarm.Total) : "";
                if (Prewarm.Downloaded > 0 || Prewarm.Freed > 0)
                    s += (s.Length > 0 ? " | " : "") + L.F("z chmury: sciagnietych {0}, zwolnionych {1}", Prewarm.Downloaded, Prewarm.Freed)
                       + (Prewarm.PendingFreeCount > 0 ? L.F(", czeka na wyslanie {0}", Prewarm.PendingFreeCount) : "");
                if (Prewarm.AfterUseCount > 0) s += (s.Length>0?" | ":"") + L.F("obejrzanych do oddania: {0}", Prewarm.AfterUseCount);
                    return s;
            }
        }
    }

}
