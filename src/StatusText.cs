using System;
using System.Collections.Generic;

namespace TravelGallery {

// Wiersze szczegolow pod kafelkami zadan w oknie (jezyk okna).
public static class StatusText {

    public static string Scan() {
        var p = Scanner.Progress;
        var a = new List<string>();
        if (p.Running)
            a.Add(Server.PhaseText(p.Phase) + (p.Total > 0 ? ": " + N(p.Done) + " / " + N(p.Total) : ""));
        else if (p.Error != null)
            a.Add(L.FU("BŁĄD: {0}", p.Error));
        else if (p.FinishedAt > DateTime.MinValue)
            a.Add(L.FU("ostatnio {0} — {1} ({2} s)",
                p.FinishedAt.ToString(p.FinishedAt.Date == DateTime.Today ? "t" : "g", L.UiCulture),
                L.FU("nowych {0}, zmienionych {1}, usuniętych {2}", N(p.Added), N(p.Updated), N(p.Removed)),
                p.Seconds.ToString("0.0", L.UiCulture)));
        if (p.CloudSkipped > 0) a.Add(L.FU("w chmurze do pobrania {0}", N(p.CloudSkipped)));
        a.Add(L.U(Watcher.Enabled ? "auto-wykrywanie włączone" : "auto-wykrywanie wyłączone"));
        return Join(a);
    }

    public static string Thumbs() {
        string ph = Prewarm.Phase ?? "";
        bool video = ph.StartsWith("filmy");
        var a = new List<string>();
        // w toku: faza i postep sa w PrewarmStatus; w fazie filmow miniatury sa juz gotowe
        if (Prewarm.Running && !video) a.Add(Boot.PrewarmStatus);
        else {
            // Done/Total naleza do fazy, ktora szla ostatnia (czesto filmy 720p) - tu ich nie pokazujemy
            a.Add(L.FU("stan: {0}", ph.Length == 0 ? L.U("czeka") : video ? L.U("gotowe") : Server.PhaseText(ph)));
            if (!Prewarm.Running) a.Add(Boot.PrewarmStatus);   // tylko chmura (bez fazy)
        }
        if (global::TravelGallery.Thumbs.Generated > 0) a.Add(L.FU("zrobionych teraz {0}", N(global::TravelGallery.Thumbs.Generated)));
        if (global::TravelGallery.Thumbs.Failures > 0) a.Add(L.FU("nieudanych {0}", N(global::TravelGallery.Thumbs.Failures)));
        return Join(a);
    }

    public static string Videos() {
        var a = new List<string>();
        if (!Video.Possible()) a.Add(L.U("brak ffmpeg"));
        else if (!Server.WantVideos) a.Add(L.U("wyłączone w ustawieniach"));
        if (Prewarm.VideoTotal > 0) a.Add(L.FU("gotowe {0} z {1}", N(Prewarm.VideoReady), N(Prewarm.VideoTotal)));
        if (Prewarm.VideoInCloud > 0) a.Add(L.FU("do pobrania z chmury {0}", N(Prewarm.VideoInCloud)));
        if (Video.Made > 0) a.Add(L.FU("zrobionych teraz {0}", N(Video.Made)));
        if (Video.Failed > 0) a.Add(L.FU("nieudanych {0}", N(Video.Failed)));
        return Join(a);
    }

    public static string Places() {
        var gp = Geo.Progress;
        var a = new List<string>();
        a.Add(L.FU("nazwanych obszarów {0}", N(Geo.Count)));
        if (!Geo.Enabled) a.Add(L.U("zapytania wyłączone"));
        if (gp.Error != null) a.Add(L.FU("BŁĄD: {0}", L.U(gp.Error)));
        if (gp.Failures > 0) a.Add(L.FU("nieudanych {0}", N(gp.Failures)));
        return Join(a);
    }

    static string Join(List<string> a) {
        a.RemoveAll(string.IsNullOrEmpty);
        return string.Join(" · ", a);
    }

    static string N(long n) { return n.ToString("#,0", L.UiCulture); }
}
}
