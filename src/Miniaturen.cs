/*
 * Lays out one box per page from the Aantal and Maat callbacks, paints the visible boxes with a
 * scroll offset, and fills in thumbnails lazily: each timer tick asks Teken for at most one
 * missing bitmap near the view. Mouse and keyboard handlers change Gekozen and Huidig and raise
 * events. A drag carries the selected indices under a private format, and OnDragOver keeps an
 * insertion index that OnDragDrop hands to Verplaatsen or Neergezet. _vakken, in unscrolled
 * content coordinates, is the shared index for layout, hit testing and the bitmap cache, so Maat
 * must be assigned before any layout with pages.
 */
using System.Drawing.Drawing2D;

namespace Pdf;

/// Scrollbare kolom van paginaminiaturen met kiezen, slepen en neerzetten
public sealed class Miniaturen : ScrollableControl
{
    /// <summary>
    /// Selected page indices in ascending order, so the drag payload lists them ascending too.
    /// </summary>
    public readonly SortedSet<int> Gekozen = [];
    /// <summary>
    /// Current page, or -1 when there is none.
    /// </summary>
    public int Huidig { get; private set; } = -1;

    /// <summary>
    /// When null, the page count is treated as zero everywhere.
    /// </summary>
    public Func<int>? Aantal;
    public Func<int, SizeF> Maat = null!;
    /// <summary>
    /// Receives the page index plus the box width and height in device pixels; a returned bitmap is
    /// then owned and disposed by this control.
    /// </summary>
    public Func<int, int, int, Bitmap?>? Teken;

    /// <summary>
    /// Raised with the clicked or keyed page after the selection changes; right clicks and Ctrl+A
    /// do not raise it.
    /// </summary>
    public event Action<int>? PaginaGekozen;
    /// <summary>
    /// Gets the dragged indices and an insertion index from 0 to the page count, where the count
    /// means after the last page.
    /// </summary>
    public event Action<List<int>, int>? Verplaatsen;
    public event Action<string[], int>? Neergezet;
    public event Action? Verwijderen;
    public event Action<Point>? Menu;

    /// <summary>
    /// Thumbnail cache keyed by page index; entries are disposed whenever they are dropped.
    /// </summary>
    private readonly Dictionary<int, Bitmap> _plaatjes = [];
    /// <summary>
    /// One box per page in content coordinates; add AutoScrollPosition.Y to get client coordinates.
    /// </summary>
    private readonly List<Rectangle> _vakken = [];
    /// <summary>
    /// Each tick renders at most one thumbnail, so the UI stays responsive while many pages are
    /// drawn.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tekenaar = new() { Interval = 15 };
    private Point _neerOp;
    private int _neerIndex = -1;
    /// <summary>
    /// Blocks a second drag from starting while the drag loop is running.
    /// </summary>
    private bool _slepen;
    private int _invoeg = -1;                        // invoegstreep bij slepen
    /// <summary>
    /// Scale factor for pen widths and radii, e.g. 144 DPI gives 1.5.
    /// </summary>
    private float S => this.DeviceDpi / 96f;
    /// <summary>
    /// Converts logical pixels to device pixels, e.g. D(8) is 12 at 150 %.
    /// </summary>
    private int D(int v) => this.LogicalToDeviceUnits(v);

