/*
 * Shows a modal setup dialog for choosing the photo folder and where the gallery's data folder
 * goes, checks the choice live, and saves it as a new AppConfig. Ask keeps opening fresh
 * instances. A language switch stores the typed values in a Draft, closes the form, and Ask
 * reopens it with that draft. The three text fields are linked by TextChanged handlers, and
 * _filling keeps the code's own writes from counting as user edits. DataPath and LibraryPath turn
 * the input into full paths, and the checks, messages and Confirm's save sequence are built on
 * them. ScanProgress is a plain holder of scan state and counters.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace TravelGallery
{
    // Folders setup: where the photo folder is, and where the gallery keeps its index, thumbnails and
    // trash (by default a TravelGalleryData folder inside the photo folder — same OneDrive sync, but
    // the gallery never scans its own data as photos).
    public class SetupForm : Form
    {
        /// <summary>
        /// The configuration the dialog was opened with, or null on first run; Confirm reads it for
        /// the previous data folder, previous library and preferences to carry over.
        /// </summary>
        readonly AppConfig _cur;
        TextBox _lib, _name, _loc;
        Label _path, _info;
        /// <summary>
        /// Once set, editing the photo folder no longer rewrites the data-folder name.
        /// </summary>
        bool _nameTouched;
        /// <summary>
        /// Raised while the code itself writes to the fields, so the TextChanged handlers skip
        /// their side effects.
        /// </summary>
        bool _filling;
        /// <summary>
        /// True while the data location should mirror the photo folder; a confirmed folder pick or
        /// typing a different location clears it.
        /// </summary>
        bool _locFollowsLib = true;
        /// <summary>
        /// Set only by Confirm after a successful save; stays null on cancel or a language switch.
        /// </summary>
        public AppConfig Result;

        // Interface language applies right away (no restart): the form is rebuilt in the new language
        // while keeping whatever I typed here.
        class Draft { public string Lib, Name, Loc, Lang; public bool LocFollows, NameTouched; }
        /// <summary>
        /// Non-null means the form closed because of a language switch rather than a real cancel,
        /// so Ask must test it before the dialog result.
        /// </summary>
        Draft _relang;
        /// <summary>
        /// The chosen language code: "en", "pl", or "" for automatic.
        /// </summary>
        string _lang;
        ComboBox _cLang;

        // Shows the dialog again after each language change; OK → the new AppConfig
        // (null on Cancel/window close).
        public static AppConfig Ask(IWin32Window owner, AppConfig cur)
        {
            // Kept because the language combo calls L.ChooseUi immediately, which changes the
            // language before the user confirms anything.
            string entryLang = L.Ui;
            Draft draft = null;
            while (true) {
                // A new form each time, so every label is created in the current language; the old
                // form is disposed before the loop reopens.
                using (SetupForm f = new SetupForm(cur, draft)) {
                    DialogResult r = owner != null ? f.ShowDialog(owner) : f.ShowDialog();
                    // A language switch closes with Cancel too, so this must be checked before r.
                    if (f._relang != null) { draft = f._relang; continue; }
                    if (r != DialogResult.OK) L.Ui = entryLang;    // cancelled — language back to the entry state
                    return r == DialogResult.OK ? f.Result : null;
                }
            }
        }

        public SetupForm(AppConfig cur) : this(cur, null) { }
        SetupForm(AppConfig cur, Draft draft)
        {
            _cur = cur;
            // The draft's language wins, then the saved config's normalised language, then ""
            // (automatic).
            _lang = draft != null ? draft.Lang : (cur == null ? "" : (L.Norm(cur.Lang) ?? ""));
            // Th.Dpi must be set before any Th.S call below, since all design coordinates are
            // scaled by it; e.g. 144 DPI gives 1.5, and anything under 96 is kept at 1.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) Th.Dpi = Math.Max(1f, g.DpiX / 96f);
            Icon = Gui.AppIcon;
            Text = L.FU("{0} — foldery", "Travel Gallery");
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Th.S(640), Th.S(496)); Font = Th.Base; BackColor = Th.Bg; ForeColor = Th.Txt;

            Controls.Add(Lbl(L.U("Galeria pokazuje zdjęcia i filmy z wybranego folderu na mapie. " +
                                  "Zdjęcia nie są zmieniane — indeks, miniatury, ustawienia i kosz trafiają do osobnego folderu danych."), 16, 14, 608, 36, Th.Txt2, Th.Base));

            Section sec1 = new Section(L.U("Folder ze zdjęciami (galeria):").TrimEnd(':'), 16, 60, 608, 82);
            Controls.Add(sec1);
            _lib = Field(sec1, 14, 36, 474);
            Btn(sec1, L.U("Wybierz…"), 496, 36, 98, FlatButton.Look.Grey, delegate { Pick(_lib, L.U("Wybierz folder ze zdjęciami")); });

            Section sec2 = new Section(L.U("Folder danych"), 16, 154, 608, 278);
            Controls.Add(sec2);
            sec2.Controls.Add(Lbl(L.U("Nazwa folderu na dane galerii:"), 14, 34, 580, 18, Th.Txt2, Th.Base));
            _name = Field(sec2, 14, 54, 240);
            sec2.Controls.Add(Lbl(L.U("Gdzie utworzyć folder na dane (domyślnie w folderze ze zdjęciami):"), 14, 94, 580, 18, Th.Txt2, Th.Base));
            _loc = Field(sec2, 14, 114, 370);
            // Only a confirmed pick stops the location following the photo folder; cancelling the
            // browser leaves the flag alone.
            Btn(sec2, L.U("Wybierz…"), 392, 114, 98, FlatButton.Look.Grey, delegate { if (Pick(_loc, L.U("Wybierz, gdzie utworzyć folder na dane galerii"))) _locFollowsLib = false; });
            // The write fires the location handler, which compares the two paths, finds them equal
            // and keeps following on.
            Btn(sec2, L.U("Jak galeria"), 496, 114, 98, FlatButton.Look.Grey, delegate { _locFollowsLib = true; _loc.Text = _lib.Text; });
            _path = Lbl("", 14, 156, 580, 34, Th.Txt, Th.Base);
            sec2.Controls.Add(_path);
            _info = Lbl("", 14, 192, 580, 80, Th.Txt2, Th.Base);      // wrapping: runs several lines
            sec2.Controls.Add(_info);

            Controls.Add(Lbl("Language / Język:", 16, 455, 112, 18, Th.Txt2, Th.Base));
            _cLang = MainWindow.Combo(Th.S(200));
            _cLang.Items.Add(L.U("Automatycznie (jak Windows)"));
            _cLang.Items.Add("English"); _cLang.Items.Add("Polski");
            // Index mapping 0 = automatic, 1 = en, 2 = pl, the same as in the handler below; it is
            // set before the handler is attached.
            _cLang.SelectedIndex = _lang == "en" ? 1 : (_lang == "pl" ? 2 : 0);
            _cLang.SelectedIndexChanged += delegate
            {
                string nl = _cLang.SelectedIndex == 1 ? "en" : (_cLang.SelectedIndex == 2 ? "pl" : "");
                // Reselecting the current language does nothing.
                if (nl == _lang) return;
                Draft d = new Draft();
                d.Lib = _lib.Text; d.Name = _name.Text; d.Loc = _loc.Text; d.Lang = nl;
                d.LocFollows = _locFollowsLib; d.NameTouched = _nameTouched;
                // The language is switched before closing, so the next form Ask builds is created
                // in it.
                L.ChooseUi(nl);
                _relang = d;
                DialogResult = DialogResult.Cancel; Close();
            };
            Control lcf = Th.Framed(_cLang, Th.S(200), _cLang.Height, 1);
            // Centres the combo frame vertically on design y = 463, level with the label beside
            // it.
            lcf.Location = new Point(Th.S(130), Th.S(463) - _cLang.Height / 2);
            Controls.Add(lcf);

            FlatButton be = Btn(this, L.U("Zapisz i uruchom"), 380, 448, 140, FlatButton.Look.Blue, delegate { Confirm(); });
            FlatButton bc = Btn(this, L.U("Anuluj"), 528, 448, 96, FlatButton.Look.Grey, delegate { DialogResult = DialogResult.Cancel; Close(); });
            // Enter runs Confirm and Esc cancels.
            AcceptButton = be; CancelButton = bc;
            ActiveControl = be;
            Th.Opaque(this);

            _filling = true;
            if (cur != null && cur.Library.Length > 0)
            {
                _lib.Text = cur.Library;
                // Splits the saved data path, e.g. "D:\Photos\TravelGalleryData\" gives name
                // "TravelGalleryData" and location "D:\Photos".
                _name.Text = Path.GetFileName(cur.Data.TrimEnd('\\', '/'));
                _loc.Text = Path.GetDirectoryName(cur.Data.TrimEnd('\\', '/')) ?? "";
                // The location follows the photo folder only if the saved data folder sits
                // directly in the library, compared without case or trailing separators.
                _locFollowsLib = string.Equals(_loc.Text.TrimEnd('\\', '/'), cur.Library.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
                // A name taken from an existing config counts as the user's choice.
                _nameTouched = true;
            }
            else
            {
                _name.Text = "TravelGalleryData";
                // The default photo folder is OneDrive's "Zdjęcia", else its "Pictures", else the
                // user's Pictures special folder.
                string pics = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), od = OneDriveRoot();
                if (od != null && Directory.Exists(Path.Combine(od, "Zdjęcia"))) pics = Path.Combine(od, "Zdjęcia");
                else if (od != null && Directory.Exists(Path.Combine(od, "Pictures"))) pics = Path.Combine(od, "Pictures");
                _lib.Text = pics; _loc.Text = pics;
                SuggestDataName();
            }
            // A draft overrides both branches above, including the follow and touched flags.
            if (draft != null)   // language change: everything typed stays
            { _lib.Text = draft.Lib; _name.Text = draft.Name; _loc.Text = draft.Loc; _locFollowsLib = draft.LocFollows; _nameTouched = draft.NameTouched; }
            _filling = false;

            // While _filling is set, the text handlers skip their side effects, so the code's own
            // writes to _loc and _name are not taken as user edits: writing _loc here does not
            // recompute _locFollowsLib, and SuggestDataName's rename does not set _nameTouched.
            _lib.TextChanged += delegate
            {
                if (_filling) return;
                _filling = true;                      // default data name/location follow the photo folder, unless touched
                if (_locFollowsLib) _loc.Text = _lib.Text;
                if (!_nameTouched) SuggestDataName();
                _filling = false;
                // Runs once after both dependent fields are updated, outside the _filling window.
                RefreshInfo();
            };
            // The rename made by SuggestDataName runs under _filling, so it does not count as a
            // user edit.
            _name.TextChanged += delegate { if (!_filling) _nameTouched = true; RefreshInfo(); };
            _loc.TextChanged += delegate
            {
                if (_filling) return;
                // Typing a location equal to the photo folder turns following back on; e.g. "
                // D:\Photos\ " and "D:\photos" match after trimming and a case-insensitive
                // compare.
                _locFollowsLib = string.Equals(_loc.Text.Trim().TrimEnd('\\', '/'), _lib.Text.Trim().TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
                RefreshInfo();
            };
            // The handlers were attached after the initial values were written, so the labels are
            // filled here once.
            RefreshInfo();
        }

        /// <summary>
        /// The dark title bar needs a real window handle, so it is applied after handle creation.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Th.DarkTitle(Handle); }

        void SuggestDataName()
        {
            // With a blank photo folder the name is left as it is.
            if (_lib.Text.Trim().Length > 0)
                _name.Text = "TravelGalleryData";
        }

        public string DataPath()
        {
            string loc = _loc.Text.Trim(), nm = _name.Text.Trim();
            // Returns null for an empty location or name, "." or "..", a name with invalid or
            // reserved characters, or a trailing dot or space. Because separators and ':' are
            // rejected, Combine below cannot be redirected by a rooted name.
            if (loc.Length == 0 || nm.Length == 0 || nm == "." || nm == ".." || nm.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || nm.IndexOfAny("<>:\"/\\|?*".ToCharArray()) >= 0 || nm.EndsWith(".") || nm.EndsWith(" ")) return null;
            // E.g. location "D:\Photos" and name "TravelGalleryData" give
            // "D:\Photos\TravelGalleryData"; a location GetFullPath cannot parse yields null.
            try { return Path.GetFullPath(Path.Combine(loc, nm)).TrimEnd('\\', '/'); } catch { return null; }
        }
        public string LibraryPath()
        {
            string p = _lib.Text.Trim();
            if (p.Length == 0) return null;
            // Null for blank or unparseable input; otherwise a full path without a trailing
            // separator, the form every comparison in this class expects.
            try { return Path.GetFullPath(p).TrimEnd('\\', '/'); } catch { return null; }
        }
        public bool DataInsideLibrary()
        {
            string d = DataPath(), l = LibraryPath();
            // Requires the data folder to lie under the library and differ from it; both paths
            // must be valid.
            return d != null && l != null && Cfg.IsUnder(d, l) && !string.Equals(d, l, StringComparison.OrdinalIgnoreCase);
        }
        public static string OneDriveWarning
        {
            get { return L.U("Chcąc korzystać z OneDrive (aplikacja na telefonie przegląda galerię bez włączonego komputera), folder danych musi znajdować się w folderze ze zdjęciami, a folder ze zdjęciami musi być synchronizowany z OneDrive."); }
        }

        public string InfoText(out bool warn)
        {
            // warn tells RefreshInfo to use the warning colour. Checks run in order and the first
            // failure returns: library exists, data path valid, data neither equals nor contains
            // the library, then where the data sits relative to the library and OneDrive.
            warn = false;
            string data = DataPath(), lib = LibraryPath();
            if (lib == null || !Directory.Exists(lib)) { warn = true; return L.U("Wskaż istniejący folder ze zdjęciami."); }
            if (data == null) { warn = true; return L.U("Podaj poprawną nazwę i miejsce folderu na dane."); }
            if (string.Equals(data, lib, StringComparison.OrdinalIgnoreCase) || Cfg.IsUnder(lib, data))
            { warn = true; return L.U("Folder danych nie może być folderem ze zdjęciami ani go zawierać."); }
            string cloud;
            if (!DataInsideLibrary())
            { warn = true; cloud = L.U("Folder danych jest poza folderem ze zdjęciami.") + " " + OneDriveWarning; }
            else if (IsInOneDrive(lib)) cloud = L.U("Folder danych jest w galerii, a galeria w OneDrive — telefon może przeglądać galerię także przez OneDrive, bez włączonego komputera. Folder danych nie jest skanowany jako zdjęcia.");
            else cloud = L.U("Folder danych jest w galerii (nie jest skanowany jako zdjęcia). Żeby telefon mógł przeglądać galerię przez OneDrive bez włączonego komputera, folder ze zdjęciami musi być synchronizowany z OneDrive.");
            // An existing "data" subfolder marks earlier gallery data, so a note is appended;
            // errors here are ignored because the text is only advisory.
            try { if (Directory.Exists(Path.Combine(data, "data"))) cloud += "\n\n" + L.U("W tym folderze są już dane galerii — zostaną użyte."); }
            catch { }
            return cloud;
        }
        void RefreshInfo()
        {
            string data = DataPath();
            // Shows "—" while the name or location is invalid.
            _path.Text = L.FU("Folder danych: {0}", data ?? "—");
            bool w;
            _info.Text = InfoText(out w);
            _info.ForeColor = w ? Th.Warn : Th.Txt2;
        }

        /// <summary>
        /// Repeats InfoText's blocking checks and also requires the data folder's parent to exist;
        /// null means the input can be saved.
        /// </summary>
        public string ValidationError()
        {
            string lib = LibraryPath(), data = DataPath();
            if (lib == null || !Directory.Exists(lib)) return L.U("Folder ze zdjęciami nie istnieje.");
            if (data == null) return L.U("Podaj poprawną nazwę i miejsce folderu na dane.");
            if (string.Equals(data, lib, StringComparison.OrdinalIgnoreCase) || Cfg.IsUnder(lib, data))
                return L.U("Folder danych nie może być folderem ze zdjęciami ani go zawierać.");
            string parent = Path.GetDirectoryName(data);
            // Path.GetDirectoryName gives null for a root, which is reported the same way as a
            // missing parent.
            if (parent == null || !Directory.Exists(parent)) return L.FU("Miejsce na folder danych nie istnieje: {0}", parent);
            return null;
        }

        void Confirm()
        {
            // Steps in order: hard validation, confirmation if data lies outside the library, the
            // move offer, then save. Any refusal returns and leaves the dialog open.
            string v = ValidationError();
            if (v != null) { MessageBox.Show(this, v, "Travel Gallery", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (!DataInsideLibrary())
            {
                if (MessageBox.Show(this, L.FU("Folder danych będzie poza folderem ze zdjęciami:\n{0}", DataPath()) + "\n\n" + OneDriveWarning + "\n\n" + L.U("Zostawić to ustawienie?"),
                        L.FU("{0} — OneDrive", "Travel Gallery"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }
            // The data sits in another folder: offer to bring index + settings + thumbnails across;
            // the move itself happens in the new gallery process.
            string moveFrom = "", moveFromLib = "";
            string oldData = OldDataDir();
            if (oldData != null)
            {
                // A "bin" folder or a TravelGallery.cmd file in the old data folder adds an extra
                // paragraph to the prompt.
                bool oldApp = Directory.Exists(Path.Combine(oldData, "bin")) || File.Exists(Path.Combine(oldData, "TravelGallery.cmd"));
                DialogResult mr = MessageBox.Show(this, L.FU("W dotychczasowym folderze są dane galerii:\n{0}\n\nPrzenieść je do\n{1}?\n\nTak — indeks, ustawienia, miniatury, wersje 720p i kosz zostaną przeniesione przy uruchomieniu galerii (zdjęcia nie są ruszane).\nNie — nowy folder zacznie od zera (skan i miniatury od nowa), stary zostanie bez zmian.", oldData, DataPath())
                    + (oldApp ? "\n\n" + L.U("To folder poprzedniej wersji (TravelGallery.cmd): kod programu zostanie na miejscu, ale TravelGallery.cmd — także na innych komputerach — nie zobaczy już przeniesionych danych. Tam też uruchamiaj TravelGallery.exe.") : ""),
                    L.FU("{0} — dane", "Travel Gallery"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (mr == DialogResult.Cancel) return;
                // The move records the old data folder and the library it belonged to: the
                // previous library if there was one, otherwise the newly chosen one.
                if (mr == DialogResult.Yes) { moveFrom = oldData; moveFromLib = _cur != null && _cur.Library.Length > 0 ? _cur.Library : LibraryPath(); }
            }
            try
            {
                // The data folder is created before the config is saved. If either step throws,
                // the error is shown, Result stays unset and the dialog stays open.
                Directory.CreateDirectory(DataPath());
                AppConfig c = new AppConfig();
                c.Library = LibraryPath();
                c.Data = DataPath();
                c.MoveFrom = moveFrom;
                c.MoveFromLib = moveFromLib;
                // Preferences come from the config the dialog was opened with, or from
                // AppConfig.Load() when there was none.
                c.CopyPrefs(_cur != null ? _cur : AppConfig.Load());
                c.Lang = _lang;
                c.Save();
                Result = c;
            }
            catch (Exception ex) { MessageBox.Show(this, L.FU("Nie udało się zapisać: {0}", ex.Message), "Travel Gallery", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            DialogResult = DialogResult.OK; Close();
        }

        // Where the previously configured data sits, if it holds data, does not overlap the new data
        // folder, and the new data folder is still empty.
        public string OldDataDir()
        {
            string data = DataPath(), lib = LibraryPath();
            if (data == null || lib == null) return null;
            string src = null;
            // Only the config passed in supplies a source, so first-run setup never offers a move.
            if (_cur != null && !string.IsNullOrEmpty(_cur.Data)) src = _cur.Data;
            // No move if the source is the same folder, holds no data, or the target already holds
            // data.
            if (src == null || DataMover.SameDir(src, data) || !DataMover.HasData(src) || DataMover.HasData(data)) return null;
            if (Cfg.IsUnder(data, src) || Cfg.IsUnder(src, data)) return null;    // overlapping folders: nothing sensible to move
            return src;
        }

        /// <summary>
        /// A null argument leaves that field unchanged. Writes fire the same TextChanged handlers
        /// as typing, so the follow and touched flags react as they would to user input.
        /// </summary>
        public void SetFields(string lib, string name, string loc) { if (lib != null) _lib.Text = lib; if (name != null) _name.Text = name; if (loc != null) _loc.Text = loc; }
        public string PathLabel { get { return _path.Text; } }
        public string InfoLabel { get { return _info.Text; } }
        public string NameField { get { return _name.Text; } }
        public string LocField { get { return _loc.Text; } }

        /// <summary>
        /// Checks the three variables in order and returns the first that names an existing folder,
        /// without a trailing separator.
        /// </summary>
        public static string OneDriveRoot()
        {
            string[] vars = { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" };
            foreach (string v in vars)
            {
                string e = Environment.GetEnvironmentVariable(v);
                if (!string.IsNullOrEmpty(e) && Directory.Exists(e)) return e.TrimEnd('\\', '/');
            }
            return null;
        }
        /// <summary>
        /// Unlike OneDriveRoot, this does not check that the folder exists; any set variable the
        /// path lies under counts.
        /// </summary>
        public static bool IsInOneDrive(string path)
        {
            string[] vars = { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" };
            foreach (string v in vars)
            {
                string e = Environment.GetEnvironmentVariable(v);
                if (!string.IsNullOrEmpty(e) && Cfg.IsUnder(path, e)) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------- UI bits
        class Section : Panel
        {
            public Section(string title, int x, int y, int w, int h)
            {
                // ResizeRedraw is needed because the rounded outline depends on the panel's size.
                DoubleBuffered = true; ResizeRedraw = true;
                BackColor = Th.Bg2; ForeColor = Th.Txt;
                SetBounds(Th.S(x), Th.S(y), Th.S(w), Th.S(h));
                Label t = Th.HeadLbl(title);
                t.Location = new Point(Th.S(14), Th.S(12));
                Controls.Add(t);
            }
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                // Clearing to the parent's background hides the corners outside the rounded shape;
                // the half-pixel inset keeps the 1-pixel outline inside the bounds.
                Graphics g = e.Graphics; g.Clear(Th.ParentBg(this)); g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath p = Th.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 10f))
                {
                    using (SolidBrush b = new SolidBrush(BackColor)) g.FillPath(b, p);
                    using (Pen q = new Pen(Th.Line)) g.DrawPath(q, p);
                }
            }
        }

        static Label Lbl(string t, int x, int y, int w, int h, Color color, Font font)
        {
            Label l = new Label();
            l.Text = t; l.SetBounds(Th.S(x), Th.S(y), Th.S(w), Th.S(h));
            // UseMnemonic is off so an '&' in a folder path is shown literally.
            l.ForeColor = color; l.Font = font; l.BackColor = Color.Transparent; l.UseMnemonic = false;
            return l;
        }
        static TextBox Field(Control parent, int x, int y, int w)
        {
            // The outer panel acts as a 1-pixel border: line colour normally, accent colour while
            // the text box has focus.
            Panel outer = new Panel();
            outer.SetBounds(Th.S(x), Th.S(y), Th.S(w), Th.S(30));
            outer.BackColor = Th.Line;
            Panel inner = new Panel();
            inner.SetBounds(1, 1, outer.Width - 2, outer.Height - 2);
            inner.BackColor = Th.Bg;
            // The padding sets the borderless text box's position inside the frame, since it is
            // docked to fill the inner panel.
            inner.Padding = new Padding(Th.S(8), Th.S(6), Th.S(6), 0);
            TextBox tb = new TextBox();
            tb.BorderStyle = BorderStyle.None; tb.BackColor = Th.Bg; tb.ForeColor = Th.Txt; tb.Font = Th.Base;
            tb.Dock = DockStyle.Fill;
            tb.Enter += delegate { outer.BackColor = Th.Acc; };
            tb.Leave += delegate { outer.BackColor = Th.Line; };
            // Clicks on the padding area around the text box still focus it.
            inner.Click += delegate { tb.Focus(); };
            inner.Controls.Add(tb);
            outer.Controls.Add(inner);
            parent.Controls.Add(outer);
            return tb;
        }
        static FlatButton Btn(Control parent, string t, int x, int y, int w, FlatButton.Look look, EventHandler h)
        {
            FlatButton b = new FlatButton(t, look);
            b.AutoSize = false;
            // Buttons are 30 design units high, the same as fields, so rows line up.
            b.SetBounds(Th.S(x), Th.S(y), Th.S(w), Th.S(30));
            b.Margin = new Padding(0);
            b.Click += h;
            parent.Controls.Add(b);
            return b;
        }
        bool Pick(TextBox target, string title)
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                d.Description = title; d.ShowNewFolderButton = true;
                // Browsing starts at the field's current folder when it exists.
                if (Directory.Exists(target.Text.Trim())) d.SelectedPath = target.Text.Trim();
                if (d.ShowDialog(this) != DialogResult.OK) return false;
                // Setting the text fires the field's TextChanged handler, so dependent fields and
                // labels update as if typed.
                target.Text = d.SelectedPath;
                return true;
            }
        }
    }

    // Live state of a scan/rescan, shared with the UI. Exceptions never escape the worker thread (they
    // would kill the process), so they are stored here and shown.
    public class ScanProgress
    {
        /// <summary>
        /// True while a scan is in progress.
        /// </summary>
        public bool Running;
        /// <summary>
        /// Starts as "gotowe", the same phase value a finished scan reports.
        /// </summary>
        public string Phase = "gotowe";
        /// <summary>
        /// Counters for the current or last scan: Done of Total items, plus per-outcome tallies.
        /// </summary>
        public int Done, Total, Added, Updated, Removed, Orphans, CloudSkipped;
        public string Error;
        public double Seconds;
        /// <summary>
        /// DateTime.MinValue means the scan has not started or not finished yet.
        /// </summary>
        public DateTime StartedAt = DateTime.MinValue, FinishedAt = DateTime.MinValue;
    }
}
