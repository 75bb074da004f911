/*
 * The owner-drawn controls that the windows are built from. Getekend paints itself double
 * buffered and scales logical sizes with D and S. Knop, Keuze, Vinkje and Veld draw in the app's
 * style and take focus, Enter and Space like their Windows counterparts; Tekstje is a plain label
 * in the app's letter that wraps at its MaximumSize.
 */
namespace Pdf;

/// <summary>Basis van de zelf getekende onderdelen.</summary>
public class Getekend : Control
{
    public Getekend()
    {
        // These flags make the control paint only in OnPaint, into an off-screen buffer, and
        // redraw on every resize. They also allow a transparent BackColor. Each subclass's OnPaint
        // clears and redraws the whole surface, so it depends on this.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
            ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        // These are the base font and colours for every subclass; the constructors below and
        // callers may still change them.
        Font = Stijl.Letter(9.75f);
        BackColor = Stijl.Achter;
        ForeColor = Stijl.Tekst;
    }

    /// <summary>Schaal voor pennen en straal, 1,5 bij 144 dpi.</summary>
    protected float S => this.DeviceDpi / 96f;
    /// <summary>Logische pixels naar pixels op dit scherm.</summary>
    protected int D(int v) => this.LogicalToDeviceUnits(v);
}

/// <summary>Een knop met tekst en eventueel een pictogram; de accentknop is gevuld.</summary>
public sealed class Knop : Getekend
{
    /// <summary>
    /// _accent is fixed at construction and picks the filled colour scheme; _boven and _neer hold
    /// hover and press state, and only painting reads them.
    /// </summary>
    private readonly bool _accent;
    private bool _boven, _neer;
    public string Pictogram = "";

    public Knop(string tekst, bool accent)
    {
        Text = tekst;
        _accent = accent;
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        // The constructor only gives a 36 logical pixel square. Callers call Pas after setting
        // Text and Pictogram to get a fitting size; nothing here calls it.
        Size = new Size(D(36), D(36));
    }

