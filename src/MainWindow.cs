/*
 * Builds a single window with a top action bar, a scrolled two-column area of cards, a collapsible
 * log strip and a tray icon, then refreshes all of it from a one-second timer. The cards show
 * library counts, background task tiles, phone and network access, and settings. Settings controls
 * write straight into static state on Server, Watcher, Prewarm, Geo, ContentSearch, Trash and the
 * rest. The _loading flag stops those handlers from saving or restarting anything while
 * LoadSettingsToUi or Tick changes the controls from code. The log keeps its own list of lines so
 * it can drop entries by age or size and rebuild the text box. A user close only hides the window
 * to the tray; ExitApp is the path that stops the server and background work before the process
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TravelGallery {

// Glowne okno: jeden ekran z rolka, karty sekcji i ikona w zasobniku z menu.
public class MainWindow : Form {
    /// <summary>
    /// FitWidths makes the right column max(Th.S(RightMin), content width × RightPart) wide. For
    /// example, a 1200-pixel content width gives 1200 × 0.36 = 432, which is used unless Th.S(360)
    /// is larger.
    /// </summary>
    const int RightMin  = 360;
    const float RightPart = 0.36f;
    const int LogKeepDays = 5;   // dziennik w oknie trzyma wpisy z tylu dni

    /// <summary>
    /// Folder passed in by the caller; it is used only for Gui.EnsureNetwork and for the path of
    /// the ffmpeg flag file that InstallFfmpeg removes.
    /// </summary>
    readonly string _stateDir;
    NotifyIcon _tray;
    /// <summary>
    /// Set only by ExitApp, so that OnFormClosing lets the close go through instead of hiding the
    /// window.
    /// </summary>
    bool _exiting;
    /// <summary>
    /// The "still running in the background" balloon appears only on the first hide for this window
    /// instance.
    /// </summary>
    bool _balloonShown;
    /// <summary>
    /// A WinForms timer, so Tick runs on the UI thread and can touch controls directly.
    /// </summary>
    System.Windows.Forms.Timer _timer;
    ToolTip _tip;

    StatusPill _pill;
    FlatButton _bServer, _bCopyAddr, _bTokShow, _bFfmpeg;
    Label _lLibN, _lLibUnit, _lLibFacts, _lRoot, _lIdx;
    Label _lAddr, _lToken, _lNetWarn;
    StateTag _tFfmpeg, _tPremium;
    TaskTile _tScan, _tThumbs, _tVideo, _tGeo, _tContent;
    TaskTile _tTiles;          // kafelki mapy z proxy - widoczne tylko przy starcie z .cmd
    Toggle _cLan, _cWatch, _cGeo, _cVideo, _cAuto, _cHttp, _cUpdate, _cContent, _cStats;
    LinkLabel _lUpdate, _lContent;
    /// <summary>
    /// Marks the visible balloon as the update notice, so a click opens the download page instead
    /// of showing the window; it is cleared when the balloon closes.
    /// </summary>
    bool _balloonUpdate;
    /// <summary>
    /// When false, Tick shows only the first four token characters followed by fixed dots.
    /// </summary>
    bool _tokShown;
    TextBox _tPort;
    ComboBox _cDelete, _cLang;
    TableLayoutPanel _main, _logBox;
    Panel _scroll;
    Card _libCard, _netCard;
    TextBox _log;
    Label _lLogChev, _lLogLast;
    /// <summary>
    /// Set true around every change of Checked or SelectedIndex made from code; each settings
    /// handler returns early while it is set, so loading values does not save them back or restart
    /// anything.
    /// </summary>
    bool _loading;         // blokada powrotnego odczytu zaznaczen
    bool _logOpen;
    /// <summary>
    /// The last Scanner.Current object whose items were counted; library totals are recounted only
    /// when a different index object appears.
    /// </summary>
    MediaIndex _countedIdx;
    /// <summary>
    /// Cached network addresses, refreshed by Tick at most every 10 seconds. Key is the address and
    /// Value the text shown beside it in the tooltip; CopyAddress uses only the first entry.
    /// </summary>
    DateTime _addrAt = DateTime.MinValue;
    List<KeyValuePair<string, string>> _addrs = new List<KeyValuePair<string, string>>();

    /// <summary>
    /// Last tooltip text per control, so Tip can skip SetToolTip when Tick sends the same text
    /// again.
    /// </summary>
    readonly Dictionary<Control, string> _tips = new Dictionary<Control, string>();

    // dziennik trzymany w pamieci, zeby okno moglo ciac stare wpisy
    readonly List<LogLine> _lines = new List<LogLine>();

    /// <summary>
    /// At drives the age cut in Purge, and Day marks a day header line, so Purge does not put a
    /// second header above a line that already is one.
    /// </summary>
    class LogLine { public DateTime At; public string Text; public bool Day; }
    /// <summary>
    /// Running size of the log text, counting 2 for each CRLF; above 400000 AddLog triggers a size
    /// purge.
    /// </summary>
    int _logChars;
    /// <summary>
    /// Date of the last day header AddLog wrote; MinValue, after start or after ClearLog, forces a
    /// new header on the next batch.
    /// </summary>
    DateTime _logDay = DateTime.MinValue;
    /// <summary>
    /// Time of the last age purge; MinValue makes the first Tick purge at once, and after that Tick
    /// purges every 10 minutes.
    /// </summary>
    DateTime _purgeAt = DateTime.MinValue;
    /// <summary>
    /// Content width FitWidths last laid out for; -1 guarantees that the first call does the work.
    /// </summary>
    int _fitW = -1;
    /// <summary>
    /// Last refresh of the index list label; the list is read from disk, so Tick rebuilds it only
    /// every 30 seconds.
    /// </summary>
    DateTime _idxAt = DateTime.MinValue;

    /// <summary>
    /// The order of the calls below matters. The sections must exist before BuildTray,
    /// LoadSettingsToUi and Tick touch their controls, and the tray must exist before Tick writes
    /// its text.
    /// </summary>
    public MainWindow(string stateDir) {
        _stateDir = stateDir;

        // Th.Dpi is taken from the desktop's horizontal DPI over 96 and is never set below 1, so
        // lower DPI settings keep the factor at 1.
        using (var g = Graphics.FromHwnd(IntPtr.Zero)) Th.Dpi = Math.Max(1f, g.DpiX / 96f);

        Text = "Travel Gallery";
        Icon = Gui.AppIcon;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(Th.S(1100), Th.S(860));
        MinimumSize = new Size(Th.S(960), Th.S(640));
        var wa = Screen.PrimaryScreen.WorkingArea;
        // Shrinks the starting size so it fits the primary screen's working area on small
        // displays.
        Size = new Size(Math.Min(Width, wa.Width), Math.Min(Height, wa.Height));
        Font = Th.Base;
        BackColor = Th.Bg;
        ForeColor = Th.Txt;

        _tip = new ToolTip {
            InitialDelay = 500, ReshowDelay = 150, AutoPopDelay = 20000, ShowAlways = true
        };

        // Five rows: top bar, a 1-pixel line, the scrolled content taking all remaining height,
        // another 1-pixel line, and the log strip.
        var root = new TableLayoutPanel {
            Dock = DockStyle.Fill, ColumnCount = 1, BackColor = Th.Bg,
            Margin = new Padding(0),
            RowCount = 5
        };
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));            // gorny pasek
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 1f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));       // tresc (rolka)
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 1f));
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));            // dziennik
        Controls.Add(root);

        root.Controls.Add(BuildTop(), 0, 0);
        root.Controls.Add(LinePanel(), 0, 1);
        root.Controls.Add(BuildMain(), 0, 2);
        root.Controls.Add(LinePanel(), 0, 3);
        root.Controls.Add(BuildLog(), 0, 4);

        BuildTray();
        // LoadSettingsToUi runs after every builder because it sets toggles from both the network
        // card and the settings card.
        LoadSettingsToUi();
        Th.Opaque(this);

        // Widths and the log scroll position are fixed on Load, when the form has its real client
        // size.
        Load += delegate { FitWidths(); _log.SelectionStart = _log.TextLength; _log.ScrollToCaret(); };

        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        _timer.Tick += delegate { Tick(); };
        _timer.Start();
        // Called once directly, so labels are filled before the timer first fires a second later.
        Tick();
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // Th.DarkTitle needs a window handle, so it runs only once the handle exists, after the
        // base call.
        Th.DarkTitle(Handle);
    }

    // ---------- zestaw sekcji ----------

    static Control LinePanel() {
        // A separator strip; its height comes from the 1-pixel absolute row it is placed in.
        return new Panel {
            Dock = DockStyle.Fill, BackColor = Th.Line, Margin = new Padding(0)
        };
    }

    // Tick ustawia podpowiedzi co sekunde - identyczny tekst jest pomijany.
    void Tip(Control c, string text) {
        // If this control already carries exactly this text, nothing is done; otherwise the text
        // is remembered and set, wrapped by Th.Wrap at 64.
        string v;
        if (_tips.TryGetValue(c, out v) && v == text) return;
        _tips[c] = text;
        _tip.SetToolTip(c, Th.Wrap(text, 64));
    }

    /// <summary>
    /// The tip is optional: _bServer is built with null because Tick sets its tooltip from the
    /// server state.
    /// </summary>
    FlatButton Btn(string text, FlatButton.Look look, string tip, EventHandler on) {
        var b = new FlatButton(text, look);
        b.Click += on;
        if (tip != null) Tip(b, tip);
        return b;
    }

    /// <summary>
    /// Same as Btn, but marked Small and given only a 4-pixel left margin, for use inside compact
    /// rows.
    /// </summary>
    FlatButton SmallBtn(string text, FlatButton.Look look, string tip, EventHandler on) {
        var b = Btn(text, look, tip, on);
        b.Small = true;
        b.Margin = new Padding(4, 0, 0, 0);
        return b;
    }

    /// <summary>
    /// Unlike Btn, a toggle always gets a tooltip.
    /// </summary>
    Toggle Tgl(string text, string tip, EventHandler on) {
        var t = new Toggle(text);
        t.CheckedChanged += on;
        Tip(t, tip);
        return t;
    }

    /// <summary>
    /// A single row that never wraps and sizes itself to its children, with a transparent
    /// background so the card colour shows through.
    /// </summary>
    static FlowLayoutPanel Flow(params Control[] cs) {
        var f = new FlowLayoutPanel {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, Margin = new Padding(0),
            BackColor = Color.Transparent
        };
        foreach (var c in cs) f.Controls.Add(c);
        return f;
    }

    // wiersz: tytul z lewej, kontrolka przy wlasciwej krawedzi
    Control LabeledRow(string label, Control c, string tip) {
        // The percent column takes all slack, which pushes the control in column 1 against the
        // right edge.
        var row = new TableLayoutPanel {
            AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2,
            ColumnStyles = {
                new ColumnStyle(SizeType.Percent, 100f),
                new ColumnStyle(SizeType.AutoSize)
            },
            BackColor = Color.Transparent, Margin = new Padding(0, 2, 0, 2)
        };
        var l = Th.Lbl(label, Th.Txt, Th.Base);
        l.Margin = new Padding(0, 5, 8, 0);
        row.Controls.Add(l, 0, 0);
        row.Controls.Add(c, 1, 0);
        Tip(l, tip);
        Tip(c, tip);
        // The tip is copied to the children's children as well, so a control wrapped by Th.Framed
        // still shows it. Anything nested deeper than two levels below c gets no tip.
        foreach (Control child in c.Controls)
            foreach (Control grand in child.Controls) Tip(grand, tip);
        return row;
    }

    // native combo shows the Windows accent in its list; paint a dark list too
    internal static ComboBox Combo(int width) {
        // Owner-drawn fixed-height list, so DrawItem below paints every entry in theme colours.
        var c = new ComboBox {
            DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
            BackColor = Th.Bg, ForeColor = Th.Txt, Width = width,
            Margin = new Padding(0, 2, 0, 2), DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = Th.S(18)
        };
        c.DrawItem += delegate(object sender, DrawItemEventArgs e) {
            // The highlight is used only for list entries; the closed box (ComboBoxEdit) always
            // keeps the plain background even while it has focus.
            bool sel = (e.State & DrawItemState.Selected) != 0
                    && (e.State & DrawItemState.ComboBoxEdit) == 0;
            using (var b = new SolidBrush(sel ? Th.Bg4 : Th.Bg))
                e.Graphics.FillRectangle(b, e.Bounds);
            // Index is -1 when nothing is selected, and then only the background is painted.
            if (e.Index >= 0)
                TextRenderer.DrawText(e.Graphics, c.Items[e.Index].ToString(), c.Font,
                    e.Bounds, Th.Txt, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter);
        };
        return c;
    }

    /// <summary>
    /// Dark drop-down menu for the top bar. Item tooltips are on, so the tips passed to Item show
    /// on hover.
    /// </summary>
    ContextMenuStrip DropMenu() {
        return new ContextMenuStrip {
            Renderer = new DarkMenu(), ForeColor = Th.Txt, BackColor = Th.Bg3,
            ShowImageMargin = false, ShowItemToolTips = true
        };
    }

    /// <summary>
    /// Returns the new item so the caller can change it further, as the full re-index entry does
    /// with Tag.
    /// </summary>
    static ToolStripItem Item(ContextMenuStrip m, string text, string tip, EventHandler on) {
        var it = m.Items.Add(text, null, on);
        it.ToolTipText = Th.Wrap(tip, 64);
        it.Padding = new Padding(4, 3, 4, 3);
        return it;
    }

    // rzadsze akcje zostaja, ale pod "Wiecej", zeby pasek nie pekal
    FlatButton MenuBtn(string text, FlatButton.Look look, string tip, ContextMenuStrip m) {
        // b is declared before the lambda so the click handler can capture it and open the menu 2
        // pixels below the button's bottom edge.
        FlatButton b = null;
        b = Btn(text, look, tip, delegate { m.Show(b, new Point(0, b.Height + 2)); });
        return b;
    }

    // ---------- gorny pasek ----------

    Control BuildTop() {
        // Three columns: the status pill on the left, an empty stretching middle, and the button
        // row pinned to the right.
        var top = new TableLayoutPanel {
            Dock = DockStyle.Fill, AutoSize = true, BackColor = Th.Bg2,
            Margin = new Padding(0), Padding = new Padding(14, 10, 14, 10),
            ColumnCount = 3
        };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _pill = new StatusPill();
        _pill.Anchor = AnchorStyles.Left;
        Tip(_pill, L.U("Serwer udostępnia galerię przeglądarce na tym komputerze, a przy dostępie z sieci także telefonowi."));
        top.Controls.Add(_pill, 0, 0);

        var mFolders = DropMenu();
        Item(mFolders, L.U("Biblioteka"), L.U("Folder ze zdjęciami, który galeria skanuje."),
            delegate { Explore(Cfg.Root); });
        Item(mFolders, L.U("Dane galerii"),
            L.U("Indeksy, miniatury, filmy 720p, ustawienia i kosz galerii."),
            delegate { Explore(Cfg.AppDir); });
        // The trash folder may not exist yet, so it is created before Explorer is asked to open
        // it; the 720p video folder is handled the same way.
        Item(mFolders, L.U("Kosz galerii"), L.U("Pliki usunięte w galerii. Można je przywrócić, dopóki kosz nie zostanie opróżniony."),
            delegate { Directory.CreateDirectory(Cfg.TrashDir); Explore(Cfg.TrashDir); });
        mFolders.Items.Add(new ToolStripSeparator());
        Item(mFolders, L.U("Filmy 720p"), L.U("Lżejsze wersje filmów przygotowane dla telefonu."),
            delegate { Directory.CreateDirectory(Cfg.VideoDir); Explore(Cfg.VideoDir); });
        Item(mFolders, L.U("Indeksy"), L.U("Każdy komputer zapisuje własny indeks, a galeria czyta wszystkie."),
            delegate { Explore(Cfg.IndexDir); });
        // Explorer is asked to select the log file only when Logger.FilePath is set; a failure to
        // start Explorer is ignored.
        Item(mFolders, L.U("Plik logu"), L.U("Zaznacza plik logu w Eksploratorze — przydatny przy zgłaszaniu błędu."),
            delegate { if (Logger.FilePath != null)
                try { Process.Start("explorer.exe", "/select,\"" + Logger.FilePath + "\""); } catch { } });

        var mMore = DropMenu();
        Item(mMore, L.U("Zmień foldery…"), L.U("Wskazuje inny folder ze zdjęciami albo inne miejsce na dane galerii."),
            delegate {
                // Without Program.ExePath the folders cannot be changed from here, so only an
                // explanation with the current library and data paths is shown.
                if (Program.ExePath != null) Program.ChangeFolders(this);
                else MessageBox.Show(this, L.FU("Ta galeria jest uruchomiona przez TravelGallery.cmd, więc foldery wynikają z położenia jego folderu: zdjęcia to folder nad nim ({0}), a dane galerii są w nim samym ({1}).\n\nŻeby zmienić foldery, przenieś cały ten folder do innego folderu ze zdjęciami albo uruchom TravelGallery.exe — tam foldery wybiera się w kreatorze.", Cfg.Root, Cfg.AppDir), "Travel Gallery", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
        // A full re-index starts only after the user confirms, and calls StartAsync with true; the
        // everyday "new files" scan below passes false.
        var full = Item(mMore, L.U("Pełne przeindeksowanie…"),
            L.U("Czyta metadane wszystkich plików od nowa — kilka minut. Użyj, gdy daty albo GPS się nie zgadzają. Pliki tylko w chmurze są pomijane."),
            delegate {
                if (MessageBox.Show(this, L.U("Pełne przeindeksowanie czyta metadane wszystkich plików od nowa (pliki \"tylko w chmurze\" są pomijane). Może potrwać kilka minut. Kontynuować?"),
                        "Travel Gallery", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                    Logger.Info(L.U("pelny skan z okna"));
                    Scanner.StartAsync(true);
                }
            });
        full.Tag = "warn";

        // The initial text is a placeholder; Tick rewrites the button's text, look and tooltip
        // every second from Server.Running.
        _bServer = Btn(L.U("Zatrzymaj serwer"), FlatButton.Look.Danger, null,
            delegate { ToggleServer(); });

        var right = Flow(
            Btn(L.U("Otwórz galerię"), FlatButton.Look.Primary, L.U("Otwiera galerię w domyślnej przeglądarce."),
                delegate { OpenGallery(); }),
            Btn(L.U("Szukaj nowych plików"), FlatButton.Look.Normal,
                L.U("Dokłada pliki dodane od ostatniego skanu. Zwykle trwa kilka sekund."),
                delegate { Logger.Info(L.U("skan z okna")); Scanner.StartAsync(false); }),
            MenuBtn(L.U("Foldery ▾"), FlatButton.Look.Normal,
                L.U("Otwiera w Eksploratorze foldery galerii."), mFolders),
            MenuBtn(L.U("Więcej ▾"), FlatButton.Look.Ghost, L.U("Rzadziej używane akcje."), mMore),
            _bServer);
        right.Anchor = AnchorStyles.Right;
        top.Controls.Add(right, 2, 0);

        return top;
    }

    // ---------- srodek: dwie kolumny ----------

    Control BuildMain() {
        // Panel z rolka pionowa - inaczej na malym ekranie dolna czesc kart
        // ginie pod oknem
        _scroll = new Panel {
            Dock = DockStyle.Fill, AutoScroll = true, BackColor = Th.Bg,
            Margin = new Padding(0)
        };
        // Every resize goes to FitWidths, which returns at once unless the content width actually
        // changed.
        _scroll.Resize += delegate { FitWidths(); };
        Th.DarkScroll(_scroll);

        // Docked to the top with AutoSize, so its height follows the cards and the AutoScroll
        // panel scrolls it when the window is short.
        _main = new TableLayoutPanel {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Th.Bg,
            Margin = new Padding(0), Padding = new Padding(16, 14, 16, 0),
            ColumnCount = 2,
            RowCount = 1
        };
        _main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // The starting right-column width; FitWidths replaces it once the real client width is
        // known.
        _main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Th.S(374)));
        _main.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // The left column holds library and processing; the right one holds network and settings
        // behind a Th.S(14) left margin, which FitWidths adds back into the column width.
        var left = Column(new Padding(0));
        left.Controls.Add(BuildLibrary());
        left.Controls.Add(BuildTasks());

        var right = Column(new Padding(Th.S(14), 0, 0, 0));
        right.Controls.Add(BuildNetwork());
        right.Controls.Add(BuildSettings());

        _main.Controls.Add(left, 0, 0);
        _main.Controls.Add(right, 1, 0);
        _scroll.Controls.Add(_main);
        return _scroll;
    }

    /// <summary>
    /// AddRows growth lets each Controls.Add append a new row, so cards stack in the order they are
    /// added.
    /// </summary>
    static TableLayoutPanel Column(Padding margin) {
        return new TableLayoutPanel {
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            AutoSize = true,
            ColumnCount = 1,
            ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f) },
            GrowStyle = TableLayoutPanelGrowStyle.AddRows,
            BackColor = Th.Bg, Margin = margin
        };
    }

    // -------- Biblioteka --------

    Control BuildLibrary() {
        // Every label here starts empty or at "0"; Tick fills the counts and facts, and the index
        // list every 30 seconds.
        _libCard = new Card(L.U("Biblioteka"), Th.Bg2, 1);

        _lLibN = Th.Lbl("0", Th.Txt, Th.Big);
        _lLibN.Margin = new Padding(0);
        _lLibUnit = Th.Lbl("", Th.Txt2, Th.Base);
        _lLibUnit.Margin = new Padding(4, 15, 0, 0);
        _libCard.Add(Flow(_lLibN, _lLibUnit));

        _lLibFacts = Th.Lbl("", Th.Txt2, Th.Base);
        _libCard.Add(_lLibFacts);

        // Cfg.Root may be null, in which case the label starts empty.
        _lRoot = Th.Lbl(Cfg.Root ?? "", Th.Txt2, Th.Mono);
        _lRoot.Margin = new Padding(0, 8, 0, 0);
        Tip(_lRoot, L.U("Folder ze zdjęciami, który galeria skanuje."));
        _libCard.Add(_lRoot);

        _lIdx = Th.Lbl("", Th.Txt3, Th.Small);
        Tip(_lIdx, L.U("Każdy komputer zapisuje własny indeks, a galeria czyta wszystkie."));
        _libCard.Add(_lIdx);

        return _libCard;
    }

    // -------- Zadania tla --------

    Control BuildTasks() {
        // A 2×3 grid of task tiles. Left-column tiles get a 5-pixel right margin and right-column
        // tiles a 5-pixel left margin, making a 10-pixel gutter.
        var card = new Card(L.U("Przetwarzanie"), Th.Bg2, 1);
        card.Padding = new Padding(14, 10, 14, 2);

        var grid = new TableLayoutPanel {
            Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2,
            ColumnStyles = {
                new ColumnStyle(SizeType.Percent, 50f),
                new ColumnStyle(SizeType.Percent, 50f)
            },
            RowCount = 3, RowStyles = {
                new RowStyle(SizeType.AutoSize),
                new RowStyle(SizeType.AutoSize),
                new RowStyle(SizeType.AutoSize)
            },
            BackColor = Color.Transparent, Margin = new Padding(0)
        };
        // The tiles built with true as the second argument are the ones whose Button gets a click
        // handler below; the scan and map tile tiles pass false.
        _tScan   = new TaskTile(L.U("Skan"), false);
        _tThumbs = new TaskTile(L.U("Miniatury"), true);
        _tVideo  = new TaskTile(L.U("Filmy 720p"), true);
        _tGeo    = new TaskTile(L.U("Nazwy miejsc"), true);
        _tContent = new TaskTile(L.U("Szukanie po treści"), true);
        _tContent.Margin = new Padding(0, 0, 5, 10);
        _tScan.Margin = _tVideo.Margin = new Padding(0, 0, 5, 10);
        _tThumbs.Margin = _tGeo.Margin = new Padding(5, 0, 0, 10);

        // The same button pauses or resumes: while thumbnails run it sets CancelNow, otherwise it
        // calls StartAsync(0). Tick runs right away so the glyph and status change without waiting
        // for the timer.
        _tThumbs.Button.Click += delegate {
            if (Prewarm.Running) { Prewarm.CancelNow = true; Logger.Info(L.U("miniatury: przerwane z okna")); }
            else Prewarm.StartAsync(0);
            Tick();
        };
        // VideoCancel works as the pause flag for 720p videos: when it is set, the click resumes;
        // when clear, the click sets it.
        _tVideo.Button.Click += delegate {
            if (Prewarm.VideoCancel) Prewarm.ResumeVideos();
            else { Prewarm.VideoCancel = true; Logger.Info(L.U("filmy 720p: przerwane z okna")); }
            Tick();
        };
        // The click does nothing unless content search is wanted; otherwise it flips the pause
        // state and logs which way it went.
        _tContent.Button.Click += delegate {
            if (!ContentSearch.Want) return;
            ContentSearch.SetPaused(!ContentSearch.Pause);
            Logger.Info(ContentSearch.Pause ? L.U("szukanie po treści: wstrzymane z okna") : L.U("szukanie po treści: wznowione z okna"));
            Tick();
        };
        // Starts the place-name lookup when idle and cancels it while it runs.
        _tGeo.Button.Click += delegate {
            if (Geo.Progress.Running) Geo.Cancel(); else Geo.StartAsync();
            Tick();
        };

        grid.Controls.Add(_tScan, 0, 0);
        grid.Controls.Add(_tThumbs, 1, 0);
        grid.Controls.Add(_tVideo, 0, 1);
        grid.Controls.Add(_tGeo, 1, 1);
        grid.Controls.Add(_tContent, 0, 2);

        // kafelki mapy tylko przy starcie ze zrodel
        if (Licence.FromSource) {
            // Created only when Licence.FromSource holds; otherwise _tTiles stays null, and
            // TickTasks checks for null before calling TickTiles.
            _tTiles = new TaskTile(L.U("Kafelki mapy"), false);
            _tTiles.Margin = new Padding(5, 0, 0, 10);
            Tip(_tTiles.Status, L.U("Widoczne tylko przy starcie przez TravelGallery.cmd. Zapytania liczone od startu serwera: do serwera (strona galerii), z cache i do dostawców. Rozmiar cache — z ostatniego sprzątania i kafelków pobranych od tamtej pory."));
            grid.Controls.Add(_tTiles, 1, 2);
        }

        card.Add(grid);
        return card;
    }

    // -------- Telefon i siec --------

    Control BuildNetwork() {
        // A two-row table of address and token, each row with a caption, a monospaced value and
        // its buttons, followed by the LAN toggle, the port field and a warning line.
        _netCard = new Card(L.U("Telefon i sieć"), Th.Bg2, 1);

        var t = new TableLayoutPanel {
            Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3,
            ColumnStyles = {
                new ColumnStyle(SizeType.AutoSize),
                new ColumnStyle(SizeType.Percent, 100f),
                new ColumnStyle(SizeType.AutoSize)
            },
            RowCount = 2, RowStyles = {
                new RowStyle(SizeType.AutoSize),
                new RowStyle(SizeType.AutoSize)
            },
            BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 6)
        };
        var lA = Th.Lbl(L.U("Adres"), Th.Txt3, Th.Small);
        lA.Margin = new Padding(0, 6, 10, 0);
        // Tick may put several lines here, one URL for each network address.
        _lAddr = Th.Lbl("—", Th.Txt, Th.Mono);
        _lAddr.Margin = new Padding(0, 5, 4, 4);
        _bCopyAddr = SmallBtn(L.U("Kopiuj"), FlatButton.Look.Normal,
            L.U("Kopiuje adres z tokenem — wklej go w aplikacji na telefonie (Ustawienia → Źródło)."),
            delegate { CopyAddress(); });
        t.Controls.Add(lA, 0, 0);
        t.Controls.Add(_lAddr, 1, 0);
        t.Controls.Add(_bCopyAddr, 2, 0);

        var lT = Th.Lbl(L.U("Token"), Th.Txt3, Th.Small);
        lT.Margin = new Padding(0, 6, 10, 0);
        _lToken = Th.Lbl("—", Th.Txt, Th.Mono);
        _lToken.Margin = new Padding(0, 5, 4, 4);
        Tip(_lToken, L.U("Token jest potrzebny tylko przy łączeniu z innego urządzenia."));
        _bTokShow = SmallBtn(L.U("Pokaż"), FlatButton.Look.Ghost, L.U("Pokazuje cały token."),
            delegate { _tokShown = !_tokShown; Tick(); });
        var tokBtns = Flow(
            _bTokShow,
            SmallBtn(L.U("Kopiuj"), FlatButton.Look.Normal,
                L.U("Kopiuje sam token. Potrzebny tylko przy łączeniu z innego urządzenia."),
                delegate {
                    var tok = Server.Token;
                    // An empty token is not copied. Any non-empty token is, including one Tick
                    // displays as "—".
                    if (tok.Length > 0) { Clipboard.SetText(tok); Logger.Info(L.U("token skopiowany do schowka")); }
                }));
        t.Controls.Add(lT, 0, 1);
        t.Controls.Add(_lToken, 1, 1);
        t.Controls.Add(tokBtns, 2, 1);
        _netCard.Add(t);

        // Toggling LAN access goes through ApplyNetwork, which saves the setting and starts the
        // server again with the new choice.
        _cLan = Tgl(L.U("Dostęp z sieci"),
            L.U("Telefon i inne urządzenia w sieci domowej mogą łączyć się z galerią — zawsze z tokenem. Wyłączone: tylko ten komputer."),
            delegate { if (!_loading) ApplyNetwork(); });
        _netCard.Add(_cLan);

        // pole portu w ramce z dwoch paneli zamiast natywnej ramki TextBox
        var lp = Th.Lbl(L.U("Port"), Th.Txt3, Th.Small);
        lp.Margin = new Padding(Th.S(42), 7, 6, 0);
            // Five characters is enough for the largest allowed port, 65535.
            _tPort = new TextBox {
            BorderStyle = BorderStyle.None, BackColor = Th.Bg, ForeColor = Th.Txt, Font = Th.Mono,
            MaxLength = 5
        };
        _tPort.KeyPress += delegate(object sender, KeyPressEventArgs e) {
            // Blocks typed characters other than digits; control characters pass, so pasted text
            // can still contain anything, and ApplyNetwork parses the field again.
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true;
        };
        _tPort.KeyDown += delegate(object sender, KeyEventArgs e) {
            // Enter applies the port, and SuppressKeyPress keeps the key from reaching the
            // single-line box.
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ApplyNetwork(); }
        };
        // The outer panel in the line colour, with an inner panel 1 pixel smaller on each side,
        // draws a 1-pixel border around the borderless text box.
        var field = new Panel {
            Size = new Size(Th.S(62), Th.S(24)), BackColor = Th.Line,
            Margin = new Padding(0, 1, 0, 0)
        };
        var fBg = new Panel { Location = new Point(1, 1), Size = new Size(Th.S(62) - 2, Th.S(24) - 2),
            BackColor = Th.Bg, Padding = new Padding(6, 4, 4, 0) };
        _tPort.Dock = DockStyle.Fill;
        fBg.Controls.Add(_tPort);
        field.Controls.Add(fBg);
        string tipPort = L.U("Numer portu, na którym działa serwer. Zmieniaj tylko wtedy, gdy port zajmuje inny program.");
        Tip(lp, tipPort);
        Tip(_tPort, tipPort);
        var bApply = SmallBtn(L.U("Zastosuj"), FlatButton.Look.Ghost,
            L.U("Uruchamia serwer ponownie na wybranym porcie."),
            delegate { ApplyNetwork(); });
        bApply.Margin = new Padding(6, 2, 0, 0);
        _netCard.Add(Flow(lp, field, bApply));

        _lNetWarn = Th.Lbl("", Th.Warn, Th.Small);
        _lNetWarn.Margin = new Padding(0, 6, 0, 0);
        // Stays hidden until Tick has warning text to show.
        _lNetWarn.Visible = false;
        _netCard.Add(_lNetWarn);

        return _netCard;
    }

    // -------- Ustawienia --------

    Control BuildSettings() {
        var c = new Card(L.U("Ustawienia"), Th.Bg2, 1);

        c.Add(Group(L.U("Przetwarzanie")));
        // Starts or stops the watcher at once and saves the choice as Server.WantWatcher.
        _cWatch = Tgl(L.U("Wykrywaj nowe pliki"),
            L.U("Nowe pliki w bibliotece trafiają do galerii same, bez ręcznego skanu."),
            delegate {
                if (_loading) return;
                if (_cWatch.Checked) Watcher.Start(); else Watcher.Stop();
                Server.WantWatcher = _cWatch.Checked;
                Server.SaveSettings();
                Logger.Info(_cWatch.Checked ? L.U("auto-wykrywanie nowych plikow: wlaczone") : L.U("auto-wykrywanie nowych plikow: wylaczone"));
            });
        // Saves the choice first, then either resumes 720p work or sets the same VideoCancel flag
        // the tile's pause button uses.
        _cVideo = Tgl(L.U("Przygotowuj filmy 720p"),
            L.U("Lżejsze wersje filmów do oglądania na telefonie. Zajmują miejsce w folderze danych."),
            delegate {
                if (_loading) return;
                Server.WantVideos = _cVideo.Checked;
                Server.SaveSettings();
                if (_cVideo.Checked) Prewarm.ResumeVideos(); else Prewarm.VideoCancel = true;
                Logger.Info(_cVideo.Checked ? L.U("filmy 720p: wlaczone") : L.U("filmy 720p: wylaczone"));
            });
        _cGeo = Tgl(L.U("Nazwy miejsc z OpenStreetMap"),
            L.U("Nazwy miast i krajów pobierane z OpenStreetMap na podstawie GPS zdjęć. Wysyłane są tylko współrzędne, bez zdjęć."),
            delegate { if (_loading) return; Geo.Enabled = _cGeo.Checked; Server.SaveSettings(); });
        // The model size is shown in MB by dividing DownloadBytes by 1048576, the number of bytes
        // in a MiB.
        _cContent = Tgl(L.U("Szukanie po treści zdjęć"),
            L.FU("Wpisujesz w galerii, co jest na zdjęciu („pies na plaży”, „zachód słońca nad morzem”), także całe zdania — tylko po polsku i po angielsku. Rozpoznaje ten komputer; zdjęcia nigdzie nie są wysyłane. Po włączeniu pobiera model ({0} MB) i rozpoznaje wszystkie zdjęcia.", ContentSearch.DownloadBytes / 1048576L),
            delegate {
                if (_loading) return;
                if (_cContent.Checked) {
                    if (!ContentSearch.Allowed) {
                        MessageBox.Show(this, L.U("Szukanie po treści to funkcja Premium. Odblokowuje ją zakup Premium w aplikacji Travel Gallery na telefonie — wystarczy połączyć się z tym serwerem aplikacją z kupionym Premium."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // The box is unchecked again with _loading set, so this handler does not
                        // run a second time for the revert.
                        _loading = true; _cContent.Checked = false; _loading = false;
                        return;
                    }
                    // Only a model that is not installed yet needs confirmation for the download;
                    // if it is installed, the feature is switched on directly.
                    if (!ContentSearch.Installed && MessageBox.Show(this, L.FU("Szukanie po treści pobierze model ({0} MB) do {1} i rozpozna wszystkie zdjęcia (to potrwa). Kontynuować?",
                            ContentSearch.DownloadBytes / 1048576L, ContentSearch.ModelDir),
                            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                        _loading = true; _cContent.Checked = false; _loading = false;
                        return;
                    }
                    ContentSearch.SetWanted(true);
                }
                else {
                    // When turning off an installed model, Yes queues ContentSearch.DeleteAll on
                    // the thread pool so the UI does not block. No, or a model that is not
                    // installed, only calls SetWanted(false).
                    if (ContentSearch.Installed && MessageBox.Show(this,
                            L.U("Usunąć też pobrany model i wyniki rozpoznawania? Bez tego zostają na dysku i ponowne włączenie zadziała od razu."),
                            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        ThreadPool.QueueUserWorkItem(delegate { ContentSearch.DeleteAll(); });
                    else ContentSearch.SetWanted(false);
                }
                // Tick runs at once so the content tile reflects the new state; Tick also resyncs
                // this checkbox to ContentSearch.Want.
                Tick();
            });
        // Where ContentSearch.Possible is false, the toggle stays greyed out.
        _cContent.Enabled = ContentSearch.Possible;
        {
            _lContent = new LinkLabel();
            _lContent.Text = L.U("usuń pobrany model");
            _lContent.AutoSize = true;
            _lContent.Font = Th.Small;
            _lContent.BackColor = Color.Transparent;
            _lContent.LinkColor = Th.Acc;
            _lContent.ActiveLinkColor = Color.White;
            _lContent.VisitedLinkColor = Th.Acc;
            _lContent.LinkBehavior = LinkBehavior.HoverUnderline;
            _lContent.Margin = new Padding(Th.S(42), 0, 0, 2);
            // Shown only while the model folder exists; TickTasks keeps it in step as the folder
            // appears or goes away.
            _lContent.Visible = Directory.Exists(ContentSearch.ModelDir);
            _lContent.LinkClicked += delegate { DeleteContentModel(); };
        }
        c.Add(_cWatch);
        c.Add(_cVideo);
        c.Add(_cGeo);
        c.Add(_cContent);
        c.Add(_lContent);

        // The status tag, its tooltip and the install button's visibility are all set by Tick from
        // the configured tool paths.
        var lF = Th.Lbl("ffmpeg", Th.Txt, Th.Base);
        lF.Margin = new Padding(0, 6, 0, 0);
        _tFfmpeg = new StateTag();
        _tFfmpeg.Margin = new Padding(8, 7, 0, 0);
        _bFfmpeg = SmallBtn(L.U("Zainstaluj ffmpeg"), FlatButton.Look.Normal,
            L.U("Instaluje ffmpeg przez winget (otworzy się osobne okno)."),
            delegate { InstallFfmpeg(); });
        _bFfmpeg.Margin = new Padding(10, 3, 0, 0);
        var ff = Flow(lF, _tFfmpeg, _bFfmpeg);
        ff.Margin = new Padding(0, 0, 0, 2);
        Tip(lF, L.U("ffmpeg robi miniatury filmów i wersje 720p oraz czyta datę i GPS z filmów."));
        c.Add(ff);

        c.Add(Th.Sep());
        c.Add(Group(L.U("System")));

        var lP = Th.Lbl("Premium", Th.Txt, Th.Base);
        lP.Margin = new Padding(0, 6, 0, 0);
        _tPremium = new StateTag();
        _tPremium.Margin = new Padding(8, 7, 0, 0);
        var pr = Flow(lP, _tPremium);
        pr.Margin = new Padding(0, 0, 0, 2);
        Tip(lP, L.U("Funkcje Premium w galerii: miejsca, podróże z trasą i domem, odwiedzone kraje, oś czasu i oś czasu Google — te same co w aplikacji Android."));
        c.Add(pr);

        _cAuto = Tgl(L.U("Uruchamiaj z Windows"),
            L.U("Serwer startuje po zalogowaniu do Windows, schowany obok zegara."),
            delegate { if (!_loading) Autostart.Set(_cAuto.Checked); });
        c.Add(_cAuto);

        _cDelete = Combo(Th.S(190));
        _cDelete.Items.Add(L.U("do kosza galerii"));
        _cDelete.Items.Add(L.U("do Kosza Windows"));
        _cDelete.SelectedIndexChanged += delegate {
            if (_loading) return;
            // Index 1 maps to "windows"; any other index maps to "kosz". LoadSettingsToUi does the
            // reverse mapping.
            Trash.Mode = _cDelete.SelectedIndex == 1 ? "windows" : "kosz";
            Server.SaveSettings();
            Logger.Info(L.FU("usuwanie: {0}", Trash.Mode));
        };
        c.Add(LabeledRow(L.U("Usuwanie"), Th.Framed(_cDelete, Th.S(190), _cDelete.Height, 1),
            L.U("Kosz galerii: pliki można przywrócić w galerii (folder danych, odwracalne). Kosz Windows: przywracanie w Eksploratorze.")));

        // Built only when Program.ExePath is set; otherwise _cLang stays null, and
        // LoadSettingsToUi checks for that.
        if (Program.ExePath != null) {
            _cLang = Combo(Th.S(190));
            _cLang.Items.Add(L.U("Automatycznie (jak Windows)"));
            _cLang.Items.Add("English");
            _cLang.Items.Add("Polski");
            _cLang.SelectedIndexChanged += delegate {
                if (_loading) return;
                // Index 1 gives "en", index 2 gives "pl", and index 0 gives an empty string, which
                // stands for the automatic option in the first entry.
                Program.SetLanguage(this, _cLang.SelectedIndex == 1 ? "en" : _cLang.SelectedIndex == 2 ? "pl" : "");
            };
            c.Add(LabeledRow("Language / Język", Th.Framed(_cLang, Th.S(190), _cLang.Height, 1),
                L.U("Język okna i galerii. Automatycznie = jak w Windows.")));
        }

        if (Program.ExePath != null) {
            // The update toggle and its status link also exist only with Program.ExePath; _lUpdate
            // stays null otherwise, which UpdateText checks.
            _cUpdate = Tgl(L.U("Sprawdzaj aktualizacje"),
                L.U("Raz dziennie sprawdza, czy jest nowsza wersja. Niczego nie instaluje samo."),
                delegate { if (!_loading) Updates.SetEnabled(_cUpdate.Checked); });
            c.Add(_cUpdate);
            _lUpdate = new LinkLabel {
                AutoSize = true, Font = Th.Small, BackColor = Color.Transparent,
                ForeColor = Th.Txt3, LinkColor = Th.Acc, ActiveLinkColor = Color.White,
                VisitedLinkColor = Th.Acc,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Margin = new Padding(Th.S(42), 0, 0, 2)
            };
            _lUpdate.LinkClicked += delegate {
                // With an update known, the link opens its page. Otherwise it starts a manual
                // check and redraws the line at once so the "checking" state shows.
                if (Updates.UpdateAvailable) OpenUrl(Updates.PageUrl);
                else { Updates.CheckAsync(true); UpdateText(); }
            };
            c.Add(_lUpdate);
            Updates.NewVersion += delegate(string v, bool manual) {
                // BeginInvoke moves the balloon and label update onto the window's thread. If that
                // call throws, the notice is dropped.
                try { BeginInvoke(new MethodInvoker(
                    delegate { ShowUpdateBalloon(v); UpdateText(); })); }
                catch { }
            };
        }
        _cStats = Tgl(L.U("Wysyłaj anonimowe statystyki"),
            L.U("Aplikacja okazjonalnie wysyła statystyki użycia funkcji aplikacji i map — bez żadnych danych użytkownika i jego zdjęć ani żadnych danych identyfikujących użytkownika."),
            delegate { if (!_loading) UsageStats.SetEnabled(_cStats.Checked); });
        c.Add(_cStats);

        c.Add(Th.Sep());
        // This handler has no _loading guard; during loading it only writes back the value
        // Logger.Http already holds.
        _cHttp = Tgl(L.U("Loguj zapytania HTTP"),
            L.U("Zapisuje w dzienniku każde zapytanie do serwera — tylko do szukania błędów."),
            delegate { Logger.Http = _cHttp.Checked; });
        _cHttp.ForeColor = Th.Txt2;
        c.Add(_cHttp);

        return c;
    }

    static Label Group(string text) {
        var l = Th.Lbl(text, Th.Txt2, Th.Semi);
        l.Margin = new Padding(0, 0, 0, 2);
        return l;
    }

    // ---------- dziennik: pojedyncza linia rozwija pelne okno ----------

    Control BuildLog() {
        // Two auto-sized rows: the clickable header line, and the log text box that ToggleLog
        // shows and sizes.
        _logBox = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true,
            BackColor = Th.Bg2, Margin = new Padding(0),
            ColumnCount = 1, ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f) },
            RowCount = 2, RowStyles = {
                new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize) }
        };

        // Five columns: chevron, title, the stretching last-entry label, and two buttons. The hand
        // cursor marks the header as clickable.
        var head = new TableLayoutPanel {
            Dock = DockStyle.Fill, AutoSize = true, BackColor = Th.Bg2,
            Margin = new Padding(0), Padding = new Padding(14, 6, 14, 6),
            ColumnCount = 5,
            ColumnStyles = {
                new ColumnStyle(SizeType.AutoSize), new ColumnStyle(SizeType.AutoSize),
                new ColumnStyle(SizeType.Percent, 100f), new ColumnStyle(SizeType.AutoSize),
                new ColumnStyle(SizeType.AutoSize)
            },
            Cursor = Cursors.Hand
        };
        _lLogChev = Th.Lbl("▶", Th.Txt3, Th.Small);
        _lLogChev.Margin = new Padding(0, 6, 6, 0);
        var lT = Th.Lbl(L.U("Dziennik"), Th.Txt, Th.Semi);
        lT.Margin = new Padding(0, 5, 12, 0);
        _lLogLast = new Label { AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill,
            Font = Th.Mono, ForeColor = Th.Txt2, BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false,
            Margin = new Padding(0, 0, 8, 0) };

        head.Controls.Add(_lLogChev, 0, 0);
        head.Controls.Add(lT, 1, 0);
        head.Controls.Add(_lLogLast, 2, 0);
        head.Controls.Add(SmallBtn(L.U("Wyczyść"), FlatButton.Look.Ghost,
            L.FU("Czyści dziennik w oknie (plik logu zostaje). Okno samo usuwa wpisy starsze niż {0} dni.", LogKeepDays),
            delegate { ClearLog(); }), 3, 0);
        head.Controls.Add(SmallBtn(L.U("Kopiuj"), FlatButton.Look.Ghost,
            L.U("Kopiuje cały dziennik do schowka."), delegate {
                if (_log.TextLength > 0) Clipboard.SetText(_log.Text);
            }), 4, 0);

        string tipLog = L.U("Kliknij, żeby rozwinąć albo zwinąć dziennik.");
        // Only the header and its three labels toggle the log; the Clear and Copy buttons keep
        // their own click actions.
        foreach (var c in new Control[] { head, _lLogChev, lT, _lLogLast }) {
            c.Click += delegate { ToggleLog(); };
            Tip(c, tipLog);
        }
        _logBox.Controls.Add(head, 0, 0);

        _log = new TextBox {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            WordWrap = false, Dock = DockStyle.Fill, Font = Th.Mono,
            BackColor = Th.Bg, ForeColor = Color.FromArgb(214, 219, 228),
            BorderStyle = BorderStyle.None, Margin = new Padding(14, 0, 0, 0),
            Visible = false
        };
        Th.DarkScroll(_log);
        _logBox.Controls.Add(_log, 0, 1);

        // Existing lines seed the box from Logger.Snapshot. The result of Logger.Drain is dropped
        // here, so only lines queued after this point reach AddLog through Tick.
        AddLog(Logger.Snapshot());
        Logger.Drain();
        // _logOpen starts false, so this first call opens the log, and the window starts with the
        // log expanded.
        ToggleLog();
        return _logBox;
    }

    /// <summary>
    /// When open, the text row gets a fixed Th.S(180) height; when closed, the row is auto-sized
    /// around a hidden box, so it collapses to nothing.
    /// </summary>
    void ToggleLog() {
        _logOpen = !_logOpen;
        _log.Visible = _logOpen;
        _logBox.RowStyles[1] = _logOpen
            ? new RowStyle(SizeType.Absolute, Th.S(180))
            : new RowStyle(SizeType.AutoSize);
        _lLogChev.Text = _logOpen ? "▼" : "▶";
        if (_logOpen) { _log.SelectionStart = _log.TextLength; _log.ScrollToCaret(); }
    }

    /// <summary>
    /// A separator line with the weekday, day, month and year formatted in L.UiCulture.
    /// </summary>
    string DayHeader(DateTime d) {
        return "──── " + d.ToString("dddd, d MMMM yyyy",
            L.UiCulture) + " ────";
    }

    void AddLog(List<string> lines) {
        if (lines.Count == 0) return;
        int cut = 0;
        if (lines.Count > 200) { cut = lines.Count - 200; lines = lines.GetRange(lines.Count - 200, 200); }
        var now = DateTime.Now;
        var sb = new System.Text.StringBuilder();
        // A day header is written before the first batch of each new calendar day, and after
        // ClearLog.
        if (now.Date != _logDay) { _logDay = now.Date; Append(sb, new LogLine { At = now, Text = DayHeader(now), Day = true }); }
        if (cut > 0) Append(sb, new LogLine { At = now,
            Text = L.FU("... pominieto {0} wpisow (sa w pliku logu)", cut) });
        foreach (var l in lines) Append(sb, new LogLine { At = now, Text = l });
        _log.AppendText(sb.ToString());

        // The header shows the batch's last line, coloured Th.Bad if it contains L.U("BLAD"),
        // Th.Warn if it contains L.U("UWAGA"), and Th.Txt2 otherwise.
        var last = lines[lines.Count - 1];
        _lLogLast.Text = last;
        _lLogLast.ForeColor = last.IndexOf(L.U("BLAD"), StringComparison.Ordinal) >= 0 ? Th.Bad
            : last.IndexOf(L.U("UWAGA"), StringComparison.Ordinal) >= 0 ? Th.Warn : Th.Txt2;
        // Past 400000 characters a size purge runs, which trims the text down to at most 200000.
        if (_logChars > 400000) Purge(true);
    }

    void Append(System.Text.StringBuilder sb, LogLine l) {
        // Counts 2 extra characters for the CRLF appended after each line, matching what the text
        // box holds.
        _lines.Add(l); _logChars += l.Text.Length + 2;
        sb.Append(l.Text).Append("\r\n");
    }

    /// <summary>
    /// Walks from the oldest line, dropping lines older than LogKeepDays days. With bySize it also
    /// keeps dropping while more than 200000 characters would remain. For example, 450000
    /// characters lose their oldest lines until at most 200000 are left.
    /// </summary>
    void Purge(bool bySize) {
        var cut = DateTime.Now.AddDays(-LogKeepDays);
        int i = 0, left = _logChars;
        while (i < _lines.Count && (_lines[i].At < cut || (bySize && left > 200000))) {
            left -= _lines[i].Text.Length + 2; i++;
        }
        // Nothing old enough or too large means no rebuild of the text box.
        if (i == 0) return;
        _lines.RemoveRange(0, i);
        // pierwszy pozostaly wpis dostaje naglowek swojego dnia
        if (_lines.Count > 0 && !_lines[0].Day)
            _lines.Insert(0, new LogLine { At = _lines[0].At, Text = DayHeader(_lines[0].At), Day = true });
        var sb = new System.Text.StringBuilder();
        // The size is recounted from scratch, since a header line may have been inserted.
        _logChars = 0;
        foreach (var l in _lines) { sb.Append(l.Text).Append("\r\n"); _logChars += l.Text.Length + 2; }
        // Assigning Text replaces the whole box, so the caret is moved back to the end to keep the
        // newest lines in view.
        _log.Text = sb.ToString();
        _log.SelectionStart = _log.TextLength; _log.ScrollToCaret();
    }

    void ClearLog() {
        // Resetting _logDay makes the next batch start with a fresh day header.
        _lines.Clear(); _logChars = 0; _logDay = DateTime.MinValue;
        _log.Clear(); _lLogLast.Text = "";
    }

    // ---------- szerokosci ----------

    // tekst z AutoSize jest jednowierszowy, bez MaximumSize wyszedlby poza karty
    void FitWidths() {
        // Resize can fire while BuildMain is still creating the cards, before _lNetWarn exists.
        if (_scroll == null || _lNetWarn == null) return;
        int cw = _scroll.ClientSize.Width - _main.Padding.Horizontal;
        if (cw == _fitW) return;
        _fitW = cw;
        var held = new List<Control>();
        // Layout is suspended for the whole tree, so the many MaximumSize changes below cause one
        // relayout. The finally block resumes it innermost first, the reverse of the order Hold
        // suspended it in.
        Hold(_main, held);
        try {
        int right = Math.Max(Th.S(RightMin), (int)(cw * RightPart));
        // The column is rewritten only when its width differs by more than half a pixel, which
        // avoids needless relayouts.
        if (Math.Abs(_main.ColumnStyles[1].Width - (right + Th.S(14))) > 0.5f)
            _main.ColumnStyles[1].Width = right + Th.S(14);
        // The left column gets what remains after the right column and its Th.S(14) margin, but
        // never less than Th.S(300).
        int w = Math.Max(Th.S(300), cw - right - Th.S(14));
        // Library labels stop Th.S(30) short of the left column's width.
        int lw = w - Th.S(30);
        foreach (var l in new[] { _lLibFacts, _lRoot, _lIdx })
            l.MaximumSize = new Size(lw, 0);
        // Each tile's status text gets half of the label width minus the Th.S(10) gutter, less
        // another Th.S(64), and never less than Th.S(140).
        int half = Math.Max(Th.S(140), (lw - Th.S(10)) / 2 - Th.S(64));
        foreach (var t in new[] { _tScan, _tThumbs, _tVideo, _tGeo, _tContent })
            t.Status.MaximumSize = new Size(half, 0);
        // The warning and update labels in the right column are capped Th.S(30) narrower than the
        // column. The update link is capped another Th.S(42) narrower, matching its left margin.
        int nw = right - Th.S(30);
        _lNetWarn.MaximumSize = new Size(nw, 0);
        if (_lUpdate != null)
            _lUpdate.MaximumSize = new Size(nw - Th.S(42), 0);
        } finally {
            for (int i = held.Count - 1; i >= 0; i--) held[i].ResumeLayout(true);
        }
    }

    /// <summary>
    /// Suspends c and then its descendants, parents first. Controls with no children are skipped
    /// because there is nothing to lay out inside them.
    /// </summary>
    static void Hold(Control c, List<Control> held) {
        if (c.Controls.Count == 0) return;
        c.SuspendLayout();
        held.Add(c);
        foreach (Control d in c.Controls) Hold(d, held);
    }

    // ---------- tacka ----------

    void BuildTray() {
        _tray = new NotifyIcon();
        _tray.Icon = Gui.AppIcon;
        _tray.Text = "Travel Gallery";
        _tray.Visible = true;
        var m = new ContextMenuStrip();
        var show = m.Items.Add(L.U("Pokaż okno"), null, delegate { ShowFromTray(); });
        // The bold first entry repeats what a double-click on the icon does.
        show.Font = new Font(show.Font, FontStyle.Bold);
        m.Items.Add(L.U("Otwórz galerię"), null, delegate { OpenGallery(); });
        m.Items.Add(L.U("Szukaj nowych plików"), null, delegate { Logger.Info(L.U("skan z zasobnika")); Scanner.StartAsync(false); });
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add(L.U("Zamknij"), null, delegate { ExitApp(); });
        _tray.ContextMenuStrip = m;
        _tray.DoubleClick += delegate { ShowFromTray(); };
        _tray.BalloonTipClicked += delegate {
            // A click on the update balloon opens the download page and clears the flag; any other
            // balloon brings the window back.
            if (_balloonUpdate) { _balloonUpdate = false; OpenUrl(Updates.PageUrl); }
            else ShowFromTray();
        };
        _tray.BalloonTipClosed += delegate { _balloonUpdate = false; };
    }

    void LoadSettingsToUi() {
        // Every assignment below would otherwise fire its change handler and save or apply the
        // value again.
        _loading = true;
        // LAN shows as on only if it is wanted, this session is not limited to local access, and
        // LAN is either allowed or was refused with a LanError. A refusal therefore keeps the
        // toggle on, and Tick explains the refusal under it.
        _cLan.Checked = Server.WantLan && !Server.SessionLocalOnly && (Cfg.AllowLan || Server.LanError.Length > 0);
        // Invariant culture, so the port never gets a group separator that the digit filter and
        // ApplyNetwork would reject.
        _tPort.Text = Cfg.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _cWatch.Checked = Watcher.Enabled;
        _cGeo.Checked = Geo.Enabled;
        _cVideo.Checked = Server.WantVideos;
        _cDelete.SelectedIndex = Trash.Mode == "windows" ? 1 : 0;
        _cAuto.Checked = Autostart.Enabled;
        _cHttp.Checked = Logger.Http;
        _cStats.Checked = UsageStats.Enabled;
        if (_cLang != null) {
            var l = Program.SavedLanguage();
            _cLang.SelectedIndex = l == "en" ? 1 : l == "pl" ? 2 : 0;
        }
        if (_cContent != null) _cContent.Checked = ContentSearch.Want;
        if (_cUpdate != null) { _cUpdate.Checked = Updates.Enabled; UpdateText(); }
        _loading = false;
    }

    // ---------- akcje ----------

    public void ShowFromTray() {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    /// <summary>
    /// Before a start, Cfg.AllowLan is copied from the saved LAN wish, so the server starts with
    /// the user's choice.
    /// </summary>
    void ToggleServer() {
        if (Server.Running) Server.Stop();
        else {
            Cfg.AllowLan = Server.WantLan;
            Server.Start();
        }
        Tick();
    }

    void ApplyNetwork() {
        int port;
        // NumberStyles.None accepts digits only, with no sign, spaces or separators, and the range
        // check then requires 1024 to 65535. For example, "80" or "70000" is rejected and the
        // saved port is put back.
        if (!int.TryParse(_tPort.Text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out port)
            || port < 1024 || port > 65535) {
            Logger.Warn(L.FU("port: nieprawidłowy numer {0} (dozwolone 1024–65535)", _tPort.Text));
            _tPort.Text = Cfg.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return;
        }
        bool lan = _cLan.Checked;
        if (port != Cfg.Port) Logger.Info(L.FU("port: {0} -> {1}", Cfg.Port, port));
        Cfg.Port = port;
        // Clears the session-only overrides so the running server and the saved settings agree on
        // port and LAN mode.
        Server.SettingsPort = port;
        Server.SessionOnlyPort = false;
        Server.SessionLocalOnly = false;
        Server.WantLan = lan;
        Server.SaveSettings();
        // With LAN on, Gui.EnsureNetwork runs for the new port before the server starts.
        if (lan) Gui.EnsureNetwork(port, _stateDir, true);
        Cfg.AllowLan = lan;
        Server.Start();
        Tick();
    }

    /// <summary>
    /// Opens the URL with the shell; a failure is only logged as a warning.
    /// </summary>
    static void OpenUrl(string url) {
        try { Process.Start(url); }
        catch (Exception e) { Logger.Warn(L.FU("nie udalo sie otworzyc {0}: {1}", url, e.Message)); }
    }

    void ShowUpdateBalloon(string v) {
        // The flag is set before the balloon shows, so the click handler sends the user to the
        // download page.
        _balloonUpdate = true;
        _tray.ShowBalloonTip(10000, L.FU("Dostępna nowa wersja galerii: {0}", v),
            L.FU("Masz wersję {0}. Kliknij, żeby otworzyć stronę pobierania.",
                AppVersion.IsRelease ? AppVersion.Current : L.U("ze źródeł")), ToolTipIcon.Info);
    }

    /// <summary>
    /// Builds one line with the link text last, so the link area always starts at line.Length −
    /// link.Length. For example, a 40-character line ending in a 13-character link gets
    /// LinkArea(27, 13); with no link the area is empty.
    /// </summary>
    void UpdateText() {
        if (_lUpdate == null) return;
        string ver = AppVersion.IsRelease ? L.FU("wersja {0}", AppVersion.Current) : L.U("wersja ze źródeł");
        string line, link;
        if (Updates.Checking) { line = ver + " · " + L.U("sprawdzam…"); link = ""; }
        else if (Updates.UpdateAvailable) {
            link = L.FU("pobierz wersję {0}", Updates.Latest);
            line = ver + " · " + link;
        }
        else {
            link = L.U("sprawdź teraz");
            string st = Updates.Error != null ? L.FU("błąd: {0}", Updates.Error)
                : Updates.LastCheck > DateTime.MinValue
                    ? L.FU("aktualna (sprawdzono {0})", Updates.LastCheck.ToLocalTime().ToString("g", L.UiCulture))
                    : "";
            line = ver + (st.Length > 0 ? " · " + st : "") + " · " + link;
        }
        // Text and LinkArea are changed together and only when the line differs, since Tick calls
        // this every second.
        if (_lUpdate.Text != line) {
            _lUpdate.Text = line;
            _lUpdate.LinkArea = link.Length > 0 ? new LinkArea(line.Length - link.Length, link.Length) : new LinkArea(0, 0);
        }
    }

    void OpenGallery() {
        // If the server is stopped it is started first, with LAN taken from the saved wish, so the
        // browser has something to connect to.
        if (!Server.Running) {
            Cfg.AllowLan = Server.WantLan;
            Server.Start();
        }
        try {
            Process.Start("http://localhost:" + Cfg.Port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/");
        } catch { }
    }

    void CopyAddress() {
        // Copies only while LAN is allowed and an address is cached; otherwise it logs a warning
        // and copies nothing.
        if (!Cfg.AllowLan || _addrs.Count == 0) { Logger.Warn(L.U("brak adresu w sieci - serwer dziala tylko na tym komputerze")); return; }
        string a = "http://" + _addrs[0].Key + ":" + Cfg.Port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/?t=";
        Clipboard.SetText(a + Server.Token);
        // The log gets the address with an ellipsis in place of the token, so the token itself is
        // never written to the log.
        Logger.Info(L.FU("adres skopiowany: {0}", a + "…"));
    }

    static void Explore(string dir) {
        // The path is quoted so folders with spaces open; a failure to start Explorer is ignored.
        try { Process.Start("explorer.exe", "\"" + dir + "\""); } catch { }
    }

    void InstallFfmpeg() {
        // The button stays disabled until the background thread finishes and re-enables it through
        // BeginInvoke.
        _bFfmpeg.Enabled = false;
        Logger.Info(L.U("ffmpeg: instalacja przez winget (osobne okno)..."));
        new Thread(delegate() {
            try {
                // After winget succeeds, the console waits 5 seconds before closing. If winget or
                // the wait fails, pause keeps the window open so its output can be read.
                var p = Process.Start("cmd.exe", "/c title " + L.U("Instalacja ffmpeg")
                        + " && winget install --id Gyan.FFmpeg -e"
                        + " --accept-source-agreements --accept-package-agreements && timeout /t 5 || pause");
                using (p) p.WaitForExit();
            } catch (Exception e) { Logger.Error("ffmpeg: " + e.Message); }
            // Both tools must be found before they are written into Cfg; finding only one counts
            // as not installed.
            string ff = Gui.FindTool("ffmpeg"), fp = Gui.FindTool("ffprobe");
            if (ff != null && fp != null) {
                Cfg.FfmpegPath = ff; Cfg.FfprobePath = fp;
                Logger.Info(L.FU("ffmpeg: gotowy - {0}", ff));
                try {
                    string flag = Path.Combine(_stateDir, "ffmpeg-nie-instaluj.txt");
                    // The flag file in the state folder is deleted once both tools are present; an
                    // error while deleting it is ignored.
                    if (File.Exists(flag)) File.Delete(flag);
                } catch { }
                Prewarm.Kick();
            } else Logger.Warn(L.U("ffmpeg: po instalacji nadal nie znaleziono ffmpeg/ffprobe"));
            try { BeginInvoke(new MethodInvoker(delegate { _bFfmpeg.Enabled = true; Tick(); })); } catch { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// The timer stops first so Tick cannot run during shutdown. Background work is cancelled,
    /// statistics are saved, the server and watcher are stopped and user data is saved. Because
    /// _exiting is set, Close then passes through OnFormClosing instead of hiding.
    /// </summary>
    void ExitApp() {
        _exiting = true;
        Logger.Info(L.U("zamykanie galerii"));
        _timer.Stop();
        _tray.Visible = false;
        Prewarm.CancelNow = true;
        Geo.Cancel();
        UsageStats.Save();
        Server.Stop();
        Watcher.Stop();
        try { UserData.Save(false); } catch { }
        Close();
        Application.Exit();
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        // A close by the user is turned into a hide to the tray, and the explanatory balloon
        // appears only on the first hide.
        if (!_exiting && e.CloseReason == CloseReason.UserClosing) {
            e.Cancel = true;
            Hide();
            if (!_balloonShown) {
                _balloonShown = true;
                _tray.ShowBalloonTip(4000, L.FU("{0} działa w tle", "Travel Gallery"),
                    L.U("Serwer dalej działa. Ikona jest obok zegara — prawy klik: Zamknij."),
                    ToolTipIcon.Info);
            }
        } else {
            // Any other close reason that does not come from ExitApp still hides the tray icon and
            // stops the server before the form closes.
            if (!_exiting) { _tray.Visible = false; Server.Stop(); }
            base.OnFormClosing(e);
        }
    }

    // ---------- odswiezanie ----------

    // ustawienie tego samego tekstu co przed chwila i tak odmalowuje kontrolke -
    // a Tick idzie co 1 s i niesie te same wartosci o ile serwer nic nie robi
    static void SetText(Label l, string s) { if (l.Text != s) l.Text = s; }

    /// <summary>
    /// A zero or negative total gives 0 instead of dividing by zero; for example, 3 done of 12
    /// gives 0.25.
    /// </summary>
    static float Frac(long done, long total) {
        return total <= 0 ? 0f : (float)done / total;
    }

    void Tick() {
        // New log lines are taken on every tick, even while the window is hidden, so they are not
        // lost.
        AddLog(Logger.Drain());
        // co 10 min tnij wpisy starsze niz LogKeepDays
        if ((DateTime.Now - _purgeAt).TotalMinutes >= 10) { _purgeAt = DateTime.Now; Purge(false); }
        // schowane okno odswieza tylko tekst ikony w zasobniku
        if (!Visible) { UpdateTrayText(); return; }

        UpdateText();

        bool running = Server.Running;
        string port = Cfg.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);

        _pill.Set(running, running ? L.U("Serwer działa") : L.U("Serwer zatrzymany"),
            running ? "localhost:" + port + "  ·  " + L.FU("zapytań: {0}", fmt(Server.Requests)) : "");

        string btnTxt = running ? L.U("Zatrzymaj serwer") : L.U("Uruchom serwer");
        if (_bServer.Text != btnTxt) _bServer.Text = btnTxt;
        _bServer.Kind = running ? FlatButton.Look.Danger : FlatButton.Look.Primary;
        Tip(_bServer, running ? L.U("Zatrzymuje serwer. Galeria w przeglądarce i na telefonie przestaje działać, okno zostaje.")
            : L.FU("Uruchamia serwer galerii na porcie {0}.", port));

        // The address list is read again only after more than 10 seconds.
        if ((DateTime.Now - _addrAt).TotalSeconds > 10) {
            _addrs = NetSetup.Addresses();
            _addrAt = DateTime.Now;
        }
        // Each cached address is shown as a URL with the port, one per line, and the tooltip pairs
        // each address with its description.
        if (running && Cfg.AllowLan && _addrs.Count > 0) {
            var sb = new System.Text.StringBuilder();
            foreach (var kv in _addrs) {
                if (sb.Length > 0) sb.Append("\r\n");
                sb.Append("http://").Append(kv.Key).Append(':').Append(port);
            }
            SetText(_lAddr, sb.ToString());
            var tip = new System.Text.StringBuilder();
            foreach (var kv in _addrs) tip.Append(kv.Key).Append(" — ").Append(kv.Value).Append('\n');
            Tip(_lAddr, tip.ToString().TrimEnd());
        } else
            SetText(_lAddr, running ? L.U("dostęp z sieci wyłączony") : "—");
        _lAddr.ForeColor = running && Cfg.AllowLan ? Th.Txt : Th.Txt3;
        _bCopyAddr.Enabled = running && Cfg.AllowLan;

        string tok = Server.Token;
        // A token counts as real only if it is non-empty and does not start with "tymczasowy-".
        // Otherwise the label shows a dash and the show button is disabled.
        bool real = tok.Length > 0 && !tok.StartsWith("tymczasowy-");
        SetText(_lToken, !real ? "—" : _tokShown ? tok
            : tok.Substring(0, Math.Min(4, tok.Length)) + "••••••••••");
        _bTokShow.Enabled = real;
        string tokN = _tokShown ? L.U("Ukryj") : L.U("Pokaż");
        if (_bTokShow.Text != tokN) _bTokShow.Text = tokN;

        string wtxt = "";
        // The LAN refusal line appears only while the server runs without LAN access; a start
        // warning is added below it with the UWAGA prefix.
        if (running && !Cfg.AllowLan && Server.LanError.Length > 0)
            wtxt = L.FU("Windows odmówił nasłuchu w sieci: {0}", Server.LanError);
        if (running && Server.StartWarn.Length > 0)
            wtxt += (wtxt.Length > 0 ? "\n" : "") + L.FU("UWAGA: {0}", Server.StartWarn);
        SetText(_lNetWarn, wtxt);
        _lNetWarn.Visible = wtxt.Length > 0;

        var idx = Scanner.Current;
        if (!ReferenceEquals(idx, _countedIdx)) {
            _countedIdx = idx;
            int pics = 0, vids = 0, geo = 0;
            long bytes = 0;
            // Items with Kind "v" count as videos and all others as photos, while geotagged items
            // and byte sizes are totalled across both.
            foreach (var it in idx.Items) {
                if (it.Kind == "v") vids++;
                else pics++;
                if (it.HasGeo) geo++;
                bytes += it.Size;
            }
            SetText(_lLibN, fmt(idx.Items.Count));
            SetText(_lLibUnit, L.PU(idx.Items.Count, "plik", "pliki", "plików"));
            SetText(_lLibFacts, L.FU("{0} zdjęć  ·  {1} filmów  ·  {2}  ·  na mapie {3}",
                fmt(pics), fmt(vids), FmtBytes(bytes), fmt(geo)));
        }
        if ((DateTime.Now - _idxAt).TotalSeconds > 30) {
            _idxAt = DateTime.Now;
            SetText(_lIdx, L.FU("indeksy: {0}", IndexList()));
        }

        TickTasks();

        {
            // ffmpeg counts as installed only when both the ffmpeg and ffprobe paths are set, and
            // the install button shows only when it does not.
            bool ff = !string.IsNullOrEmpty(Cfg.FfmpegPath) && !string.IsNullOrEmpty(Cfg.FfprobePath);
            if (ff) _tFfmpeg.Set(L.U("zainstalowany"), Th.Ok);
            else _tFfmpeg.Set(L.U("brak"), Th.Warn);
            Tip(_tFfmpeg, ff ? Cfg.FfmpegPath : L.U("brak — filmy bez miniatur, nowe filmy bez daty i GPS"));
            _bFfmpeg.Visible = !ff;

            // A purchase takes precedence over a source build; with neither, the free version is
            // shown.
            if (Licence.Purchased) {
                _tPremium.Set(L.U("aktywne"), Th.Ok);
                Tip(_tPremium, L.FU("Zakup z Google Play, przekazany z telefonu {0} ({1}).",
                    Licence.Device.Length > 0 ? Licence.Device : "?", Licence.Activated));
            } else if (Licence.FromSource) {
                _tPremium.Set(L.U("wersja ze źródeł"), Th.Ok);
                Tip(_tPremium, L.U("TravelGallery.cmd ma zawsze wszystkie funkcje."));
            } else {
                _tPremium.Set(L.U("wersja darmowa"), Th.Txt3);
                Tip(_tPremium, L.U("Kup Premium w aplikacji Android (Google Play) i połącz telefon z tym serwerem — funkcje odblokują się same."));
            }
        }

        UpdateTrayText();
    }

    /// <summary>
    /// Each tile receives a status word, its colour, a detail text, a progress fraction and a bar
    /// colour. The fraction is -1 in states with no known total, and in error or waiting states.
    /// </summary>
    void TickTasks() {
        // skan
        var p = Scanner.Progress;
        if (p.Running)
            _tScan.Set(L.U("w toku"), Th.Acc, StatusText.Scan(), Frac(p.Done, p.Total), Th.Acc);
        else if (p.Error != null)
            _tScan.Set(L.U("błąd"), Th.Bad, StatusText.Scan(), -1, Th.Bad);
        else if (p.FinishedAt > DateTime.MinValue)
            _tScan.Set(L.U("gotowy"), Th.Ok, StatusText.Scan(), 1, Th.Ok);
        else _tScan.Set(L.U("czeka"), Th.Txt3, StatusText.Scan(), -1, Th.Txt3);

        // miniatury
        string ph = Prewarm.Phase ?? "";
        // A Prewarm phase starting with "filmy" means thumbnails are finished and videos are being
        // made, so the thumbnail tile then reads as done.
        bool videoPhase = ph.StartsWith("filmy");
        bool thumbsRun = Prewarm.Running && !videoPhase;
        if (thumbsRun)
            _tThumbs.Set(L.U("w toku"), Th.Acc, StatusText.Thumbs(),
                Prewarm.Total > 0 ? Frac(Prewarm.Done, Prewarm.Total) : -1, Th.Acc);
        else if (ph.StartsWith("blad"))
            _tThumbs.Set(L.U("błąd"), Th.Bad, StatusText.Thumbs(), -1, Th.Bad);
        else if (ph.StartsWith("przerwane"))
            _tThumbs.Set(L.U("wstrzymane"), Th.Txt3, StatusText.Thumbs(), -1, Th.Txt3);
        else if (ph == "gotowe" || videoPhase)
            _tThumbs.Set(L.U("gotowe"), Th.Ok, StatusText.Thumbs(), 1, Th.Ok);
        else _tThumbs.Set(L.U("czeka"), Th.Txt3, StatusText.Thumbs(), -1, Th.Txt3);
        _tThumbs.Button.Glyph = thumbsRun ? "pause" : "play";
        // During the video phase Prewarm.Running is true but thumbnails are not, so the thumbnail
        // button is disabled; the video tile has its own pause control.
        _tThumbs.Button.Enabled = thumbsRun || !Prewarm.Running;
        Tip(_tThumbs.Button, thumbsRun ? L.U("Wstrzymuje tworzenie miniatur (i filmów 720p, które idą po nich). Galeria działa dalej, brakujące miniatury powstaną przy oglądaniu.")
            : L.U("Wznawia tworzenie miniatur w tle."));

        // filmy 720p
        bool noFfmpeg = !Video.Possible();
        bool videoOff = !Server.WantVideos;
        bool videoCancel = Prewarm.VideoCancel;
        bool videoRun = Prewarm.Running && videoPhase && !videoCancel;
        int vt = Prewarm.VideoTotal, vd = Prewarm.VideoReady;
        // For example, 30 ready of 120 gives 0.25; with no videos counted the fraction is -1.
        float vf = vt > 0 ? Frac(vd, vt) : -1;
        if (noFfmpeg) _tVideo.Set(L.U("brak ffmpeg"), Th.Warn, StatusText.Videos(), vf, Th.Txt3);
        else if (videoOff) _tVideo.Set(L.U("wyłączone"), Th.Txt3, StatusText.Videos(), vf, Th.Txt3);
        else if (videoCancel) _tVideo.Set(L.U("wstrzymane"), Th.Txt3, StatusText.Videos(), vf, Th.Txt3);
        else if (videoRun) _tVideo.Set(L.U("w toku"), Th.Acc, StatusText.Videos(), vf, Th.Acc);
        else if (vt > 0 && vd >= vt) _tVideo.Set(L.U("gotowe"), Th.Ok, StatusText.Videos(), 1, Th.Ok);
        else _tVideo.Set(L.U("czeka"), Th.Txt3, StatusText.Videos(), vf, Th.Acc);
        // The pause button is hidden when ffmpeg is missing or videos are switched off, since
        // there is nothing to pause.
        _tVideo.Button.Visible = !noFfmpeg && !videoOff;
        _tVideo.Button.Glyph = videoCancel ? "play" : "pause";
        Tip(_tVideo.Button, videoCancel ? L.U("Wznawia przygotowywanie lżejszych wersji filmów dla telefonu.")
            : L.U("Wstrzymuje przygotowywanie filmów 720p — przydatne, gdy komputer jest potrzebny do czegoś innego."));

        // nazwy miejsc
        var gp = Geo.Progress;
        // A running lookup is reported first, so it shows as in progress even if the feature has
        // just been switched off.
        if (gp.Running)
            _tGeo.Set(L.U("w toku"), Th.Acc, StatusText.Places(),
                gp.Total > 0 ? Frac(gp.Done, gp.Total) : -1, Th.Acc);
        else if (!Geo.Enabled)
            _tGeo.Set(L.U("wyłączone"), Th.Txt3, StatusText.Places(), -1, Th.Txt3);
        else if (gp.Error != null || gp.Phase == "blad")
            _tGeo.Set(L.U("błąd"), Th.Bad, StatusText.Places(), -1, Th.Bad);
        else if (gp.Phase == "przerwane")
            _tGeo.Set(L.U("wstrzymane"), Th.Txt3, StatusText.Places(), -1, Th.Txt3);
        else _tGeo.Set(L.U("gotowe"), Th.Ok, StatusText.Places(), 1, Th.Ok);
        _tGeo.Button.Glyph = gp.Running ? "pause" : "play";
        _tGeo.Button.Enabled = Geo.Enabled;
        Tip(_tGeo.Button, gp.Running ? L.U("Wstrzymuje pobieranie nazw miejsc.")
            : L.U("Uzupełnia nazwy miejsc dla obszarów, które jeszcze ich nie mają."));

        // szukanie po treści
        string cs = ContentSearch.State;
        float csF = ContentSearch.Total > 0 ? Frac(ContentSearch.Done, ContentSearch.Total) : -1;
        string csTxt = ContentSearch.StatusText();
        if (!ContentSearch.Allowed)
            _tContent.Set(L.U("Premium"), Th.Txt3, csTxt, -1, Th.Txt3);
        else if (!ContentSearch.Want)
            _tContent.Set(L.U("wyłączone"), Th.Txt3, csTxt, -1, Th.Txt3);
        else if (cs == "download")
            _tContent.Set(L.U("pobieranie"), Th.Acc, csTxt,
                ContentSearch.DlTotal > 0 ? (float)((double)ContentSearch.DlDone / ContentSearch.DlTotal) : -1, Th.Acc);
        else if (cs == "load" || cs == "index")
            _tContent.Set(L.U("w toku"), Th.Acc, csTxt, csF, Th.Acc);
        else if (cs == "error")
            _tContent.Set(L.U("błąd"), Th.Bad, csTxt, -1, Th.Bad);
        else if (cs == "paused" || ContentSearch.Pause)
            _tContent.Set(L.U("wstrzymane"), Th.Txt3, csTxt, csF, Th.Txt3);
        else
            _tContent.Set(L.U("gotowe"), Th.Ok, csTxt, 1, Th.Ok);
        // The pause button shows only while content search is both wanted and allowed.
        _tContent.Button.Visible = ContentSearch.Want && ContentSearch.Allowed;
        _tContent.Button.Glyph = ContentSearch.Pause ? "play" : "pause";
        Tip(_tContent.Button, ContentSearch.Pause ? L.U("Wznawia pobieranie modelu i rozpoznawanie obrazów.")
            : L.U("Wstrzymuje pobieranie modelu i rozpoznawanie obrazów (szukanie działa dalej na tym, co już policzone)."));
        // Whenever ContentSearch.Want changes outside the checkbox handler, the checkbox follows
        // it. _loading stops this from reaching that handler.
        if (_cContent != null && _cContent.Checked != ContentSearch.Want) {
            _loading = true;
            _cContent.Checked = ContentSearch.Want;
            _loading = false;
        }
        if (_lContent != null) {
            bool have = Directory.Exists(ContentSearch.ModelDir);
            if (_lContent.Visible != have) _lContent.Visible = have;
        }

        // The map tile line exists only when _tTiles was created in BuildTasks.
        if (_tTiles != null) TickTiles();
    }

    void TickTiles() {
        long size, limit;
        // A negative size means the cache size is still being counted; the tile then shows
        // "liczenie…", a dash for each provider's bytes, and no fraction.
        var rows = TileProxy.Stats(out size, out limit);
        var t = new TileProxy.Stat();
        // The grand totals are summed from the per-provider rows.
        foreach (var r in rows) { t.Requests += r.Requests; t.Hits += r.Hits;
            t.Fetches += r.Fetches; t.Failed += r.Failed; }
        var txt = new System.Text.StringBuilder();
        txt.Append(L.FU("Cache {0} z {1} · zapytań {2} · z cache {3} · od dostawców {4}",
            size < 0 ? L.U("liczenie…") : FmtBytes(size), FmtBytes(limit), fmt(t.Requests),
            fmt(t.Hits), fmt(t.Fetches)));
        if (t.Failed > 0) txt.Append(L.FU(", nieudanych {0}", fmt(t.Failed)));
        foreach (var st in rows) {
            // A row with a null Name is listed under a generic "other" label.
            txt.Append('\n').Append(L.FU("{0}: {1} · zapytań {2} · od dostawcy {3}",
                st.Name ?? L.U("inne (stare adresy)"), size < 0 ? "—" : FmtBytes(st.Bytes),
                fmt(st.Requests), fmt(st.Fetches)));
            if (st.Failed > 0) txt.Append(L.FU(", nieudanych {0}", fmt(st.Failed)));
        }
        _tTiles.Set(size < 0 ? L.U("liczenie…") : FmtBytes(size),
            size < 0 ? Th.Txt3 : Th.Ok, txt.ToString(),
            size < 0 || limit <= 0 ? -1 : Frac(size, limit), Th.Acc);
    }

    void DeleteContentModel() {
        long bytes = 0;
        // Adds up the model folder's file sizes for the question. An error stops the sum, so the
        // size shown may be partial or zero.
        try { foreach (var f in new DirectoryInfo(ContentSearch.ModelDir).GetFiles("*", SearchOption.AllDirectories)) bytes += f.Length; }
        catch { }
        if (MessageBox.Show(this, L.FU("Usunąć model szukania po treści ({0} MB) i wyniki rozpoznawania zdjęć? " +
                "Szukanie po treści zostanie wyłączone, a ponowne włączenie pobierze model jeszcze raz.", bytes / 1048576L),
                "Travel Gallery", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Deletion runs on the thread pool so the window stays responsive; the link hides itself
        // on a later Tick once the folder is gone.
        ThreadPool.QueueUserWorkItem(delegate { ContentSearch.DeleteAll(); });
    }

    void UpdateTrayText() {
        string txt = Server.Running ? L.FU("{0} — działa, {1} plików", "Travel Gallery", fmt(Scanner.Current.Items.Count))
            : L.FU("{0} — zatrzymana, {1} plików", "Travel Gallery", fmt(Scanner.Current.Items.Count));
        // A running scan replaces the running or stopped text.
        if (Scanner.Progress.Running) txt = L.FU("{0} — skanowanie…", "Travel Gallery");
        // Kept to 63 characters, because NotifyIcon.Text throws when given text above its length
        // limit.
        _tray.Text = txt.Length > 63 ? txt.Substring(0, 63) : txt;
    }

    /// <summary>
    /// Lists every .tsv file in the index folder, sorted without regard to case. The one matching
    /// Cfg.IndexFile is marked as this computer; every other file shows its age and whether
    /// IndexStore.IsStale flags it. Any error gives "—".
    /// </summary>
    static string IndexList() {
        try {
            var list = new List<string>();
            var files = Directory.GetFiles(Cfg.IndexDir, "*.tsv");
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (var f in files) {
                string name = Path.GetFileNameWithoutExtension(f);
                if (string.Equals(f, Cfg.IndexFile, StringComparison.OrdinalIgnoreCase)) {
                    list.Add(name + " " + L.U("(ten komputer)"));
                } else {
                    TimeSpan age = DateTime.UtcNow - File.GetLastWriteTimeUtc(f);
                    list.Add(name + " — " + Ago(age)
                        + (IndexStore.IsStale(f) ? ", " + L.U("nieaktualny (nie chroni miniatur)") : ""));
                }
            }
            return list.Count > 0 ? string.Join("  ·  ", list.ToArray()) : "—";
        } catch { return "—"; }
    }

    /// <summary>
    /// Under 90 minutes the age is shown in minutes, never below 1; under 36 hours in whole hours;
    /// otherwise in whole days. For example, 0.5 min gives 1 min, 90 min gives 1 hour, and 36 h
    /// gives 1 day.
    /// </summary>
    static string Ago(TimeSpan t) {
        if (t.TotalMinutes < 90) return L.FU("{0} min temu", Math.Max(1, (int)t.TotalMinutes));
        if (t.TotalHours < 36)   return L.FU("{0} godz. temu", (int)t.TotalHours);
        return L.FU("{0} dni temu", (int)t.TotalDays);
    }

    /// <summary>
    /// Whole number with the group separators of L.UiCulture.
    /// </summary>
    static string fmt(long n) { return n.ToString("#,0", L.UiCulture); }

    /// <summary>
    /// Divides by 1024 until the value drops under 1024 or the unit reaches TB, with one decimal
    /// below 10. For example, 1536 gives 1.5 kB, 5000000 gives 4.8 MB, and 20971520 gives 20 MB.
    /// </summary>
    static string FmtBytes(long b) {
        double v = b;
        string[] u = { "B", "kB", "MB", "GB", "TB" };
        int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return v.ToString(v < 10 ? "0.0" : "0", L.UiCulture) + " " + u[i];
    }
}
}
