/*
 * Displays every page of a Werkstuk stacked vertically in a scrolling control, and turns mouse and
 * keyboard input into zooming, text selection, form-field input, in-place line editing and the
 * placing, moving and resizing of overlays. Indelen computes one rectangle per page at the current
 * Schaal, and painting, hit-testing and coordinate conversion are all built on those rectangles
 * plus AutoScrollPosition. Rendered page bitmaps are cached per page and must be discarded
 * whenever the scale changes. Several modes share state and exclude each other: an active form
 * field, a selected overlay, a text or line editor box, and a text or image selection. Klaar must
 * run before most mode changes so that an open editor box is applied and removed first.
 */
namespace Pdf;

using System.Drawing.Drawing2D;
using System.Drawing.Text;

/// <summary>Wat een klik op de pagina doet.</summary>
public enum Gereedschap { Kiezen, Bewerken, Tekst, Vink, Kruis, Handtekening }

/// <summary>Toont het werkstuk als pagina's onder elkaar, met opplakkingen en bewerking.</summary>
public sealed class Weergave : ScrollableControl
{
    /// <summary>
    /// Assigning a document first calls Klaar so that any open editor is applied to the old
    /// document. It then drops the cached bitmaps, returns to fit-to-width, lays out the pages and
    /// scrolls back to the top.
    /// </summary>
    public Werkstuk? W { set { Klaar(); _w = value; WisCache(); _passend = true; Indelen(); AutoScrollPosition = Point.Empty; Invalidate(); } get => _w; }
    public Gereedschap Gereedschap { get; private set; }
    /// <summary>
    /// Pixels per page unit. The default of 1.3 only lasts until Indelen computes a fit-to-width
    /// scale while Passend is true.
    /// </summary>
    public float Schaal { get; private set; } = 1.3f;
    public bool Passend => _passend;
    /// <summary>
    /// Index of the page treated as current. ZetHuidig updates it and raises HuidigVeranderd only
    /// when the value actually changes.
    /// </summary>
    public int Huidig { get; private set; }
    /// <summary>Sjabloon dat het gereedschap Handtekening op de pagina plakt.</summary>
    public Opplak? Sjabloon;

    /// <summary>
    /// PaginaVeranderd carries the index of a page whose overlays or text changed. ScanAangeklikt
    /// fires when the Bewerken tool clicks a page whose content is flagged as a scan.
    /// </summary>
    public event Action<int>? HuidigVeranderd, PaginaVeranderd, ScanAangeklikt;
    public event Action? Veranderd, GereedschapVeranderd, ZoomVeranderd, KeuzeVeranderd;
    /// <summary>Rechtsklik: het menu in schermpunten, de aangeklikte pagina en het punt in pagina-eenheden.</summary>
    public event Action<Point, int, PointF>? Menu;
    /// <summary>
    /// Receives the exception message when applying an edited text line fails.
    /// </summary>
    public event Action<string>? Mislukt;

    /// <summary>
    /// Used only to send EM_SETMARGINS to the line editor box so that its text lines up with the
    /// text on the page.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern nint SendMessage(nint venster, int bericht, nint w, nint l);

    private Werkstuk? _w;
    private bool _passend = true;
    private readonly List<Rectangle> _vakken = []; // per pagina, scherm-coördinaten bij scroll-positie 0
    /// <summary>
    /// Rendered page bitmaps keyed by page index, sized for the Schaal at render time. Every
    /// removal disposes the bitmap, and any scale change must clear the whole cache.
    /// </summary>
    private readonly Dictionary<int, Bitmap> _cache = [];
    /// <summary>
    /// Page index of the selected overlay _gekozen. It is only meaningful while _gekozen is not
    /// null.
    /// </summary>
    private int _kPagina = -1;
    private int _veldPagina = -1;           // een veld van het pdf-formulier verwerkt de muis en toetsen

    /// <summary>Tekstgrootte voor nieuwe tekst.</summary>
    public float Tekstgrootte = 11f;
    /// <summary>
    /// The currently selected overlay, or null.
    /// </summary>
    private Opplak? _gekozen;
    /// <summary>
    /// The kind of drag started in OnMouseDown: Verplaats moves the overlay, Maat resizes it from
    /// its grip.
    /// </summary>
    private Sleep _sleep;
    /// <summary>
    /// Mouse position in client pixels at the start of the drag.
    /// </summary>
    private PointF _sleepStart;
    /// <summary>
    /// Overlay box and text size at the start of the drag. Every drag frame is computed from these
    /// values, not added to the previous frame, so rounding does not build up.
    /// </summary>
    private RectangleF _vakStart;
    private float _grootteStart;
    private bool _sleepStap;                // eerste wijziging al op de stapel?
    /// <summary>
    /// _treffer indexes _treffers, with -1 meaning no current hit. _selPagina is -1 when there is
    /// no text selection. _selAnker is the fixed end of a drag or Shift selection, and _selVan is
    /// at most _selTot.
    /// </summary>
    private int _treffer = -1, _selPagina = -1, _selAnker, _selVan, _selTot;
    private List<(int Pagina, int Van, int Tot)> _treffers = [];
    /// <summary>
    /// True while the left button drags out a text selection.
    /// </summary>
    private bool _selecteert;
    /// <summary>
    /// Outline of the line or image under the pointer when the Bewerken tool is active.
    /// </summary>
    private (int Pagina, RectangleF Vak)? _zweef;
    private int _beeldPagina = -1;
    private Beeld? _beeld;
    /// <summary>
    /// In-place editor for one existing text line of the page. It is present only between
    /// BewerkRegel and StopRegel.
    /// </summary>
    private TextBox? _regelInvoer;
    private Regel? _regel;
    private int _regelPagina;

    private enum Sleep { Geen, Verplaats, Maat }
    /// <summary>
    /// Editor box for a text overlay, with _bewerkt being the overlay it edits. It is present only
    /// between BewerkTekst and Klaar.
    /// </summary>
    private TextBox? _invoer;
    private TekstOpplak? _bewerkt;
    private int _bewerktPagina;

    public Weergave()
    {
        // The control paints everything itself with double buffering, and any resize triggers a
        // full repaint.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Stijl.Plakbord;
        AutoScroll = true;
        TabStop = true;
    }

    /// <summary>
    /// Disposes every cached page bitmap so that OnPaint renders the visible pages again at the
    /// current scale.
    /// </summary>
    public void WisCache()
    {
        foreach (var b in _cache.Values) b.Dispose();
        _cache.Clear();
    }

    /// <summary>Herlaadt werkstuk en afbeeldingen zonder de opplakkingen te verliezen.</summary>
    public void Herlaad()
    {
        // Pending edits are applied first, then every selection that may point to stale content is
        // cleared. Overlays live on the Werkstuk pages and are not touched.
        Klaar();
        _gekozen = null;
        _veldPagina = -1;
        _selPagina = _beeldPagina = -1;
        _beeld = null;
        _zweef = null;
        _selecteert = false;
        WisCache();
        Indelen();
        if (Huidig >= _vakken.Count) BijwerkenHuidig();
        Invalidate();
    }

    /// <summary>Haalt de weergave van één pagina uit het geheugen, de volgende keer wordt zij opnieuw getekend.</summary>
    public void VerversPagina(int i)
    {
        if (_cache.Remove(i, out var b)) b.Dispose();
        Invalidate();
    }

    /// <summary>
    /// Converts 96-dpi logical pixels to device pixels. For example, D(16) is 24 at 144 dpi.
    /// </summary>
    private int D(int v) => this.LogicalToDeviceUnits(v);
    /// <summary>
    /// DPI factor, for example 1.5 at 144 dpi. Zoom limits and the percentage display are scaled by
    /// it.
    /// </summary>
    private float S => this.DeviceDpi / 96f;

