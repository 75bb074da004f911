/*
 * Produces a signature either from strokes drawn in the Tekenvlak or from a loaded image, and can
 * restore the previous one. Drawn points are kept divided by S and multiplied by S again when
 * painting. On OK, Controleer builds Uitkomst: an image keeps its pixel size, while strokes are
 * cropped to their bounds plus a margin and turned into 0..1 fractions. The stroke thickness is
 * stored relative to the height.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Pdf;

/// <summary>
/// Je handtekening: tekenen in het vak of een bestaande afbeelding om te gebruiken (een scan,
/// of een transparant PNG). De lijnen komen in fracties 0..1 zodat ze op elke grootte passen.
/// </summary>
public sealed class HandtekeningDialoog : Dialoog
{
    /// <summary>De handtekening die geplaatst moet worden — een tekening of een afbeelding.</summary>
    public Opplak? Uitkomst { get; private set; }
    public bool Onthouden => _onthouden.Aan;

    readonly Tekenvlak _vlak = new();
    readonly Vinkje _onthouden = new("Onthouden voor de volgende keer", true);
    AfbeeldingOpplak? _afbeelding;

    public HandtekeningDialoog(Opplak? vorige) : base("Handtekening", 560)
    {
        Uitleg("Zet je handtekening met de muis of een pen in het vak. Daarna klik je op de pagina waar hij moet komen; verplaatsen en groter of kleiner maken kan daarna nog.", true, 12);
        _vlak.Height = D(200);
        Voeg(_vlak, 8);

        // een eerdere tekening terugzetten in het vak
        if (vorige is HandtekeningOpplak h)
        {
            // Width over height; the Max keeps a zero height from dividing by zero.
            float verhouding = h.Vak.Width / Math.Max(1, h.Vak.Height);
            // helemaal in het vak passen
            float w = 480, hh = 130;
            // Fits the old shape into 480 by 130. Example: a 300 by 100 box has ratio 3, which is
            // below 480/130 (about 3.69), so w becomes 390 and hh stays 130.
            if (w / hh > verhouding) w = hh * verhouding; else hh = w / verhouding;
            // Centres the shape in a 560 by 200 area; with the example above, x0 is 85 and y0 is
            // 35.
            float x0 = (560 - w) / 2, y0 = (200 - hh) / 2;
            _vlak.Lijnen.AddRange(h.Lijnen.Select(l => l.Select(p => new PointF(x0 + p.X * w, y0 + p.Y * hh)).ToList()));
        }

        if (vorige is AfbeeldingOpplak vb)
        {
            // Kept so that Controleer hands back this same image.
            _afbeelding = vb;
            _vlak.Beeld = vb.Beeld;
        }

        var knoppen = new FlowLayoutPanel { AutoSize = true, Margin = Padding.Empty, WrapContents = false };
        var wissen = new Knop("Wissen", false) { Pictogram = "\uE74D", Margin = Padding.Empty };
        wissen.Pas();
        // Clears both the drawing and the image, so Controleer refuses until something new is
        // drawn or chosen.
        wissen.Click += (_, _) => { _vlak.Lijnen.Clear(); _vlak.Beeld = null; _afbeelding = null; _vlak.Invalidate(); };
        var afbeelding = new Knop("Afbeelding kiezen...", false) { Pictogram = "\uEB9F", Margin = new Padding(D(8), 0, 0, 0) };
        afbeelding.Pas();
        afbeelding.Click += (_, _) => KiesAfbeelding();
        knoppen.Controls.Add(wissen);
        knoppen.Controls.Add(afbeelding);
        Inhoud.Controls.Add(knoppen);
        knoppen.Margin = new Padding(0, 0, 0, D(12));

        Voeg(_onthouden, 0);
        KnopToe("Annuleren", DialogResult.Cancel, false);
        KnopToe("Plaatsen", DialogResult.OK, true);
    }

    void KiesAfbeelding()
    {
        using var kies = new OpenFileDialog
        {
            Filter = "Afbeeldingen|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
            Title = "Afbeelding van je handtekening"
        };
        // Cancelling keeps whatever the box already shows.
        if (kies.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var bytes = File.ReadAllBytes(kies.FileName);
            var opl = new AfbeeldingOpplak
            {
                Bytes = bytes,
                IsJpeg = Path.GetExtension(kies.FileName).ToLowerInvariant() is ".jpg" or ".jpeg"
            };
            // Reading a property forces the image to load, so a bad file fails here, before the
            // current drawing or image is replaced.
            _ = opl.Beeld.Width; // al uitlezen, zodat eventuele fouten nu komen
            _afbeelding = opl;
            // A chosen image replaces any drawn strokes.
            _vlak.Lijnen.Clear();
            _vlak.Beeld = opl.Beeld;
            _vlak.Invalidate();
        }
        catch (Exception ex)
        {
            Melding(this, "Handtekening", "Deze afbeelding kan niet worden gelezen.\n\n" + ex.Message);
        }
    }

    protected override bool Controleer()
    {
        // een gekozen afbeelding gaat in haar eigen maat mee, zolang tekenen haar niet weghaalde
        if (_afbeelding is not null && _vlak.Beeld is not null)
        {
            // The box is the image's own pixel size.
            _afbeelding.Vak = new RectangleF(0, 0, _afbeelding.Beeld.Width, _afbeelding.Beeld.Height);
            Uitkomst = _afbeelding;
            return true;
        }
        // Strokes without points are ignored.
        var getekend = _vlak.Lijnen.Where(l => l.Count > 0).ToList();
        if (getekend.Count == 0)
        {
            Melding(this, "Handtekening", "Zet eerst je handtekening in het vak, of kies een afbeelding.");
            return false;
        }
        // alleen het getekende deel bewaren
        var alle = getekend.SelectMany(l => l).ToList();
        // Example: points with x from 10 to 110 and y from 20 to 60 become, after the 2.6 margin,
        // a box 105.2 wide and 45.2 high, with a thickness of about 0.0575.
        float x0 = alle.Min(p => p.X), y0 = alle.Min(p => p.Y), x1 = alle.Max(p => p.X), y1 = alle.Max(p => p.Y);
        const float marge = Tekenvlak.Dikte;
        x0 -= marge; y0 -= marge; x1 += marge; y1 += marge;
        // The Max of 1 keeps the later divisions away from zero.
        float w = Math.Max(1, x1 - x0), h = Math.Max(1, y1 - y0);
        Uitkomst = new HandtekeningOpplak
        {
            Vak = new RectangleF(0, 0, w, h),
            Lijnen = getekend.Select(l => l.Select(p => new PointF((p.X - x0) / w, (p.Y - y0) / h)).ToArray()).ToList(),
            Dikte = Tekenvlak.Dikte / h
        };
        return true;
    }

    /// <summary>Vak om in te tekenen, getoond met de handtekeningkleur.</summary>
    sealed class Tekenvlak : Getekend
    {
        /// <summary>
        /// In the same units as the stored points; OnPaint multiplies it by S.
        /// </summary>
        public const float Dikte = 2.6f; // in de ruimte van het vak
        public readonly List<List<PointF>> Lijnen = new();
        /// <summary>Een gekozen afbeelding; tekenen haalt haar weg.</summary>
        public Image? Beeld;

        public Tekenvlak()
        {
            Cursor = Cursors.Cross;
            BackColor = Color.White;
        }

        /// <summary>
        /// Mouse coordinates are divided by S here and multiplied by S in OnPaint.
        /// </summary>
        PointF L(Point p) => new(p.X / S, p.Y / S);

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // Starting a new stroke drops a shown image along with the earlier lines.
            if (Beeld is not null) { Beeld = null; Lijnen.Clear(); }
            Lijnen.Add(new List<PointF> { L(e.Location) });
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Points are added only while the left button is held and a stroke has been started.
            if (e.Button != MouseButtons.Left || Lijnen.Count == 0) return;
            var p = L(e.Location);
            var laatste = Lijnen[^1];
            // Points less than 1.2 units away from the previous one (summed x and y distance) are
            // skipped, which keeps strokes from piling up points.
            if (Math.Abs(p.X - laatste[^1].X) + Math.Abs(p.Y - laatste[^1].Y) < 1.2f) return;
            Lijnen[^1].Add(p);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Color.White);
            Stijl.Hoogkwaliteit(g);
            using (var rand = new Pen(Stijl.Rand)) g.DrawRectangle(rand, 0, 0, Width - 1, Height - 1);
            using (var lijn = new Pen(Stijl.Rand) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                g.DrawLine(lijn, D(24), Height * 0.72f, Width - D(24), Height * 0.72f);
            if (Beeld is not null)
            {
                // midden, passend; transparant waar hij dat is
                float f = Math.Min((float)(Width - D(32)) / Beeld.Width, (float)(Height - D(32)) / Beeld.Height);
                float w = Beeld.Width * f, h = Beeld.Height * f;
                g.DrawImage(Beeld, (Width - w) / 2, (Height - h) / 2, w, h);
                // An image is shown instead of strokes, never together with them.
                return;
            }
            // The hint sits just above the dashed line at 72% of the height.
            if (Lijnen.Count == 0)
                TextRenderer.DrawText(g, "Teken hier je handtekening", Stijl.Letter(9.75f, false), new Rectangle(0, 0, Width, (int)(Height * 0.72f) - D(8)), Stijl.Zwak, TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom);
            using var pen = new Pen(Color.FromArgb(18, 38, 90), Dikte * S) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
            foreach (var lijn in Lijnen)
            {
                var punten = lijn.Select(p => new PointF(p.X * S, p.Y * S)).ToArray();
                // A stroke with only one point is drawn as a dot, since DrawLines needs at least
                // two points.
                if (punten.Length == 1) using (var kwast = new SolidBrush(pen.Color)) g.FillEllipse(kwast, punten[0].X - Dikte * S / 2, punten[0].Y - Dikte * S / 2, Dikte * S, Dikte * S);
                else g.DrawLines(pen, punten);
            }
        }
    }
}