    public Miniaturen()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        BackColor = Stijl.Paneel;
        Font = Stijl.Letter(9);
        AutoScroll = true;
        AllowDrop = true;
        TabStop = true;
        _tekenaar.Tick += (_, _) => { TekenVolgende(); };
    }

    /// Leegt de plaatjes en deelt de vakken opnieuw in,
    /// met `kies` worden de gekozen paginas vervangen
    public void Wis(IEnumerable<int>? kies = null)
    {
        // The cache owns its bitmaps, so they are disposed before the entries are dropped.
        foreach (Bitmap b in _plaatjes.Values) b.Dispose();
        _plaatjes.Clear();
        int n = Aantal?.Invoke() ?? 0;
        // Indices past the new count are dropped, e.g. going from 10 to 8 pages removes 8 and 9.
        Gekozen.RemoveWhere(i => i >= n);
        if (kies is not null)
        {
            Gekozen.Clear();
            foreach (int i in kies) if (i < n) Gekozen.Add(i);
        }
        // With zero pages this gives -1, meaning no current page.
        if (Huidig >= n) Huidig = n - 1;
        Indelen();
        Invalidate();
    }

    /// Laat pagina `i` opnieuw tekenen, waarna alleen dat plaatje vervangen wordt
    public void Ververs(int i)
    {
        // The repaint finds the slot empty, draws a placeholder and starts the timer, which
        // renders the page again.
        if (_plaatjes.Remove(i, out Bitmap? b)) b.Dispose();
        Invalidate();
    }

    /// Maak van `i` de actieve pagina zonder de hele lijst te hertekenen
    public void ZetHuidig(int i, bool ookKiezen = false)
    {
        if (ookKiezen) { Gekozen.Clear(); Gekozen.Add(i); }
        // When ookKiezen is set, the selection has changed, so the control repaints even if the
        // page is already current.
        if (i == Huidig && !ookKiezen) return;
        Huidig = i;
        if (i >= 0 && i < _vakken.Count) InBeeld(i);
        Invalidate();
    }

    private void InBeeld(int i)
    {
        Rectangle v = _vakken[i];
        // AutoScrollPosition.Y is the negative scroll offset, so boven is the top of the visible
        // content. The 8 px above and 28 px below keep the page label (Bottom+6, 18 high) in view.
        int boven = -AutoScrollPosition.Y;
        if (v.Top - D(8) < boven) AutoScrollPosition = new Point(0, v.Top - D(8));
        else if (v.Bottom + D(28) > boven + ClientSize.Height)
            AutoScrollPosition = new Point(0, v.Bottom + D(28) - ClientSize.Height);
    }

    private void Indelen()
    {
        _vakken.Clear();
        int n = Aantal?.Invoke() ?? 0;
        // Leaves a 24 px margin on each side; below 20 px no boxes are made, so painting and hit
        // tests see no pages.
        int breed = ClientSize.Width - D(48);
        if (breed < 20) return;
        int y = D(16);
        for (int i = 0; i < n; i++)
        {
            SizeF maat = Maat(i);
            int b = breed;
            // Height follows the aspect ratio; a tall page is capped at 1.5 times the width and
            // narrowed to match. For example, at width 200 a 100×400 page gives h 800, which is
            // capped to 300 with b 75.
            int h = (int)(breed * maat.Height / Math.Max(1, maat.Width));
            int max = (int)(breed * 1.5);
            if (h > max) { b = (int)(b * (double)max / h); h = max; }
            _vakken.Add(new Rectangle((ClientSize.Width - b) / 2, y, b, h));
            // The 32 px gap below each box holds the page number label.
            y += h + D(32);
        }
        AutoScrollMinSize = new Size(0, y);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer and the cached bitmaps belong to this control and go with it.
        if (disposing)
        {
            _tekenaar.Dispose();
            foreach (Bitmap b in _plaatjes.Values) b.Dispose();
            _plaatjes.Clear();
        }
        base.Dispose(disposing);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Cached bitmaps are only discarded when the box width changes by more than 2 px.
        int oud = _vakken.Count > 0 ? _vakken[0].Width : 0;
        Indelen();
        if (_vakken.Count > 0 && Math.Abs(_vakken[0].Width - oud) > 2)
        {
            foreach (Bitmap b in _plaatjes.Values) b.Dispose();
            _plaatjes.Clear();
        }
        Invalidate();
    }

    private int Bij(Point p)
    {
        // Converts from client to content coordinates.
        Point t = new(p.X, p.Y - AutoScrollPosition.Y);
        for (int i = 0; i < _vakken.Count; i++)
        {
            // A click 10 px around the box, or anywhere in the row band from 10 above to 24 below
            // it, hits that page, which includes its label.
            if (Rectangle.Inflate(_vakken[i], D(10), D(10)).Contains(t)) return i;
            if (t.Y >= _vakken[i].Top - D(10) && t.Y < _vakken[i].Bottom + D(24)) return i;
        }
        return -1;
    }

    /// Waar een sleep neerkomt: het eerste vak waarvan het midden onder het punt ligt
    private int Plek(Point p)
    {
        // The pointer in the lower half of page 2 gives 3, and below all midpoints gives the
        // count, meaning append.
        int t = p.Y - AutoScrollPosition.Y;
        for (int i = 0; i < _vakken.Count; i++)
            if (t < _vakken[i].Top + _vakken[i].Height / 2) return i;
        return _vakken.Count;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Takes focus so arrow keys and Delete reach OnKeyDown.
        Focus();
        int i = Bij(e.Location);
        _neerOp = e.Location;
        _neerIndex = i;
        // A click on empty space leaves the selection untouched.
        if (i < 0) { base.OnMouseDown(e); return; }
        if (e.Button == MouseButtons.Right)
        {
            // Right-clicking a selected page keeps the whole group, so the menu acts on all of
            // them.
            if (!Gekozen.Contains(i)) { Gekozen.Clear(); Gekozen.Add(i); }
            Huidig = i;
            Invalidate();
            Menu?.Invoke(PointToScreen(e.Location));
            return;
        }
        if (ModifierKeys.HasFlag(Keys.Control))
        {
            if (!Gekozen.Remove(i)) Gekozen.Add(i);
        }
        else if (ModifierKeys.HasFlag(Keys.Shift) && Huidig >= 0)
        {
            Gekozen.Clear();
            // Selects the inclusive range, e.g. Huidig 2 and a click on 5 gives {2,3,4,5}; Huidig
            // then moves to 5, which becomes the next anchor.
            for (int k = Math.Min(Huidig, i); k <= Math.Max(Huidig, i); k++) Gekozen.Add(k);
        }
        else if (!Gekozen.Contains(i))
        {
            Gekozen.Clear();
            Gekozen.Add(i);
        }
        Huidig = i;
        Invalidate();
        PaginaGekozen?.Invoke(i);
        base.OnMouseDown(e);
    }

    /// Begint na een kleine beweging een sleep van de gekozen paginas
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && _neerIndex >= 0 && !_slepen
            && (Math.Abs(e.X - _neerOp.X) > D(6) || Math.Abs(e.Y - _neerOp.Y) > D(6)))
        {
            _slepen = true;
            // DoDragDrop blocks until the drop ends, so the resets below run afterwards.
            DoDragDrop(new DataObject("pdf-paginas", Gekozen.ToList()), DragDropEffects.Move);
            _slepen = false;
            _invoeg = -1;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    /// Bij loslaten zonder Ctrl of Shift blijft alleen de aangeklikte pagina gekozen
    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Collapses the group kept by a plain click on an already selected page.
        if (e.Button == MouseButtons.Left && _neerIndex >= 0
            && !ModifierKeys.HasFlag(Keys.Control) && !ModifierKeys.HasFlag(Keys.Shift)
            && Gekozen.Count > 1)
        {
            Gekozen.Clear();
            Gekozen.Add(_neerIndex);
            Invalidate();
        }
        _neerIndex = -1;
        base.OnMouseUp(e);
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        bool intern = e.Data?.GetDataPresent("pdf-paginas") ?? false;
        bool vanBuiten = e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false;
        // Pages from this control are moved, and files from outside are copied.
        e.Effect = intern ? DragDropEffects.Move : vanBuiten ? DragDropEffects.Copy : DragDropEffects.None;
        Point p = PointToClient(new Point(e.X, e.Y));
        int invoeg = e.Effect == DragDropEffects.None ? -1 : Plek(p);
        // Near the top or bottom 30 px, each drag-over event scrolls by 20 px.
        if (p.Y < D(30)) AutoScrollPosition = new Point(0, -AutoScrollPosition.Y - D(20));
        else if (p.Y > ClientSize.Height - D(30)) AutoScrollPosition = new Point(0, -AutoScrollPosition.Y + D(20));
        // Repaints only when the insertion line moves.
        if (invoeg != _invoeg) { _invoeg = invoeg; Invalidate(); }
        base.OnDragOver(e);
    }

    /// <summary>
    /// Runs the same logic so the effect and the line appear as soon as the drag enters.
    /// </summary>
    protected override void OnDragEnter(DragEventArgs e) { OnDragOver(e); base.OnDragEnter(e); }

    protected override void OnDragLeave(EventArgs e)
    {
        _invoeg = -1;
        Invalidate();
        base.OnDragLeave(e);
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        // Read before the reset; -1 means the last drag-over did not accept the data.
        int invoeg = _invoeg;
        _invoeg = -1;
        Invalidate();
        if (invoeg < 0) return;
        if (e.Data?.GetData("pdf-paginas") is List<int> vast) Verplaatsen?.Invoke(vast, invoeg);
        else if (e.Data?.GetData(DataFormats.FileDrop) is string[] bestanden) Neergezet?.Invoke(bestanden, invoeg);
        base.OnDragDrop(e);
    }

    /// <summary>
    /// Without this, these keys would go to form navigation instead of OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys k) =>
        (k & Keys.KeyCode) is Keys.Up or Keys.Down or Keys.Home or Keys.End || base.IsInputKey(k);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        int n = Aantal?.Invoke() ?? 0;
        // Other keys give -2. With Huidig at -1, both Up and Down give 0. With n at 0, Down and
        // End give -1, which the n > 0 test also rules out.
        int nieuw = e.KeyCode switch
        {
            Keys.Up => Math.Max(0, Huidig - 1),
            Keys.Down => Math.Min(n - 1, Huidig + 1),
            Keys.Home => 0,
            Keys.End => n - 1,
            _ => -2
        };
        if (nieuw >= 0 && n > 0)
        {
            // Shift adds just the new page and does not fill a range.
            if (e.Shift) Gekozen.Add(nieuw); else { Gekozen.Clear(); Gekozen.Add(nieuw); }
            ZetHuidig(nieuw);
            PaginaGekozen?.Invoke(nieuw);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Delete) { Verwijderen?.Invoke(); e.Handled = true; }
        else if (e.KeyCode == Keys.A && e.Control)
        {
            Gekozen.Clear();
            for (int i = 0; i < n; i++) Gekozen.Add(i);
            Invalidate();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Apps && Huidig >= 0)
            Menu?.Invoke(PointToScreen(new Point(_vakken[Huidig].Right, _vakken[Huidig].Top + AutoScrollPosition.Y)));
        base.OnKeyDown(e);
    }

    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    /// Tekent de ontbrekende plaatjes direct achter elkaar, zonder de timer
    public void TekenAlles()
    {
        // Renders at most 40 pages and stops early when a round adds none. The timer is stopped
        // because each call restarts it.
        for (int ronde = 0; ronde < 40; ronde++)
        {
            _tekenaar.Stop();
            int voor = _plaatjes.Count;
            TekenVolgende();
            if (_plaatjes.Count == voor) break;
        }
        _tekenaar.Stop();
    }

    private void TekenVolgende()
    {
        _tekenaar.Stop();
        int boven = -AutoScrollPosition.Y;
        int onder = boven + ClientSize.Height;
        for (int i = 0; i < _vakken.Count; i++)
        {
            Rectangle v = _vakken[i];
            // Only boxes within one screen height above or below the view are rendered.
            if (v.Bottom < boven - ClientSize.Height || v.Top > onder + ClientSize.Height) continue;
            if (_plaatjes.ContainsKey(i)) continue;
            Bitmap? b = Teken?.Invoke(i, v.Width, v.Height);
            if (b is not null) _plaatjes[i] = b;
            Invalidate();
            _tekenaar.Start();
            return;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Stijl.Paneel);
        Stijl.Hoogkwaliteit(g);
        // Lays out lazily if pages exist but no boxes do yet.
        if (_vakken.Count == 0 && (Aantal?.Invoke() ?? 0) > 0) Indelen();
        g.TranslateTransform(0, AutoScrollPosition.Y);
        int boven = -AutoScrollPosition.Y;
        int onder = boven + ClientSize.Height;
        bool vraagNaTekenen = false;
        for (int i = 0; i < _vakken.Count; i++)
        {
            Rectangle v = _vakken[i];
            // Skips boxes whose box or label lies outside the view.
            if (v.Bottom + D(28) < boven || v.Top - D(10) > onder) continue;
            bool nu = Gekozen.Contains(i);
            if (nu)
                Stijl.Vlak(g, new RectangleF(v.X - D(6) + .5f, v.Y - D(6) + .5f, v.Width + D(12) - 1, v.Height + D(12) - 1),
                    6f * S, Stijl.AccentVlak, Stijl.AccentVlak);
            if (_plaatjes.TryGetValue(i, out Bitmap? b)) g.DrawImage(b, v);
            else { g.FillRectangle(Brushes.White, v); vraagNaTekenen = true; }
            using Pen p = new(nu ? Stijl.Accent : Stijl.Paginarand, nu ? 2 * S : 1);
            // A selected page gets its border drawn 1 px further out, around the thicker pen.
            g.DrawRectangle(p, v.X - (nu ? 1 : 0), v.Y - (nu ? 1 : 0), v.Width + (nu ? 1 : 0), v.Height + (nu ? 1 : 0));
            Rectangle etiket = new(v.X, v.Bottom + D(6), v.Width, D(18));
            TextRenderer.DrawText(g, (i + 1).ToString(), i == Huidig ? Stijl.Letter(9, true) : Font,
                etiket, i == Huidig ? Stijl.Tekst : Stijl.Sub,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        if (_invoeg >= 0 && _vakken.Count > 0)
        {
            // The line sits 16 px above the target box, in the middle of the 32 px gap, or 26 px
            // below the last box, past its label.
            int y = _invoeg >= _vakken.Count ? _vakken[^1].Bottom + D(26) : _vakken[_invoeg].Top - D(16);
            using Pen p = new(Stijl.Accent, 3 * S);
            g.DrawLine(p, D(16), y, ClientSize.Width - D(16), y);
        }
        g.ResetTransform();
        // The timer only starts when a placeholder was drawn, so it stops once every nearby page
        // is cached.
        if (vraagNaTekenen && !_tekenaar.Enabled) _tekenaar.Start();
    }
}
