/*
 * Reads, repairs and writes the per-user Windows Run registry value that launches the program with
 * --tray at sign-in. Enabled reports whether a non-empty value exists and, as a side effect,
 * rewrites it when its quoted path no longer exists but the current executable does; Set writes or
 * removes the value.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace TravelGallery {

// Start z Windows: HKCU\...\CurrentVersion\Run\TravelGallery = "<exe>" --tray
public static class Autostart {
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "TravelGallery";

    /// <summary>
    /// The path is quoted so paths with spaces survive, and the Enabled getter relies on that
    /// quoting to pull the stored path back out.
    /// </summary>
    static string Command { get { return "\"" + Program.ExePath + "\" --tray"; } }

    public static bool Enabled {
        get {
            string v;
            try {
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) v = k == null ? null : k.GetValue(Name) as string;
            } catch { return false; }
            if (string.IsNullOrEmpty(v)) return false;
            // wpis po przeniesieniu programu wskazuje stary exe - poprawiamy na biezacy
            int q = v.IndexOf('"', 1);
            string old = v.StartsWith("\"") && q > 0 ? v.Substring(1, q - 1) : null;
            if (old != null && Program.ExePath != null && !File.Exists(old) && File.Exists(Program.ExePath)) {
                try {
                    using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) k.SetValue(Name, Command);
                    Logger.Info(L.FU("autostart z Windows: poprawiony - {0} juz nie istnieje, teraz: {1}", old, Program.ExePath));
                } catch (Exception e) { Logger.Warn(L.FU("autostart: nie udalo sie poprawic wpisu: {0}", e.Message)); }
            }
            return true;
        }
    }

    public static void Set(bool on) {
        try {
            using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) {
                if (on) k.SetValue(Name, Command); else k.DeleteValue(Name, false);
            }
            Logger.Info(L.U(on ? "autostart z Windows: wlaczony (start w tle, w zasobniku)" : "autostart z Windows: wylaczony"));
        } catch (Exception e) { Logger.Warn(L.FU("autostart: nie udalo sie poprawic wpisu: {0}", e.Message)); }
    }
}
}
