/*
 * Owner-drawn WinForms controls whose colours, fonts and sizes come from Th, with most painting
 * done through the shared CtlPaint helpers. Each control computes its preferred size from measured
 * text plus fixed padding. StatusPill, StateTag and TaskTile resize themselves when their content
 * changes and ask the parent to relayout only when that size actually differs. RoundBack first
 * fills the whole control with Th.ParentBg, so the area outside the rounded shape keeps that
 * colour, which lets transparent controls share it. DarkMenu is a separate ToolStrip renderer
 * using the same palette.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TravelGallery
{
    // Wspolne rysowanie kontrolek motywu.
    static class CtlPaint
    {
        // kontrolka rysuje sie sama, bez migania, moze miec przezroczyste tlo
        public const ControlStyles Own = ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor;

        // Translate/clip zachowane: te same metody rysuja tlo za przezroczystymi dziecmi
        const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
            | TextFormatFlags.EndEllipsis | TextFormatFlags.PreserveGraphicsTranslateTransform | TextFormatFlags.PreserveGraphicsClipping;

        public static Size Measure(string s, Font f)
        {
            // Null is measured as empty text. The unbounded proposed size keeps the result to one
            // unwrapped line, giving the natural width used by the preferred-size calculations
            // here.
            return TextRenderer.MeasureText(s ?? "", f, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }

        public static void Text(Graphics g, string s, Font f, Rectangle r, Color c, bool center)
        {
            // Text is vertically centred, cut with an ellipsis at r's right edge, and either
            // centred horizontally or left-aligned.
            TextRenderer.DrawText(g, s, f, r, c, Flags | (center ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left));
        }

        public static Color Mix(Color a, Color b, float t)
        {
            // Linear blend per RGB channel with alpha dropped, so the result is opaque; t=0 gives
            // a and t=1 gives b. Example: a.R=100, b.R=0, t=0.15 gives 100 + (0-100)*0.15 = 85.
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }

        // zaokraglony prostokat na cala kontrolke; rogi w kolorze tla rodzica
        public static void RoundBack(Graphics g, Control c, float radius, Color fill, Color edge, int edgeW)
        {
            // The whole rectangle is filled with Th.ParentBg(c) first, so the corners outside the
            // rounded path keep that colour.
            using (SolidBrush b = new SolidBrush(Th.ParentBg(c))) g.FillRectangle(b, 0, 0, c.Width, c.Height);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The path is inset by half the pen width so a stroke of edgeW pixels, centred on the
            // path, stays inside the control; edgeW=1 gives an inset of 0.5 and a rectangle of
            // Width-1 by Height-1.
            float h = edgeW / 2f;
            using (GraphicsPath p = Th.Round(new RectangleF(h, h, c.Width - edgeW, c.Height - edgeW), radius))
            {
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, p);
                // An edgeW of 0 means fill only, with no outline.
                if (edgeW > 0) using (Pen q = new Pen(edge, edgeW)) g.DrawPath(q, p);
            }
        }

    }

    // Plaski przycisk z zaokraglonymi rogami; jest Buttonem, wiec dziala jako AcceptButton/CancelButton.
    public class FlatButton : Button
    {
        public enum Look { Primary, Normal, Ghost, Danger, Grey, Blue }

        Look _kind;
        /// <summary>
        /// Hover and press flags set by the mouse handlers and read only by OnPaint to tint the
        /// background.
        /// </summary>
        bool _small, _hover, _down;

        public FlatButton(string text, Look look)
        {
            // Full owner painting replaces the system button look, while the control keeps Button
            // behaviour.
            SetStyle(CtlPaint.Own, true);
            Text = text; _kind = look;
            FlatStyle = FlatStyle.Flat;
            // GrowAndShrink makes the layout use GetPreferredSize, so the button width follows its
            // text.
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Margin = new Padding(Th.S(6), 0, 0, 0);
            Cursor = Cursors.Hand;
        }

        public Look Kind { get { return _kind; } set { if (_kind != value) { _kind = value; Invalidate(); } } }

        /// <summary>
        /// Switching size swaps the font, which changes the width and height returned by
        /// GetPreferredSize.
        /// </summary>
        public bool Small { get { return _small; } set { _small = value; Font = value ? Th.Small : Th.Base; } }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size t = CtlPaint.Measure(Text, Font);
            // Width is the measured text width plus Th.S(24) (Th.S(16) when Small), and height is
            // a fixed Th.S(32) (Th.S(24) when Small).
            return new Size(t.Width + Th.S(_small ? 16 : 24), Th.S(_small ? 24 : 32));
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left button sets the pressed tint. MouseUp clears it for any button, and
        /// MouseLeave clears both flags, so dragging off the button does not leave it looking
        /// pressed.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _down = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Color.Empty as the edge means no outline; the pen width passed to RoundBack is
            // derived from it.
            Color parent = Th.ParentBg(this), back, fore = Color.White, edge = Color.Empty;
            switch (_kind)
            {
                case Look.Primary: back = Th.Acc; break;
                case Look.Blue: back = Color.FromArgb(45, 108, 223); break;
                case Look.Danger: back = Color.FromArgb(150, 52, 56); break;
                case Look.Grey: back = Th.Bg3; fore = Th.Txt; edge = Th.Line; break;
                case Look.Ghost: back = parent; fore = Th.Txt2; edge = Th.Line; break;
                default: back = Th.Bg4; fore = Th.Txt; break;
            }
            // Disabled takes precedence over pressed and hover, and a disabled Ghost button stays
            // on the parent colour. Pressed darkens the background by 15% and hover lightens it by
            // 10% via Mix.
            if (!Enabled) { back = _kind == Look.Ghost ? parent : Th.Bg3; fore = Th.Txt3; }
            else if (_down) back = CtlPaint.Mix(back, Color.Black, 0.15f);
            else if (_hover) back = CtlPaint.Mix(back, Color.White, 0.10f);
            // The keyboard focus cue overrides any look-specific edge, so even looks with no edge
            // get a one-pixel outline while focused.
            if (Focused && ShowFocusCues) edge = Th.Acc;
            CtlPaint.RoundBack(e.Graphics, this, Th.S(5), back, edge, edge.IsEmpty ? 0 : 1);
            CtlPaint.Text(e.Graphics, Text, Font, ClientRectangle, fore, true);
        }
    }

    // Przelacznik: suwak (34 px + 8 odstepu) i tekst w kolorze ForeColor.
    public class Toggle : Control
    {
        bool _checked;
        public event EventHandler CheckedChanged;

        public Toggle(string text)
        {
            SetStyle(CtlPaint.Own, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);   // kazdy klik przelacza
            // Being selectable with TabStop lets the control take focus, so the Space handler in
            // OnKeyUp can reach it.
            SetStyle(ControlStyles.Selectable, true);
            Text = text; TabStop = true;
            BackColor = Color.Transparent; AutoSize = true; Cursor = Cursors.Hand;
            Margin = new Padding(0, 3, 0, 3);
        }

        // zdarzenie idzie tez przy zmianie z kodu
        public bool Checked
        {
            get { return _checked; }
            set
            {
                // The early return keeps CheckedChanged from firing when the value is unchanged.
                if (_checked == value) return;
                _checked = value; Invalidate();
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size t = CtlPaint.Measure(Text, Font);
            // Th.S(42) reserves the track and the gap before the text, matching the text rectangle
            // in OnPaint; height is at least Th.S(24).
            return new Size(Th.S(42) + t.Width, Math.Max(Th.S(24), t.Height));
        }

        /// <summary>
        /// Clicks and Space both go through the Checked setter, so they raise CheckedChanged just
        /// as a change from code does.
        /// </summary>
        protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }
        protected override void OnKeyUp(KeyEventArgs e) { if (e.KeyCode == Keys.Space) Checked = !Checked; base.OnKeyUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The track is h tall and w wide, vertically centred; the knob diameter k leaves
            // Th.S(3) of track around it. With each Th.S(n) taken as n: h=18, w=34, k=12, and the
            // knob x is 3 when off and 34-12-3=19 when on.
            int h = Th.S(18), w = Th.S(34), y = (Height - h) / 2, k = h - Th.S(6);
            Color track = !Enabled ? Th.Bg3 : _checked ? Th.Acc : Th.Bg4;
            using (GraphicsPath p = Th.Round(new RectangleF(0, y, w, h), h / 2f))
            using (SolidBrush b = new SolidBrush(track)) g.FillPath(b, p);
            using (SolidBrush b = new SolidBrush(!Enabled ? Th.Txt3 : _checked ? Color.White : Th.Txt2))
                g.FillEllipse(b, _checked ? w - k - Th.S(3) : Th.S(3), y + Th.S(3), k, k);
            CtlPaint.Text(g, Text, Font, new Rectangle(Th.S(42), 0, Width - Th.S(42), Height), Enabled ? ForeColor : Th.Txt3, false);
        }
    }

    // Pigulka stanu serwera: kropka, tytul i szczegol.
    public class StatusPill : Control
    {
        bool _on;
        /// <summary>
        /// These fields are never null because Set replaces null with empty, so Measure and the
        /// Length check in OnPaint can rely on them.
        /// </summary>
        string _title = "", _detail = "";

        public StatusPill()
        {
            SetStyle(CtlPaint.Own, true);
            BackColor = Color.Transparent; AutoSize = true;
            // The control is sized at once so it takes up space in the layout before the first
            // Set.
            Size = GetPreferredSize(Size.Empty);
        }

        public void Set(bool on, string title, string detail)
        {
            // Unchanged input returns before any measuring, relayout or repaint.
            if (on == _on && title == _title && detail == _detail) return;
            _on = on; _title = title ?? ""; _detail = detail ?? "";
            Size ps = GetPreferredSize(Size.Empty);
            // The parent relayout is requested only when the size really changed; text of the same
            // width needs just a repaint.
            if (ps != Size) { Size = ps; if (Parent != null) Parent.PerformLayout(); }
            Invalidate();
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // With each Th.S(n) taken as n, 36 is the 14 left inset, the 8 dot and the 6 gap used
            // in OnPaint, plus 8 of right padding.
            int w = Th.S(36) + CtlPaint.Measure(_title, Th.Semi).Width;
            if (_detail.Length > 0) w += Th.S(6) + CtlPaint.Measure(_detail, Th.Small).Width;
            return new Size(w, Th.S(30));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // A radius of Height/2 makes both ends fully round.
            CtlPaint.RoundBack(g, this, Height / 2f, Th.Bg3, Th.Line, 1);
            int d = Th.S(8), x = Th.S(14);
            using (SolidBrush b = new SolidBrush(_on ? Th.Ok : Th.Bad)) g.FillEllipse(b, x, (Height - d) / 2, d, d);
            x += d + Th.S(6);
            // The title gets exactly its measured width; the detail starts Th.S(6) after it and
            // takes whatever width remains.
            int tw = CtlPaint.Measure(_title, Th.Semi).Width;
            CtlPaint.Text(g, _title, Th.Semi, new Rectangle(x, 0, tw, Height), Th.Txt, false);
            if (_detail.Length > 0)
                CtlPaint.Text(g, _detail, Th.Small, new Rectangle(x + tw + Th.S(6), 0, Width - x - tw - Th.S(6), Height), Th.Txt2, false);
        }
    }

    // Maly znacznik stanu (np. "zainstalowany") w podanym kolorze.
    public class StateTag : Control
    {
        string _text = "";
        Color _color = Th.Txt3;

        public StateTag()
        {
            SetStyle(CtlPaint.Own, true);
            BackColor = Color.Transparent; AutoSize = true; Font = Th.Small;
            Size = GetPreferredSize(Size.Empty);
        }

        public void Set(string text, Color color)
        {
            text = text ?? "";
            // Null text is normalised before the comparison, so Set(null, c) after Set("", c) does
            // nothing.
            if (text == _text && color == _color) return;
            _text = text; _color = color;
            Size ps = GetPreferredSize(Size.Empty);
            if (ps != Size) { Size = ps; if (Parent != null) Parent.PerformLayout(); }
            Invalidate();
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // Width is the measured text plus Th.S(12) of padding; height is a fixed Th.S(20).
            return new Size(CtlPaint.Measure(_text, Font).Width + Th.S(12), Th.S(20));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The background is Th.ParentBg blended 18% toward the tag colour, giving a faint tint
            // of the same hue as the text.
            CtlPaint.RoundBack(e.Graphics, this, Th.S(4), CtlPaint.Mix(Th.ParentBg(this), _color, 0.18f), Color.Empty, 0);
            CtlPaint.Text(e.Graphics, _text, Font, ClientRectangle, _color, true);
        }
    }

    // Kafelek zadania w tle: tytul, stan w kolorze, pasek postepu, linie szczegolow (Status) i przycisk
    // play/pauza z prawej. Szerokosc poza Status: 12 z lewej, 52 z prawej (razem 64).
    public class TaskTile : Panel
    {
        readonly string _title;
        string _state = "";
        Color _stateColor = Th.Txt3, _barColor = Th.Acc;
        /// <summary>
        /// A negative fraction means no progress bar is drawn; values above 1 are capped when
        /// painting.
        /// </summary>
        float _frac = -1;

        public readonly Label Status;
        public readonly GlyphButton Button;     // null bez przycisku

        public TaskTile(string title, bool hasButton)
        {
            _title = title;
            DoubleBuffered = true; ResizeRedraw = true;
            BackColor = Th.Bg3; Dock = DockStyle.Fill; AutoSize = true;
            Status = Th.Lbl("", Th.Txt2, Th.Small);
            Status.AutoSize = false;    // rozmiar z StatusSize (Mono nie zawija etykiety do MaximumSize)
            Controls.Add(Status);
            if (hasButton) { Button = new GlyphButton(); Controls.Add(Button); }
        }

        /// <summary>
        /// Height of one title line, measured from a sample string; BarY and StatusY build on it so
        /// the title, bar and Status label stay stacked.
        /// </summary>
        int TitleH { get { return CtlPaint.Measure("Ag", Th.Semi).Height; } }
        int BarY { get { return Th.S(10) + TitleH + Th.S(5); } }
        /// <summary>
        /// The bar sits Th.S(5) below the title, and Status starts Th.S(6) below the Th.S(4)-high
        /// bar.
        /// </summary>
        int StatusY { get { return BarY + Th.S(4) + Th.S(6); } }

        public void Set(string state, Color stateColor, string detail, float fraction, Color barColor)
        {
            state = state ?? ""; detail = detail ?? "";
            // Fields that only affect painting trigger just Invalidate; the detail text goes to
            // the Status label and may change the tile's height.
            if (state != _state || stateColor != _stateColor || fraction != _frac || barColor != _barColor)
            {
                _state = state; _stateColor = stateColor; _frac = fraction; _barColor = barColor;
                Invalidate();
            }
            if (Status.Text != detail)
            {
                Status.Text = detail;
                Status.Size = StatusSize();
                // The parent is relaid out only when the new wrapped text changes the preferred
                // height, for example when the detail grows from one line to two.
                if (Parent != null && GetPreferredSize(Size.Empty).Height != Height) Parent.PerformLayout();
            }
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size s = StatusSize();
            // Width is the Th.S(64) of side margins plus the status width. Height is the Status
            // bottom or Th.S(44), whichever is larger, plus Th.S(10) of bottom padding.
            return new Size(Th.S(64) + s.Width, Math.Max(StatusY + s.Height, Th.S(44)) + Th.S(10));
        }

        // tekst zawiniety do szerokosci MaximumSize (bez niej jedna linia)
        Size StatusSize()
        {
            // Without a MaximumSize width, the label's single-line PreferredSize is used.
            // Otherwise the text is word-wrapped to that width, and the full maximum width is
            // returned rather than the text's own width.
            int w = Status.MaximumSize.Width;
            if (w <= 0) return Status.PreferredSize;
            Size s = TextRenderer.MeasureText(Status.Text, Status.Font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            return new Size(w, s.Height);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Position and size are reapplied on every layout because the tile's size or the
            // Status text may have changed.
            Status.Location = new Point(Th.S(12), StatusY);
            Status.Size = StatusSize();
            // The button is right-aligned Th.S(12) from the edge and vertically centred.
            if (Button != null) Button.Location = new Point(Width - Th.S(12) - Button.Width, (Height - Button.Height) / 2);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The default rectangular fill is replaced by a rounded fill whose corners take the
            // parent colour.
            CtlPaint.RoundBack(e.Graphics, this, Th.S(8), BackColor, Color.Empty, 0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int x = Th.S(12), th = TitleH, tw = CtlPaint.Measure(_title, Th.Semi).Width;
            CtlPaint.Text(g, _title, Th.Semi, new Rectangle(x, Th.S(10), tw, th), Th.Txt, false);
            // The state text starts Th.S(4) after the title and stays clear of the right Th.S(56)
            // kept for the button; Math.Max prevents a negative width on narrow tiles.
            CtlPaint.Text(g, _state, Th.Small, new Rectangle(x + tw + Th.S(4), Th.S(10), Math.Max(0, Width - x - tw - Th.S(56)), th), _stateColor, false);
            if (_frac < 0) return;
            // The bar spans the tile minus the same Th.S(64) of margins used in GetPreferredSize.
            int bw = Width - Th.S(64), bh = Th.S(4);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = Th.Round(new RectangleF(x, BarY, bw, bh), bh / 2f))
            using (SolidBrush b = new SolidBrush(Th.Bg4)) g.FillPath(b, p);
            // The filled part is capped at 100%. A fill narrower than one pixel, such as 0.5% of a
            // 150-px bar (0.75), is skipped so no degenerate rounded path is drawn.
            float fw = bw * Math.Min(1f, _frac);
            if (fw >= 1)
                using (GraphicsPath p = Th.Round(new RectangleF(x, BarY, fw, bh), bh / 2f))
                using (SolidBrush b = new SolidBrush(_barColor)) g.FillPath(b, p);
        }

        // Okragly przycisk z symbolem "play" albo "pause".
        public class GlyphButton : Control
        {
            string _glyph = "play";
            bool _hover;

            public GlyphButton()
            {
                SetStyle(CtlPaint.Own, true);
                BackColor = Color.Transparent; Cursor = Cursors.Hand;
                Size = new Size(Th.S(28), Th.S(28));
            }

            public string Glyph { get { return _glyph; } set { if (_glyph != value) { _glyph = value; Invalidate(); } } }

            protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush b = new SolidBrush(_hover && Enabled ? Th.Line : Th.Bg4)) g.FillEllipse(b, 0, 0, Width - 1, Height - 1);
                // Glyph coordinates are in units of Width/28 around the centre c, so the symbol
                // scales with the button; a 28-px button gives u=1.
                float c = Width / 2f, u = Width / 28f;
                using (SolidBrush b = new SolidBrush(Enabled ? Th.Txt : Th.Txt3))
                {
                    // Any glyph value other than "pause" draws the play triangle.
                    if (_glyph == "pause")
                    {
                        g.FillRectangle(b, c - 5 * u, c - 6 * u, 3.5f * u, 12 * u);
                        g.FillRectangle(b, c + 1.5f * u, c - 6 * u, 3.5f * u, 12 * u);
                    }
                    else g.FillPolygon(b, new[] { new PointF(c - 3.5f * u, c - 6.5f * u), new PointF(c + 6.5f * u, c), new PointF(c - 3.5f * u, c + 6.5f * u) });
                }
            }
        }
    }

    // Karta sekcji: tytul i kontrolki jedna pod druga, zaokraglone tlo z ramka.
    public class Card : TableLayoutPanel
    {
        readonly int _border;

        public Card(string title, Color back, int border)
        {
            _border = border;
            DoubleBuffered = true; ResizeRedraw = true;
            BackColor = back; ForeColor = Th.Txt;
            ColumnCount = 1;
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            GrowStyle = TableLayoutPanelGrowStyle.AddRows;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; Dock = DockStyle.Fill;
            Padding = new Padding(Th.S(14), Th.S(10), Th.S(14), Th.S(12));
            Margin = new Padding(0, 0, 0, Th.S(14));
            // The title label becomes the first row, added through Add like every later control.
            Add(Th.HeadLbl(title));
        }

        public void Add(Control c)
        {
            // Each Add appends one AutoSize row and puts the control in it, so controls stack top
            // to bottom in call order; RowCount is kept equal to RowStyles.Count.
            RowStyles.Add(new RowStyle(SizeType.AutoSize));
            RowCount = RowStyles.Count;
            Controls.Add(c, 0, RowCount - 1);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // _border is the outline width, and 0 means no outline.
            CtlPaint.RoundBack(e.Graphics, this, Th.S(10), BackColor, Th.Line, _border);
        }
    }

    // Renderer ciemnych menu rozwijanych; pozycje z Tag "warn" w kolorze Th.Warn.
    public class DarkMenu : ToolStripRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (SolidBrush b = new SolidBrush(Th.Bg3)) e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using (Pen p = new Pen(Th.Line)) e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Only a selected, enabled item gets a highlight; every other item keeps the strip
            // background.
            if (!e.Item.Selected || !e.Item.Enabled) return;
            using (SolidBrush b = new SolidBrush(Th.Bg4)) e.Graphics.FillRectangle(b, 2, 0, e.Item.Width - 4, e.Item.Height);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // The disabled colour takes precedence over the "warn" tag.
            e.TextColor = !e.Item.Enabled ? Th.Txt3 : (e.Item.Tag as string) == "warn" ? Th.Warn : Th.Txt;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // The separator is drawn as a single line across the item's vertical middle, inset 4
            // px on each side.
            int y = e.Item.Height / 2;
            using (Pen p = new Pen(Th.Line)) e.Graphics.DrawLine(p, 4, y, e.Item.Width - 4, y);
        }
    }
}
