/*
 * A custom slider holding a float between min and max, snapped to a step. A mouse press or a
 * left-button drag maps the pointer's x across an inset track, a double click sets zero, and the
 * Left and Right keys move one step. Every assignment goes through Waarde, which snaps, clamps,
 * and only repaints and raises Veranderd when the value really changes. Painting shows the name
 * and the formatted value on a top row, then fills the track from zero to the thumb.
 */
namespace Pdf;

/// <summary>Eigen schuifbalk. Het systeemcontrool TrackBar is hier zo ver uit de toon dat hij eenvoudiger eigen is.</summary>
public sealed class Schuif : Getekend
{
    private readonly float _min, _max, _stap;
    private readonly Func<float, string> _toon;
    private float _waarde;
    public float Waarde
    {
        get => _waarde;
        set
        {
            // Snaps to the nearest multiple of stap, then clamps; with min 0, max 2 and stap 0.25,
            // 0.3 gives round(1.2)=1, so 0.25, and 2.4 gives round(9.6)*0.25=2.5, clamped to 2.
            float v = Math.Clamp((float)(Math.Round(value / _stap) * _stap), _min, _max);
            // Without this check, a drag that stays on one step would raise Veranderd on every
            // mouse move.
            if (v == _waarde) return;
            _waarde = v;
            Invalidate();
            Veranderd?.Invoke();
        }
    }
    public event Action? Veranderd;

    public Schuif(string naam, float min, float max, float stap, Func<float, string> toon)
    {
        Text = naam; AccessibleName = naam;
        _min = min; _max = max; _stap = stap; _toon = toon;
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        Height = D(44);
    }

    private int Rand => D(8);
    private void Zet(int x)
    {
        // The pointer at Rand maps to min and at Width - Rand to max; positions outside are
        // clamped by the setter, and Math.Max(1, ...) avoids dividing by zero on a very narrow
        // control.
        Waarde = _min + (x - Rand) / (float)Math.Max(1, Width - 2 * Rand) * (_max - _min);
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        // Zero is clamped like any value, so with a range of 1..5 a double click lands on 1.
        if (e.Clicks == 2) Waarde = 0; else Zet(e.X);
        base.OnMouseDown(e);
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && e.Clicks == 0) Zet(e.X);
        base.OnMouseMove(e);
    }
    protected override bool IsInputKey(Keys k)
        => k is Keys.Left or Keys.Right || base.IsInputKey(k);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Left) Waarde -= _stap;
        if (e.KeyCode == Keys.Right) Waarde += _stap;
        base.OnKeyDown(e);
    }
    /// <summary>
    /// The thumb's border depends on Focused, so focus changes must repaint.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Stijl.Achter);
        Stijl.Hoogkwaliteit(g);
        int rand = Rand;
        var rij = new Rectangle(0, 0, Width, D(20));
        TextRenderer.DrawText(g, Text, Font, rij, Stijl.Tekst, TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, _toon(_waarde), Font, rij, Stijl.Sub, TextFormatFlags.NoPadding | TextFormatFlags.Right);

        float y = D(32);
        float x0 = rand, x1 = Width - rand;
        // The inverse of Zet, placing a value on the same inset track.
        float X(float v) => x0 + (v - _min) / (_max - _min) * (x1 - x0);
        // grens is zero's position, or the nearer end when zero lies outside the range. For -1..1
        // at 0.5, the fill runs from the middle to three quarters.
        float grens = X(Math.Clamp(0, _min, _max)), z = X(_waarde);
        Stijl.Vlak(g, new RectangleF(x0, y - 2 * S, x1 - x0, 4 * S), 2 * S, Stijl.Rand, Color.Transparent);
        // A fill under one pixel wide is skipped.
        if (Math.Abs(z - grens) > 1)
            Stijl.Vlak(g, new RectangleF(Math.Min(z, grens), y - 2 * S, Math.Abs(z - grens), 4 * S), 2 * S, Stijl.Accent, Color.Transparent);
        float d = 8 * S;
        Stijl.Vlak(g, new RectangleF(z - d, y - d, 2 * d, 2 * d), d, Stijl.Knopvlak, Focused ? Stijl.Accent : Stijl.RandHover);
        Stijl.Vlak(g, new RectangleF(z - d / 2, y - d / 2, d, d), d / 2, Stijl.Accent, Color.Transparent);
    }
}