    /// <summary>
    /// Builds one rectangle per page at scroll position 0. Pages are stacked starting D(24) from
    /// the top with D(16) between them, and the scroll size covers the widest page plus margins.
    /// </summary>
    private void Indelen()
    {
        _vakken.Clear();
        if (_w == null) { AutoScrollMinSize = Size.Empty; return; }
        int n = _w.Aantal;
        int y = D(24);
        int breedste = 0;
        if (_passend)
        {
            // Fit-to-width scales the widest page into the client width minus margins and the
            // scrollbar. For example, 595-unit pages in a 1000-pixel client at 96 dpi give (1000 −
            // 48 − 17) / 595 ≈ 1.57. An empty document falls back to 595 units.
            float breedte = Enumerable.Range(0, n).Select(i => _w.Doc.Maat(i).Width).DefaultIfEmpty(595f).Max();
            Schaal = Math.Clamp((ClientSize.Width - D(48) - SystemInformation.VerticalScrollBarWidth) / breedte, 0.1f, 3.0f * S);
        }
        for (int i = 0; i < n; i++)
        {
            var s = _w.Doc.Maat(i);
            int w = (int)Math.Round(s.Width * Schaal), h = (int)Math.Round(s.Height * Schaal);
            _vakken.Add(new Rectangle(0, y, w, h));
            breedste = Math.Max(breedste, w);
            y += h + D(16);
        }
        // Pages are centred within the larger of the content width and the visible width, so
        // narrow pages sit in the middle of a wide window.
        int minBreedte = Math.Max(breedste + D(48), ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
        for (int i = 0; i < _vakken.Count; i++)
            _vakken[i] = _vakken[i] with { X = (minBreedte - _vakken[i].Width) / 2 };
        AutoScrollMinSize = new Size(breedste + D(48), y + D(8));
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (_w == null) return;
        float oud = Schaal;
        // The current page is recorded before Indelen so that, after a scale change, the view can
        // scroll back to that same page.
        int was = Huidig;
        Indelen();
        // Bij «Passend» is de schaal het venster; een nieuwe schaal maakt de cache onbruikbaar en tekent
        // alles opnieuw, in plaats van een melig uitgerekt beeld.
        if (Math.Abs(oud - Schaal) > 1e-3f) { WisCache(); NaarPagina(was); }
        Invalidate();
    }

    /// <summary>Zoomt rond het gegeven schermpunt (standaard het midden) en zet de pagina niet meer op passend.</summary>
    public void Zoom(float nieuw, Point? rond = null)
    {
        if (_w == null) return;
        Klaar();
        // Limits the zoom to about 11% to 400% in the Procent display: 0.15/(4/3) ≈ 11%, and
        // 5.3333/(4/3) = 400%.
        nieuw = Math.Clamp(nieuw, 0.15f * S, 5.3333335f * S);
        var p = rond ?? new Point(ClientSize.Width / 2, ClientSize.Height / 2);
        // The document point under p, in unscaled coordinates. AutoScrollPosition reads negative,
        // so subtracting it adds the scrolled distance.
        double dokX = (double)(p.X - AutoScrollPosition.X) / Schaal, dokY = (double)(p.Y - AutoScrollPosition.Y) / Schaal;
        _passend = false;
        Schaal = nieuw;
        WisCache();
        Indelen();
        // Scrolls so that the same document point lands back under p at the new scale. The setter
        // takes positive offsets.
        AutoScrollPosition = new Point((int)(dokX * Schaal - p.X), (int)(dokY * Schaal - p.Y));
        Invalidate();
        ZoomVeranderd?.Invoke();
    }

    /// <summary>Zoompercentage zoals de knop het toont: 100% is de afbeelding met 96 dpi.</summary>
    public int Procent => (int)Math.Round(Schaal / ((4f / 3f) * S) * 100);
    /// <summary>Zet de zoom op een percentage en rekent het terug naar een schaal.</summary>
    public void ZetProcent(int p) => Zoom(p / 100f * 96f / 72f * S);

    /// <summary>Keert terug naar «passend» na een handmatige zoom.</summary>
    public void ZetPassend()
    {
        _passend = true;
        int was = Huidig;
        WisCache();
        Indelen();
        NaarPagina(was);
        Invalidate();
        ZoomVeranderd?.Invoke();
    }

    /// <summary>
    /// Out-of-range indices are ignored. Otherwise the page top is placed D(16) below the client
    /// top, and the horizontal scroll is kept.
    /// </summary>
    public void NaarPagina(int i)
    {
        if (i < 0 || i >= _vakken.Count) return;
        AutoScrollPosition = new Point(-AutoScrollPosition.X, _vakken[i].Y - D(16));
        ZetHuidig(i);
        Invalidate();
    }

    private void ZetHuidig(int i)
    {
        if (i == Huidig) return;
        Huidig = i;
        HuidigVeranderd?.Invoke(i);
    }

    protected override void OnScroll(ScrollEventArgs se)
    {
        base.OnScroll(se);
        BijwerkenHuidig();
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if ((ModifierKeys & Keys.Control) != 0)
        {
            // Ctrl+wheel zooms by a factor of 1.15 per notch around the pointer instead of
            // scrolling.
            Zoom(Schaal * (e.Delta > 0 ? 1.15f : 1 / 1.15f), e.Location);
            return;
        }
        // Any open editor box is applied before scrolling, because the box is a child control
        // placed in client pixels and would not follow the page.
        Klaar();
        base.OnMouseWheel(e);
        BijwerkenHuidig();
        Invalidate();
    }

    /// <summary>
    /// The current page is the first page whose bottom, plus D(8), reaches the line one third of
    /// the way down the viewport.
    /// </summary>
    private void BijwerkenHuidig()
    {
        int bovenkant = -AutoScrollPosition.Y + ClientSize.Height / 3;
        for (int i = 0; i < _vakken.Count; i++)
            if (_vakken[i].Bottom + D(8) >= bovenkant) { ZetHuidig(i); return; }
    }

    /// <summary>
    /// A page rectangle moved to client coordinates at the current scroll position.
    /// </summary>
    private Rectangle Scherm(int i) { var r = _vakken[i]; r.Offset(AutoScrollPosition); return r; }

    /// <summary>
    /// Finds the page under a client point and converts the point to page units. With nabij set, a
    /// point within D(8) above or below a page also counts, even if it lies beside it horizontally.
    /// The result is -1 and an empty point when nothing matches.
    /// </summary>
    private (int Pagina, PointF Punt) OpPagina(Point p, bool nabij = false)
    {
        for (int i = 0; i < _vakken.Count; i++)
        {
            var r = Scherm(i);
            if (r.Contains(p) || (nabij && p.Y >= r.Top - D(8) && p.Y <= r.Bottom + D(8)))
                return (i, new PointF((p.X - r.X) / Schaal, (p.Y - r.Y) / Schaal));
        }
        return (-1, PointF.Empty);
    }

    /// <summary>
    /// Converts a rectangle in page units on page i to client pixels.
    /// </summary>
    private RectangleF SchermVak(int i, RectangleF vak)
    {
        var p = Scherm(i);
        return new RectangleF(p.X + vak.X * Schaal, p.Y + vak.Y * Schaal, vak.Width * Schaal, vak.Height * Schaal);
    }

    /// <summary>
    /// Switching tools applies any open editor first. Every tool except Kiezen also drops the
    /// selected overlay and releases the active form field, and every tool switch clears text and
    /// image selections.
    /// </summary>
    public void Kies(Gereedschap g)
    {
        Klaar();
        Gereedschap = g;
        if (g != Gereedschap.Kiezen) { _gekozen = null; LaatVeldLos(); }
        _zweef = null;
        WisKeuze();
        Cursor = g switch { Gereedschap.Tekst => Cursors.IBeam, Gereedschap.Kiezen => Cursors.Default, _ => Cursors.Cross };
        Invalidate();
        GereedschapVeranderd?.Invoke();
    }

    /// <summary>
    /// Tells the document to let go of the form field that has the focus, so mouse and keys return
    /// to the viewer.
    /// </summary>
    private void LaatVeldLos()
    {
        if (_veldPagina < 0 || _w == null) return;
        _w.Doc.VeldLoslaten();
        _veldPagina = -1;
    }

    /// <summary>Is er een opplakking gekozen?</summary>
    public bool HeeftGekozenOpplak => _gekozen != null;

    /// <summary>Een veld van het pdf-formulier verwerkt de muis en de toetsen.</summary>
    public bool BezigMetVeld => _veldPagina >= 0;

    /// <summary>Bezig met een invoerveld: voor een tekstopplakking of voor een regel van de pagina.</summary>
    public bool BezigMetTekst => _invoer != null || _regelInvoer != null;

    /// <summary>Bestaat er nu een tekstselectie?</summary>
    public bool HeeftSelectie => _selPagina >= 0 && _selTot > _selVan;

    /// <summary>De gekozen pagina en het gekozen stuk tekst.</summary>
    public (int Pagina, int Van, int Tot) Selectie => (_selPagina, _selVan, _selTot);

    /// <summary>Het gekozen beeld met zijn pagina.</summary>
    public (int Pagina, Beeld Beeld)? GekozenBeeld => _beeld == null ? null : (_beeldPagina, _beeld);

    /// <summary>
    /// Returns the selected characters, keeping tabs and line breaks but dropping other control
    /// characters, and trims line breaks from both ends. The end index is capped at the text
    /// length.
    /// </summary>
    public string SelectieTekst()
    {
        if (!HeeftSelectie || _w == null) return "";
        string t = _w.Inhoud(_selPagina).Tekst;
        return new string(t[_selVan..Math.Min(_selTot, t.Length)]
            .Where(c => c is '\t' or '\n' or '\r' || !char.IsControl(c)).ToArray()).Trim('\r', '\n');
    }

    /// <summary>
    /// Returns without raising KeuzeVeranderd when there is nothing to clear.
    /// </summary>
    public void WisKeuze()
    {
        if (_selPagina < 0 && _beeld == null) return;
        _selPagina = _beeldPagina = -1;
        _beeld = null;
        _selecteert = false;
        Invalidate();
        KeuzeVeranderd?.Invoke();
    }

    /// <summary>Kiest een stuk tekst op een pagina.</summary>
    public void KiesTekst(int pagina, int van, int tot)
    {
        _gekozen = null;
        _beeld = null;
        (_selPagina, _selVan, _selTot) = (pagina, Math.Min(van, tot), Math.Max(van, tot));
        Invalidate();
        KeuzeVeranderd?.Invoke();
    }

    public void KiesAlles()
    {
        if (_w != null) KiesTekst(Huidig, 0, _w.Inhoud(Huidig).Tekens.Length);
    }

    /// <summary>
    /// Choosing an image clears both the text selection and the selected overlay, so at most one
    /// kind of selection is active.
    /// </summary>
    public void KiesBeeld(int pagina, Beeld b)
    {
        _gekozen = null;
        (_selPagina, _beeldPagina, _beeld) = (-1, pagina, b);
        Invalidate();
        KeuzeVeranderd?.Invoke();
    }

    /// <summary>Geeft de gevonden stukken door; het gevonden stuk wordt in beeld gehouden.</summary>
    public void Treffers(List<(int Pagina, int Van, int Tot)> lijst, int nu)
    {
        // An nu outside the list stores the hits for highlighting only, without scrolling.
        bool nieuw = nu >= 0 && nu < lijst.Count;
        _treffers = lijst;
        _treffer = nu;
        if (nieuw && _w != null && lijst[nu].Pagina < _vakken.Count)
        {
            var (pagina, van, tot) = lijst[nu];
            var vakken = _w.Inhoud(pagina).Vakken(van, tot);
            if (vakken != null && vakken.Count >= 1)
            {
                var scherm = SchermVak(pagina, vakken[0]);
                // The view scrolls only when the first rectangle of the hit comes within D(20) of
                // the top or bottom edge or leaves the sides. The hit's top then lands at one
                // third of the height and its left edge at the horizontal middle, never below
                // scroll position 0.
                if (scherm.Top < D(20) || scherm.Bottom > ClientSize.Height - D(20) || scherm.Left < 0 || scherm.Right > ClientSize.Width)
                    AutoScrollPosition = new Point(Math.Max(0, (int)(-AutoScrollPosition.X + scherm.Left - ClientSize.Width / 2)),
                        Math.Max(0, (int)(-AutoScrollPosition.Y + scherm.Top - ClientSize.Height / 3)));
                ZetHuidig(pagina);
            }
        }
        Invalidate();
    }

    /// <summary>Maakt de gekozen regel bewerkbaar in een invoerveld op zijn plaats.</summary>
    public void BewerkRegel(int pagina, Regel r)
    {
        Klaar();
        if (_w == null) return;
        WisKeuze();
        _regel = r;
        _regelPagina = pagina;
        _zweef = null;
        var vak = SchermVak(pagina, r.Vak);
        // The editor font is derived from the line's first character, using the font name, flags
        // and weight from PDFium.
        var (naam, stijl) = Lettertype.Scherm(PaginaInhoud.LetterNaam(r.Eerste.Letter), Native.FPDFFont_GetFlags(r.Eerste.Letter), Native.FPDFFont_GetWeight(r.Eerste.Letter));
        var kleur = Native.FPDFPageObj_GetFillColor(r.Eerste.Object, out var rr, out var gg, out var bb, out _) != 0
            ? Color.FromArgb((int)rr, (int)gg, (int)bb) : Color.Black;
        // De kleur van de achtergrond vlak buiten de regel, zodat tekst op papier of in een figuur
        // ter plaatse blijft kloppen.
        var achtergrond = Color.White;
        // The page pixel 2 pixels left of the line, at its vertical middle, is sampled as the box
        // background. The coordinates are clamped into the bitmap. Without a cached bitmap the
        // background stays white.
        if (_cache.TryGetValue(pagina, out var cache))
        {
            var scherm = Scherm(pagina);
            int x = Math.Clamp((int)(vak.X - scherm.X) - 2, 0, cache.Width - 1);
            int y = Math.Clamp((int)(vak.Y - scherm.Y + vak.Height / 2), 0, cache.Height - 1);
            achtergrond = Color.FromArgb(255, cache.GetPixel(x, y));
        }
        // Brightness is measured on a 0–1 scale. If text and background differ by less than 0.25,
        // a contrasting background is picked: dark grey for light text, white otherwise.
        if (Math.Abs(achtergrond.GetBrightness() - kleur.GetBrightness()) < 0.25f)   // bijna dezelfde helderheid: tekst zou onzichtbaar worden
            achtergrond = kleur.GetBrightness() > 0.5f ? Color.FromArgb(40, 40, 40) : Color.White;
        _regelInvoer = new TextBox
        {
            Multiline = true, WordWrap = false, AcceptsReturn = false, BorderStyle = BorderStyle.None,
            Font = new Font(naam, Math.Max(6f, (float)r.Eerste.Hoogte * Schaal), stijl, GraphicsUnit.Pixel),
            ForeColor = kleur, BackColor = achtergrond, Text = r.Tekst,
        };
        var t = _regelInvoer;
        // Resizes the box on every change. The width is the measured text plus one extra "W" and
        // D(8), but never narrower than the original line plus D(8). The height is at least the
        // line height plus 2, centred on the line.
        void Meet()
        {
            int breedte = TextRenderer.MeasureText(t.Text + "W", t.Font, Size.Empty, TextFormatFlags.NoPadding).Width + D(8);
            int hoogte = Math.Max(t.Font.Height, (int)Math.Ceiling(vak.Height)) + 2;
            t.Bounds = new Rectangle((int)vak.X - 1, (int)(vak.Y + (vak.Height - hoogte) / 2), Math.Max((int)vak.Width + D(8), breedte), hoogte);
            Invalidate();
        }
        Meet();
        t.TextChanged += (_, _) => Meet();
        t.KeyDown += (_, e) =>
        {
            // Escape discards the edit and Enter applies it. Both suppress the key, so no newline
            // reaches the single-line box.
            if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; StopRegel(false); Focus(); }
            else if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; StopRegel(true); Focus(); }
        };
        // The check is deferred with BeginInvoke because focus may come back to the box in the
        // same message round. The edit is applied only if this same box is still current and does
        // not have the focus.
        t.LostFocus += (_, _) => { if (IsHandleCreated) BeginInvoke(new Action(() => { if (_regelInvoer == t && !t.Focused) StopRegel(true); })); };
        Controls.Add(t);
        // Geen marges links en rechts (EM_SETMARGINS), zodat de tekst op de plaats van de regel staat.
        SendMessage(t.Handle, 211, 3, 0);
        t.Focus();
        t.SelectionStart = t.Text.Length;
        Invalidate();
        GereedschapVeranderd?.Invoke();
    }

    /// <summary>
    /// The fields are cleared before the box is removed. When removal triggers the deferred
    /// LostFocus check, that check then finds a different box and does nothing.
    /// </summary>
    private void StopRegel(bool toepassen)
    {
        if (_regelInvoer is not { } t || _regel is not { } r) return;
        // Line breaks are flattened to spaces and trailing spaces are dropped, because the result
        // replaces a single line.
        string tekst = t.Text.Replace("\r", "").Replace("\n", " ").TrimEnd();
        _regelInvoer = null;
        _regel = null;
        Controls.Remove(t);
        t.Dispose();
        Invalidate();
        // The document is changed only when the text differs from the original. On failure the
        // message goes to Mislukt and the page is left as it was.
        if (toepassen && _w != null && tekst != r.Tekst)
        {
            int pagina = _regelPagina;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                _w.WijzigTekst(pagina, new[] { (r.Nummer, tekst) });
                Veranderd?.Invoke();
                PaginaVeranderd?.Invoke(pagina);
            }
            catch (Exception e) { Mislukt?.Invoke(e.Message); }
            finally { Cursor.Current = Cursors.Default; }
        }
        GereedschapVeranderd?.Invoke();
    }

    /// <summary>
    /// The Bewerken tool handles a click in a fixed order: a text line opens the line editor;
    /// otherwise a scan page raises ScanAangeklikt; otherwise an image becomes selected; otherwise
    /// the selection is cleared.
    /// </summary>
    private void KlikBewerken(int pagina, PointF punt)
    {
        var inhoud = _w!.Inhoud(pagina);
        if (inhoud.RegelOp(punt) is { } regel) { BewerkRegel(pagina, regel); return; }
        if (inhoud.Scan) { WisKeuze(); ScanAangeklikt?.Invoke(pagina); return; }
        if (inhoud.BeeldOp(punt) is { } beeld) { KiesBeeld(pagina, beeld); return; }
        WisKeuze();
    }

    public void VerwijderGekozen()
    {
        if (_w == null || _gekozen == null || _kPagina < 0) return;
        // Stap is called before the removal, following the order used before every change here.
        _w.Stap();
        _w.Paginas[_kPagina].Opplakken.Remove(_gekozen);
        int pagina = _kPagina;
        _gekozen = null;
        Invalidate();
        Veranderd?.Invoke();
        PaginaVeranderd?.Invoke(pagina);
    }

    /// <summary>De opplakking onder het schermpunt, en of het punt op de greep van de gekozen opplakking ligt.</summary>
    private (int Pagina, Opplak? Opplak, bool OpGreep) Raak(Point p)
    {
        if (_w == null) return (-1, null, false);
        // The grip of the selected overlay is tested first, so a resize can start even where
        // another overlay overlaps it.
        if (_gekozen != null && _kPagina >= 0 && _kPagina < _w.Aantal && Greep(SchermVak(_kPagina, _gekozen.Vak)).Contains(p))
            return (_kPagina, _gekozen, true);
        for (int i = 0; i < _vakken.Count; i++)
        {
            var r = Scherm(i);
            // Only pages within D(10) of the point vertically are searched.
            if (p.Y < r.Top - D(10) || p.Y > r.Bottom + D(10)) continue;
            var lijst = _w.Paginas[i].Opplakken;
            // The list is walked from last to first, so the overlay drawn on top wins. Each hit
            // area is widened by D(3) on every side.
            for (int j = lijst.Count - 1; j >= 0; j--)
                if (RectangleF.Inflate(SchermVak(i, lijst[j].Vak), D(3), D(3)).Contains(p))
                    return (i, lijst[j], false);
        }
        return (-1, null, false);
    }

    /// <summary>
    /// An 11-pixel handle square placed over the bottom-right corner of the rectangle.
    /// </summary>
    private RectangleF Greep(RectangleF r) => new(r.Right - D(5), r.Bottom - D(5), D(11), D(11));

    /// <summary>
    /// Modifier bits as passed to the form calls: Shift 1, Ctrl 2, Alt 4.
    /// </summary>
    private int Mod() => ((ModifierKeys & Keys.Shift) != 0 ? 1 : 0) | ((ModifierKeys & Keys.Control) != 0 ? 2 : 0) | ((ModifierKeys & Keys.Alt) != 0 ? 4 : 0);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        if (_w == null || e.Button != MouseButtons.Left) { base.OnMouseDown(e); return; }
        // A click first applies any open editor. If that was a line editor and the tool is Kiezen,
        // the click does nothing else.
        if (_invoer != null || _regelInvoer != null)
        {
            bool regel = _regelInvoer != null;
            Klaar();
            if (regel && Gereedschap == Gereedschap.Kiezen) return;
        }
        var (pagina, punt) = OpPagina(e.Location);
        var (rPagina, raak, greep) = Raak(e.Location);
        switch (Gereedschap)
        {
            case Gereedschap.Tekst:
                // With the Text tool, clicking an existing text overlay selects it and opens it
                // for editing instead of creating a new one.
                if (raak is TekstOpplak bestaand) { KiesOpplak(rPagina, bestaand); BewerkTekst(rPagina, bestaand); return; }
                if (pagina >= 0)
                {
                    _w.Stap();
                    // The new box starts empty, with its top 0.6 × the text size above the click,
                    // so the click falls within the first line. Meet is then called on it.
                    var nieuw = new TekstOpplak { Grootte = Tekstgrootte, Vak = new RectangleF(punt.X, punt.Y - Tekstgrootte * 0.6f, 0, 0) };
                    nieuw.Meet();
                    _w.Paginas[pagina].Opplakken.Add(nieuw);
                    KiesOpplak(pagina, nieuw);
                    // nieuw is true because Stap was already called above, so BewerkTekst does not
                    // record a second step.
                    BewerkTekst(pagina, nieuw, true);
                    Veranderd?.Invoke();
                    return;
                }
                break;
            case Gereedschap.Vink:
            case Gereedschap.Kruis:
                if (pagina >= 0)
                {
                    _w.Stap();
                    // A mark is square and centred on the click. With the default size of 11 it is
                    // 12.1 units wide, and never less than 8.
                    float maat = Math.Max(8f, Tekstgrootte * 1.1f);
                    var mark = new MarkOpplak
                    {
                        Soort = Gereedschap == Gereedschap.Vink ? Markering.Vink : Markering.Kruis,
                        Vak = new RectangleF(punt.X - maat / 2, punt.Y - maat / 2, maat, maat),
                    };
                    _w.Paginas[pagina].Opplakken.Add(mark);
                    KiesOpplak(pagina, mark);
                    Veranderd?.Invoke();
                    PaginaVeranderd?.Invoke(pagina);
                    return;
                }
                break;
            case Gereedschap.Handtekening:
                if (pagina >= 0 && Sjabloon != null)
                {
                    _w.Stap();
                    var kopie = Sjabloon.Kopie();
                    // The signature copy is 150 page units wide, with its height following the
                    // template's aspect ratio. The Max(1, …) keeps a zero-width template from
                    // dividing by zero.
                    float breedte = 150f;
                    float hoogte = breedte * Sjabloon.Vak.Height / Math.Max(1f, Sjabloon.Vak.Width);
                    kopie.Vak = new RectangleF(punt.X - breedte / 2, punt.Y - hoogte / 2, breedte, hoogte);
                    _w.Paginas[pagina].Opplakken.Add(kopie);
                    KiesOpplak(pagina, kopie);
                    // After placing the signature the tool returns to Kiezen, and the copy is kept
                    // as the selection so it can be dragged right away.
                    Kies(Gereedschap.Kiezen);
                    _gekozen = kopie;
                    Veranderd?.Invoke();
                    PaginaVeranderd?.Invoke(pagina);
                    return;
                }
                break;
        }
        if (raak != null)
        {
            LaatVeldLos();
            WisKeuze();
            KiesOpplak(rPagina, raak);
            // Pressing on the grip starts a resize, and anywhere else on the overlay starts a
            // move. The start box and text size are stored so that each frame is computed from
            // them.
            _sleep = greep ? Sleep.Maat : Sleep.Verplaats;
            _sleepStart = e.Location;
            _vakStart = raak.Vak;
            _grootteStart = raak is TekstOpplak tekst ? tekst.Grootte : 0f;
            _sleepStap = false;
            // A double click on a text overlay opens its editor instead of dragging it.
            if (e.Clicks == 2 && raak is TekstOpplak dubbel)
            {
                _sleep = Sleep.Geen;
                BewerkTekst(rPagina, dubbel);
            }
            return;
        }
        if (_gekozen != null) { _gekozen = null; Invalidate(); }
        if (Gereedschap == Gereedschap.Bewerken)
        {
            if (pagina >= 0) KlikBewerken(pagina, punt);
            else WisKeuze();
            return;
        }
        // Form input: the point is converted to PDF coordinates, and a field active on another
        // page is released first. A move is sent before the press so the form knows where the
        // pointer is. The field page is kept only if the press landed on a field.
        if (pagina >= 0 && _w.Doc.HeeftFormulier)
        {
            var (x, y) = _w.Doc.NaarPdf(pagina, punt.X, punt.Y);
            if (_veldPagina >= 0 && _veldPagina != pagina) LaatVeldLos();
            _w.Doc.MuisBeweegt(pagina, x, y, Mod());
            bool opVeld = _w.Doc.VeldOp(pagina, x, y);
            _w.Doc.MuisNeer(pagina, x, y, Mod());
            _veldPagina = opVeld ? pagina : -1;
            if (!opVeld) _w.Doc.VeldLoslaten();
        }
        if (_veldPagina < 0 && pagina >= 0)
        {
            var inhoud = _w.Inhoud(pagina);
            // Grens gives a character boundary near the point. A negative result clears the
            // selection.
            int grens = inhoud.Grens(punt);
            if (grens < 0) WisKeuze();
            else if (e.Clicks == 2 && inhoud.OpTekst(punt))
            {
                var (van, tot) = inhoud.Woord(grens);
                KiesTekst(pagina, van, tot);
                _selAnker = van;
            }
            else if ((ModifierKeys & Keys.Shift) != 0 && _selPagina == pagina)
            {
                KiesTekst(pagina, _selAnker, grens);
                _selecteert = true;
            }
            else
            {
                // A plain press starts an empty selection at the boundary, which OnMouseMove
                // widens while the button is held.
                WisKeuze();
                _selPagina = pagina;
                _selAnker = _selVan = _selTot = grens;
                _selecteert = true;
            }
        }
        else WisKeuze();
        base.OnMouseDown(e);
    }

    /// <summary>
    /// Marks an overlay and its page as selected, without clearing other selections.
    /// </summary>
    private void KiesOpplak(int pagina, Opplak o)
    {
        _kPagina = pagina;
        _gekozen = o;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_w == null) { base.OnMouseMove(e); return; }
        if (_sleep != Sleep.Geen && _gekozen != null && e.Button == MouseButtons.Left)
        {
            float dx = (e.X - _sleepStart.X) / Schaal, dy = (e.Y - _sleepStart.Y) / Schaal;
            // A drag starts only once the pointer has moved 3 pixels, counting horizontal plus
            // vertical distance. Smaller moves leave the overlay untouched and record no step.
            if (!_sleepStap && Math.Abs(dx * Schaal) + Math.Abs(dy * Schaal) < 3) return;
            if (!_sleepStap)
            {
                // De stap bewaart de toestand van vóór het slepen.
                var nu = _gekozen.Vak;
                // The start box and size are restored just for the Stap call, so the recorded step
                // holds the state from before the drag. The current box is then put back.
                _gekozen.Vak = _vakStart;
                if (_gekozen is TekstOpplak tekst) tekst.Grootte = _grootteStart;
                _w.Stap();
                _gekozen.Vak = nu;
                _sleepStap = true;
            }
            if (_sleep == Sleep.Verplaats)
                _gekozen.Vak = _vakStart with { X = _vakStart.X + dx, Y = _vakStart.Y + dy };
            else
            {
                // The resize factor is the larger of the width and height growth, with a minimum
                // of 0.15. For example, a 100-unit-wide box dragged 50 units right gives 1.5.
                float f = Math.Max(0.15f, Math.Max((_vakStart.Width + dx) / _vakStart.Width, (_vakStart.Height + dy) / _vakStart.Height));
                if (_gekozen is TekstOpplak groot)
                {
                    // Text resizes by font size instead of box size, rounded to half units and
                    // held between 4 and 144. For example, 11 × 1.5 = 16.5. The new size also
                    // becomes the default for new text.
                    groot.Grootte = Math.Clamp((float)Math.Round(_grootteStart * f * 2) / 2, 4f, 144f);
                    groot.Meet();
                    Tekstgrootte = groot.Grootte;
                }
                else
                    _gekozen.Vak = _vakStart with { Width = Math.Max(4f, _vakStart.Width * f), Height = Math.Max(4f, _vakStart.Height * f) };
            }
            Invalidate();
            return;
        }
        if (_selecteert && e.Button == MouseButtons.Left && _selPagina >= 0)
        {
            // While dragging above or below the control, the view scrolls by D(24) per mouse move
            // so the selection can extend past the visible area.
            if (e.Y < 0 || e.Y > ClientSize.Height)
                AutoScrollPosition = new Point(-AutoScrollPosition.X, Math.Max(0, -AutoScrollPosition.Y + (e.Y < 0 ? -D(24) : D(24))));
            var r = Scherm(_selPagina);
            // The pointer is always measured against the page where the selection began, so the
            // selection never spans pages.
            int grens = _w.Inhoud(_selPagina).Grens(new PointF((e.X - r.X) / Schaal, (e.Y - r.Y) / Schaal));
            int van = Math.Min(_selAnker, grens), tot = Math.Max(_selAnker, grens);
            // A repaint happens only when a boundary was found and the range actually changed.
            if (grens >= 0 && (van != _selVan || tot != _selTot))
            {
                (_selVan, _selTot) = (van, tot);
                Invalidate();
            }
            return;
        }
        // With the Bewerken tool the pointer outlines the editable line or image below it and sets
        // a matching cursor. An overlay under the pointer then overrides the cursor with move or
        // resize.
        if (Gereedschap == Gereedschap.Bewerken)
        {
            var (pagina, punt) = OpPagina(e.Location);
            (int Pagina, RectangleF Vak)? zweef = null;
            Cursor = Cursors.Default;
            if (pagina >= 0)
            {
                var inhoud = _w.Inhoud(pagina);
                if (inhoud.RegelOp(punt) is { } regel) { zweef = (pagina, regel.Vak); Cursor = Cursors.IBeam; }
                else if (inhoud.Scan) Cursor = Cursors.Hand;
                else if (inhoud.BeeldOp(punt) is { } beeld) { zweef = (pagina, beeld.Vak); Cursor = Cursors.Hand; }
            }
            // The outline is only repainted when the hovered target changes.
            if (zweef != _zweef) { _zweef = zweef; Invalidate(); }
            var (_, opplak, opGreep) = Raak(e.Location);
            if (opplak != null) Cursor = opGreep ? Cursors.SizeNWSE : Cursors.SizeAll;
            base.OnMouseMove(e);
            return;
        }
        Opplak? onder = null;
        bool opRand = false;
        // Only the Kiezen tool hit-tests overlays for the move and resize cursors.
        if (Gereedschap == Gereedschap.Kiezen) (_, onder, opRand) = Raak(e.Location);
        if (Gereedschap == Gereedschap.Tekst) Cursor = Cursors.IBeam;
        else if (Gereedschap != Gereedschap.Kiezen) Cursor = Cursors.Cross;
        else if (opRand) Cursor = Cursors.SizeNWSE;
        else if (onder != null) Cursor = Cursors.SizeAll;
        else
        {
            var (hier, hierPunt) = OpPagina(e.Location);
            Cursor = hier >= 0 && _w.Inhoud(hier).OpTekst(hierPunt) ? Cursors.IBeam : Cursors.Default;
            // Over a form field, the cursor the form asks for decides between IBeam and Hand.
            // Sending the move also keeps the form's hover state up to date.
            if (hier >= 0 && _w.Doc.HeeftFormulier)
            {
                var (x, y) = _w.Doc.NaarPdf(hier, hierPunt.X, hierPunt.Y);
                _w.Doc.MuisBeweegt(hier, x, y, Mod());
                if (_w.Doc.VeldOp(hier, x, y))
                    Cursor = _w.Doc.GevraagdeCursor is 3 or 4 ? Cursors.IBeam : Cursors.Hand;
            }
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (_w != null && e.Button == MouseButtons.Right)
        {
            Klaar();
            var (pagina, punt) = OpPagina(e.Location);
            // A right-click reports the screen point for the menu, the page and the point in page
            // units. It happens only over a page.
            if (pagina >= 0) Menu?.Invoke(PointToScreen(e.Location), pagina, punt);
        }
        if (_w != null && e.Button == MouseButtons.Left)
        {
            if (_selecteert)
            {
                _selecteert = false;
                // A selection that ended up empty is dropped entirely.
                if (_selTot <= _selVan) _selPagina = -1;
                KeuzeVeranderd?.Invoke();
            }
            if (_sleep != Sleep.Geen)
            {
                // Change events are raised only if the drag actually moved past the threshold and
                // recorded a step.
                _sleep = Sleep.Geen;
                if (_sleepStap)
                {
                    Veranderd?.Invoke();
                    PaginaVeranderd?.Invoke(_kPagina);
                }
            }
            else if (Gereedschap == Gereedschap.Kiezen)
            {
                var (klikPagina, klikPunt) = OpPagina(e.Location);
                if (klikPagina >= 0 && _w.Doc.HeeftFormulier)
                {
                    var (x, y) = _w.Doc.NaarPdf(klikPagina, klikPunt.X, klikPunt.Y);
                    // The document counts as changed only when the form handled the release while
                    // a field was active.
                    if (_w.Doc.MuisOp(klikPagina, x, y, Mod()) && _veldPagina >= 0)
                    {
                        _w.Gewijzigd = true;
                        Veranderd?.Invoke();
                    }
                }
            }
        }
        base.OnMouseUp(e);
    }

    /// <summary>
    /// Tells WinForms which keys reach OnKeyDown instead of moving the focus. With a field active,
    /// editing keys and Tab go through. With an overlay selected, the arrow keys go through.
    /// Otherwise the scrolling keys go through.
    /// </summary>
    protected override bool IsInputKey(Keys k)
    {
        var toets = k & Keys.KeyCode;
        if (_veldPagina >= 0)
            return toets is Keys.Back or Keys.Tab or Keys.Enter or Keys.End or Keys.Home or Keys.Left or Keys.Up or Keys.Right or Keys.Down or Keys.Delete
                || base.IsInputKey(k);
        if (_gekozen != null)
            return toets is Keys.Left or Keys.Up or Keys.Right or Keys.Down || base.IsInputKey(k);
        return toets is Keys.PageUp or Keys.PageDown or Keys.End or Keys.Home or Keys.Up or Keys.Down || base.IsInputKey(k);
    }

    /// <summary>Geeft een toets door aan het actieve veld van het formulier; waar als die verwerkt is.</summary>
    public bool ToetsVoorVeld(Keys data)
    {
        if (_w == null || _veldPagina < 0) return false;
        var toets = data & Keys.KeyCode;
        // The modifier bits match those built by Mod, but are read from the key data instead of
        // the live keyboard state.
        int mods = ((data & Keys.Shift) != 0 ? 1 : 0) | ((data & Keys.Control) != 0 ? 2 : 0) | ((data & Keys.Alt) != 0 ? 4 : 0);
        bool verwerkt = _w.Doc.Toets(_veldPagina, (int)toets, mods);
        // Every key is sent as a press followed straight away by a release.
        _w.Doc.ToetsOp(_veldPagina, (int)toets, mods);
        if (toets == Keys.Escape) LaatVeldLos();
        // Editing and caret keys count as handled even if the form ignored them, so they never
        // fall through to other handling.
        return verwerkt || toets is Keys.Back or Keys.Tab or Keys.End or Keys.Home or Keys.Left or Keys.Right or Keys.Delete;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (_w == null) { base.OnKeyDown(e); return; }
        // While a form field is active, every key goes to the field and nothing else in this
        // method runs.
        if (_veldPagina >= 0)
        {
            if (ToetsVoorVeld(e.KeyData))
            {
                e.Handled = true;
                Veranderd?.Invoke();
            }
            return;
        }
        if (_gekozen != null)
        {
            // Arrow keys nudge the selected overlay by 1 page unit, or 10 with Shift, and each
            // nudge records its own step.
            float stap = e.Shift ? 10 : 1;
            var (dx, dy) = e.KeyCode switch
            {
                Keys.Left => (-stap, 0f),
                Keys.Right => (stap, 0f),
                Keys.Up => (0f, -stap),
                Keys.Down => (0f, stap),
                _ => (0f, 0f),
            };
            if (dx != 0 || dy != 0)
            {
                _w.Stap();
                _gekozen.Vak.Offset(dx, dy);
                Invalidate();
                Veranderd?.Invoke();
                e.Handled = true;
                return;
            }
            if (e.KeyCode is Keys.Delete or Keys.Back) { VerwijderGekozen(); e.Handled = true; return; }
            if (e.KeyCode == Keys.Enter && _gekozen is TekstOpplak t) { BewerkTekst(_kPagina, t); e.Handled = true; return; }
            if (e.KeyCode == Keys.Escape) { _gekozen = null; Invalidate(); e.Handled = true; return; }
        }
        // Escape clears a text or image selection first. A second press then returns to the Kiezen
        // tool.
        if (e.KeyCode == Keys.Escape && (HeeftSelectie || _beeld != null)) { WisKeuze(); e.Handled = true; return; }
        if (e.KeyCode == Keys.Escape && Gereedschap != Gereedschap.Kiezen) { Kies(Gereedschap.Kiezen); e.Handled = true; return; }
        int boven = -AutoScrollPosition.Y;
        // Arrow keys scroll by D(60). Page keys scroll by the visible height minus D(40) of
        // overlap. Ctrl+Home and Ctrl+End jump to the ends. int.MinValue marks keys that do not
        // scroll.
        int doel = e.KeyCode switch
        {
            Keys.Down => boven + D(60),
            Keys.Up => boven - D(60),
            Keys.PageDown => boven + ClientSize.Height - D(40),
            Keys.PageUp => boven - ClientSize.Height + D(40),
            Keys.Home when e.Control => 0,
            Keys.End when e.Control => AutoScrollMinSize.Height,
            _ => int.MinValue,
        };
        if (doel != int.MinValue)
        {
            // Negative targets are clamped to 0. The WinForms setter limits the other end to the
            // scroll range.
            AutoScrollPosition = new Point(-AutoScrollPosition.X, Math.Max(0, doel));
            BijwerkenHuidig();
            Invalidate();
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        // Printable characters go to the active form field and mark the document as changed.
        if (_w != null && _veldPagina >= 0 && !char.IsControl(e.KeyChar))
        {
            _w.Doc.Typ(_veldPagina, e.KeyChar, 0);
            _w.Gewijzigd = true;
            Veranderd?.Invoke();
            e.Handled = true;
        }
        else if (_w != null && _gekozen is TekstOpplak t && _veldPagina < 0 && !char.IsControl(e.KeyChar))
        {
            BewerkTekst(_kPagina, t);
            _invoer!.SelectionStart = _invoer.Text.Length;
            _invoer.SelectedText = e.KeyChar.ToString();
            e.Handled = true;
        }
        base.OnKeyPress(e);
    }

    /// <summary>
    /// Opens a borderless multiline box over a text overlay, with the Arial font at the page scale.
    /// The overlay's own drawing is hidden while the box is open. nieuw skips Stap when the caller
    /// has already recorded one.
    /// </summary>
    private void BewerkTekst(int pagina, TekstOpplak t, bool nieuw = false)
    {
        Klaar();
        _bewerkt = t;
        _bewerktPagina = pagina;
        var vak = SchermVak(pagina, t.Vak);
        _invoer = new TextBox
        {
            Multiline = true, BorderStyle = BorderStyle.None,
            Font = new Font("Arial", Math.Max(1f, t.Grootte * Schaal), GraphicsUnit.Pixel),
            ForeColor = t.Kleur, BackColor = Color.White,
            Text = t.Tekst.Replace("\n", "\r\n"),
            WordWrap = false, AcceptsReturn = true,
            Location = new Point((int)vak.X - 2, (int)vak.Y),
        };
        PasInvoer();
        if (!nieuw) _w?.Stap();
        // Each edit updates the overlay's text and size at once, so the box and the page stay in
        // step.
        _invoer.TextChanged += (_, _) =>
        {
            if (_bewerkt == null || _invoer == null) return;
            _bewerkt.Tekst = _invoer.Text.Replace("\r", "");
            _bewerkt.Meet();
            PasInvoer();
            Invalidate();
        };
        _invoer.KeyDown += (_, e) =>
        {
            // Plain Enter inserts a line break, since AcceptsReturn is set. Escape or Ctrl+Enter
            // ends the edit. Escape keeps what was typed, because Klaar applies the box text.
            if (e.KeyCode == Keys.Escape || (e.KeyCode == Keys.Enter && e.Control))
            {
                e.SuppressKeyPress = true;
                Klaar();
                Focus();
            }
        };
        // The check is deferred like the line editor's. It finishes only if this box is still open
        // and did not get the focus back.
        _invoer.LostFocus += (_, _) => BeginInvoke(new Action(() => { if (_invoer != null && !_invoer.Focused) Klaar(); }));
        Controls.Add(_invoer);
        _invoer.Focus();
        _invoer.SelectionStart = _invoer.Text.Length;
        Invalidate();
    }

    /// <summary>
    /// The box width is the larger of the measured text plus "WW" and the overlay width plus D(24).
    /// Its height is the overlay height plus D(4). The slack keeps the text from scrolling inside
    /// the box while typing.
    /// </summary>
    private void PasInvoer()
    {
        if (_invoer == null || _bewerkt == null) return;
        var vak = SchermVak(_bewerktPagina, _bewerkt.Vak);
        int breedte = TextRenderer.MeasureText(_invoer.Text + "WW", _invoer.Font, Size.Empty, TextFormatFlags.NoPadding).Width;
        _invoer.Size = new Size(Math.Max((int)vak.Width + D(24), breedte), (int)Math.Ceiling(vak.Height) + D(4));
    }

    /// <summary>Rondt een lopende bewerking van een regel of een tekstopplakking af.</summary>
    public void Klaar()
    {
        // Any open line editor is applied first, then the overlay editor. Each editor is closed in
        // the same way whichever one is open.
        StopRegel(true);
        if (_invoer == null) return;
        var invoer = _invoer;
        // The field is cleared before the box is removed, so the deferred LostFocus check finds no
        // box and does not call Klaar again.
        _invoer = null;
        if (_bewerkt != null && _w != null)
        {
            // Carriage returns and trailing line breaks are removed before the text is stored.
            _bewerkt.Tekst = invoer.Text.Replace("\r", "").TrimEnd('\n');
            _bewerkt.Meet();
            // An overlay left empty or blank is removed from its page instead of being kept as an
            // invisible box.
            if (string.IsNullOrWhiteSpace(_bewerkt.Tekst))
            {
                _w.Paginas[_bewerktPagina].Opplakken.Remove(_bewerkt);
                if (_gekozen == _bewerkt) _gekozen = null;
            }
            // The size of the last edited text becomes the default for new text.
            Tekstgrootte = _bewerkt.Grootte;
            Veranderd?.Invoke();
            PaginaVeranderd?.Invoke(_bewerktPagina);
        }
        _bewerkt = null;
        Controls.Remove(invoer);
        invoer.Dispose();
        Invalidate();
    }

    /// <summary>
    /// Applies a size step to whatever is selected. A text overlay changes its font size, held
    /// between 4 and 144. Another overlay grows its width by 2 × stap and keeps its aspect ratio:
    /// for example, 150 × 50 with stap 5 becomes 160 × 53.3. With nothing selected, only the
    /// default text size changes.
    /// </summary>
    public void GrootteAanpassen(float stap)
    {
        if (_w == null) return;
        if (_gekozen is TekstOpplak t)
        {
            _w.Stap();
            t.Grootte = Math.Clamp(t.Grootte + stap, 4f, 144f);
            t.Meet();
            Tekstgrootte = t.Grootte;
            if (_invoer != null)
            {
                // An open editor gets a font at the new size so it matches the overlay.
                _invoer.Font = new Font("Arial", t.Grootte * Schaal, GraphicsUnit.Pixel);
                PasInvoer();
            }
            Invalidate();
            Veranderd?.Invoke();
            return;
        }
        if (_gekozen != null)
        {
            _w.Stap();
            float f = (_gekozen.Vak.Width + stap * 2) / _gekozen.Vak.Width;
            _gekozen.Vak = _gekozen.Vak with { Width = _gekozen.Vak.Width * f, Height = _gekozen.Vak.Height * f };
            Invalidate();
            Veranderd?.Invoke();
            return;
        }
        Tekstgrootte = Math.Clamp(Tekstgrootte + stap, 4f, 144f);
    }

    /// <summary>
    /// Converts a point in page units to client pixels, the reverse of OpPagina, for the Proef
    /// methods that follow.
    /// </summary>
    public Point ProefPunt(int pagina, float vx, float vy)
    {
        var r = Scherm(pagina);
        return new Point((int)Math.Round(r.X + vx * Schaal), (int)Math.Round(r.Y + vy * Schaal));
    }

    /// <summary>
    /// Simulates a click by calling the mouse handlers directly, bypassing Windows messages.
    /// </summary>
    public void ProefKlik(Point p, int klikken = 1)
    {
        OnMouseDown(new MouseEventArgs(MouseButtons.Left, klikken, p.X, p.Y, 0));
        OnMouseUp(new MouseEventArgs(MouseButtons.Left, klikken, p.X, p.Y, 0));
    }

    public void ProefSleep(Point van, Point naar)
    {
        OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, van.X, van.Y, 0));
        // Five evenly spaced moves are sent, so any drag of at least 3 pixels passes the start
        // threshold before the release.
        for (int i = 1; i <= 5; i++)
            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, van.X + (naar.X - van.X) * i / 5, van.Y + (naar.Y - van.Y) * i / 5, 0));
        OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, naar.X, naar.Y, 0));
    }

    public TextBox? ProefInvoer => _invoer ?? _regelInvoer;
    public Opplak? ProefGekozen => _gekozen;
    public void ProefToets(Keys k) => OnKeyDown(new KeyEventArgs(k));
    public void ProefTyp(char c) => OnKeyPress(new KeyPressEventArgs(c));

    /// <summary>Tekent de opplakkingen in pagina-eenheden; <paramref name="verborgen"/> wordt overgeslagen.</summary>
    public static void TekenOpplakken(Graphics g, IEnumerable<Opplak> lijst, Opplak? verborgen = null)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        foreach (var o in lijst)
        {
            if (o == verborgen) continue;
            var v = o.Vak;
            switch (o)
            {
                case TekstOpplak t:
                {
                    using var font = new Font("Arial", t.Grootte, GraphicsUnit.Pixel);
                    using var kwast = new SolidBrush(t.Kleur);
                    string[] regels = t.Tekst.Split('\n');
                    // The font's ascent in pixels is computed so the text baseline can be placed
                    // exactly.
                    float stijg = font.FontFamily.GetCellAscent(FontStyle.Regular) / (float)font.FontFamily.GetEmHeight(FontStyle.Regular) * t.Grootte;
                    for (int i = 0; i < regels.Length; i++)
                    {
                        // Lines are 1.15 × the size apart. DrawString with GenericTypographic
                        // draws from the top of the ascent, so subtracting the ascent puts each
                        // baseline at 0.905 × the size below the line's top.
                        float y = v.Y + i * t.Grootte * TekstOpplak.Regel + t.Grootte * TekstOpplak.Stijging - stijg;
                        g.DrawString(regels[i], font, kwast, v.X, y, StringFormat.GenericTypographic);
                    }
                    break;
                }
                case MarkOpplak m:
                {
                    using var pen = new Pen(m.Kleur, m.Dikte) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                    foreach (var lijn in m.Lijnen())
                    {
                        // Mark and signature strokes are stored in 0–1 coordinates and stretched
                        // to the overlay box.
                        var punten = lijn.Select(q => new PointF(v.X + q.X * v.Width, v.Y + q.Y * v.Height)).ToArray();
                        // A single-point stroke is drawn as a round dot as wide as the pen.
                        if (punten.Length == 1)
                            using (var kwast = new SolidBrush(m.Kleur)) g.FillEllipse(kwast, punten[0].X - m.Dikte / 2, punten[0].Y - m.Dikte / 2, m.Dikte, m.Dikte);
                        else
                            g.DrawLines(pen, punten);
                    }
                    break;
                }
                case HandtekeningOpplak h:
                {
                    // Signature line width scales with the box height, so resizing keeps the
                    // proportions, with a minimum of 0.3 units.
                    using var pen = new Pen(h.Kleur, Math.Max(0.3f, h.Dikte * v.Height)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                    foreach (var lijn in h.Lijnen)
                    {
                        var punten = lijn.Select(q => new PointF(v.X + q.X * v.Width, v.Y + q.Y * v.Height)).ToArray();
                        if (punten.Length > 1) g.DrawLines(pen, punten);
                    }
                    break;
                }
                case AfbeeldingOpplak a:
                    // Images are stretched to fill the box, so their aspect ratio follows the box.
                    g.DrawImage(a.Beeld, v);
                    break;
            }
        }
    }

    /// <summary>
    /// Draws, in screen pixels, the highlights that sit on top of the page images: search hits, the
    /// text selection, the hover outline, the selected image and the frame behind the line editor.
    /// </summary>
    private void TekenKeuze(Graphics g, List<int> zichtbaar)
    {
        void Markeer(int pagina, int van, int tot, Color kleur)
        {
            using var kwast = new SolidBrush(kleur);
            foreach (var vak in _w!.Inhoud(pagina).Vakken(van, tot))
                g.FillRectangle(kwast, SchermVak(pagina, vak));
        }

        g.SmoothingMode = SmoothingMode.None;
        for (int i = 0; i < _treffers.Count; i++)
            if (zichtbaar.Contains(_treffers[i].Pagina))
            {
                var (pagina, van, tot) = _treffers[i];
                // The current hit is drawn in a stronger orange and the other hits in a paler
                // yellow. Only hits on visible pages are drawn.
                Markeer(pagina, van, tot, i == _treffer ? Color.FromArgb(120, 240, 150, 30) : Color.FromArgb(80, 250, 205, 60));
            }
        if (HeeftSelectie && zichtbaar.Contains(_selPagina))
            Markeer(_selPagina, _selVan, _selTot, Color.FromArgb(70, Stijl.Accent));
        if (_zweef is { } zweef && zweef.Pagina < _vakken.Count)
        {
            var scherm = RectangleF.Inflate(SchermVak(zweef.Pagina, zweef.Vak), D(2), D(1));
            using var p = new Pen(Stijl.AccentLicht, 1);
            g.DrawRectangle(p, scherm.X, scherm.Y, scherm.Width, scherm.Height);
        }
        if (_beeld != null && zichtbaar.Contains(_beeldPagina))
        {
            var scherm = SchermVak(_beeldPagina, _beeld.Vak);
            using var p = new Pen(Stijl.Accent, 2 * S);
            g.DrawRectangle(p, scherm.X, scherm.Y, scherm.Width, scherm.Height);
        }
        // The line editor's background colour is painted around the box, inflated by D(2), so the
        // original line in the page image does not show around the edges of the box.
        if (_regelInvoer is { } invoer)
        {
            var kader = Rectangle.Inflate(invoer.Bounds, D(2), D(2));
            using var vul = new SolidBrush(invoer.BackColor);
            g.FillRectangle(vul, kader);
            using var rand = new Pen(Stijl.Accent, 1 * S);
            g.DrawRectangle(rand, kader);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Stijl.Plakbord);
        if (_w == null) return;
        // The layout is rebuilt whenever the page count no longer matches, for example after pages
        // were added or removed.
        if (_vakken.Count != _w.Aantal) Indelen();
        var zichtbaar = new List<int>();
        for (int i = 0; i < _vakken.Count; i++)
        {
            var r = Scherm(i);
            // Pages entirely outside the client area are skipped, so no bitmap is rendered for
            // them.
            if (r.Bottom < 0 || r.Top > ClientSize.Height) continue;
            zichtbaar.Add(i);
            if (!_cache.TryGetValue(i, out var beeld))
            {
                // The page is rendered at the exact pixel size of its rectangle. If rendering
                // fails, a blank bitmap is cached instead so the failure does not repeat on every
                // paint.
                try { beeld = _w.Doc.Teken(i, r.Width, r.Height, true, true); }
                catch { beeld = new Bitmap(Math.Max(1, r.Width), Math.Max(1, r.Height)); }
                _cache[i] = beeld;
            }
            g.DrawImageUnscaled(beeld, r.X, r.Y);
            using (var rand = new Pen(Stijl.Paginarand)) g.DrawRectangle(rand, r.X - 1, r.Y - 1, r.Width + 1, r.Height + 1);
            // Overlays are drawn in page units: the origin moves to the page, the scale is applied
            // and drawing is clipped to the page.
            var stand = g.Save();
            g.TranslateTransform(r.X, r.Y);
            g.ScaleTransform(Schaal, Schaal);
            g.SetClip(new RectangleF(0, 0, r.Width / Schaal, r.Height / Schaal));
            // The overlay being edited is left out, because its editor box already shows the text.
            TekenOpplakken(g, _w.Paginas[i].Opplakken, _invoer != null ? _bewerkt : null);
            g.Restore(stand);
        }
        TekenKeuze(g, zichtbaar);
        // Alleen uit beeld verdwenen pagina's uit het geheugen halen
        foreach (int k in _cache.Keys.Where(k => zichtbaar.Count > 0 && (k < zichtbaar[0] - 3 || k > zichtbaar[^1] + 3)).ToList())
        {
            _cache[k].Dispose();
            _cache.Remove(k);
        }
        // The dashed frame and grip are drawn only for a selected overlay that is still on its
        // page and only while no text editor is open. They are drawn last, so they stay on top.
        if (_gekozen != null && _kPagina >= 0 && _kPagina < _w.Aantal && _w.Paginas[_kPagina].Opplakken.Contains(_gekozen) && _invoer == null)
        {
            var r = RectangleF.Inflate(SchermVak(_kPagina, _gekozen.Vak), D(3), D(3));
            g.SmoothingMode = SmoothingMode.None;
            using (var kader = new Pen(Stijl.Accent, 1) { DashStyle = DashStyle.Dash })
                g.DrawRectangle(kader, r.X, r.Y, r.Width, r.Height);
            var greep = Greep(SchermVak(_kPagina, _gekozen.Vak));
            g.FillRectangle(Brushes.White, greep);
            using var greepRand = new Pen(Stijl.Accent, 1.5f);
            g.DrawRectangle(greepRand, greep.X, greep.Y, greep.Width, greep.Height);
        }
    }
}
