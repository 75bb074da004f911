/*
 * Edits a scan or picture: sliders, choices and mouse drags all write into one shared
 * Beeldinstelling, and the preview is rendered from a downscaled copy of the image. Every change
 * goes through Anders, which refreshes the hint and undo button, restarts a short timer and
 * repaints; the timer's tick calls Teken, so a burst of slider moves leads to one render. Doek
 * draws that preview and overlays the crop box and the erase rectangle being dragged, all kept in
 * 0–1 fractions of the image.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Pdf;

// Beeld bewerken: een zijpaneel met de schuiven, daarnaast een doek dat geheel
// in beeld blijft - klikken met de muis, slepen, Ctrl+Z. De instelling gaat
// terug naar wie het aanriep via de Instelling die erna open staat.
public sealed class BeeldDialoog : Form
{
    /// <summary>
    /// Preview source, at most 1500 pixels on the long side; every render starts from it.
    /// </summary>
    private readonly Bitmap _klein;
    private readonly bool _scan;
    private readonly Doek _doek;
    /// <summary>
    /// While true, Lees ignores control changes, so Zet can set all controls without each one
    /// writing back.
    /// </summary>
    private bool _stil;

    public bool OokAndere => _andere.Aan;

    /// <summary>
    /// Whole numbers with an explicit plus for positive values: 12 shows as +12, -5 as -5, 0 as 0.
    /// </summary>
    private static string Getal(float v) => v > 0 ? $"+{v:0}" : $"{v:0}";

    private int D(int v) => this.LogicalToDeviceUnits(v);

    private readonly FlowLayoutPanel _rechts = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Dock = DockStyle.Fill };
    private readonly Schuif _helder = new("Helderheid", -100, 100, 1, Getal);
    private readonly Schuif _contrast = new("Contrast", -100, 100, 1, Getal);
    private readonly Schuif _hoek = new("Rechtzetten", -10, 10, .05f, v => $"{v:0.0#}°");
    private readonly Keuze _kleuren = new(["Kleur", "Grijs", "Zwart-wit"]);
    private readonly Keuze _muis = new(["Bijsnijden", "Wegvegen"]);
    private readonly Vinkje _wit = new("Papier wit maken", false);
    private readonly Vinkje _andere = new("", false);
    private readonly Tekstje _uitleg = new("", true, 9.75f, false);
    private readonly Knop _terug = new("Vak terug", false);
    private readonly Knop _auto = new("Automatisch rechtzetten", false);
    /// <summary>
    /// Each change restarts this timer, and only a tick 40 ms after the last change renders the
    /// preview.
    /// </summary>
    private readonly System.Windows.Forms.Timer _even = new() { Interval = 40 };

    public Beeldinstelling Instelling { get; private set; } = new();

    public BeeldDialoog(Bitmap beeld, bool scan, int andere)
    {
        _scan = scan;
        // A 3000×2000 image gives f = 0.5 and a 1500×1000 preview; smaller images keep their size,
        // and Math.Max keeps each side at least one pixel.
        float f = Math.Min(1f, 1500f / Math.Max(beeld.Width, beeld.Height));
        _klein = Beeldwerk.Naar24(beeld, Math.Max(1, (int)(beeld.Width * f)), Math.Max(1, (int)(beeld.Height * f)));

        Text = scan ? "Scan bewerken" : "Afbeelding bewerken";
        Font = Stijl.Letter(9.75f);
        BackColor = Stijl.Achter;
        Icon = Program.Pictogram;
        // Sizes are scaled by hand through D, so automatic form scaling is off.
        AutoScaleMode = AutoScaleMode.None;
        ShowInTaskbar = false;
        MinimizeBox = false;
        KeyPreview = true;
        StartPosition = FormStartPosition.CenterParent;
        Size screen = Screen.FromPoint(Cursor.Position).WorkingArea.Size;
        Size = new Size(Math.Min(D(1080), screen.Width - D(40)), Math.Min(D(820), screen.Height - D(40)));
        MinimumSize = new Size(D(720), D(520));
        Stijl.Titelbalk(this);

        _doek = new Doek(this) { Dock = DockStyle.Fill };
        Panel zijkant = new() { Dock = DockStyle.Right, Width = D(312), BackColor = Stijl.Achter };
        FlowLayoutPanel knoppen = new() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = D(68), Padding = new Padding(0, D(16), D(16), 0), WrapContents = false };
        Knop toepassen = new("Toepassen", true) { Margin = Padding.Empty };
        Knop annuleren = new("Annuleren", false) { Margin = new Padding(0, 0, D(8), 0) };
        toepassen.Pas();
        annuleren.Pas();
        toepassen.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        annuleren.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        knoppen.Controls.Add(toepassen);
        knoppen.Controls.Add(annuleren);

        _rechts.Padding = new Padding(D(24), D(20), D(16), 0);
        zijkant.Controls.Add(_rechts);
        zijkant.Controls.Add(knoppen);
        // _doek is added before the side panel so the Right-docked panel takes its width first and
        // the Fill canvas gets the rest; _rechts and the button strip follow the same order.
        Controls.Add(_doek);
        Controls.Add(zijkant);

        int breed = D(256);
        // Adds a control to the side column in call order with the given bottom margin; Tekstje
        // and Vinkje keep their own width, others get the column width. Returns the control so a
        // handler can be attached.
        T vul<T>(T c, int onder) where T : Control { if (c is not Tekstje and not Vinkje) c.Width = breed; c.Margin = new Padding(0, 0, 0, D(onder)); _rechts.Controls.Add(c); return c; }
        vul(new Tekstje("Met de muis", false, 9.75f, true), 8);
        // Without a scan the mode choice is hidden and the mouse always erases; the straighten
        // controls are left out too.
        if (scan) vul(_muis, 8); else _muis.Index = 1;
        _uitleg.MaximumSize = new Size(breed, 0);
        vul(_uitleg, 8);
        vul(_terug, 20);
        if (scan)
        {
            vul(_hoek, 8);
            vul(_auto, 20);
        }

        vul(_wit, 8);
        vul(_kleuren, 16);
        vul(_helder, 8);
        vul(_contrast, 16);
        // Replaces the whole setting, so crop and erased areas are reset as well.
        vul(new Knop("Alles terugzetten", false), 16).Click += (_, _) => Zet(new Beeldinstelling());

        // Singular text for one, the count otherwise; the option is added only for a scan with
        // andere above zero.
        _andere.Text = andere == 1 ? "Ook op de andere scan" : $"Ook op de andere {andere} scans";
        _andere.Width = _andere.PassendeBreedte();
        if (scan && andere > 0)
        {
            vul(_andere, 4);
            vul(new Tekstje("Kleuren, licht en rechtzetten; bijsnijden en wegvegen alleen hier.",
                true, 9.75f, false) { MaximumSize = new Size(breed, 0) }, 8);
        }
        else
            _andere.Visible = false;

        // Handlers are attached only now, so values set while building the panel reach no handler.
        foreach (Schuif schuif in new[] { _helder, _contrast, _hoek })
            schuif.Veranderd += Lees;
        _kleuren.Veranderd += Lees; _wit.Veranderd += Lees;
        _muis.Veranderd += () => { Uitleg(); _doek.Invalidate(); };
        _terug.Click += (_, _) => VakTerug();
        _auto.Click += (_, _) => _hoek.Waarde = Beeldwerk.ZoekHoek(_klein);
        _even.Tick += (_, _) => { _even.Stop(); Teken(); };

        Uitleg();
        Teken();
    }

    private void Uitleg()
    {
        _uitleg.Text = _muis.Index == 0 ? "Sleep de randen of hoeken van het beeld naar binnen." : "Trek een vak om wat weg moet. Het krijgt de kleur van het papier eromheen.";
        _terug.Text = _muis.Index == 0 ? "Hele beeld" : "Laatste vak terug";
        // Mode 0 resets the crop, enabled once a crop is set; mode 1 removes the newest erased
        // area, enabled while there is one.
        _terug.Enabled = _muis.Index == 0 ? Instelling.Gesneden : Instelling.Wissen.Count > 0;
    }

    private void VakTerug()
    {
        // Snij is in image fractions, so 0,0,1,1 is the whole image; Wissen is undone newest
        // first.
        if (_muis.Index == 0)
            Instelling.Snij = new RectangleF(0, 0, 1, 1);
        else if (Instelling.Wissen.Count > 0)
            Instelling.Wissen.RemoveAt(Instelling.Wissen.Count - 1);
        Anders();
    }

    // Zet de schuiven op de instelling zonder ze te beluisteren.
    public void Zet(Beeldinstelling i)
    {
        _stil = true;
        // The passed object becomes the live setting and is edited in place from here on.
        Instelling = i;
        (_helder.Waarde, _contrast.Waarde, _hoek.Waarde, _wit.Aan, _kleuren.Index) =
            (i.Helderheid, i.Contrast, i.Hoek, i.PapierWit, (int)i.Kleuren);
        _stil = false;
        Anders();
    }

    private void Lees()
    {
        if (_stil) return;
        Beeldinstelling j = Instelling;
        // The int casts cut fractional slider values toward zero; Zet and Lees convert the colour
        // index and the Kleuren value as the same number both ways.
        j.Helderheid = (int)_helder.Waarde;
        j.Contrast = (int)_contrast.Waarde;
        j.Hoek = _hoek.Waarde;
        j.PapierWit = _wit.Aan;
        j.Kleuren = (Kleuren)_kleuren.Index;
        Anders();
    }

    private void Anders()
    {
        Uitleg();
        // Stop then Start restarts the 40 ms wait, so only a pause in changes triggers Teken; the
        // canvas repaints at once for the overlays.
        _even.Stop();
        _even.Start();
        _doek.Invalidate();
    }

    private void Teken()
    {
        Bitmap? was = _doek.Beeld;   // de normale dood van het beeld dat hij had
        _doek.Beeld = Beeldwerk.Pas(_klein, Instelling, false);
        // The old bitmap is disposed only after the canvas holds the new one, so a paint never
        // meets a disposed image.
        was?.Dispose();
        _doek.Invalidate();
    }

    /// <summary>
    /// KeyPreview lets these keys arrive while a child control has focus; Ctrl+Z follows the undo
    /// button's enabled state.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            DialogResult = DialogResult.Cancel;
            Close();
            e.Handled = true;
        }
        else if (e.KeyData == (Keys.Control | Keys.Z) && _terug.Enabled)
        {
            VakTerug();
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _even.Dispose();
            _klein.Dispose();
            _doek.Beeld?.Dispose();
        }
        base.Dispose(disposing);
    }

    // Het beeld, zo groot als past, met daarop het snijvak of het vak dat weg moet.
    private sealed class Doek : Getekend
    {
        private readonly BeeldDialoog _dialoog;
        public Bitmap? Beeld;
        /// <summary>
        /// _start is the press point in image fractions, _nieuw the erase rectangle being dragged,
        /// _snijStart the crop at press time, from which every move recomputes the edges.
        /// </summary>
        private PointF _start;
        private RectangleF? _nieuw;
        private RectangleF _snijStart;
        private int _greep;   // 1 links, 2 rechts, 4 boven, 8 onder

        public Doek(BeeldDialoog dialoog)
        {
            _dialoog = dialoog;
        }

        /// <summary>
        /// Largest uniform scale leaving D(24) each side, centred. E.g. an 800×600 canvas, S = 1
        /// and a 1500×1000 image give scale 752/1500 ≈ 0.50, a 752×501 box at 24, 49.
        /// </summary>
        private RectangleF Vak()
        {
            if (Beeld is null) return RectangleF.Empty;
            float schaal = Math.Min((Width - D(48f)) / Beeld.Width, (Height - D(48f)) / Beeld.Height);
            return new RectangleF((Width - Beeld.Width * schaal) / 2, (Height - Beeld.Height * schaal) / 2, Beeld.Width * schaal, Beeld.Height * schaal);
        }

        private float D(float v) => v * S;

        /// <summary>
        /// Screen point to image fractions, clamped to 0–1 so a drag past the image pins to its
        /// edge.
        /// </summary>
        private PointF Deel(Point p)
        {
            RectangleF vak = Vak();
            return new PointF(Math.Clamp((p.X - vak.X) / vak.Width, 0f, 1f), Math.Clamp((p.Y - vak.Y) / vak.Height, 0f, 1f));
        }

        private RectangleF Scherm(RectangleF r)
        {
            RectangleF vak = Vak();
            return new RectangleF(vak.X + r.X * vak.Width, vak.Y + r.Y * vak.Height, r.Width * vak.Width, r.Height * vak.Height);
        }

        /// <summary>
        /// Edge flags for a point within D(10) of the crop box. Left is tested before right and top
        /// before bottom, so on a very narrow box left or top wins; corners combine, e.g. 5 is
        /// top-left. Inside but away from every edge gives 0.
        /// </summary>
        private int Greep(Point p)
        {
            RectangleF snij = Scherm(_dialoog.Instelling.Snij);
            float marge = D(10f);
            if (!RectangleF.Inflate(snij, marge, marge).Contains(p)) return 0;
            return (Math.Abs(p.X - snij.Left) < marge ? 1 : Math.Abs(p.X - snij.Right) < marge ? 2 : 0)
                 | (Math.Abs(p.Y - snij.Top) < marge ? 4 : Math.Abs(p.Y - snij.Bottom) < marge ? 8 : 0);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Mode 1 starts an erase rectangle; otherwise the grabbed edges and the current crop
            // are stored.
            if (e.Button != MouseButtons.Left || Beeld is null) return;
            _start = Deel(e.Location);
            if (_dialoog._muis.Index == 1)
            {
                _nieuw = new RectangleF(_start, SizeF.Empty);
                return;
            }
            _greep = Greep(e.Location);
            _snijStart = _dialoog.Instelling.Snij;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (Beeld is null) return;
            PointF p = Deel(e.Location);
            if (e.Button != MouseButtons.Left)
            {
                // With no button held only the cursor changes: 5 and 10 are the top-left and
                // bottom-right corners, 6 and 9 the other two.
                Cursor = _dialoog._muis.Index == 1 ? Cursors.Cross : Greep(e.Location) switch
                {
                    1 or 2 => Cursors.SizeWE,
                    4 or 8 => Cursors.SizeNS,
                    5 or 10 => Cursors.SizeNWSE,
                    6 or 9 => Cursors.SizeNESW,
                    _ => Cursors.Default,
                };
                return;
            }
            if (_nieuw is not null)
            {
                _nieuw = RectangleF.FromLTRB(Math.Min(_start.X, p.X), Math.Min(_start.Y, p.Y), Math.Max(_start.X, p.X), Math.Max(_start.Y, p.Y));
                Invalidate();
                return;
            }
            if (_greep == 0) return;

            float links = _snijStart.Left, rechts = _snijStart.Right, boven = _snijStart.Top, onder = _snijStart.Bottom;
            // Each edge moves from the stored crop and stays 0.05 from its opposite edge: with the
            // right edge at 0.8 the left edge stops at 0.75.
            if ((_greep & 1) != 0) links = Math.Min(p.X, rechts - .05f);
            if ((_greep & 2) != 0) rechts = Math.Max(p.X, links + .05f);
            if ((_greep & 4) != 0) boven = Math.Min(p.Y, onder - .05f);
            if ((_greep & 8) != 0) onder = Math.Max(p.Y, boven + .05f);
            _dialoog.Instelling.Snij = RectangleF.FromLTRB(links, boven, rechts, onder);
            // Only Uitleg and a repaint follow, so no new render is scheduled while the crop is
            // dragged.
            _dialoog.Uitleg();
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _greep = 0;
            if (_nieuw is RectangleF nieuw)
            {
                _nieuw = null;
                // Areas under 3 screen pixels either way are dropped: on a 752-pixel box a width
                // of 0.003 is about 2.3 pixels.
                if (nieuw.Width * Vak().Width > 3 && nieuw.Height * Vak().Height > 3)
                {
                    _dialoog.Instelling.Wissen.Add(nieuw);
                    _dialoog.Anders();
                }
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Stijl.Plakbord);
            if (Beeld is null) return;

            RectangleF vak = Vak();
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(Beeld, vak);
            using (Pen rand = new(Stijl.Paginarand))
                g.DrawRectangle(rand, vak.X - 1, vak.Y - 1, vak.Width + 1, vak.Height + 1);

            // Crop shown for scans only: with handles in crop mode, as dimming alone in erase mode
            // once a crop is set.
            if (_dialoog._scan && (_dialoog._muis.Index == 0 || _dialoog.Instelling.Gesneden))
            {
                RectangleF snij = Scherm(_dialoog.Instelling.Snij);
                using (Region buiten = new(vak))
                {
                    buiten.Exclude(snij);
                    using SolidBrush waas = new(Color.FromArgb(170, Stijl.Plakbord));
                    g.FillRegion(waas, buiten);
                }
                if (_dialoog._muis.Index == 0)
                {
                    using Pen lijn = new(Stijl.Accent, 1.5f * S);
                    g.DrawRectangle(lijn, snij.X, snij.Y, snij.Width, snij.Height);
                    float maat = D(9f);
                    // Eight handles: the four corners and the middle of each side, as fractions of
                    // the crop box.
                    foreach ((float x, float y) in new[] { (0f, 0f), (.5f, 0f), (1f, 0f), (0f, .5f), (1f, .5f), (0f, 1f), (.5f, 1f), (1f, 1f) })
                    {
                        RectangleF hoekje = new(snij.X + x * snij.Width - maat / 2, snij.Y + y * snij.Height - maat / 2, maat, maat);
                        g.FillRectangle(Brushes.White, hoekje);
                        g.DrawRectangle(lijn, hoekje.X, hoekje.Y, hoekje.Width, hoekje.Height);
                    }
                }
            }

            // While the straighten slider has focus, eleven lines split the image into twelve
            // bands.
            if (_dialoog._hoek.Focused && _dialoog._scan)
            {
                using Pen raster = new(Color.FromArgb(90, Stijl.Accent));
                for (int q = 1; q < 12; q++)
                    g.DrawLine(raster, vak.Left, vak.Top + vak.Height * q / 12f, vak.Right, vak.Top + vak.Height * q / 12f);
            }

            // The erase rectangle still being dragged is drawn dashed until release.
            if (_nieuw is RectangleF nieuw)
            {
                RectangleF scherm = Scherm(nieuw);
                using Pen stippel = new(Stijl.Accent, 1.5f * S) { DashStyle = DashStyle.Dash };
                g.DrawRectangle(stippel, scherm.X, scherm.Y, scherm.Width, scherm.Height);
            }
        }
    }
}
