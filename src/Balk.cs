/*
 * Draws a toolbar of self-measured buttons on one painted control and reports clicks by button id.
 * Buttons are added with Voeg and flagged with Zet. Layout runs on resize, or on paint while any
 * box is still empty, and stores each button's box in Vak, which hit-testing and painting read.
 * Hover and press are tracked as two button references.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Pdf;

/// <summary>
/// Per-button state. Vak and LabelTonen are overwritten by every layout pass; Aan gives the
/// highlighted look and Actief decides whether the button reacts.
/// </summary>
public sealed class BalkKnop
{
    public required string Id, Pictogram, Uitleg;
    public string Label = "";
    public bool Aan, Actief = true, NieuweGroep, Rechts, Gespiegeld, LabelTonen = true;
    internal Rectangle Vak;
}

// De knoppenbalk bovenaan. Een knop meet z'n eigen breedte: pictogram
// (en woord, als dat past) met een kleine marge eromheen. Past de rij niet,
// dan valt het woord weg, te beginnen bij de laatste knop.
// De uitleg blijft altijd zichtbaar via de zweeflus.
public sealed class Balk : Getekend
{
    public readonly List<BalkKnop> Knoppen = [];
    public event Action<string>? Geklikt;
    private BalkKnop? _boven, _neer;
    private readonly ToolTip _uitleg = new() { InitialDelay = 500, ShowAlways = true };

    public Balk()
    {
        Height = D(52);
        Dock = DockStyle.Top;
    }

    public BalkKnop Voeg(string id, string pictogram, string label, string uitleg, bool groep = false, bool rechts = false)
    {
        BalkKnop knop = new() { Id = id, Pictogram = pictogram, Label = label, Uitleg = uitleg, NieuweGroep = groep, Rechts = rechts };
        Knoppen.Add(knop);
        return knop;
    }

    /// <summary>
    /// Returns the first button with this id; an unknown id makes First throw
    /// InvalidOperationException.
    /// </summary>
    public BalkKnop this[string id] => Knoppen.First(k => k.Id == id);

    /// <summary>
    /// A null argument leaves that flag as it is. A repaint is requested only when a flag actually
    /// changes, and layout is not redone because neither flag affects width.
    /// </summary>
    public void Zet(string id, bool? aan = null, bool? actief = null)
    {
        BalkKnop k = this[id];
        bool anders = aan is not null && aan != k.Aan || actief is not null && actief != k.Actief;
        if (aan is not null) k.Aan = aan.Value;
        if (actief is not null) k.Actief = actief.Value;
        if (anders) Invalidate();
    }

    /// <summary>
    /// Without a shown label the width is D(36); with one it is D(50) plus the measured text, room
    /// for the pictogram at D(12) and the text from D(38).
    /// </summary>
    private int Breedte(BalkKnop k, bool metLabel)
    {
        if (!metLabel || k.Label == "") return D(36);
        return D(50) + TextRenderer.MeasureText(k.Label, Font, Size.Empty, TextFormatFlags.NoPadding).Width;
    }

    // Deelt de knoppen in: de linkerrij vanaf links, de rechterrij vanaf rechts.
    private void Indelen()
    {
        // Every pass starts with all labels shown, so labels come back when the bar grows again.
        foreach (BalkKnop k in Knoppen)
            k.LabelTonen = true;

        // Each loop step hides one more label, taken last-added first, and re-measures, stopping
        // when the row fits or no labels are left.
        List<BalkKnop> metLabel = [.. Knoppen.Where(k => k.Label != "").Reverse()];
        int poging = 0;
        while (Totaal() > Width && poging < metLabel.Count)
            metLabel[poging++].LabelTonen = false;

        int x = D(8);
        int y = (Height - D(36)) / 2;
        foreach (BalkKnop k in Knoppen.Where(k => !k.Rechts))
        {
            if (k.NieuweGroep) x += D(17);
            int w = Breedte(k, k.LabelTonen);
            k.Vak = new Rectangle(x, y, w, D(36));
            x += w + D(2);
        }

        // The right row is placed from the right edge in reverse, so its last button ends up
        // rightmost; its group gap is taken after the button and so opens to its left.
        int r = Width - D(8);
        foreach (BalkKnop k in Knoppen.Where(k => k.Rechts).Reverse())
        {
            int w = Breedte(k, k.LabelTonen);
            r -= w;
            k.Vak = new Rectangle(r, y, w, D(36));
            r -= D(2);
            if (k.NieuweGroep) r -= D(17);
        }
    }

    /// <summary>
    /// Needed width: D(8) at both ends, every button with its D(2) spacing and group gap, plus
    /// D(24) slack; both rows are summed as one line.
    /// </summary>
    private int Totaal() => D(16) + Knoppen.Sum(k => Breedte(k, k.LabelTonen) + D(2) + (k.NieuweGroep ? D(17) : 0)) + D(24);

    protected override void OnResize(EventArgs e)
    {
        Indelen();
        Invalidate();
        base.OnResize(e);
    }

    private BalkKnop? Bij(Point p) => Knoppen.FirstOrDefault(k => k.Vak.Contains(p));

    protected override void OnMouseMove(MouseEventArgs e)
    {
        BalkKnop? boven = Bij(e.Location);
        if (!ReferenceEquals(boven, _boven))
        {
            _boven = boven;
            Invalidate();
            _uitleg.SetToolTip(this, boven?.Uitleg);
        }
        Cursor = boven is { Actief: true } ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _boven = _neer = null;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        _neer = Bij(e.Location);
        Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        BalkKnop? klik = Bij(e.Location);
        // A click needs release over the same active button that was pressed, with the left
        // button; _neer is cleared and a repaint requested before Geklikt fires.
        bool geraakt = klik is not null && ReferenceEquals(klik, _neer) && klik.Actief && e.Button == MouseButtons.Left;
        _neer = null;
        Invalidate();
        if (geraakt) Geklikt?.Invoke(klik!.Id);
        base.OnMouseUp(e);
    }

    // Waar de knop op het scherm staat.
    public Rectangle VakVan(string id) => RectangleToScreen(this[id].Vak);

    protected override void OnPaint(PaintEventArgs e)
    {
        // Buttons added after the last resize still have an empty Vak, so layout runs here before
        // anything is drawn.
        if (Knoppen.Any(k => k.Vak.IsEmpty)) Indelen();
        Graphics g = e.Graphics;
        g.Clear(Stijl.Achter);
        Stijl.Hoogkwaliteit(g);
        using (Pen p = new(Stijl.Rand)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);

        foreach (BalkKnop k in Knoppen)
        {
            if (k.NieuweGroep)
            {
                int x = k.Vak.X - D(10);   // het lijntje dat groepen scheidt
                using Pen lijn = new(Stijl.Rand);
                g.DrawLine(lijn, x, k.Vak.Y + D(8), x, k.Vak.Bottom - D(8));
            }
            // Shifted half a pixel and one pixel smaller so the shape stays inside Vak.
            RectangleF vak = new(k.Vak.X + .5f, k.Vak.Y + .5f, k.Vak.Width - 1, k.Vak.Height - 1);
            // Aan wins over hover and press; the pressed look shows only while the pointer is
            // still over the pressed button.
            if (k.Aan)
                Stijl.Vlak(g, vak, 6 * S, Stijl.AccentVlak, Stijl.AccentVlak);
            else if (k.Actief && ReferenceEquals(k, _neer) && ReferenceEquals(k, _boven))
                Stijl.Vlak(g, vak, 6 * S, Stijl.Neer, Stijl.Neer);
            else if (k.Actief && ReferenceEquals(k, _boven))
                Stijl.Vlak(g, vak, 6 * S, Stijl.Hover, Stijl.Hover);

            Color kleur = !k.Actief ? Stijl.Zwak : k.Aan ? Stijl.AccentDonker : Stijl.Tekst;
            // Gespiegeld only affects the icon-only look.
            if (k.LabelTonen && k.Label != "")
            {
                Stijl.Glyph(g, k.Pictogram, 16 * S, k.Actief && !k.Aan ? Stijl.Sub : kleur, new RectangleF(k.Vak.X + D(12), k.Vak.Y, D(18), k.Vak.Height));
                TextRenderer.DrawText(g, k.Label, Font, new Rectangle(k.Vak.X + D(38), k.Vak.Y, k.Vak.Width - D(38), k.Vak.Height), kleur, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            }
            else if (k.Gespiegeld)
                Stijl.GlyphGespiegeld(g, k.Pictogram, 16 * S, k.Actief && !k.Aan ? Stijl.Sub : kleur, k.Vak);
            else
                Stijl.Glyph(g, k.Pictogram, 16 * S, k.Actief && !k.Aan ? Stijl.Sub : kleur, k.Vak);
        }
    }
}