    /// <summary>Maakt de knop zo breed als zijn tekst en pictogram vragen.</summary>
    public void Pas()
    {
        // The same NoPadding measurement is used in OnPaint, so the width chosen here matches what
        // is drawn.
        int tekst = Text == "" ? 0 : TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding).Width;
        int beeld = Pictogram == "" ? 0 : D(24);
        // At 96 dpi, a 60 px text with a glyph gives max(0, 60+24+32) = 116 wide. A 40 px text
        // without a glyph gives max(88, 72) = 88, the minimum. No text gives a 34×34 icon button.
        Size = Text == "" ? new Size(D(34), D(34)) : new Size(Math.Max(Pictogram == "" ? D(88) : 0, tekst + beeld + D(32)), D(34));
    }

    protected override void OnMouseEnter(EventArgs e) { _boven = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears the pressed state, so a press dragged off the button no longer draws as
    /// pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _boven = _neer = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Taking focus on press sends later keys here and makes OnPaint draw the focus border.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { Focus(); _neer = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _neer = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    /// <summary>
    /// Declaring Enter and Space as input keys lets them reach OnKeyDown instead of being handled
    /// as dialog keys by the form.
    /// </summary>
    protected override bool IsInputKey(Keys k) => k is Keys.Enter or Keys.Space || base.IsInputKey(k);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Enter or Space raises Click just as a mouse click does; Handled keeps the key from being
        // processed further.
        if (e.KeyCode is Keys.Enter or Keys.Space) { e.Handled = true; OnClick(EventArgs.Empty); }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing with the parent's colour makes the rounded corners blend into what lies behind.
        // Stijl.Achter is used while there is no parent.
        g.Clear(Parent?.BackColor ?? Stijl.Achter);
        Stijl.Hoogkwaliteit(g);
        // The half-pixel inset, with width and height one less, puts the 1-pixel border on pixel
        // centres inside the bounds so it is not clipped.
        var vak = new RectangleF(.5f, .5f, Width - 1, Height - 1);
        // Disabled wins over everything, then accent against plain, and pressed before hover.
        Color vul = !Enabled ? Stijl.Paneel
            : _accent ? (_neer ? Stijl.AccentDonker : _boven ? Stijl.AccentDonker : Stijl.Accent)
            : _neer ? Stijl.Neer : _boven ? Stijl.Hover : Stijl.Knopvlak;
        // An enabled accent button gets a border in its fill colour so it reads as one solid
        // shape. Otherwise focus shows the accent, then hover, then the plain border.
        Color rand = _accent && Enabled ? vul : Focused ? Stijl.Accent : _boven ? Stijl.RandHover : Stijl.Rand;
        // Een knop met alleen een pictogram heeft geen rand tot de muis erboven is.
        if (Text == "" && !_boven && !_neer && !Focused) vul = rand = Color.Transparent;
        Stijl.Vlak(g, vak, 4 * S, vul, rand);
        Color kleur = !Enabled ? Stijl.Zwak : _accent ? Color.White : Stijl.Tekst;
        // An icon-only button centres a 16-point glyph in the whole box and draws nothing else.
        if (Text == "") { Stijl.Glyph(g, Pictogram, 16 * S, kleur, vak); return; }
        int tekst = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding).Width;
        int beeld = Pictogram == "" ? 0 : D(24);
        // This centres the glyph and text as one block. With width 116, text 60 and glyph 24, x =
        // 16: the glyph sits in a 16 px slot at 16 and the text starts at 40.
        int x = (Width - tekst - beeld) / 2;
        if (beeld > 0) Stijl.Glyph(g, Pictogram, 14 * S, kleur, new RectangleF(x, 0, D(16), Height));
        TextRenderer.DrawText(g, Text, Font, new Rectangle(x + beeld, 0, tekst + 1, Height), kleur,
            TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

/// <summary>Eén keuze uit een paar mogelijkheden, als aaneengesloten knoppen.</summary>
public sealed class Keuze : Getekend
{
    /// <summary>
    /// The number of options splits the width into equal segments, for hit testing and for
    /// painting.
    /// </summary>
    private readonly string[] _opties;
    /// <summary>
    /// _boven is -1 when the mouse is over no segment.
    /// </summary>
    private int _index, _boven = -1;
    public event Action? Veranderd;

    public Keuze(params string[] opties)
    {
        _opties = opties;
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        Height = D(34);
    }

    /// <summary>De gekozen mogelijkheid; een andere waarde meldt zich met Veranderd.</summary>
    public int Index
    {
        get => _index;
        set
        {
            // Equal or out-of-range values are ignored without notice, so Veranderd fires only on
            // a real change.
            if (value == _index || value < 0 || value >= _opties.Length) return;
            _index = value;
            Invalidate();
            Veranderd?.Invoke();
        }
    }

    /// <summary>
    /// This maps x to a segment. With width 300 and three options, x = 150 gives 150*3/300 = 1. The
    /// clamp covers positions outside the control, and Max(1, Width) avoids dividing by zero at
    /// width 0.
    /// </summary>
    private int Op(int x) => Math.Clamp(x * _opties.Length / Math.Max(1, Width), 0, _opties.Length - 1);

    /// <summary>
    /// Any button takes focus, but only the left button chooses.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { Focus(); if (e.Button == MouseButtons.Left) Index = Op(e.X); base.OnMouseDown(e); }
    /// <summary>
    /// It repaints only when the hovered segment changes, not on every mouse move.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) { int b = Op(e.X); if (b != _boven) { _boven = b; Invalidate(); } base.OnMouseMove(e); }
    protected override void OnMouseLeave(EventArgs e) { _boven = -1; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override bool IsInputKey(Keys k) => k is Keys.Left or Keys.Right || base.IsInputKey(k);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Arrows step one option and stop at the ends without wrapping. The clamped value equals
        // the current one, so the setter ignores it.
        if (e.KeyCode == Keys.Left) Index = Math.Max(0, _index - 1);
        if (e.KeyCode == Keys.Right) Index = Math.Min(_opties.Length - 1, _index + 1);
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Stijl.Achter);
        Stijl.Hoogkwaliteit(g);
        Stijl.Vlak(g, new RectangleF(.5f, .5f, Width - 1, Height - 1), 4 * S, Stijl.Knopvlak, Focused ? Stijl.Accent : Stijl.Rand);
        for (int i = 0; i < _opties.Length; i++)
        {
            // Both edges are derived from the index by integer division, so segments tile without
            // gaps. Width 301 with three options gives edges 0, 100, 200 and 301.
            int x0 = i * Width / _opties.Length, x1 = (i + 1) * Width / _opties.Length;
            var vak = new RectangleF(x0 + D(3), D(3), x1 - x0 - D(6), Height - D(6));
            // The selected segment gets the accent fill and wins over hover; a hovered segment
            // gets the hover fill.
            if (i == _index) Stijl.Vlak(g, vak, 3 * S, Stijl.AccentVlak, Color.Transparent);
            else if (i == _boven) Stijl.Vlak(g, vak, 3 * S, Stijl.Hover, Color.Transparent);
            // EndEllipsis shortens labels too long for their segment instead of letting them spill
            // into the next one.
            TextRenderer.DrawText(g, _opties[i], Font, Rectangle.Round(vak), i == _index ? Stijl.AccentDonker : Stijl.Tekst,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }
    }
}

/// <summary>Een vinkje met tekst erachter.</summary>
public sealed class Vinkje : Getekend
{
    private bool _aan;
    public event Action? Veranderd;

    public Vinkje(string tekst, bool aan)
    {
        Text = tekst;
        // The starting state is set directly, so construction does not raise Veranderd.
        _aan = aan;
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        // The width is measured once here; changing Text later does not resize the control.
        Size = new Size(PassendeBreedte(), D(26));
    }

    public bool Aan
    {
        get => _aan;
        set { if (value == _aan) return; _aan = value; Invalidate(); Veranderd?.Invoke(); }
    }

    /// <summary>Het vakje, de ruimte erna en de tekst.</summary>
    public int PassendeBreedte() => D(30) + TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding).Width;

    /// <summary>
    /// Any button takes focus; only the left button toggles.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { Focus(); if (e.Button == MouseButtons.Left) Aan = !Aan; base.OnMouseDown(e); }
    /// <summary>
    /// Only Space toggles the check, not Enter.
    /// </summary>
    protected override bool IsInputKey(Keys k) => k == Keys.Space || base.IsInputKey(k);
    protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Space) Aan = !Aan; base.OnKeyDown(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Stijl.Achter);
        Stijl.Hoogkwaliteit(g);
        // The box is an 18 logical pixel square, centred vertically.
        float z = D(18);
        var vak = new RectangleF(.5f, (Height - z) / 2, z, z);
        // A checked box is filled and bordered in the accent colour. An unchecked one shows the
        // accent border only while focused.
        Stijl.Vlak(g, vak, 3 * S, _aan ? Stijl.Accent : Stijl.Knopvlak, _aan ? Stijl.Accent : Focused ? Stijl.Accent : Stijl.RandHover);
        // The three points, given as fractions of the box size, form the check mark; the pen width
        // scales with S.
        if (_aan)
            using (var pen = new Pen(Color.White, 1.8f * S))
                g.DrawLines(pen, [new PointF(vak.X + z * .22f, vak.Y + z * .52f), new PointF(vak.X + z * .42f, vak.Y + z * .72f), new PointF(vak.X + z * .78f, vak.Y + z * .3f)]);
        // The text starts at 28 logical pixels, 10 past the 18 px box; PassendeBreedte reserves
        // 30, so 2 pixels are spare.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(D(28), 0, Width - D(28), Height), Stijl.Tekst,
            TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

