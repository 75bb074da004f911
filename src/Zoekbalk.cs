/*
 * A search bar that does no searching itself but raises events for its owner. Typing restarts a
 * 250 ms timer, so Zoeken fires once with the field text after a pause. The arrow buttons, Enter
 * and Shift+Enter raise Stap with +1 or -1, and Escape or the close button raise Sluiten. Text
 * assigned to Stand is painted between the next button and the close button.
 */
namespace Pdf;

/// <summary>Zoekbalk met zoekveld, knoppen voor vorige en volgende treffer en een sluitknop. Standaard verborgen.</summary>
public sealed class Zoekbalk : Getekend
{
    public event Action<string>? Zoeken;
    public event Action<int>? Stap;
    public event Action? Sluiten;

    public readonly Veld Veld = new(breed: false);
    private readonly Knop _vorige = new("", false) { Pictogram = "\uE70E", AccessibleName = "Vorige" };
    private readonly Knop _volgende = new("", false) { Pictogram = "\uE70D", AccessibleName = "Volgende" };
    private readonly Knop _sluit = new("", false) { Pictogram = "\uE711", AccessibleName = "Sluiten" };
    private readonly System.Windows.Forms.Timer _even = new() { Interval = 250 };

    private string _stand = "";
    public string Stand { get => _stand; set { _stand = value; Invalidate(); } }

    public Zoekbalk()
    {
        Height = D(52);
        Visible = false;
        Veld.Invoer.PlaceholderText = "Zoeken in dit document";
        Veld.Invoer.AccessibleName = "Zoeken";
        foreach (Control c in new Control[] { Veld, _vorige, _volgende, _sluit }) Controls.Add(c);

        _vorige.Click += (_, _) => Stap?.Invoke(-1);
        _volgende.Click += (_, _) => Stap?.Invoke(1);
        _sluit.Click += (_, _) => Sluiten?.Invoke();
        // Stopping inside Tick makes the timer fire only once, so one pause in typing gives a
        // single Zoeken.
        _even.Tick += (_, _) => { _even.Stop(); Zoeken?.Invoke(Veld.Text); };
        // Restarting on every change means Zoeken fires only 250 ms after the last keystroke, not
        // once per character.
        Veld.Invoer.TextChanged += (_, _) => { _even.Stop(); _even.Start(); };
        Veld.Invoer.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Sluiten?.Invoke(); }
            else if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                // A running timer means the text changed since the last search, so Enter searches
                // at once instead of stepping through old matches; otherwise Shift+Enter steps
                // back and Enter steps forward.
                if (_even.Enabled) { _even.Stop(); Zoeken?.Invoke(Veld.Text); }
                else Stap?.Invoke(e.Shift ? -1 : 1);
            }
        };
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int s = D(36), y = (Height - s) / 2;
        // The field takes the width minus D(300), held between D(120) and D(320); on a bar too
        // narrow for that, it stays D(120) wide.
        Veld.Bounds = new Rectangle(D(24), y, Math.Min(D(320), Math.Max(D(120), Width - D(300))), s);
        _vorige.Bounds = new Rectangle(Veld.Right + D(8), y, s, s);
        _volgende.Bounds = new Rectangle(_vorige.Right + D(8), y, s, s);
        _sluit.Bounds = new Rectangle(Width - D(16) - s, y, s, s);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Stijl.Achter);
        // discrete onderlijn
        using (var p = new Pen(Stijl.Rand)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
        // Math.Max keeps the text width at zero rather than negative when the close button sits
        // left of the gap, and EndEllipsis trims a long status.
        TextRenderer.DrawText(g, _stand, Font, new Rectangle(_volgende.Right + D(16), 0, Math.Max(0, _sluit.Left - _volgende.Right - D(24)), Height),
            Stijl.Sub, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
