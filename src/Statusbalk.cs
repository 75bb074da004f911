/*
 * The main window's smaller parts. Statusbalk shows the page, a hint, the zoom with its buttons
 * and, once a check found one, the update button. Leeg fills the window while nothing is open
 * and offers opening a PDF or making one from images. Strook is the notice strip under the
 * toolbar; Toon fills it with a text and buttons, and each button raises Geklikt with its command.
 */
namespace Pdf;

/// <summary>De balk onderaan: pagina, hint, zoom en een eventuele update.</summary>
public sealed class Statusbalk : Getekend
{
    public event Action<int>? Zoom;
    public event Action? Bijwerken;

    public string Pagina = "", Hint = "", ZoomTekst = "";
    /// <summary>De versie van een gevonden update, "bezig" tijdens het bijwerken, anders null.</summary>
    public new string? Update;

    private readonly Knop _min = new("", false) { Pictogram = "\uE71F", AccessibleName = "Uitzoomen" };
    private readonly Knop _plus = new("", false) { Pictogram = "\uE8A3", AccessibleName = "Inzoomen" };
    private readonly Knop _passend = new("", false) { Pictogram = "\uE9A6", AccessibleName = "Passend" };
    private readonly Knop _update = new("Bijwerken", true) { Pictogram = "\uE777", Visible = false };

    public Statusbalk()
    {
        Height = D(32);
        BackColor = Stijl.Paneel;
        foreach (var k in new[] { _min, _plus, _passend, _update }) Controls.Add(k);
        _min.Click += (_, _) => Zoom?.Invoke(-1);
        _plus.Click += (_, _) => Zoom?.Invoke(1);
        _passend.Click += (_, _) => Zoom?.Invoke(0);
        _update.Click += (_, _) => Bijwerken?.Invoke();
    }

    protected override void OnInvalidated(InvalidateEventArgs e)
    {
        // Invalidate follows every change of the fields, so the buttons are brought up to date here.
        _update.Visible = Update != null;
        _update.Enabled = Update != "bezig";
        string tekst = Update == "bezig" ? "Bezig met bijwerken" : $"Versie {Update} installeren";
        if (_update.Text != tekst) { _update.Text = tekst; _update.Pas(); PerformLayout(); }
        foreach (var k in new[] { _min, _plus, _passend }) k.Enabled = ZoomTekst != "";
        base.OnInvalidated(e);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int s = D(28), y = (Height - s) / 2;
        _passend.Bounds = new Rectangle(Width - D(8) - s, y, s, s);
        _plus.Bounds = new Rectangle(_passend.Left - s, y, s, s);
        _min.Bounds = new Rectangle(_plus.Left - D(120) - s, y, s, s);
        _update.Bounds = new Rectangle(_min.Left - D(16) - _update.Width, y, _update.Width, s);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        using (var p = new Pen(Stijl.Rand)) g.DrawLine(p, 0, 0, Width, 0);
        var f = TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
        TextRenderer.DrawText(g, Pagina, Font, new Rectangle(D(16), 0, D(140), Height), Stijl.Tekst, f);
        int eind = (_update.Visible ? _update.Left : _min.Left) - D(16);
        TextRenderer.DrawText(g, Hint, Font, new Rectangle(D(172), 0, Math.Max(0, eind - D(172)), Height), Stijl.Sub, f);
        TextRenderer.DrawText(g, ZoomTekst, Font, new Rectangle(_min.Right, 0, _plus.Left - _min.Right, Height), Stijl.Tekst,
            f | TextFormatFlags.HorizontalCenter);
    }
}

/// <summary>Wat het venster toont zolang er geen document open is.</summary>
public sealed class Leeg : Getekend
{
    public event Action? Openen;
    public event Action? Afbeeldingen;

    private readonly Knop _open = new("PDF openen", true) { Pictogram = "\uE8E5" };
    private readonly Knop _beelden = new("PDF van afbeeldingen", false) { Pictogram = "\uEB9F" };

    public Leeg()
    {
        Controls.Add(_open);
        Controls.Add(_beelden);
        _open.Pas();
        _beelden.Pas();
        _open.Click += (_, _) => Openen?.Invoke();
        _beelden.Click += (_, _) => Afbeeldingen?.Invoke();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int y = Height / 2 + D(8), x = (Width - _open.Width - D(12) - _beelden.Width) / 2;
        _open.Location = new Point(x, y);
        _beelden.Location = new Point(_open.Right + D(12), y);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var f = TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom | TextFormatFlags.NoPadding;
        var titel = Stijl.Titel(16);
        TextRenderer.DrawText(g, "Geen document geopend", titel, new Rectangle(0, 0, Width, Height / 2 - D(28)), Stijl.Tekst, f);
        TextRenderer.DrawText(g, "Open een PDF, sleep er een hierheen, of maak er een van afbeeldingen.", Font,
            new Rectangle(0, 0, Width, Height / 2 - D(8)), Stijl.Sub, f);
    }
}

/// <summary>De strook onder de knoppenbalk, met een melding en knoppen.</summary>
public sealed class Strook : Getekend
{
    public event Action<string>? Geklikt;

    /// <summary>Welke melding er staat, of null als de strook weg is.</summary>
    public string? Sleutel { get; private set; }
    private string _tekst = "";

    public Strook()
    {
        Height = D(44);
        BackColor = Stijl.AccentVlak;
        Visible = false;
    }

    public void Toon(string sleutel, string tekst, params (string Opdracht, string Tekst, string Pictogram)[] knoppen)
    {
        if (sleutel == Sleutel && tekst == _tekst) return;
        Weg();
        Sleutel = sleutel;
        _tekst = tekst;
        foreach (var (opdracht, t, pictogram) in knoppen)
        {
            var k = new Knop(t, false) { Pictogram = pictogram, AccessibleName = t == "" ? "Sluiten" : t };
            k.Pas();
            k.Click += (_, _) => Geklikt?.Invoke(opdracht);
            Controls.Add(k);
        }
        Visible = true;
        PerformLayout();
        Invalidate();
    }

    public void Weg()
    {
        Sleutel = null;
        _tekst = "";
        while (Controls.Count > 0) Controls[0].Dispose();
        Visible = false;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The buttons stand right of the text, a button without text (close) at the far right.
        int x = D(32) + TextRenderer.MeasureText(_tekst, Font, Size.Empty, TextFormatFlags.NoPadding).Width + D(16);
        foreach (Control k in Controls)
        {
            int y = (Height - k.Height) / 2;
            if (k.Text == "") k.Location = new Point(Width - D(8) - k.Width, y);
            else { k.Location = new Point(x, y); x = k.Right + D(8); }
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        Stijl.Glyph(g, "\uE946", 14 * S, Stijl.Accent, new RectangleF(D(8), 0, D(16), Height));
        TextRenderer.DrawText(g, _tekst, Font, new Rectangle(D(32), 0, Width, Height), Stijl.Tekst,
            TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