/// <summary>Een invoerveld met rand; de tekst zit in <see cref="Invoer"/>.</summary>
public sealed class Veld : Getekend
{
    /// <summary>
    /// The inner TextBox does all editing and Veld only draws the frame. Without its own border,
    /// only the painted frame shows.
    /// </summary>
    public readonly TextBox Invoer = new() { BorderStyle = BorderStyle.None };

    /// <param name="geheim">Een wachtwoord: de tekens worden niet getoond.</param>
    /// <param name="breed">Zo breed als een dialoog; anders de helft.</param>
    public Veld(bool geheim = false, bool breed = true)
    {
        if (geheim) Invoer.PasswordChar = '●';
        // This copies the app font that the base constructor set on Veld.
        Invoer.Font = Font;
        // The box uses the same fill as the frame, so box and frame look like one field.
        Invoer.BackColor = Stijl.Knopvlak;
        Invoer.ForeColor = Stijl.Tekst;
        Size = new Size(D(breed ? 400 : 200), D(34));
        Controls.Add(Invoer);
        // The frame colour depends on whether the inner box has focus, not Veld, so focus changes
        // there must repaint Veld.
        Invoer.GotFocus += (_, _) => Invalidate();
        Invoer.LostFocus += (_, _) => Invalidate();
        Cursor = Cursors.IBeam;
    }

    /// <summary>
    /// Text forwards to the inner box, so getting or setting Veld.Text reads or changes the typed
    /// text.
    /// </summary>
    public override string Text { get => Invoer.Text; set => Invoer.Text = value; }

    /// <summary>
    /// A click on the frame's margin moves focus into the box.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { Invoer.Focus(); base.OnMouseDown(e); }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The box keeps 10 logical pixels on each side and is centred by its own font-driven
        // height. Max(1, …) keeps the width positive when Veld is narrower than 20.
        Invoer.Bounds = new Rectangle(D(10), (Height - Invoer.Height) / 2, Math.Max(1, Width - D(20)), Invoer.Height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Stijl.Achter);
        Stijl.Hoogkwaliteit(g);
        Stijl.Vlak(g, new RectangleF(.5f, .5f, Width - 1, Height - 1), 4 * S, Stijl.Knopvlak, Invoer.Focused ? Stijl.Accent : Stijl.RandHover);
    }
}

/// <summary>Een tekst in de letter van de app; <c>sub</c> maakt hem grijs.</summary>
public sealed class Tekstje : Label
{
    public Tekstje(string tekst, bool sub, float grootte = 9.75f, bool vet = false)
    {
        Text = tekst;
        // AutoSize makes the label take the size of its text.
        AutoSize = true;
        Font = Stijl.Letter(grootte, vet);
        ForeColor = sub ? Stijl.Sub : Stijl.Tekst;
        BackColor = Color.Transparent;
        // With no margin, spacing in layout panels is left wholly to the caller.
        Margin = Padding.Empty;
    }
}
