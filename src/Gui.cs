/*
 * Starts the windowed program: runs the start-up steps (AppLog, Updates, Boot), creates the main
 * window either shown or only given a handle for tray mode, and runs a message loop that is not
 * tied to any form. A background thread waits on a named event and shows the window each time the
 * event is signalled. Also holds helpers that locate a command-line tool such as ffmpeg, draw the
 * application icon in code, and add the Windows URL reservation and firewall rule through netsh,
 * asking for elevation only when something is missing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TravelGallery {

// Start okna: silnik, okno/zasobnik, petla komunikatow; do tego narzedzia (ffmpeg), ikona i siec Windows.
public static class Gui {

    public static void Run(string root, string dataDir, string webDir, int port, bool allowLan,
                           string ffmpeg, string ffprobe, bool tray, string stateDir, string showEventName) {
        AppLog.Init();
        Updates.Start();
        // SessionLocalOnly is set before Boot.Run so it is already in place when the engine
        // starts.
        if (!allowLan) Server.SessionLocalOnly = true;
        Boot.Run(root, dataDir, webDir, port, allowLan, ffmpeg, ffprobe);
        Logger.Info(L.FU("galeria uruchomiona: {0} · dane: {1} · {2} plikow w indeksie · ffmpeg: {3}",
            root, dataDir, Boot.IndexedCount, ffmpeg ?? L.U("brak")));

        var win = new MainWindow(stateDir);
        if (tray) { IntPtr h = win.Handle; }   // uchwyt dla BeginInvoke, okno zostaje ukryte
        else win.Show();
        // okno moze byc ukryte, wiec petla bez formularza; konczy ja ExitApp (Application.Exit) lub zamkniecie okna
        win.FormClosed += delegate { Application.ExitThread(); };

        // druga kopia programu sygnalizuje zdarzenie - pokazujemy okno
        EventWaitHandle show = null;
        // If creation fails, show stays null and the program runs without the show-window
        // listener.
        try { show = new EventWaitHandle(false, EventResetMode.AutoReset, showEventName); } catch { }
        if (show != null)
            new Thread(delegate() {
                // AutoReset means each signal wakes the loop once; ShowFromTray is marshalled to
                // the UI thread with BeginInvoke. As a background thread, it does not keep the
                // process alive after the loop ends.
                try { while (show.WaitOne()) win.BeginInvoke(new MethodInvoker(win.ShowFromTray)); } catch { }
            }) { IsBackground = true, Name = "pokaz okno" }.Start();

        Application.Run();
        AppLog.Leave("okno zamkniete", 3000);
    }

    // Pelna sciezka ffmpeg/ffprobe albo null: obok exe, winget (Links, Packages\Gyan.FFmpeg*\*\bin), PATH.
    public static string FindTool(string name) {
        // Search order is the executable's folder, the WinGet Links folder, each bin folder under
        // matching WinGet package versions, then every PATH entry; the first existing file wins.
        var dirs = new List<string> { AppDomain.CurrentDomain.BaseDirectory };
        string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(la)) {
            string wg = Path.Combine(la, "Microsoft", "WinGet");
            dirs.Add(Path.Combine(wg, "Links"));
            try {
                // A missing Packages folder throws and is ignored, and the search goes on with
                // PATH.
                foreach (string pk in Directory.GetDirectories(Path.Combine(wg, "Packages"), "Gyan.FFmpeg*"))
                    foreach (string sub in Directory.GetDirectories(pk)) dirs.Add(Path.Combine(sub, "bin"));
            } catch { }
        }
        dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
        foreach (string d in dirs) {
            // PATH entries may be blank or wrapped in quotes; both cases are normalised, and empty
            // entries are skipped.
            string dir = (d ?? "").Trim().Trim('"');
            if (dir.Length == 0) continue;
            // In each folder, name.exe is tried before the bare name.
            foreach (string n in new[] { name + ".exe", name }) {
                try {
                    string f = Path.Combine(dir, n);
                    if (File.Exists(f)) return Path.GetFullPath(f);
                } catch { }
            }
        }
        return null;
    }

    // Ikona okna i zasobnika rysowana w kodzie: pinezka mapy na niebieskim kole.
    static Icon _icon;
    public static Icon AppIcon {
        get {
            // The icon is built once and cached, so later calls return the same Icon object.
            if (_icon != null) return _icon;
            try {
                using (var b = new Bitmap(32, 32, PixelFormat.Format32bppArgb)) {
                    using (var g = Graphics.FromImage(b))
                    using (var bg = new SolidBrush(Color.FromArgb(47, 125, 246)))
                    using (var pin = new GraphicsPath()) {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.FillEllipse(bg, 1, 1, 30, 30);
                        // The arc around (16,12) with radius 7 runs from 135° to 45° and ends at
                        // (20.95,16.95); the line to the tip (16,27) and CloseFigure back to
                        // (11.05,16.95) finish the pin. The small blue circle drawn next makes its
                        // hole.
                        pin.AddArc(9, 5, 14, 14, 135, 270);
                        pin.AddLine(20.95f, 16.95f, 16, 27);
                        pin.CloseFigure();
                        g.FillPath(Brushes.White, pin);
                        g.FillEllipse(bg, 13, 9, 6, 6);
                    }
                    _icon = Icon.FromHandle(b.GetHicon());
                }
            } catch { _icon = SystemIcons.Application; }
            return _icon;
        }
    }

    // Rezerwacja http://+:port/ i regula zapory (sieci prywatne) przez netsh z uprawnieniami administratora.
    // Odmowa zapisana w stateDir; askAgain = pytaj mimo wczesniejszej odmowy.
    public static void EnsureNetwork(int port, string stateDir, bool askAgain) {
        string refused = Path.Combine(stateDir, "siec-odmowa.txt");
        // A stored refusal skips the prompt unless askAgain is set; asking again deletes the
        // marker so a new refusal can write it afresh.
        if (File.Exists(refused)) {
            if (!askAgain) {
                Logger.Warn(L.U("siec: wczesniej odmowiono uprawnien - tylko ten komputer (wlacz \"Dostep z sieci\" w oknie, zeby zapytac ponownie)"));
                return;
            }
            try { File.Delete(refused); } catch { }
        }
        string p = port.ToString(CultureInfo.InvariantCulture);
        string url = "http://+:" + p + "/", rule = "Travel Gallery " + p;
        try {
            // When both parts are already present, the method returns without any elevation
            // prompt.
            bool hasUrl = HasUrl(url), hasRule = HasRule(rule);
            if (hasUrl && hasRule) return;
            string sid = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
            string script = Path.Combine(stateDir, "siec.netsh");
            // Only the missing parts go into the script. The URL reservation grants execute access
            // to the current user's SID, and the firewall rule allows inbound TCP on the port for
            // the private profile only.
            File.WriteAllText(script,
                (hasUrl ? "" : "http add urlacl url=" + url + " sddl=D:(A;;GX;;;" + sid + ")\r\n") +
                (hasRule ? "" : "advfirewall firewall add rule name=\"" + rule + "\" dir=in action=allow protocol=TCP localport=" + p + " profile=private\r\n"));
            var psi = new ProcessStartInfo("netsh", "-f \"" + script + "\"") {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
            };
            // Waits up to 60 s for the elevated netsh and deletes the script either way; both
            // checks then run again to report the real outcome.
            try { using (var pr = Process.Start(psi)) pr.WaitForExit(60000); }
            finally { try { File.Delete(script); } catch { } }
            if (HasUrl(url) && HasRule(rule)) Logger.Info(L.U("siec: skonfigurowana (rezerwacja adresu + zapora dla sieci prywatnych)"));
            else Logger.Warn(L.U("siec: konfiguracja nie powiodla sie"));
        } catch (Win32Exception e) when (e.NativeErrorCode == 1223) {   // ERROR_CANCELLED: nie w UAC
            try { File.WriteAllText(refused, DateTime.Now.ToString("o", CultureInfo.InvariantCulture)); } catch { }
            Logger.Warn(L.U("siec: odmowa uprawnien administratora - galeria tylko na tym komputerze"));
        } catch (Exception e) {   // np. brak netsh (nie Windows)
            Logger.Warn(L.FU("siec: {0}", e.Message));
        }
    }

    static bool HasUrl(string url) {
        string o;
        // Success is judged by the URL appearing in netsh's output, not by its exit code.
        Netsh("http show urlacl url=" + url, out o);
        return o.IndexOf(url, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    static bool HasRule(string rule) {
        string o;
        // Here the exit code decides: 0 is taken to mean the named rule exists.
        return Netsh("advfirewall firewall show rule name=\"" + rule + "\"", out o) == 0;
    }

    static int Netsh(string args, out string output) {
        var psi = new ProcessStartInfo("netsh", args) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true
        };
        // Output is read to the end before WaitForExit so a full pipe buffer cannot leave netsh
        // blocked.
        using (var pr = Process.Start(psi)) {
            output = pr.StandardOutput.ReadToEnd();
            pr.WaitForExit();
            return pr.ExitCode;
        }
    }
}
}
