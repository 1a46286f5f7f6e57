/*
 * Starts the gallery as a single instance per session: it reads command-line flags, loads the
 * saved configuration and holds a named mutex for the whole run. A second launch either signals
 * the running instance through a named event and exits, or, with --restart, first waits for the
 * old instance to release the mutex and exit. Before handing off to Gui.Run it may show the setup
 * form, finish a pending data-folder move and choose the web files. ChangeFolders and SetLanguage
 * save new settings, then relaunch through Restart, which passes its own process id so the new
 * copy can wait for it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TravelGallery {
  // Punkt startu. Tryb plikow:
  //   TravelGallery.exe --setup           -> pyta o foldery i wychodzi
  //   TravelGallery.exe --tray            -> startuje ukryta w zasobniku
  //   TravelGallery.exe --local           -> nasluch tylko na localhost
  //   TravelGallery.exe --no-browser      -> bez otwierania przegladarki
  //   TravelGallery.exe --port 8777       -> inny port
  //   TravelGallery.exe --restart         -> ponowne uruchomienie po zmianie srodowiska
  public static class Program {
    /// <summary>
    /// The Local\ prefix puts the mutex and the show event in the current session's namespace, so
    /// each logged-on user gets their own instance.
    /// </summary>
    const string MutexName  = @"Local\TravelGallery";
    const string ShowEventName = @"Local\TravelGallery.Pokaz";
    public static string ExePath;

    [STAThread]
    public static int Main(string[] args) {
      ExePath = Application.ExecutablePath;
      bool forceSetup = Has(args, "--setup");
      bool tray       = Has(args, "--tray");
      bool local      = Has(args, "--local");
      bool noBrowser  = Has(args, "--no-browser");
      bool restart    = Has(args, "--restart");
      int port = 8777;
      // A bad --port value keeps 8777 (TryParse would reset its out value to 0).
      string ps = Arg(args, "--port"); if (ps != null && !int.TryParse(ps, out port)) port = 8777;

      // jezyk okna z konfiguracji - taki jak ustawila przegladarka; "--lang" wygrywa
      var startCfg = AppConfig.Load();
      if (startCfg != null) L.SetUi(startCfg.Lang);
      L.SetUi(Arg(args, "--lang"));

      Mutex mutex = null;
      try {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // The mutex is requested already owned; first is true only when this call created it, and
        // only then does this process own it.
        mutex = new Mutex(true, MutexName, out bool first);
        if (!first) {
          // przy ponownym uruchomieniu czekamy, az poprzednia instancja sie zakonczy
          bool taken = false;
          if (restart) {
            // With --restart the new copy waits up to 30 seconds to take ownership. An abandoned
            // mutex (the old process ended without releasing it) still counts as taken.
            try { taken = mutex.WaitOne(30000); } catch (AbandonedMutexException) { taken = true; }
          }
          if (taken) {
            // i jeszcze na zamkniecie sie procesu, zeby katalog kopii sie zwolnil
            if (int.TryParse(Arg(args, "--wait-pid") ?? "", out int wp))
              try { Process.GetProcessById(wp).WaitForExit(30000); } catch { }
          }
          // Without --restart, or when the wait timed out, this copy only asks the running
          // instance to show its window. Errors are ignored because that instance may not have
          // created the event yet.
          if (!taken) {
            // juz dziala - poprosz o pokazanie okna
            try { EventWaitHandle.OpenExisting(ShowEventName).Set(); } catch { }
            return 0;
          }
        }

        var cfg = AppConfig.Load();
        // Setup runs when forced, when there is no config, or when the library folder no longer
        // exists. A null result from the form ends the program with exit code 0.
        if (forceSetup || cfg == null || !Directory.Exists(cfg.Library)) {
          cfg = SetupForm.Ask(null, cfg);
          if (cfg == null) return 0;
        }

        // przeniesienie danych (galeria byla zamknieta - teraz nie biegnie na starym miejscu)
        if (!string.IsNullOrEmpty(cfg.MoveFrom)) MovePending(cfg);

        Directory.CreateDirectory(cfg.Data);

        // strona obok exe (edycja bez przebudowy) ma pierwszenstwo, inaczej wbudowana
        string webDir = Path.Combine(Path.GetDirectoryName(ExePath), "web");
        // A web folder without index.html is ignored, so the embedded files are used instead.
        if (!File.Exists(Path.Combine(webDir, "index.html"))) webDir = null;
        if (webDir == null && !WebFiles.Embedded) {
          throw new Exception(L.U("W programie brakuje plików strony (web). Zbuduj go przez scripts\\build-exe.ps1."));
        }

        string cacheRoot = Cfg.CacheRootFor(cfg.Library);
        Directory.CreateDirectory(cacheRoot);

        string ffExe = Gui.FindTool("ffmpeg");
        string prExe = Gui.FindTool("ffprobe");

        if (!noBrowser && !tray) {
          // The opener runs on a background thread so it never blocks Gui.Run and never keeps the
          // process alive after the window closes.
          new Thread(() => {
            Thread.Sleep(3000);
            try { Process.Start("http://localhost:" + Cfg.Port + "/"); } catch { }
          }) { IsBackground = true }.Start();
        }

        // !local turns --local into "don't listen beyond localhost". Server.Stop runs only after
        // Gui.Run returns.
        Gui.Run(cfg.Library, cfg.Data, webDir, port, !local, ffExe, prExe, tray, cacheRoot, ShowEventName);
        try { Server.Stop(); } catch { }
        return 0;
      } catch (Exception ex) {
        // The dialog shows the exception type, its message and any inner cause. The temp file also
        // gets the full exception text. Each step has its own try, so a failed write still shows
        // the dialog.
        string msg = ex.GetType().Name + ": " + ex.Message +
                     (ex.InnerException != null ? "\n\n" + L.FU("Przyczyna: {0}", ex.InnerException.Message) : "");
        try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "travelgallery-blad-startu.txt"), msg + "\n\n" + ex, Encoding.UTF8); } catch { }
        try { MessageBox.Show(L.FU("{0} nie uruchomił się:\n\n{1}\n\n(kopia: %TEMP%\\travelgallery-blad-startu.txt)", "Travel Gallery", msg), "Travel Gallery", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
        return 1;
      } finally {
        // This also runs when the mutex was never owned (the signalling path). The exception that
        // ReleaseMutex then throws is swallowed.
        if (mutex != null) try { mutex.ReleaseMutex(); } catch { }
      }
    }

    // Dokonczenie przeniesienia zapisanego przez poprzednia instancje.
    // Nieudane - zostaw wszystko na starym miejscu (nic nie ginie) i wskaz je.
    static void MovePending(AppConfig cfg) {
      string oldLib = string.IsNullOrEmpty(cfg.MoveFromLib) ? cfg.Library : cfg.MoveFromLib;
      // The move runs only if the old folder holds data and is not the new folder. Otherwise the
      // request is simply dropped.
      if (DataMover.HasData(cfg.MoveFrom) && !DataMover.SameDir(cfg.MoveFrom, cfg.Data)) {
        string err = DataMover.MoveWithProgress(cfg.MoveFrom, cfg.Data, oldLib, cfg.Library);
        if (err != null) {
          MessageBox.Show(
            L.FU("Nie udało się przenieść danych galerii:\n{0}\n\nGaleria użyje dotychczasowego folderu:\n{1}\n\nNic nie zostało utracone.", err, cfg.MoveFrom),
            "Travel Gallery", MessageBoxButtons.OK, MessageBoxIcon.Warning);
          // On failure, Data and Library both go back to the old locations, so this run uses the
          // untouched originals.
          cfg.Data = cfg.MoveFrom;
          cfg.Library = oldLib;
        }
      }
      // The pending move is cleared and saved whether it succeeded, failed or was skipped, so it
      // is tried only once.
      cfg.MoveFrom = "";
      cfg.MoveFromLib = "";
      cfg.Save();
    }

    // Okno ustawien z ekranu startowego (z zasobnika): zmiana folderow i wyboru jezyka.
    public static void ChangeFolders(IWin32Window owner) {
      // The dialog starts from the folders this process is really using, plus the saved
      // preferences, rather than whatever the saved file says about folders.
      var cur = new AppConfig();
      cur.Library = Cfg.Root;
      cur.Data = Cfg.AppDir;
      cur.CopyPrefs(AppConfig.Load());
      AppConfig cfg = SetupForm.Ask(owner, cur);
      if (cfg == null) return;
      // Paths are compared ignoring case, so changing only the letter case does not count as a
      // folder change.
      bool folders = !string.Equals(cfg.Library, cur.Library, StringComparison.OrdinalIgnoreCase)
                  || !string.Equals(cfg.Data, cur.Data, StringComparison.OrdinalIgnoreCase);
      if (!folders) {
        // When only the language changed, a restart is offered. Either way the method returns here
        // without the folder message.
        if ((L.Norm(cfg.Lang) ?? "") != (L.Norm(cur.Lang) ?? "") &&
            MessageBox.Show(owner,
              L.U("Język zmieni się po ponownym uruchomieniu galerii.\n\nUruchomić ją ponownie teraz?"),
              "Travel Gallery", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
          Restart();
        return;
      }
      bool moving = !string.IsNullOrEmpty(cfg.MoveFrom);
      var ans = MessageBox.Show(owner,
        moving ? L.U("Zapisano. Nowe foldery zadziałają po ponownym uruchomieniu galerii — wtedy też zostaną przeniesione dane (galeria najpierw się zamknie).\n\nUruchomić ją ponownie teraz?")
               : L.U("Zapisano. Nowe foldery zadziałają po ponownym uruchomieniu galerii.\n\nUruchomić ją ponownie teraz?"),
        "Travel Gallery", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
      if (ans != DialogResult.Yes) return;
      Logger.Info(moving
        ? L.FU("zmiana folderow: {0} · dane: {1} (przeniesienie z {2}) - ponowne uruchomienie", cfg.Library, cfg.Data, cfg.MoveFrom)
        : L.FU("zmiana folderow: {0} · dane: {1} - ponowne uruchomienie", cfg.Library, cfg.Data));
      Restart();
    }

    static void Restart() {
      try {
        int me = Process.GetCurrentProcess().Id;
        // The new process gets --wait-pid with this process's id and waits for it to end.
        // --no-browser stops it from opening another browser tab.
        Process.Start(ExePath, "--restart --no-browser --wait-pid " + me);
      } catch (Exception ex) {
        Logger.Error(L.FU("ponowne uruchomienie: {0}", ex.Message)); return;
      }
      Application.Exit();
    }

    // Wybor jezyka okna z menu kontekstowego: zapisuje i oferuje ponowne uruchomienie
    // (okno nadal ma mutex - kopia nie wystartuje na czas wymiany).
    public static string SavedLanguage() {
      // Returns "" when there is no config or when the language normalizes to null.
      var c = AppConfig.Load(); return c != null ? L.Norm(c.Lang) ?? "" : "";
    }

    public static void SetLanguage(IWin32Window owner, string lang) {
      var c = AppConfig.Load();
      // With no saved config, a new one is built from the folders currently in use, so saving the
      // language does not lose them.
      if (c == null) { c = new AppConfig(); c.Library = Cfg.Root; c.Data = Cfg.AppDir; }
      // The same language again does nothing. A failed save shows an error and offers no restart.
      if ((L.Norm(c.Lang) ?? "") == lang) return;
      c.Lang = lang;
      try { c.Save(); } catch (Exception ex) {
        MessageBox.Show(owner, L.FU("Nie udało się zapisać: {0}", ex.Message), "Travel Gallery",
          MessageBoxButtons.OK, MessageBoxIcon.Error); return;
      }
      Logger.Info(L.FU("jezyk okna: {0} (po ponownym uruchomieniu)", lang.Length > 0 ? lang : "auto"));
      if (MessageBox.Show(owner, L.U("Język zmieni się po ponownym uruchomieniu galerii.\n\nUruchomić ją ponownie teraz?"),
            "Travel Gallery", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) Restart();
    }

    /// <summary>
    /// Flag names match ignoring case; any position counts.
    /// </summary>
    static bool Has(string[] a, string name) { foreach (var s in a) if (string.Equals(s, name, StringComparison.OrdinalIgnoreCase)) return true; return false; }
    /// <summary>
    /// The loop stops one short of the end, so a flag given as the last argument has no value and
    /// yields null.
    /// </summary>
    static string Arg(string[] a, string name) { for (int i = 0; i < a.Length - 1; i++) if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) return a[i + 1]; return null; }
  }
}
