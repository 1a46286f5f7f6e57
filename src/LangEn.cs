/*
 * Supplies English texts for a translation table keyed by Polish strings, by writing key–value
 * pairs into a dictionary that the caller creates and owns. FillGui covers window labels, hover
 * help, dialogs, tray notices and window log lines. FillServer covers HTTP refusal texts, server
 * log lines, access-denial reasons and progress texts for scans, thumbnails and content search.
 * Both methods only assign through the indexer, so they work on an empty or already filled
 * dictionary and can run in either order. A lookup finds an entry only when the Polish text
 * matches a key character for character, including diacritics, punctuation, spaces and
 * placeholders such as {0}.
 */
using System;
using System.Collections.Generic;

namespace TravelGallery
{
    /// <summary>
    /// Angielski — tłumaczenia interfejsu okna i galerii. Polskie ciągi
    /// używane w kodzie to klucze.
    /// </summary>
    public static class LangEn
    {
        /// <summary>
        /// Assigns every entry through the indexer rather than Add, so keys already in the
        /// dictionary get their values replaced instead of raising ArgumentException, and running
        /// it twice leaves the same contents. A null dictionary throws NullReferenceException at
        /// the first assignment. Matching follows whatever comparer the caller gave the dictionary.
        /// With the default comparer, matching is ordinal and case-sensitive, so entries such as
        /// 'BŁĄD: {0}' and 'błąd: {0}' below are separate keys.
        /// </summary>
        public static void FillGui(Dictionary<string, string> d)
        {
            // Each server state has its own full-sentence key. Deleting one of these two lines
            // makes lookups for that exact Polish text miss, while the other still succeeds.
            d["Serwer działa"]="Server running";
            d["Serwer zatrzymany"]="Server stopped";
            d["Serwer udostępnia galerię przeglądarce na tym komputerze, a przy dostępie z sieci także telefonowi."]="The server makes the gallery available to the browser on this computer and, with network access, to your phone too.";
            d["Otwiera galerię w domyślnej przeglądarce."]="Opens the gallery in your default browser.";
            d["Dokłada pliki dodane od ostatniego skanu. Zwykle trwa kilka sekund."]="Adds files added since the last scan. Usually takes a few seconds.";
            // The ▾ arrow belongs to both the key and the value. A lookup for the bare word
            // without the arrow finds no entry, because keys only match as whole strings, never by
            // prefix.
            d["Foldery ▾"]="Folders ▾";
            d["Otwiera w Eksploratorze foldery galerii."]="Opens the gallery's folders in File Explorer.";
            d["Więcej ▾"]="More ▾";
            d["Rzadziej używane akcje."]="Less frequently used actions.";
            d["Biblioteka"]="Library";
            d["Folder ze zdjęciami, który galeria skanuje."]="The photo folder the gallery scans.";
            d["Dane galerii"]="Gallery data";
            // The value lists the same contents as the Polish key, in the same order: indexes,
            // thumbnails, 720p videos, settings and trash. Similar lists appear in the data-move
            // question further down, so a change to one wording may call for the others.
            d["Indeksy, miniatury, filmy 720p, ustawienia i kosz galerii."]="Indexes, thumbnails, 720p videos, settings and the gallery trash.";
            d["Pliki usunięte w galerii. Można je przywrócić, dopóki kosz nie zostanie opróżniony."]="Files deleted in the gallery. They can be restored until the trash is emptied.";
            d["Filmy 720p"]="720p videos";
            d["Lżejsze wersje filmów przygotowane dla telefonu."]="Lighter versions of videos prepared for the phone.";
            d["Indeksy"]="Indexes";
            d["Każdy komputer zapisuje własny indeks, a galeria czyta wszystkie."]="Each computer writes its own index, and the gallery reads them all.";
            d["Zaznacza plik logu w Eksploratorze — przydatny przy zgłaszaniu błędu."]="Selects the log file in File Explorer — useful when reporting a bug.";
            d["Wskazuje inny folder ze zdjęciami albo inne miejsce na dane galerii."]="Points to a different photo folder or a different place for the gallery data.";
            // This key ends in the single ellipsis character '…', not three dots. It is a
            // different key from 'Pełne przeindeksowanie' without it, which is assigned further
            // down with its own value, so each form needs its own line.
            d["Pełne przeindeksowanie…"]="Full re-index…";
            d["Czyta metadane wszystkich plików od nowa — kilka minut. Użyj, gdy daty albo GPS się nie zgadzają. Pliki tylko w chmurze są pomijane."]="Reads the metadata of all files again — a few minutes. Use it when dates or GPS are wrong. Cloud-only files are skipped.";
            d["Przetwarzanie"]="Processing";
            d["Skan"]="Scan";
            d["Miniatury"]="Thumbnails";
            d["Nazwy miejsc"]="Place names";
            // These accented single-word states are separate from the ASCII-only status keys
            // further down. For example, 'błąd' here and 'blad' later both exist, and both map to
            // 'error'.
            d["w toku"]="running";
            d["błąd"]="error";
            d["gotowy"]="done";
            d["wstrzymane"]="paused";
            d["wyłączone"]="off";
            // The pause and resume texts come in pairs, one for thumbnails, one for 720p videos
            // and one for place names. Each pair has its own keys, so rewording one member does
            // not affect the other.
            d["Wstrzymuje tworzenie miniatur (i filmów 720p, które idą po nich). Galeria działa dalej, brakujące miniatury powstaną przy oglądaniu."]="Pauses making thumbnails (and the 720p videos that come after them). The gallery keeps working; missing thumbnails are made while browsing.";
            d["Wznawia tworzenie miniatur w tle."]="Resumes making thumbnails in the background.";
            d["Wznawia przygotowywanie lżejszych wersji filmów dla telefonu."]="Resumes preparing lighter versions of videos for the phone.";
            d["Wstrzymuje przygotowywanie filmów 720p — przydatne, gdy komputer jest potrzebny do czegoś innego."]="Pauses preparing 720p videos — useful when you need the computer for something else.";
            d["Wstrzymuje pobieranie nazw miejsc."]="Pauses fetching place names.";
            d["Uzupełnia nazwy miejsc dla obszarów, które jeszcze ich nie mają."]="Fills in place names for areas that don't have one yet.";
            d["Telefon i sieć"]="Phone and network";
            d["Adres"]="Address";
            d["Kopiuj"]="Copy";
            // 'Settings → Source' names a menu path in the phone app. The arrow is kept and the
            // two names are written as the words the user will look for there, rather than as a
            // word-for-word rendering of 'Ustawienia → Źródło'.
            d["Kopiuje adres z tokenem — wklej go w aplikacji na telefonie (Ustawienia → Źródło)."]="Copies the address with the token — paste it into the phone app (Settings → Source).";
            d["Token"]="Token";
            d["Token jest potrzebny tylko przy łączeniu z innego urządzenia."]="The token is only needed when connecting from another device.";
            d["Pokaż"]="Show";
            d["Ukryj"]="Hide";
            d["Pokazuje cały token."]="Shows the whole token.";
            d["Kopiuje sam token. Potrzebny tylko przy łączeniu z innego urządzenia."]="Copies just the token. Only needed when connecting from another device.";
            d["dostęp z sieci wyłączony"]="network access off";
            // The label 'Dostęp z sieci' is quoted again, in ASCII form, inside a later log
            // message. There the English value quotes 'Network access', so the log line and this
            // label name the same setting. Renaming one means renaming the other.
            d["Dostęp z sieci"]="Network access";
            d["Telefon i inne urządzenia w sieci domowej mogą łączyć się z galerią — zawsze z tokenem. Wyłączone: tylko ten komputer."]="Your phone and other devices on the home network can connect to the gallery — always with the token. Off: this computer only.";
            d["Port"]="Port";
            // This help text goes with the port error further down, which states the allowed range
            // 1024–65535 in both languages.
            d["Numer portu, na którym działa serwer. Zmieniaj tylko wtedy, gdy port zajmuje inny program."]="The port the server runs on. Change it only if another program is using the port.";
            d["Zastosuj"]="Apply";
            d["Uruchamia serwer ponownie na wybranym porcie."]="Restarts the server on the chosen port.";
            // {0} receives the reason Windows gave. The longer status key '(tylko ten komputer —
            // Windows odmówił nasłuchu w sieci: {0})' further down carries the same kind of reason
            // and is translated with matching wording.
            d["Windows odmówił nasłuchu w sieci: {0}"]="Windows refused network listening: {0}";
            d["Zatrzymuje serwer. Galeria w przeglądarce i na telefonie przestaje działać, okno zostaje."]="Stops the server. The gallery in the browser and on the phone stops working; the window stays.";
            // {0} is a port number. For example, 8080 gives 'Starts the gallery server on port
            // 8080.'
            d["Uruchamia serwer galerii na porcie {0}."]="Starts the gallery server on port {0}.";
            d["Wykrywaj nowe pliki"]="Detect new files";
            d["Nowe pliki w bibliotece trafiają do galerii same, bez ręcznego skanu."]="New files in the library appear in the gallery by themselves, without a manual scan.";
            d["Lżejsze wersje filmów do oglądania na telefonie. Zajmują miejsce w folderze danych."]="Lighter versions of videos for watching on the phone. They take up space in the data folder.";
            d["Nazwy miast i krajów pobierane z OpenStreetMap na podstawie GPS zdjęć. Wysyłane są tylko współrzędne, bez zdjęć."]="City and country names fetched from OpenStreetMap using the photos' GPS. Only coordinates are sent, never photos.";
            d["zainstalowany"]="installed";
            d["Instaluje ffmpeg przez winget (otworzy się osobne okno)."]="Installs ffmpeg with winget (a separate window opens).";
            d["ffmpeg robi miniatury filmów i wersje 720p oraz czyta datę i GPS z filmów."]="ffmpeg makes video thumbnails and 720p versions and reads date and GPS from videos.";
            d["System"]="System";
            d["Uruchamiaj z Windows"]="Start with Windows";
            d["Serwer startuje po zalogowaniu do Windows, schowany obok zegara."]="The server starts when you sign in to Windows, hidden next to the clock.";
            d["Usuwanie"]="Deleting";
            d["do kosza galerii"]="to gallery trash";
            d["Kosz galerii: pliki można przywrócić w galerii (folder danych, odwracalne). Kosz Windows: przywracanie w Eksploratorze."]="Gallery trash: files can be restored in the gallery (data folder, reversible). Windows Recycle Bin: restore in File Explorer.";
            d["Język okna i galerii. Automatycznie = jak w Windows."]="Language of the window and the gallery. Automatic = same as Windows.";
            d["Sprawdzaj aktualizacje"]="Check for updates";
            d["Raz dziennie sprawdza, czy jest nowsza wersja. Niczego nie instaluje samo."]="Checks once a day whether a newer version exists. Never installs anything by itself.";
            d["Zapisuje w dzienniku każde zapytanie do serwera — tylko do szukania błędów."]="Writes every request to the server into the log — for troubleshooting only.";
            // {0} is a number of days. With 7 the text reads 'The window removes entries older
            // than 7 days by itself.'
            d["Czyści dziennik w oknie (plik logu zostaje). Okno samo usuwa wpisy starsze niż {0} dni."]="Clears the log in the window (the log file stays). The window removes entries older than {0} days by itself.";
            d["Kopiuje cały dziennik do schowka."]="Copies the whole log to the clipboard.";
            d["Kliknij, żeby rozwinąć albo zwinąć dziennik."]="Click to expand or collapse the log.";
            // The key holds three pipe-separated Polish forms: the form for one, the form for two
            // to four, and the form for five and up. The value holds only two English forms.
            // Splitting the key on '|' gives three parts, while splitting the value gives two, so
            // index 2 exists only in the Polish string.
            d["plik|pliki|plików"]="file|files";
            // Two spaces stay on each side of every '·', so the English line keeps the same
            // spacing as the Polish one. {2} sits between the counts without a label in both
            // versions.
            d["{0} zdjęć  ·  {1} filmów  ·  {2}  ·  na mapie {3}"]="{0} photos  ·  {1} videos  ·  {2}  ·  on the map {3}";
            d["indeksy: {0}"]="indexes: {0}";
            // The value keeps both placeholders and the doubled \n break. {0} is described as the
            // photo folder above the launcher's folder and {1} as the data folder inside it, in
            // the same order as the Polish sentence.
            d["Ta galeria jest uruchomiona przez TravelGallery.cmd, więc foldery wynikają z położenia jego folderu: zdjęcia to folder nad nim ({0}), a dane galerii są w nim samym ({1}).\n\nŻeby zmienić foldery, przenieś cały ten folder do innego folderu ze zdjęciami albo uruchom TravelGallery.exe — tam foldery wybiera się w kreatorze."]="This gallery was started with TravelGallery.cmd, so its folders follow from where its folder is: the photos are the folder above it ({0}) and the gallery data is inside it ({1}).\n\nTo change folders, move that whole folder into another photo folder, or run TravelGallery.exe — there you choose the folders in the setup wizard.";
            // The allowed range is written into the text. 65535 is the largest TCP port number,
            // and the lower bound excludes the well-known ports below 1024. By that range, 80 and
            // 70000 both fall outside and 8080 falls inside, and {0} echoes the number given.
            d["port: nieprawidłowy numer {0} (dozwolone 1024–65535)"]="port: invalid number {0} (allowed 1024–65535)";
            d["Stan"]="Status";
            d["Zatrzymaj serwer"]="Stop server";
            d["Uruchom serwer"]="Start server";
            d["Otwórz galerię"]="Open gallery";
            d["Kopiuj adres dla telefonu"]="Copy address for phone";
            d["Kopiuj token"]="Copy token";
            d["Zainstaluj ffmpeg"]="Install ffmpeg";
            d["Serwer:"]="Server:";
            d["Z sieci:"]="From network:";
            d["Token:"]="Token:";
            d["Biblioteka:"]="Library:";
            d["Skan:"]="Scan:";
            d["Indeksy:"]="Indexes:";
            d["Miniatury:"]="Thumbnails:";
            d["Filmy 720p:"]="720p videos:";
            d["Nazwy miejsc:"]="Place names:";
            d["Akcje"]="Actions";
            d["Szukaj nowych plików"]="Scan for new files";
            // This is the label without the trailing '…'. The menu item key with the ellipsis,
            // assigned earlier, is a separate entry with its own value.
            d["Pełne przeindeksowanie"]="Full re-index";
            // Each \" in the key is a literal quote character, so the key contains "tylko w
            // chmurze" in quotes. The English value drops the quotes, which changes only the
            // displayed text; the key must still contain them to match.
            d["Pełne przeindeksowanie czyta metadane wszystkich plików od nowa (pliki \"tylko w chmurze\" są pomijane). Może potrwać kilka minut. Kontynuować?"]="A full re-index reads the metadata of all files again (cloud-only files are skipped). It may take a few minutes. Continue?";
            d["Wznów miniatury"]="Resume thumbnails";
            d["Przerwij miniatury"]="Stop thumbnails";
            d["Wznów filmy 720p"]="Resume 720p videos";
            d["Przerwij filmy 720p"]="Stop 720p videos";
            d["Uzupełnij nazwy miejsc"]="Fill in place names";
            d["Przerwij nazwy"]="Stop place names";
            d["Folder biblioteki"]="Library folder";
            d["Folder danych"]="Data folder";
            d["Zmień foldery…"]="Change folders…";
            d["Folder indeksów"]="Index folder";
            d["Folder filmów 720p"]="720p videos folder";
            d["Kosz galerii"]="Gallery trash";
            d["Plik logu"]="Log file";
            d["Ustawienia"]="Settings";
            d["Dostęp z sieci (wszystkie interfejsy)"]="Network access (all interfaces)";
            d["Port:"]="Port:";
            d["Zastosuj port"]="Apply port";
            d["Auto-wykrywanie nowych plików"]="Detect new files automatically";
            d["Nazwy miejsc z OpenStreetMap"]="Place names from OpenStreetMap";
            d["Przygotowuj filmy 720p"]="Prepare 720p videos";
            d["Usuwanie:"]="Delete to:";
            d["do kosza galerii (folder danych, odwracalne)"]="gallery trash (data folder, reversible)";
            d["do Kosza Windows"]="Windows Recycle Bin";
            d["Uruchamiaj z Windows (w tle)"]="Start with Windows (in background)";
            d["Loguj zapytania HTTP"]="Log HTTP requests";
            d["Automatycznie (jak Windows)"]="Automatic (as Windows)";
            d["Dziennik"]="Log";
            d["Wyczyść"]="Clear";
            d["Kopiuj wszystko"]="Copy all";
            d["Pokaż okno"]="Show window";
            d["Zamknij"]="Close";
            d["Instalacja ffmpeg"]="Installing ffmpeg";
            // {0} takes a name placed at the start of the sentence. The English keeps it first, so
            // the argument lands in the same place in both languages.
            d["{0} działa w tle"]="{0} is running in the background";
            d["Serwer dalej działa. Ikona jest obok zegara — prawy klik: Zamknij."]="The server keeps running. The icon is next to the clock — right-click: Close.";
            // The filled ● here and the hollow ○ in the stopped status further down are part of
            // the keys. Both values keep them, so running and stopped lines show the same markers
            // as in Polish.
            d["● działa — {0}"]="● running — {0}";
            d["(wszystkie interfejsy)"]="(all interfaces)";
            // Three listening-scope variants are separate keys: all interfaces, this computer only
            // with a reason in {0}, and this computer only without a reason. Each needs its own
            // entry.
            d["(tylko ten komputer — Windows odmówił nasłuchu w sieci: {0})"]="(this computer only — Windows refused to listen on the network: {0})";
            d["(tylko ten komputer)"]="(this computer only)";
            d["zapytań: {0}"]="requests: {0}";
            d["UWAGA: {0}"]="WARNING: {0}";
            d["○ zatrzymany"]="○ stopped";
            d["— dostęp z sieci wyłączony"]="— network access off";
            d["(potrzebny tylko z sieci)"]="(needed only from the network)";
            // In the value, '{4}' moves from after 'na mapie' to before 'on the map'. This is
            // fine, because composite-format indices pick arguments by number, not by position.
            // With 120, 100, 20, '3 GB' and 95, the result reads '120 files (100 photos, 20
            // videos, 3 GB) · 95 on the map'.
            d["{0} plików ({1} zdjęć, {2} filmów, {3}) · na mapie {4}"]="{0} files ({1} photos, {2} videos, {3}) · {4} on the map";
            d["brak — filmy bez miniatur, nowe filmy bez daty i GPS"]="missing — videos without thumbnails, new videos without date and GPS";
            d["{0} — działa, {1} plików"]="{0} — running, {1} files";
            d["{0} — zatrzymana, {1} plików"]="{0} — stopped, {1} files";
            d["{0} — skanowanie…"]="{0} — scanning…";
            d["(ten komputer)"]="(this computer)";
            d["nieaktualny (nie chroni miniatur)"]="outdated (does not protect thumbnails)";
            // Each relative-time key takes only a number in {0}, and the unit is fixed text. For
            // example, 5 gives '5 min ago', 3 in the next key gives '3 h ago' and 2 in the one
            // after gives '2 days ago'.
            d["{0} min temu"]="{0} min ago";
            d["{0} godz. temu"]="{0} h ago";
            d["{0} dni temu"]="{0} days ago";
            // The three placeholders keep their order. {2} is a number of seconds, so 12 gives
            // '(12 s)' at the end of the line.
            d["ostatnio {0} — {1} ({2} s)"]="last {0} — {1} ({2} s)";
            d["nowych {0}, zmienionych {1}, usuniętych {2}"]="new {0}, changed {1}, removed {2}";
            d["w chmurze do pobrania {0}"]="in the cloud to download {0}";
            // The capitalised 'BŁĄD: {0}' and the lowercase 'błąd: {0}' assigned further down are
            // separate keys. The English keeps the difference as 'ERROR' and 'error'. FillServer
            // assigns this same key with the same value.
            d["BŁĄD: {0}"]="ERROR: {0}";
            d["auto-wykrywanie włączone"]="auto-detection on";
            d["auto-wykrywanie wyłączone"]="auto-detection off";
            d["stan: {0}"]="status: {0}";
            d["czeka"]="waiting";
            d["gotowe {0} z {1}"]="ready {0} of {1}";
            d["zrobionych teraz {0}"]="made now {0}";
            d["nieudanych {0}"]="failed {0}";
            d["brak ffmpeg"]="no ffmpeg";
            d["wyłączone w ustawieniach"]="turned off in settings";
            d["do pobrania z chmury {0}"]="to download from the cloud {0}";
            d["nazwanych obszarów {0}"]="named areas {0}";
            d["zapytania wyłączone"]="lookups turned off";
            // 'brak' alone maps to 'none'. Longer keys that begin with 'brak', such as 'brak
            // ffmpeg', are separate entries, since a lookup never matches part of a key.
            d["brak"]="none";
            d["gotowe"]="done";
            // From here on, many keys are written without Polish diacritics ('blad',
            // 'porzadkowanie', 'sciezka'). They differ from the accented forms and must be looked
            // up exactly as spelled.
            d["blad"]="error";
            d["przerwane"]="stopped";
            // These scan, thumbnail and 720p progress keys are repeated in FillServer with
            // identical English values. Whichever method fills a shared dictionary last, these
            // entries end up the same.
            d["szukanie plikow"]="finding files";
            d["czytanie metadanych"]="reading metadata";
            d["porzadkowanie"]="tidying up";
            d["czyszczenie cache miniatur"]="cleaning thumbnail cache";
            d["przygotowanie"]="preparing";
            d["nazwy miejsc"]="place names";
            // The ASCII spelling 'sprawdz' is part of the key, so this entry matches only the
            // unaccented sentence.
            d["Brak odpowiedzi z serwera nazw miejsc (sprawdz internet)."]="No response from the place-name server (check your internet connection).";
            d["przenoszenie starych miniatur"]="moving old thumbnails";
            d["przypinanie miniatur w OneDrive"]="pinning thumbnails in OneDrive";
            d["sprawdzanie miniatur"]="checking thumbnails";
            d["miniatury: pliki na dysku"]="thumbnails: files on disk";
            d["nowe pliki z chmury: sciaganie i indeksowanie"]="new cloud files: downloading and indexing";
            d["miniatury: pliki z chmury (po kolei)"]="thumbnails: cloud files (one by one)";
            d["przerwane: OneDrive nie sciaga plikow (brak sieci?)"]="stopped: OneDrive is not downloading files (no network?)";
            d["filmy 720p: brak ffmpeg"]="720p videos: no ffmpeg";
            d["filmy 720p: pliki na dysku"]="720p videos: files on disk";
            d["filmy 720p: pliki z chmury (po kolei)"]="720p videos: cloud files (one by one)";
            d["filmy 720p: przerwane - OneDrive nie sciaga plikow"]="720p videos: stopped - OneDrive is not downloading files";
            d["czekam na wolne miejsce na dysku"]="waiting for free disk space";
            d["usuwanie starych kopii"]="removing old copies";
            d["kosz: ścieżki"]="trash: paths";
            // 'rezerwacja adresu' is rendered as 'URL reservation', the Windows term for an HTTP
            // URL ACL entry. The server texts further down refer to the same thing through the
            // 'netsh http ... urlacl' command.
            d["siec: skonfigurowana (rezerwacja adresu + zapora dla sieci prywatnych)"]="network: configured (URL reservation + firewall for private networks)";
            d["siec: konfiguracja nie powiodla sie"]="network: configuration failed";
            d["siec: odmowa uprawnien administratora - galeria tylko na tym komputerze"]="network: administrator rights refused - gallery on this computer only";
            d["siec: {0}"]="network: {0}";
            // The quoted \"Dostep z sieci\" is the ASCII form of the checkbox label. The value
            // quotes 'Network access', the English label assigned earlier, so the user is pointed
            // at the text actually shown on the checkbox.
            d["siec: wczesniej odmowiono uprawnien - tylko ten komputer (wlacz \"Dostep z sieci\" w oknie, zeby zapytac ponownie)"]="network: rights were refused earlier - this computer only (turn on \"Network access\" in the window to ask again)";
            d["autostart z Windows: wlaczony (start w tle, w zasobniku)"]="start with Windows: on (starts in the background, in the tray)";
            d["autostart z Windows: wylaczony"]="start with Windows: off";
            // {0} is the autostart path that no longer exists and {1} the one used now. The
            // English keeps that order, so the old path is printed first.
            d["autostart z Windows: poprawiony - {0} juz nie istnieje, teraz: {1}"]="start with Windows: fixed - {0} no longer exists, now: {1}";
            d["autostart: nie udalo sie poprawic wpisu: {0}"]="autostart: could not fix the entry: {0}";
            d["token skopiowany do schowka"]="token copied to clipboard";
            d["skan z okna"]="scan from the window";
            d["pelny skan z okna"]="full scan from the window";
            d["skan z zasobnika"]="scan from the tray";
            d["miniatury: przerwane z okna"]="thumbnails: stopped from the window";
            d["filmy 720p: przerwane z okna"]="720p videos: stopped from the window";
            d["auto-wykrywanie nowych plikow: wlaczone"]="auto-detection of new files: on";
            d["auto-wykrywanie nowych plikow: wylaczone"]="auto-detection of new files: off";
            d["filmy 720p: wlaczone"]="720p videos: on";
            d["filmy 720p: wylaczone"]="720p videos: off";
            d["usuwanie: {0}"]="deleting: {0}";
            d["port: {0} -> {1}"]="port: {0} -> {1}";
            d["brak adresu w sieci - serwer dziala tylko na tym komputerze"]="no network address - the server runs on this computer only";
            d["adres skopiowany: {0}"]="address copied: {0}";
            d["ffmpeg: instalacja przez winget (osobne okno)..."]="ffmpeg: installing with winget (separate window)...";
            d["ffmpeg: gotowy - {0}"]="ffmpeg: ready - {0}";
            d["ffmpeg: po instalacji nadal nie znaleziono ffmpeg/ffprobe"]="ffmpeg: ffmpeg/ffprobe still not found after installation";
            d["zamykanie galerii"]="closing the gallery";
            // The leading '...' belongs to the key. {0} is a count, for example 40 gives '...
            // skipped 40 entries (they are in the log file)'.
            d["... pominieto {0} wpisow (sa w pliku logu)"]="... skipped {0} entries (they are in the log file)";
            d["brak dostepu do folderu: {0}"]="no access to folder: {0}";
            d["galeria uruchomiona: {0} · dane: {1} · {2} plikow w indeksie · ffmpeg: {3}"]="gallery started: {0} · data: {1} · {2} files in the index · ffmpeg: {3}";
            // 'UWAGA' alone, 'UWAGA: {0}' and the longer 'UWAGA pominieto …' below are three
            // separate keys that share the word. Each needs its own line.
            d["UWAGA"]="WARNING";
            d["BLAD"]="ERROR";
            // {0} is a count of dropped log entries. This key has no colon after 'UWAGA', so it
            // cannot be confused with 'UWAGA: {0}' earlier.
            d["UWAGA pominieto {0} wpisow dziennika (za duzo naraz)"]="WARNING skipped {0} log entries (too many at once)";
            // In the C# literal, '\\' yields a single backslash, so both languages display the
            // path scripts\build-exe.ps1.
            d["W programie brakuje plików strony (web). Zbuduj go przez scripts\\build-exe.ps1."]="The program is missing the web page files. Build it with scripts\\build-exe.ps1.";
            d["Przyczyna: {0}"]="Cause: {0}";
            // The path under %TEMP% is copied unchanged into the value, so both languages point
            // the user to the same file name. {0} takes a name, and \n\n separates the cause in
            // {1} from the surrounding lines.
            d["{0} nie uruchomił się:\n\n{1}\n\n(kopia: %TEMP%\\travelgallery-blad-startu.txt)"]="{0} did not start:\n\n{1}\n\n(copy: %TEMP%\\travelgallery-blad-startu.txt)";
            d["Nie udało się przenieść danych galerii:\n{0}\n\nGaleria użyje dotychczasowego folderu:\n{1}\n\nNic nie zostało utracone."]="Could not move the gallery data:\n{0}\n\nThe gallery will keep using the current folder:\n{1}\n\nNothing was lost.";
            // This confirmation and the next differ only in the middle sentence about moving data,
            // and both end with the same restart question. They are distinct keys, so each needs
            // its own translation.
            d["Zapisano. Nowe foldery zadziałają po ponownym uruchomieniu galerii — wtedy też zostaną przeniesione dane (galeria najpierw się zamknie).\n\nUruchomić ją ponownie teraz?"]="Saved. The new folders take effect after the gallery restarts — the data will be moved then too (the gallery closes first).\n\nRestart it now?";
            d["Zapisano. Nowe foldery zadziałają po ponownym uruchomieniu galerii.\n\nUruchomić ją ponownie teraz?"]="Saved. The new folders take effect after the gallery restarts.\n\nRestart it now?";
            // The move variant has three placeholders and the next line has two. {2} is the folder
            // the data comes from, and it appears only in this one.
            d["zmiana folderow: {0} · dane: {1} (przeniesienie z {2}) - ponowne uruchomienie"]="folders changed: {0} · data: {1} (moving from {2}) - restarting";
            d["zmiana folderow: {0} · dane: {1} - ponowne uruchomienie"]="folders changed: {0} · data: {1} - restarting";
            d["ponowne uruchomienie: {0}"]="restart: {0}";
            d["Nie udało się zapisać: {0}"]="Could not save: {0}";
            d["jezyk okna: {0} (po ponownym uruchomieniu)"]="window language: {0} (after restart)";
            d["Język zmieni się po ponownym uruchomieniu galerii.\n\nUruchomić ją ponownie teraz?"]="The language changes after the gallery restarts.\n\nRestart it now?";
            d["{0} — foldery"]="{0} — folders";
            d["Galeria pokazuje zdjęcia i filmy z wybranego folderu na mapie. Zdjęcia nie są zmieniane — indeks, miniatury, ustawienia i kosz trafiają do osobnego folderu danych."]="Gallery shows the photos and videos from the chosen folder on a map. Your photos are never changed — the index, thumbnails, settings and trash go to a separate data folder.";
            d["Folder ze zdjęciami (galeria):"]="Photos folder (library):";
            d["Wybierz…"]="Browse…";
            d["Wybierz folder ze zdjęciami"]="Choose the photos folder";
            d["Nazwa folderu na dane galerii:"]="Name of the gallery data folder:";
            d["Gdzie utworzyć folder na dane (domyślnie w folderze ze zdjęciami):"]="Where to create the data folder (by default in the photos folder):";
            d["Wybierz, gdzie utworzyć folder na dane galerii"]="Choose where to create the gallery data folder";
            // 'Jak galeria' is rendered as 'Default' rather than word for word. Only the display
            // changes; the key still has to equal the Polish button text.
            d["Jak galeria"]="Default";
            d["Zapisz i uruchom"]="Save and start";
            d["Anuluj"]="Cancel";
            d["Chcąc korzystać z OneDrive (aplikacja na telefonie przegląda galerię bez włączonego komputera), folder danych musi znajdować się w folderze ze zdjęciami, a folder ze zdjęciami musi być synchronizowany z OneDrive."]="To use OneDrive (the phone app browses the gallery while the computer is off), the data folder must be inside the photos folder, and the photos folder must sync with OneDrive.";
            d["Wskaż istniejący folder ze zdjęciami."]="Choose an existing photos folder.";
            d["Podaj poprawną nazwę i miejsce folderu na dane."]="Enter a valid name and location for the data folder.";
            d["Folder danych nie może być folderem ze zdjęciami ani go zawierać."]="The data folder can't be the photos folder or contain it.";
            d["Folder danych jest poza folderem ze zdjęciami."]="The data folder is outside the photos folder.";
            d["Folder danych jest w galerii, a galeria w OneDrive — telefon może przeglądać galerię także przez OneDrive, bez włączonego komputera. Folder danych nie jest skanowany jako zdjęcia."]="The data folder is inside the library and the library is in OneDrive — the phone can also browse the gallery through OneDrive while the computer is off. The data folder is not scanned as photos.";
            d["Folder danych jest w galerii (nie jest skanowany jako zdjęcia). Żeby telefon mógł przeglądać galerię przez OneDrive bez włączonego komputera, folder ze zdjęciami musi być synchronizowany z OneDrive."]="The data folder is inside the library (it is not scanned as photos). For the phone to browse the gallery through OneDrive while the computer is off, the photos folder must sync with OneDrive.";
            d["W tym folderze są już dane galerii — zostaną użyte."]="This folder already has gallery data — it will be used.";
            d["Folder danych: {0}"]="Data folder: {0}";
            d["Folder ze zdjęciami nie istnieje."]="The photos folder does not exist.";
            d["Miejsce na folder danych nie istnieje: {0}"]="The location for the data folder does not exist: {0}";
            d["Folder danych będzie poza folderem ze zdjęciami:\n{0}"]="The data folder will be outside the photos folder:\n{0}";
            d["Zostawić to ustawienie?"]="Keep this setting?";
            d["{0} — OneDrive"]="{0} — OneDrive";
            // {0} is the current data folder and {1} the new one, each set off by \n\n. The 'Yes
            // —' and 'No —' paragraphs follow the Polish 'Tak —' and 'Nie —' in the same order.
            d["W dotychczasowym folderze są dane galerii:\n{0}\n\nPrzenieść je do\n{1}?\n\nTak — indeks, ustawienia, miniatury, wersje 720p i kosz zostaną przeniesione przy uruchomieniu galerii (zdjęcia nie są ruszane).\nNie — nowy folder zacznie od zera (skan i miniatury od nowa), stary zostanie bez zmian."]="The current folder has gallery data:\n{0}\n\nMove it to\n{1}?\n\nYes — the index, settings, thumbnails, 720p versions and trash are moved when the gallery starts (photos are not touched).\nNo — the new folder starts from scratch (new scan and thumbnails), the old one stays unchanged.";
            d["To folder poprzedniej wersji (TravelGallery.cmd): kod programu zostanie na miejscu, ale TravelGallery.cmd — także na innych komputerach — nie zobaczy już przeniesionych danych. Tam też uruchamiaj TravelGallery.exe."]="This is the folder of the previous version (TravelGallery.cmd): the program code stays in place, but TravelGallery.cmd — on other computers too — will no longer see the moved data. Use TravelGallery.exe there as well.";
            d["{0} — dane"]="{0} — data";
            d["w {0} nie ma danych galerii"]="{0} has no gallery data";
            // The Polish quotes „…” become English curly quotes “…”. Because the quotes are inside
            // the key, the lookup text must use „ and ” exactly.
            d["w nowym folderze jest już „{0}” z zawartością - nie łączę danych"]="the new folder already has a non-empty “{0}” - not merging data";
            // {1}/{2} count files and {3}/{4} count bytes. With 'index', 98, 100, 5000 and 6000
            // the value reads 'copy of “index” incomplete (98/100 files, 5000/6000 B)'.
            d["kopia „{0}” niekompletna ({1}/{2} plików, {3}/{4} B)"]="copy of “{0}” incomplete ({1}/{2} files, {3}/{4} B)";
            d["{0} — przenoszenie danych"]="{0} — moving data";
            d["Przenoszę dane galerii:"]="Moving gallery data:";
            d["Przenoszę dane galerii ({0}): {1} / {2} plików"]="Moving gallery data ({0}): {1} / {2} files";
            // The command 'TravelGallery-Scan.cmd -Full' stays verbatim, because the user is told
            // to run it. {0} is the found count and {1} the known count, for example 'found only
            // 300 of 5000 known files'.
            d["skan znalazl tylko {0} z {1} znanych plikow - indeks NIE zostal zmieniony (celowa przebudowa: TravelGallery-Scan.cmd -Full)"]="scan found only {0} of {1} known files - the index was NOT changed (to rebuild on purpose: TravelGallery-Scan.cmd -Full)";
            d["filmy 720p: skasowano {0} wersji po plikach, ktorych juz nie ma"]="720p videos: deleted {0} versions of files that no longer exist";
            d["indeksy nieaktualne (starsze niz {0} dni, nie chronia juz plikow pochodnych): {1}"]="outdated indexes (older than {0} days, no longer protect derived files): {1}";
            d["pelny skan: {0} plikow w {1} s - nowych {2}, zmienionych {3}, usunietych {4}"]="full scan: {0} files in {1} s - new {2}, changed {3}, removed {4}";
            d["skan: {0} plikow w {1} s - nowych {2}, zmienionych {3}, usunietych {4}"]="scan: {0} files in {1} s - new {2}, changed {3}, removed {4}";
            d["nowych tylko w chmurze {0}"]="new cloud-only {0}";
            d["osieroconych miniatur {0}"]="orphaned thumbnails {0}";
            d["skan: {0}"]="scan: {0}";
            // {0} is the cut-off shown after 'before' and {1} the count of changed index entries.
            // The key's ASCII spelling 'wspolrzedne' has to match exactly.
            d["skan: poprawione wpisy indeksu (data filmu sprzed {0}, wspolrzedne z pliku): {1}"]="scan: index entries fixed (video date before {0}, coordinates from the file): {1}";
            d["wykryto zmiany w folderze ({0}) - skan"]="changes detected in the folder ({0}) - scanning";
            d["user.json zmieniony na innym urzadzeniu - wczytany"]="user.json changed on another device - reloaded";
            d["nowe nazwy miejsc z innego komputera"]="new place names from another computer";
            d["indeks innego komputera zmieniony - skan"]="another computer's index changed - scanning";
            d["to nie film"]="not a video";
            d["nie ma pliku"]="file not found";
            // {0} is a height followed by 'p' and {1} a bitrate. With 720 and 2500 the bracket
            // reads '720p, 2500 kb/s', and {2} follows the colon.
            d["film bez zmian (juz MP4/H.264, {0}p, {1} kb/s): {2}"]="video unchanged (already MP4/H.264, {0}p, {1} kb/s): {2}";
            d["ffmpeg zwrocil {0}"]="ffmpeg returned {0}";
            d["film 720p: nie udalo sie - {0} ({1})"]="720p video: failed - {0} ({1})";
            // The '->' arrow between {1} and {2} is literal in both versions, and {3} is a number
            // of seconds.
            d["film 720p (przekodowany): {0} {1} -> {2}, {3} s"]="720p video (transcoded): {0} {1} -> {2}, {3} s";
            d["ffmpeg: {0}"]="ffmpeg: {0}";
            // {1} is a size already expressed in gigabytes; the unit 'GB' is fixed text in both
            // languages.
            d["filmy 720p: skasowano {0} zbednych kopii ({1} GB)"]="720p videos: deleted {0} unneeded copies ({1} GB)";
            // The '>' is literal text in front of {1}. With 12 and 8000 the line reads '720p
            // videos: 12 videos have too high a bitrate (> 8000 kb/s) - they will be transcoded
            // after all'.
            d["filmy 720p: {0} filmow ma za duza przeplywnosc (> {1} kb/s) - jednak beda przekodowane"]="720p videos: {0} videos have too high a bitrate (> {1} kb/s) - they will be transcoded after all";
            d["nazwy miejsc: sa miejsca bez nazwy - uzupelniam"]="place names: some places have no name - filling in";
            // The pace of one request per second is stated in the text. At that pace, 120 areas
            // take about two minutes.
            d["nazwy miejsc: do pobrania {0} obszarow (1 zapytanie/s do OpenStreetMap)"]="place names: {0} areas to look up (1 request/s to OpenStreetMap)";
            d["nazwy miejsc: {0} - {1}/{2}"]="place names: {0} - {1}/{2}";
            d["bez nazwy/bledy {0}"]="unnamed/errors {0}";
            d["nazwy miejsc: {0}"]="place names: {0}";
            d["sciezka poza folderem glownym"]="path outside the library folder";
            d["plik nie istnieje"]="file does not exist";
            d["nie udalo sie przeniesc do Kosza Windows"]="could not move to the Windows Recycle Bin";
            d["nie ma takiego wpisu w koszu"]="no such item in the trash";
            d["plik jest w Koszu Windows - przywroc go z Kosza systemowego"]="the file is in the Windows Recycle Bin - restore it from there";
            d["pliku nie ma juz w koszu"]="the file is no longer in the trash";
            d["wersja programu: {0}"]="program version: {0}";
            // 'ze zrodel' without diacritics and 'ze źródeł' with them are different keys. Both
            // map to 'built from source'.
            d["ze zrodel"]="built from source";
            d["Sprawdzaj aktualizacje raz dziennie"]="Check for updates daily";
            d["nie udalo sie otworzyc {0}: {1}"]="could not open {0}: {1}";
            d["Dostępna nowa wersja galerii: {0}"]="New gallery version available: {0}";
            d["Masz wersję {0}. Kliknij, żeby otworzyć stronę pobierania."]="You have version {0}. Click to open the download page.";
            d["ze źródeł"]="built from source";
            d["wersja {0}"]="version {0}";
            // This key is assigned again further down in this method with a different English
            // text.
            d["wersja ze źródeł"]="version built from source";
            d["sprawdzam…"]="checking…";
            d["pobierz wersję {0}"]="download version {0}";
            d["sprawdź teraz"]="check now";
            d["błąd: {0}"]="error: {0}";
            d["aktualna (sprawdzono {0})"]="up to date (checked {0})";
            d["aktualizacje: nie udalo sie zapisac ustawienia: {0}"]="updates: could not save the setting: {0}";
            d["sprawdzanie aktualizacji: wlaczone"]="update check: on";
            d["sprawdzanie aktualizacji: wylaczone"]="update check: off";
            d["strona nie podala wersji"]="the website did not return a version";
            d["dostepna nowa wersja: {0} (masz {1}) - {2}"]="new version available: {0} (you have {1}) - {2}";
            d["aktualizacje: masz najnowsza wersje ({0})"]="updates: you have the latest version ({0})";
            d["aktualizacje: nie udalo sie sprawdzic - {0}"]="updates: check failed - {0}";
            d["Funkcje Premium w galerii: miejsca, podróże z trasą i domem, odwiedzone kraje, oś czasu i oś czasu Google — te same co w aplikacji Android."]="Premium features in the gallery: places, trips with route and home, visited countries, timeline and Google Timeline — the same as in the Android app.";
            d["aktywne"]="active";
            d["Zakup z Google Play, przekazany z telefonu {0} ({1})."]="Google Play purchase, passed on from phone {0} ({1}).";
            // Indexer assignment replaces the value given to this same key earlier in this method,
            // so the dictionary ends up holding 'source version' for it.
            d["wersja ze źródeł"]="source version";
            d["TravelGallery.cmd ma zawsze wszystkie funkcje."]="TravelGallery.cmd always has all features.";
            d["wersja darmowa"]="free version";
            d["Kup Premium w aplikacji Android (Google Play) i połącz telefon z tym serwerem — funkcje odblokują się same."]="Buy Premium in the Android app (Google Play) and connect the phone to this server — the features unlock by themselves.";
            d["Szukanie po treści zdjęć"]="Search photos by content";
            // {0} is a size in megabytes. The English value names only English queries, while the
            // key names Polish and English. Only the displayed text differs; the key must still
            // match in full.
            d["Wpisujesz w galerii, co jest na zdjęciu („pies na plaży”, „zachód słońca nad morzem”), także całe zdania — tylko po polsku i po angielsku. Rozpoznaje ten komputer; zdjęcia nigdzie nie są wysyłane. Po włączeniu pobiera model ({0} MB) i rozpoznaje wszystkie zdjęcia."]="Type in the gallery what is in the photo (“a dog on the beach”, “sunset over the sea”) — whole sentences too, in English. This computer does the recognition; photos are not sent anywhere. Turning it on downloads the model ({0} MB) and recognizes all photos.";
            d["Szukanie po treści pobierze model ({0} MB) do {1} i rozpozna wszystkie zdjęcia (to potrwa). Kontynuować?"]="Search by content will download the model ({0} MB) to {1} and recognize all photos (this takes a while). Continue?";
            d["Usunąć też pobrany model i wyniki rozpoznawania? Bez tego zostają na dysku i ponowne włączenie zadziała od razu."]="Also delete the downloaded model and the recognition results? Otherwise they stay on disk and turning it on again works immediately.";
            d["Szukanie po treści"]="Search by content";
            d["Kafelki mapy"]="Map tiles";
            d["Widoczne tylko przy starcie przez TravelGallery.cmd. Zapytania liczone od startu serwera: do serwera (strona galerii), z cache i do dostawców. Rozmiar cache — z ostatniego sprzątania i kafelków pobranych od tamtej pory."]="Shown only when started with TravelGallery.cmd. Requests are counted since the server started: to the server (gallery page), from cache and to providers. Cache size — from the last cleanup plus tiles downloaded since.";
            // This line has five placeholders: {0} and {1} are cache sizes, and {2} to {4} are
            // request counts. The next key starts with ', ' and carries its own {0}, so it reads
            // as an addition to a line like this one.
            d["Cache {0} z {1} · zapytań {2} · z cache {3} · od dostawców {4}"]="Cache {0} of {1} · requests {2} · from cache {3} · from providers {4}";
            d[", nieudanych {0}"]=", {0} failed";
            d["{0}: {1} · zapytań {2} · od dostawcy {3}"]="{0}: {1} · requests {2} · from provider {3}";
            d["inne (stare adresy)"]="other (old addresses)";
            d["liczenie…"]="counting…";
            d["Wysyłaj anonimowe statystyki"]="Send anonymous statistics";
            d["Aplikacja okazjonalnie wysyła statystyki użycia funkcji aplikacji i map — bez żadnych danych użytkownika i jego zdjęć ani żadnych danych identyfikujących użytkownika."]="The app occasionally sends usage statistics of its features and maps — without any user data or photos, or any data identifying the user.";
            d["Szukanie po treści to funkcja Premium. Odblokowuje ją zakup Premium w aplikacji Travel Gallery na telefonie — wystarczy połączyć się z tym serwerem aplikacją z kupionym Premium."]="Search by content is a Premium feature. It is unlocked by buying Premium in the Travel Gallery phone app — just connect to this server from the app with Premium.";
            // FillServer assigns the same key with the same value, so either method alone supplies
            // this label.
            d["funkcja Premium — odblokowuje ją zakup w aplikacji na telefonie"]="Premium feature — unlocked by the purchase in the phone app";
            d["usuń pobrany model"]="delete the downloaded model";
            d["Usunąć model szukania po treści ({0} MB) i wyniki rozpoznawania zdjęć? Szukanie po treści zostanie wyłączone, a ponowne włączenie pobierze model jeszcze raz."]="Delete the content search model ({0} MB) and the photo recognition results? Search by content will be turned off, and turning it on again will download the model again.";
            d["szukanie po treści: wstrzymane z okna"]="search by content: paused from the window";
            d["szukanie po treści: wznowione z okna"]="search by content: resumed from the window";
            d["pobieranie"]="downloading";
            d["Wznawia pobieranie modelu i rozpoznawanie obrazów."]="Resumes downloading the model and image recognition.";
            d["Wstrzymuje pobieranie modelu i rozpoznawanie obrazów (szukanie działa dalej na tym, co już policzone)."]="Pauses downloading the model and image recognition (search keeps working on what is already computed).";
        }
        /// <summary>
        /// Uses the same assignment pattern as FillGui: existing keys are replaced, and a null
        /// dictionary throws at the first assignment. Keys that also occur in FillGui carry the
        /// same English text here, so filling one dictionary with both methods gives identical
        /// values whichever runs last.
        /// </summary>
        public static void FillServer(Dictionary<string, string> d)
        {
            // These first keys are refusal texts for an expired link, a missing or wrong token,
            // and a request blocked for its origin or server name. The short reason keys further
            // down ('brak tokenu', 'wygasły gość', 'obca nazwa serwera') name similar cases in log
            // form.
            d["Dostep wygasl - popros o nowy link."]="Access has expired - ask for a new link.";
            d["Brak lub bledny token dostepu."]="Missing or invalid access token.";
            d["Zablokowane: zapytanie z innej strony albo pod obca nazwa serwera. Otworz galerie przez http://localhost."]="Blocked: request from another website or under a foreign server name. Open the gallery at http://localhost.";
            d["Blad serwera: {0}"]="Server error: {0}";
            d["nie ma takiego pliku"]="no such file";
            d["gosc nie moze tego zrobic"]="guests can't do this";
            // 'POST' is the HTTP method name and stays untranslated.
            d["tylko POST"]="POST only";
            d["nieznany endpoint"]="unknown endpoint";
            // 'Twojego zakresu' refers to the asking user's own scope, rendered as 'your scope'.
            // The advice to set the location on individual photos is kept.
            d["folder ma pliki spoza Twojego zakresu - ustaw miejsce pojedynczym zdjeciom"]="this folder has files outside your scope - set the location on individual photos";
            d["plik nie istnieje"]="file does not exist";
            d["{0}: nie ma w indeksie"]="{0}: not in the index";
            d["brak wspolrzednych"]="missing coordinates";
            d["brak danych"]="no data";
            d["zly tryb"]="invalid mode";
            d["zle wspolrzedne"]="invalid coordinates";
            d["wskaz miejsce domu"]="pick the home location";
            // The range is stated as 1-5000 km, so 0 and 6000 lie outside it and 300 inside. The
            // English adds 'must be' to turn the bare range into a message.
            d["promien 1-5000 km"]="radius must be 1-5000 km";
            d["brak folderu"]="missing folder";
            d["brak potwierdzenia"]="missing confirmation";
            d["nie ma pliku"]="file not found";
            d["miniatury sa wspolne dla komputerow - czyszczenie wylaczone"]="thumbnails are shared between computers - clearing is disabled";
            d["zla sciezka"]="invalid path";
            d["brak dostepu"]="access denied";
            d["Nie ma pliku: {0}"]="File not found: {0}";
            // Each key from here through 'czekam na wolne miejsce na dysku' also appears in
            // FillGui with word-for-word the same English value.
            d["szukanie plikow"]="finding files";
            d["czytanie metadanych"]="reading metadata";
            d["porzadkowanie"]="tidying up";
            d["czyszczenie cache miniatur"]="cleaning thumbnail cache";
            d["gotowe"]="done";
            d["blad"]="error";
            d["blad: {0}"]="error: {0}";
            d["przygotowanie"]="preparing";
            d["nazwy miejsc"]="place names";
            d["przerwane"]="stopped";
            d["czeka"]="waiting";
            d["przenoszenie starych miniatur"]="moving old thumbnails";
            d["przypinanie miniatur w OneDrive"]="pinning thumbnails in OneDrive";
            d["sprawdzanie miniatur"]="checking thumbnails";
            d["miniatury: pliki na dysku"]="thumbnails: files on disk";
            d["nowe pliki z chmury: sciaganie i indeksowanie"]="new cloud files: downloading and indexing";
            d["miniatury: pliki z chmury (po kolei)"]="thumbnails: cloud files (one by one)";
            d["przerwane: OneDrive nie sciaga plikow (brak sieci?)"]="stopped: OneDrive is not downloading files (no network?)";
            d["filmy 720p: brak ffmpeg"]="720p videos: no ffmpeg";
            d["filmy 720p: pliki na dysku"]="720p videos: files on disk";
            d["filmy 720p: pliki z chmury (po kolei)"]="720p videos: cloud files (one by one)";
            d["filmy 720p: przerwane - OneDrive nie sciaga plikow"]="720p videos: stopped - OneDrive is not downloading files";
            d["czekam na wolne miejsce na dysku"]="waiting for free disk space";
            // {0} counts downloaded files and {1} freed ones. The next key begins with ', ' so it
            // can follow this text directly; with 3 it adds ', 3 waiting to upload'.
            d["z chmury: sciagnietych {0}, zwolnionych {1}"]="from the cloud: {0} downloaded, {1} freed up";
            d[", czeka na wyslanie {0}"]=", {0} waiting to upload";
            d["obejrzanych do oddania: {0}"]="viewed, to return to the cloud: {0}";
            // {0} and {2} are port numbers and {1} is the reason in parentheses. With 5000, a
            // reason and 5001 the line names both ports.
            d["port {0} jest zablokowany przez Windows ({1}) - galeria dziala na porcie {2}"]="port {0} is blocked by Windows ({1}) - the gallery is running on port {2}";
            d["serwer HTTP: {0}. {1}"]="HTTP server: {0}. {1}";
            d["serwer HTTP: dziala na wszystkich interfejsach, port {0}"]="HTTP server: listening on all interfaces, port {0}";
            d["serwer HTTP: tylko ten komputer - Windows nie pozwolil nasluchiwac w sieci ({0})"]="HTTP server: this computer only - Windows didn't allow listening on the network ({0})";
            d["serwer HTTP: dziala tylko na tym komputerze, port {0}"]="HTTP server: this computer only, port {0}";
            // {0} and {1} bound a port range, {2} is a reason and {3} a further sentence after the
            // period. With 8000 and 8010 the value starts 'couldn't open any port from 8000 to
            // 8010'.
            d["nie udalo sie zajac zadnego portu od {0} do {1} ({2}). {3}"]="couldn't open any port from {0} to {1} ({2}). {3}";
            // Hyper-V/WSL is kept literally, because it names the Windows features that can
            // reserve port ranges.
            d["Port {0} jest w zakresie wykluczonym przez Windows (Hyper-V/WSL) - wybierz inny port w ustawieniach."]="Port {0} is in a range excluded by Windows (Hyper-V/WSL) - choose a different port in Settings.";
            d["Rezerwacja portu {0} nalezy do innego konta ({1}) - usun ja: netsh http delete urlacl url=http://+:{0}/"]="The reservation for port {0} belongs to another account ({1}) - remove it: netsh http delete urlacl url=http://+:{0}/";
            // 'netstat -ano | findstr :{0}' is a command for the user to type, so only the port in
            // {0} varies.
            d["Sprawdz, czy portu nie zajmuje inny program (netstat -ano | findstr :{0})."]="Check whether another program is using the port (netstat -ano | findstr :{0}).";
            d["serwer HTTP: zatrzymany"]="HTTP server: stopped";
            d["lokalnie"]="local";
            d["skan na zadanie"]="scan requested";
            d["skan na zadanie z {0}"]="scan requested from {0}";
            d["gosc \"{0}\": miejsce folderu {1}"]="guest \"{0}\": folder location {1}";
            // 'plik(ow)' covers singular and plural in one form, and the value uses 'file(s)' the
            // same way, so no count-dependent key is needed.
            d["gosc \"{0}\": lokalizacja {1} plik(ow)"]="guest \"{0}\": location of {1} file(s)";
            d["usunieto do kosza: {0}"]="moved to trash: {0}";
            // There are two variants of the error suffix: this one has a detail in {1} inside
            // parentheses, and the next has only the count. Both start with ', ' so they attach to
            // the end of a preceding line.
            d[", bledy: {0} ({1})"]=", errors: {0} ({1})";
            d[", bledy: {0}"]=", errors: {0}";
            d["ulubione +"]="favorites +";
            d["ulubione -"]="favorites -";
            d["odpieto reczna lokalizacje: {0} plik(ow)"]="removed manual location: {0} file(s)";
            d["reczna lokalizacja {0}, {1}: {2} plik(ow)"]="manual location {0}, {1}: {2} file(s)";
            d["lokalizacja z osi czasu Google: {0} plik(ow)"]="location from Google Timeline: {0} file(s)";
            // {0} is the home place and {1} a radius, for example 50 gives 'radius 50 km'.
            d["dom dla podrozy: {0}, promien {1} km"]="home for trips: {0}, radius {1} km";
            d["usunieto miejsce folderu {0}"]="removed folder location {0}";
            d["miejsce folderu {0}: {1}, {2}"]="folder location {0}: {1}, {2}";
            d["przywrocono z kosza: {0}"]="restored from trash: {0}";
            d["kosz oprozniony trwale: {0} plikow"]="trash emptied permanently: {0} files";
            d["miniatury: brakuje dla {0} plikow (na dysku {1}, w chmurze {2})"]="thumbnails: missing for {0} files ({1} on disk, {2} in the cloud)";
            d[", nowych w chmurze do zaindeksowania {0}"]=", {0} new in the cloud to index";
            // This key starts with ' - ' including the leading space, so the text attaches to the
            // end of another message without an extra separator.
            d[" - filmy pominiete (brak ffmpeg)"]=" - videos skipped (ffmpeg not found)";
            d["nowy plik z chmury: {0}"]="new file from the cloud: {0}";
            d["miniatury z chmury ({0}/{1}): {2}"]="thumbnails from the cloud ({0}/{1}): {2}";
            d["miniatury: {0}"]="thumbnails: {0}";
            d["miniatury: koniec przebiegu po {0} s"]="thumbnails: pass finished after {0} s";
            // The leading space lets this piece follow text such as the pass-finished line above.
            // With 40 seconds the joined result reads 'thumbnails: pass finished after 40 s
            // (stopped)'.
            d[" (przerwany)"]=" (stopped)";
            d[", z chmury pobrano {0}, zwolniono {1}"]=", {0} downloaded from the cloud, {1} freed up";
            d[", czeka na wyslanie do chmury {0}"]=", {0} waiting to upload to the cloud";
            d["oddane do chmury po obejrzeniu: {0}"]="returned to the cloud after viewing: {0}";
            d["filmy 720p: wznowione"]="720p videos: resumed";
            d["filmy 720p: sa wylaczone w ustawieniach"]="720p videos: turned off in settings";
            d["filmy 720p: do przygotowania {0} z {1} (na dysku {2}, w chmurze {3})"]="720p videos: {0} of {1} to prepare ({2} on disk, {3} in the cloud)";
            d["film z chmury ({0}/{1}): {2}"]="video from the cloud ({0}/{1}): {2}";
            d["filmy 720p: koniec przebiegu po {0} s"]="720p videos: pass finished after {0} s";
            d[", zrobionych {0}, gotowych {1} z {2}"]=", {0} made, {1} of {2} ready";
            // These are pieces of a scope description: 'od {0}' and 'do {0}' are bounds, '{0}
            // foldery' is a folder count, and the ' · bez …' suffixes begin with ' · ' to attach
            // to what precedes them.
            d["od {0}"]="from {0}";
            d["do {0}"]="until {0}";
            d["{0} foldery"]="{0} folders";
            d["cała biblioteka"]="whole library";
            d[" · bez {0}"]=" · excluding {0}";
            d[" · bez {0} folderów"]=" · excluding {0} folders";
            d["nie ma takiego goscia"]="no such guest";
            d["podaj nazwe (kto dostaje dostep)"]="enter a name (who gets access)";
            // The quoted \"do\" and \"od\" become \"until\" and \"from\", matching the English
            // given for 'do {0}' and 'od {0}' above.
            d["data \"do\" jest wczesniejsza niz \"od\""]="the \"until\" date is earlier than \"from\"";
            d["nieznana operacja"]="unknown operation";
            d["goscie: usuniety dostep \"{0}\""]="guests: removed access \"{0}\"";
            d["goscie: nowy dostep \"{0}\" ({1})"]="guests: new access \"{0}\" ({1})";
            d["goscie: zmieniony dostep \"{0}\" ({1})"]="guests: changed access \"{0}\" ({1})";
            // These short denial reasons keep their Polish diacritics (błędny, wygasły), unlike
            // most server log keys around them, so they must be looked up with those letters.
            d["brak tokenu"]="no token";
            d["błędny token"]="invalid token";
            d["wygasły gość"]="expired guest";
            d["obca nazwa serwera"]="foreign server name";
            d["zapytanie z innej strony"]="request from another website";
            d["strona bez tokenu"]="page without a token";
            d["nieznany adres"]="unknown address";
            // The two denial lines differ by the 'przez {2}' part. Because the numbering shifts,
            // {3} in the first line holds what {2} holds in the second.
            d["odmowa dostepu ({0}) z {1} przez {2}: {3}"]="access denied ({0}) from {1} via {2}: {3}";
            d["odmowa dostepu ({0}) z {1}: {2}"]="access denied ({0}) from {1}: {2}";
            d["wyczyszczono liste odmow dostepu"]="cleared the list of denied access attempts";
            d["{0} z {1} plikow nie dalo sie odczytac"]="{0} of {1} files couldn't be read";
            d["zła nazwa pliku"]="invalid file name";
            // The message asks the user to unzip the Google Takeout export before choosing it,
            // since only a .json file is accepted.
            d["To nie jest plik .json. Eksport z Takeout trzeba najpierw rozpakowac."]="This isn't a .json file. Unzip the Takeout export first.";
            d["nie ma juz pliku {0} - odswiez liste"]="file {0} no longer exists - refresh the list";
            d["pusty plik"]="empty file";
            d["to nie wyglada na eksport osi czasu Google ({0})"]="this doesn't look like a Google Timeline export ({0})";
            d["w pliku nie ma zadnych punktow ani miejsc osi czasu Google"]="the file has no Google Timeline points or places";
            d["nie ma juz pliku {0}"]="file {0} no longer exists";
            d["to nie jest plik JSON"]="not a JSON file";
            d["niepoprawny JSON"]="invalid JSON";
            // These are building blocks of JSON parse messages. 'oczekiwano' and ', jest ' join
            // around expected and found items, so ', jest ' keeps its trailing space, and the
            // value ', got ' keeps one too.
            d["oczekiwano napisu"]="expected a string";
            d["oczekiwano"]="expected";
            d[", jest "]=", got ";
            d["koniec pliku"]="end of file";
            d["urwany plik"]="truncated file";
            d["urwany napis"]="truncated string";
            d["obiekt glowny"]="root object";
            // The parenthesis stays open in both key and value. The key must stay exactly
            // '(tablica' for a lookup to match.
            d["(tablica"]="(array";
            d["(obiekt)"]="(object)";
            d["Google Timeline: wczytany gotowy {0} ({1} punktow, {2} miejsc)"]="Google Timeline: loaded existing {0} ({1} points, {2} places)";
            d["Google Timeline: {0} plikow -> {1} punktow, {2} miejsc w {3} ms"]="Google Timeline: {0} files -> {1} points, {2} places in {3} ms";
            // The four counts keep their order in the value: path copies, cell towers, positions
            // without continuation, and positions in flight.
            d["Google Timeline: odrzucone pozycje spoza trasy: {0} kopii sciezki, {1} masztow, {2} bez kontynuacji, {3} w locie"]="Google Timeline: dropped off-route positions: {0} path copies, {1} cell towers, {2} without continuation, {3} in flight";
            d["Google Timeline: nie zapisano {0}: {1}"]="Google Timeline: couldn't save {0}: {1}";
            d["Google Timeline: plik z kosza dopisany do listy kosza: {0}"]="Google Timeline: file in trash added to the trash list: {0}";
            d["Google Timeline: kosz: {0}"]="Google Timeline: trash: {0}";
            // 'trash/google' is a folder path and stays literal. {1} is a size in bytes and {2} a
            // further detail in parentheses.
            d["Google Timeline: zastapiony plik {0} ({1} B, {2}) - poprzedni w trash/google"]="Google Timeline: replaced file {0} ({1} B, {2}) - previous one in trash/google";
            d["Google Timeline: dodany plik {0} ({1} B, {2})"]="Google Timeline: added file {0} ({1} B, {2})";
            d["Google Timeline: usuniety plik {0} (w trash/google)"]="Google Timeline: deleted file {0} (in trash/google)";
            // These 'Section · field' labels keep the '·' separator. The key uses the ASCII
            // 'Sciezka', so the lookup text must be unaccented too.
            d["Plik · Sciezka"]="File · Path";
            d["Plik · Rozmiar"]="File · Size";
            d["Plik · Zmieniony"]="File · Modified";
            d["plik nie ma danych EXIF"]="the file has no EXIF data";
            d["brak - zainstaluj ffmpeg, zeby zobaczyc dane filmu"]="not found - install ffmpeg to see video details";
            d["Strumien {0} ({1})"]="Stream {0} ({1})";
            d["EXIF: pobrano z chmury {0}"]="EXIF: downloaded from the cloud {0}";
            d["blad odczytu"]="read error";
            d["JPEG · Wymiary z naglowka"]="JPEG · Dimensions from header";
            // IFD1 is the EXIF directory that holds the embedded thumbnail, as the value spells
            // out.
            d["IFD1 (miniatura w pliku)"]="IFD1 (embedded thumbnail)";
            d["({0} bajtow)"]="({0} bytes)";
            // The key starts with ', …'. {0} is the number of further values, so 250 gives ', …
            // (250 values)'.
            d[", … ({0} wartosci)"]=", … ({0} values)";
            d["Premium: zakup z Google Play ({0})"]="Premium: Google Play purchase ({0})";
            d["Premium: wersja ze zrodel (TravelGallery.cmd) - wszystkie funkcje"]="Premium: source version (TravelGallery.cmd) - all features";
            d["Premium: wersja darmowa - zakup w aplikacji Android odblokuje funkcje Premium po polaczeniu z serwerem"]="Premium: free version - a purchase in the Android app unlocks the Premium features when the phone connects to this server";
            d["Premium: licencja przyszla z innego komputera"]="Premium: licence arrived from another computer";
            d["Premium: licencja usunieta na innym komputerze"]="Premium: licence removed on another computer";
            // These purchase verdicts stay as lowercase fragments without a final period, in both
            // Polish and English.
            d["ten serwer nie ma jeszcze klucza Google Play - zakupu nie da sie sprawdzic"]="this server has no Google Play key yet - the purchase can't be verified";
            d["brak danych zakupu"]="missing purchase data";
            d["zly podpis Google Play"]="invalid Google Play signature";
            d["nieczytelne dane zakupu"]="unreadable purchase data";
            d["zakup innej aplikacji"]="purchase of a different app";
            d["to nie jest zakup Premium"]="this is not a Premium purchase";
            d["zakup nie jest jeszcze oplacony"]="the purchase hasn't been paid yet";
            d["Premium: aktywne - zakup z Google Play przyszedl z telefonu {0}"]="Premium: active - Google Play purchase received from phone {0}";
            d["Premium: zakup cofniety w Google Play (zwrot) - licencja usunieta"]="Premium: purchase revoked in Google Play (refund) - licence removed";
            d["Premium: odrzucony zakup z telefonu - {0}"]="Premium: purchase from the phone rejected - {0}";
            // The content-search on/off keys use the accented 'włączone'/'wyłączone'. The 720p and
            // auto-detection toggles in FillGui use ASCII 'wlaczone'/'wylaczone', so the keys
            // differ accordingly.
            d["szukanie po treści: włączone"]="search by content: on";
            d["szukanie po treści: wyłączone"]="search by content: off";
            d["szukanie po treści: model i wyniki rozpoznawania usunięte"]="search by content: model and recognition results deleted";
            d["szukanie po treści: {0}"]="search by content: {0}";
            d["szukanie po treści: rozpoznawanie obrazów, {0} plików"]="search by content: image recognition, {0} files";
            d["szukanie po treści: rozpoznane {0} zdjęć w {1} s ({2} ms/plik)"]="search by content: {0} photos recognized in {1} s ({2} ms/file)";
            d["szukanie po treści: pobieranie modelu ({0} MB)"]="search by content: downloading the model ({0} MB)";
            d["szukanie po treści: model pobrany"]="search by content: model downloaded";
            d["szukanie po treści: wyniki rozpoznawania skopiowane do folderu danych dla telefonu ({0} MB)"]="search by content: recognition results copied to the data folder for the phone ({0} MB)";
            d["szukanie po treści: kopia wyników rozpoznawania do folderu danych: {0}"]="search by content: copying recognition results to the data folder: {0}";
            d["funkcja Premium — odblokowuje ją zakup w aplikacji na telefonie"]="Premium feature — unlocked by the purchase in the phone app";
            d["Szukanie po treści to funkcja Premium"]="Search by content is a Premium feature";
            d["szukanie po treści: {0} - źródło niedostępne ({1}), pobieram z kopii zapasowej"]="search by content: {0} - source unavailable ({1}), downloading from the backup copy";
            d["szukanie po treści: usunięty poprzedni model ({0} MB)"]="search by content: previous model deleted ({0} MB)";
            // {1} is a size in megabytes, for example 85 gives 'resumed from 85 MB', with {0}
            // naming the item before the dash.
            d["szukanie po treści: {0} - wznowione od {1} MB"]="search by content: {0} - resumed from {1} MB";
            d["{0}: zła suma kontrolna"]="{0}: wrong checksum";
            d["nie można wczytać {0} (błąd {1})"]="cannot load {0} (error {1})";
            // {0} and {1} are both in megabytes: 40 and 300 give 'downloading the model 40 of 300
            // MB'.
            d["pobieranie modelu {0} z {1} MB"]="downloading the model {0} of {1} MB";
            d["wczytywanie modelu"]="loading the model";
            d["rozpoznawanie obrazów {0} z {1}"]="image recognition {0} of {1}";
            d["bez miniatury {0}"]="no thumbnail {0}";
            d["gotowe: {0} plików"]="ready: {0} files";
            // {0} of {1} counts images. This paused variant keeps the same counts as the running
            // 'rozpoznawanie obrazów {0} z {1}' key above, with a prefix.
            d["wstrzymane · rozpoznawanie obrazów {0} z {1}"]="paused · image recognition {0} of {1}";
            // This is the same key and value as in FillGui, so both methods agree on it.
            d["BŁĄD: {0}"]="ERROR: {0}";
            d["wyłączone — po włączeniu pobierze model ({0} MB)"]="off — turning it on downloads the model ({0} MB)";
            // This 32-bit Windows text and the two off-state keys around it are separate entries,
            // each needing its own line.
            d["niedostępne na 32-bitowym Windows"]="not available on 32-bit Windows";
            d["wyłączone (model pobrany)"]="off (model downloaded)";
        }
    }
}
