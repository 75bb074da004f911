/*
 * Draws the program's icon, a page with a folded corner and PDF on an accent band, and writes it
 * as a .ico file without opening a window. The optional size gives one image of that many pixels;
 * without it the file holds the sizes Windows asks for, each stored as PNG.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Pdf;

public static class Icoon
{
    public static int Schrijf(string bestand, string? maat)
    {
        int[] maten = maat == null ? [16, 24, 32, 48, 256] : [int.Parse(maat)];
        var beelden = maten.Select(m =>
        {
            using var b = Teken(m);
            using var s = new MemoryStream();
            b.Save(s, ImageFormat.Png);
            return s.ToArray();
        }).ToList();
        using var w = new BinaryWriter(File.Create(bestand));
        w.Write((short)0); w.Write((short)1); w.Write((short)maten.Length);
        int plek = 6 + 16 * maten.Length;
        for (int i = 0; i < maten.Length; i++)
        {
            // Breedte en hoogte 0 betekenen 256.
            w.Write((byte)(maten[i] % 256)); w.Write((byte)(maten[i] % 256)); w.Write((byte)0); w.Write((byte)0);
            w.Write((short)1); w.Write((short)32); w.Write(beelden[i].Length); w.Write(plek);
            plek += beelden[i].Length;
        }
        foreach (var b in beelden) w.Write(b);
        return 0;
    }

    static Bitmap Teken(int m)
    {
        var b = new Bitmap(m, m, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(b);
        Stijl.Hoogkwaliteit(g);
        float e = m / 16f, hoek = 4 * e;
        using var blad = new GraphicsPath();
        blad.AddLines(new[] { new PointF(2.5f * e, .5f * e), new PointF(13.5f * e - hoek, .5f * e), new PointF(13.5f * e, .5f * e + hoek),
                              new PointF(13.5f * e, 15.5f * e), new PointF(2.5f * e, 15.5f * e) });
        blad.CloseFigure();
        using (var wit = new SolidBrush(Color.White)) g.FillPath(wit, blad);
        using (var rand = new Pen(Stijl.Paginarand, Math.Max(1, e * .6f))) g.DrawPath(rand, blad);
        using var accent = new SolidBrush(Stijl.Accent);
        g.FillRectangle(accent, 0, 7 * e, 12 * e, 6 * e);
        using var letter = new Font(FontFamily.GenericSansSerif, 3.6f * e, FontStyle.Bold, GraphicsUnit.Pixel);
        g.DrawString("PDF", letter, Brushes.White, new RectangleF(0, 7 * e, 12 * e, 6 * e),
            new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
        return b;
    }
}
