/*
 * Holds the edit settings for one page and applies them to a page bitmap in a fixed order: rotate
 * (or redraw as 24-bit), paint over erased rectangles, flatten the paper to white, map tones and
 * colours, then crop. ZoekHoek estimates a skew angle on a reduced copy, which can then be stored
 * as Hoek. Verpak turns the finished bitmap into the bytes of one PDF image, either JPEG or packed
 * one-bit. Lees copies an image already in the PDF out of PDFium into a 24-bit bitmap, and all the
 * pixel loops assume that 24-bit BGR layout.
 */
using System.Runtime.InteropServices;

namespace Pdf;

/// <summary>
/// Bewerkingen van één pagina: draaien, snijden, papierkleur, helderheid, kleuren.
/// </summary>
public sealed class Beeldinstelling
{
    public float Hoek;                                           // graden
    /// <summary>
    /// Stored as fractions of the image size, like the Wissen rectangles; any value other than the
    /// full unit rectangle counts as a crop.
    /// </summary>
    public RectangleF Snij = new RectangleF(0, 0, 1, 1);         // genormaliseerd: x, y, breedte, hoogte
    public List<RectangleF> Wissen = new();                      // overgeschilderde rechthoeken (na draaien)
    public int Helderheid;                                       // -100 .. 100
    public int Contrast;                                         // -100 .. 100
    public bool PapierWit;                                       // verbleekt oud papier naar wit
    public Kleuren Kleuren;

    public bool Gesneden => Snij != new RectangleF(0, 0, 1, 1);
    /// <summary>
    /// True when any setting differs from its neutral value; Kleuren.Kleur is the neutral colour
    /// mode.
    /// </summary>
    public bool Iets => Hoek != 0 || Gesneden || Wissen.Count > 0 || Helderheid != 0 || Contrast != 0 || PapierWit || Kleuren != Kleuren.Kleur;
    public Beeldinstelling Kopie()
    {
        var k = (Beeldinstelling)MemberwiseClone();
        // MemberwiseClone would share the list, so a fresh list is made; the rectangles are
        // structs, so editing the copy's list leaves the original untouched.
        k.Wissen = Wissen.ToList();
        return k;
    }
}

/// <summary>Kleur, grijs of zwart-wit, in de volgorde van de keuze in het scherm.</summary>
public enum Kleuren { Kleur, Grijs, ZwartWit }

/// <summary>De bytes van één nieuw afbeelding-object: JPEG, of één bit per punt bij zwart-wit.</summary>
public sealed record NieuwBeeld(byte[] Bytes, int Breed, int Hoog, bool ZwartWit);

public static class Beeldwerk
{
    /// <summary>Tekent een beeld als 24-bits bitmap, desgewenst op andere afmetingen.</summary>
    public static Bitmap Naar24(Image b, int breed = 0, int hoog = 0)
    {
        // A width of 0 means the original size, and hoog is then taken from the source as well.
        if (breed == 0) { breed = b.Width; hoog = b.Height; }
        var r = new Bitmap(breed, hoog, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(r);
        // Clearing to white first makes any transparent part of the source come out white rather
        // than black.
        g.Clear(Color.White);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        using var attr = new System.Drawing.Imaging.ImageAttributes();
        // Mirroring at the edges keeps bicubic sampling from blending a dark fringe in along the
        // border.
        attr.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
        g.DrawImage(b, new Rectangle(0, 0, breed, hoog), 0, 0, b.Width, b.Height, GraphicsUnit.Pixel, attr);
        return r;
    }

    /// <summary>Pas alles toe: draaien, snijden, helderheid, kleuren.</summary>
    public static Bitmap Pas(Bitmap bron, Beeldinstelling i, bool snijden = true)
    {
        // With snijden false the crop is skipped and the full, otherwise edited image is returned.
        var waarvan = i.Gesneden && snijden ? i.Snij : new RectangleF(0, 0, 1, 1);
        // Both branches return a new bitmap, so the in-place steps below never alter bron.
        var b = i.Hoek == 0 ? Naar24(bron) : Draai(bron, i.Hoek);
        foreach (var r in i.Wissen) Wis(b, r);
        // Black-and-white always gets whitened paper first, so shading on yellowed paper is not
        // thresholded to black.
        if (i.PapierWit || i.Kleuren == Kleuren.ZwartWit) PapierWit(b);
        if (i.Helderheid != 0 || i.Contrast != 0 || i.Kleuren != 0) Tinten(b, i);
        if (waarvan == new RectangleF(0, 0, 1, 1)) return b;
        // Cropping comes last, so Wissen rectangles refer to the whole rotated page; for example
        // Snij (0.1, 0.2, 0.8, 0.5) on a 1000×1400 image gives pixels (100, 280, 800, 700).
        var uit = Rectangle.Intersect(Rectangle.Round(new RectangleF(waarvan.X * b.Width, waarvan.Y * b.Height, waarvan.Width * b.Width, waarvan.Height * b.Height)),
                                      new Rectangle(0, 0, b.Width, b.Height));
        // A crop under 4 pixels on either side is ignored and the uncropped image is returned.
        if (uit.Width < 4 || uit.Height < 4) return b;
        // The cropped copy replaces the working bitmap, which is disposed; the caller owns the
        // result.
        var n = b.Clone(uit, b.PixelFormat);
        b.Dispose();
        return n;
    }

    /// <summary>Draait om het midden. De hoeken worden aangevuld met de papierkleur van de pagina zelf.</summary>
    public static Bitmap Draai(Bitmap b, float hoek)
    {
        // The output keeps the input size, so rotated corners are cut off and the uncovered
        // corners show the cleared colour.
        var r = new Bitmap(b.Width, b.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(r);
        g.Clear(Papierkleur(b));
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        // Moving the origin to the centre, rotating and moving back turns the page about its
        // middle, by degrees as RotateTransform takes them.
        g.TranslateTransform(b.Width / 2f, b.Height / 2f);
        g.RotateTransform(hoek);
        g.TranslateTransform(-b.Width / 2f, -b.Height / 2f);
        g.DrawImage(b, new Rectangle(0, 0, b.Width, b.Height), 0, 0, b.Width, b.Height, GraphicsUnit.Pixel);
        return r;
    }

    private static Color Papierkleur(Bitmap b)
    {
        // A 40×40 reduction gives 1600 samples; sorted by R+G+B, element 1200 (the 75% brightness
        // rank) is taken, so text and dark marks fall below the pick.
        using var k = Naar24(b, 40, 40);
        var kl = new List<Color>();
        for (int y = 0; y < 40; y++)
            for (int x = 0; x < 40; x++) kl.Add(k.GetPixel(x, y));
        return kl.OrderBy(c => c.R + c.G + c.B).ElementAt(kl.Count * 3 / 4);
    }

    private static void Wis(Bitmap b, RectangleF deel)
    {
        var r = Rectangle.Intersect(Rectangle.Round(new RectangleF(deel.X * b.Width, deel.Y * b.Height, deel.Width * b.Width, deel.Height * b.Height)),
                                    new Rectangle(0, 0, b.Width, b.Height));
        if (r.Width < 1 || r.Height < 1) return;
        // The sampled border strip is at least 2 pixels wide, or width/300 on large scans (8
        // pixels at 2480 wide).
        int b2 = Math.Max(2, b.Width / 300);
        var heel = new Rectangle(0, 0, b.Width, b.Height);
        // Samples 160 pixels in a strip, rows spaced evenly and columns stepping by 37 modulo the
        // width, and returns the pixel at brightness rank 2/3; a strip lying outside the page, as
        // at an image edge, gives null.
        Color? Strook(Rectangle s)
        {
            s = Rectangle.Intersect(s, heel);
            if (s.Width < 1 || s.Height < 1) return null;
            var alle = new List<Color>();
            for (int t = 0; t < 160; t++) alle.Add(b.GetPixel(s.X + (t * 37) % s.Width, s.Y + t * s.Height / 160));
            return alle.OrderBy(c => c.R + c.G + c.B).ElementAt(alle.Count * 2 / 3);
        }
        var omlijsting = new[]
        {
            Strook(new(r.X - b2, r.Y, b2, r.Height)), Strook(new(r.Right, r.Y, b2, r.Height)),
            Strook(new(r.X, r.Y - b2, r.Width, b2)),  Strook(new(r.X, r.Bottom, r.Width, b2)),
        };
        var alles = omlijsting.Where(c => c.HasValue).Select(c => c!.Value).OrderBy(c => c.R + c.G + c.B).ToList();
        // The median of the available sides becomes the reference colour, or white when all four
        // strips fell outside the page.
        Color kleur = alles.Count == 0 ? Color.White : alles[alles.Count / 2];
        // per zijde de kleur van de omlijsting — verticaal en horizontaal mengen
        Color ZonderVreemde(Color? c) => c.HasValue && Math.Abs(c.Value.R - kleur.R) + Math.Abs(c.Value.G - kleur.G) + Math.Abs(c.Value.B - kleur.B) < 90 ? c.Value : kleur;
        var links = ZonderVreemde(omlijsting[0]); var rechts = ZonderVreemde(omlijsting[1]);
        var boven = ZonderVreemde(omlijsting[2]); var beneden = ZonderVreemde(omlijsting[3]);
        // Only the erased rectangle is locked, so Scan0 points at its top-left pixel.
        var data = b.LockBits(r, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        for (int y = 0; y < r.Height; y++)
        {
            unsafe
            {
                byte* p = (byte*)data.Scan0 + y * data.Stride;
                float fy = (y + 0.5f) / r.Height;
                for (int x = 0; x < r.Width; x++, p += 3)
                {
                    float fx = (x + 0.5f) / r.Width;
                    // Averages a left-to-right blend and a top-to-bottom blend; at the centre (fx
                    // = fy = 0.5) this is the mean of all four side colours.
                    byte M(byte l, byte rr, byte o, byte u) => (byte)((l * (1 - fx) + rr * fx + o * (1 - fy) + u * fy) / 2);
                    // In 24-bit memory order the bytes are blue, green, red.
                    p[0] = M(links.B, rechts.B, boven.B, beneden.B);
                    p[1] = M(links.G, rechts.G, boven.G, beneden.G);
                    p[2] = M(links.R, rechts.R, boven.R, beneden.R);
                }
            }
        }
        b.UnlockBits(data);
    }

    private static void PapierWit(Bitmap b)
    {
        int w = b.Width, c = b.Height;
        // Block size is at least 8 pixels, otherwise 1/50 of the longer side: a 2480×3508 page
        // gives 70, hence a 36×51 grid.
        int blok = Math.Max(8, Math.Max(w, c) / 50);
        int bw = (w + blok - 1) / blok, bh = (c + blok - 1) / blok;
        var data = b.LockBits(new Rectangle(0, 0, w, c), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        unsafe
        {
            byte* basis = (byte*)data.Scan0;
            int stijg = data.Stride;
            float[][] veld = [new float[bw * bh], new float[bw * bh], new float[bw * bh]];
            for (int k = 0; k < 3; k++)
            {
                float[] vel = veld[k];
                var hist = new int[256];
                for (int yb = 0; yb < bh; yb++)
                for (int xb = 0; xb < bw; xb++)
                {
                    Array.Clear(hist, 0, hist.Length);
                    // Only every blok/16-th pixel in each direction is sampled, every 4th for
                    // 70-pixel blocks.
                    int m = 0, stap = Math.Max(1, blok / 16);
                    for (int hy = yb * blok; hy < Math.Min(c, (yb + 1) * blok); hy += stap)
                    for (int hx = xb * blok; hx < Math.Min(w, (xb + 1) * blok); hx += stap)
                    { hist[basis[hy * stijg + hx * 3 + k]]++; m++; }
                    int c2 = 0, v = 255;
                    while (v > 0 && (c2 += hist[v]) < m * 0.15) v--;
                    vel[yb * bw + xb] = v;
                }
                // Two 3×3 maximum passes let blocks filled with text or pictures take a brighter
                // neighbouring paper level; two averaging passes then smooth the field.
                for (int p = 0; p < 2; p++) vel = Venster(vel, bw, bh, a => a.Max());
                for (int p = 0; p < 2; p++) vel = Venster(vel, bw, bh, a => a.Average());
                veld[k] = vel;
            }
            // Each row writes only its own bytes and the fields are only read here, so the rows
            // can run in parallel.
            Parallel.For(0, c, y =>
            {
                byte* rij = basis + y * stijg;
                // Pixel centres are mapped to block-centre coordinates and clamped, so pixels
                // beyond the outer block centres use the edge blocks; the four nearest blocks are
                // blended bilinearly.
                float fy = Math.Clamp((y + 0.5f) / blok - 0.5f, 0, bh - 1);
                int j0 = (int)fy, j1 = Math.Min(bh - 1, j0 + 1); float fs = fy - j0;
                for (int x = 0; x < w; x++, rij += 3)
                {
                    float fx = Math.Clamp((x + 0.5f) / blok - 0.5f, 0, bw - 1);
                    int i0 = (int)fx, i1 = Math.Min(bw - 1, i0 + 1); float ft = fx - i0;
                    for (int k = 0; k < 3; k++)
                    {
                        var vel = veld[k];
                        float achtergrond = (vel[j0 * bw + i0] * (1 - ft) + vel[j0 * bw + i1] * ft) * (1 - fs)
                                          + (vel[j1 * bw + i0] * (1 - ft) + vel[j1 * bw + i1] * ft) * fs;
                        // Dividing by 94% of the background pushes paper just past 255, so it
                        // clamps to pure white; the floor of 40 keeps dark blocks from being
                        // over-amplified. With background 200 the divisor is 188: a pixel of 188
                        // becomes 255 and one of 94 becomes 127.
                        float v = rij[k] / Math.Max(40f, achtergrond * 0.94f) * 255f;
                        rij[k] = (byte)Math.Clamp(v, 0, 255);
                    }
                }
            });
        }
        b.UnlockBits(data);
    }

    /// <summary>
    /// Applies f to each cell's 3×3 neighbourhood, with fewer cells at borders (4 at corners);
    /// results go to a new array so earlier outputs do not feed later cells.
    /// </summary>
    private static float[] Venster(float[] v, int bw, int bh, Func<List<float>, float> f)
    {
        var u = new float[v.Length];
        for (int y = 0; y < bh; y++)
            for (int x = 0; x < bw; x++)
            {
                var rijtje = new List<float>(9);
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                        if (x + dx >= 0 && x + dx < bw && y + dy >= 0 && y + dy < bh) rijtje.Add(v[(y + dy) * bw + x + dx]);
                u[y * bw + x] = f(rijtje);
            }
        return u;
    }

    private static void Tinten(Bitmap b, Beeldinstelling i)
    {
        var tabel = new byte[256];
        // Contrast +100 gives a factor of 3, -100 gives 0.2, spread about mid-grey 128.
        double contrast = i.Contrast >= 0 ? 1 + i.Contrast / 50.0 : 1 + i.Contrast / 125.0;
        // Brightness shifts every level by 1.2 per step, up to ±120; for example contrast 50
        // (factor 2) maps level 150 to 172 before the shift.
        for (int k = 0; k < 256; k++) tabel[k] = (byte)Math.Clamp((k - 128) * contrast + 128 + i.Helderheid * 1.2, 0, 255);
        bool grijs = i.Kleuren != Kleuren.Kleur;
        bool zw = i.Kleuren == Kleuren.ZwartWit;
        var data = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        int w = b.Width, stijg = data.Stride;
        unsafe
        {
            byte* basis = (byte*)data.Scan0;
            Parallel.For(0, b.Height, y =>
            {
                byte* p = basis + y * stijg;
                for (int x = 0; x < w; x++, p += 3)
                {
                    if (!grijs)
                    {
                        p[0] = tabel[p[0]]; p[1] = tabel[p[1]]; p[2] = tabel[p[2]];
                    }
                    else
                    {
                        // The weights 29, 150 and 77 for B, G and R sum to 256, so the shift by 8
                        // gives a 0–255 grey, close to the usual luma weighting; the tone table is
                        // applied to that grey.
                        byte g = tabel[(29 * p[0] + 150 * p[1] + 77 * p[2]) >> 8];
                        // Black-and-white thresholds the tone-mapped grey at 165.
                        if (zw) g = g >= 165 ? (byte)255 : (byte)0;
                        p[0] = p[1] = p[2] = g;
                    }
                }
            });
        }
        b.UnlockBits(data);
    }

    /// <summary>
    /// Scheefstand: zoekt de hoek waarbij de donkere pixels het scherpst in regels vallen.
    /// </summary>
    public static unsafe float ZoekHoek(Bitmap bron)
    {
        // Scales so the longer side is at most 900 pixels; smaller images are never enlarged.
        float fc = Math.Min(1f, 900f / Math.Max(bron.Width, bron.Height));
        using var k = Naar24(bron, Math.Max(1, (int)(bron.Width * fc)), Math.Max(1, (int)(bron.Height * fc)));
        PapierWit(k);
        int w = k.Width, h = k.Height;
        var punten = new List<(int X, int Y)>();
        double Score(double graden)
        {
            double s = Math.Sin(graden * Math.PI / 180), c0 = Math.Cos(graden * Math.PI / 180);
            var bak = new double[h + w + 4];
            foreach (var (x, y) in punten)
            {
                // Projects each point onto the axis rotated by the angle (plain y at 0°); adding
                // (h+w)/2 keeps the index non-negative, since |x·sin + y·cos| cannot exceed
                // (w+h)/2.
                double x2 = x * s + y * c0 + (h + w) / 2.0;
                int i = (int)x2; double frac = x2 - i;
                // Each point is split linearly between two neighbouring bins.
                bak[i] += 1 - frac; bak[i + 1] += frac;
            }
            double som = 0;
            // The sum of squared differences between neighbouring bins is largest when the
            // projection forms sharp peaks and gaps, as text lines do when aligned.
            for (int i = 1; i < bak.Length; i++) som += (bak[i] - bak[i - 1]) * (bak[i] - bak[i - 1]);
            return som;
        }
        var data = k.LockBits(new Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        // A margin of 1/40 on each side is skipped; pixels with R+G+B below 420 count as ink,
        // stored relative to the centre.
        for (int y = h / 40; y < h - h / 40; y++)
        {
            byte* rij = (byte*)data.Scan0 + y * data.Stride;
            for (int x = w / 40; x < w - w / 40; x++)
                if (rij[x * 3] + rij[x * 3 + 1] + rij[x * 3 + 2] < 420) punten.Add((x - w / 2, y - h / 2));
        }
        k.UnlockBits(data);
        // Too few dark points, or more than a third of the pixels dark, gives no usable lines and
        // returns 0.
        if (punten.Count < 200 || punten.Count > w * h / 3) return 0;
        // bij zeer veel punten: alleen een regelmatige steekproef meetellen
        if (punten.Count > 60000) { int stap = punten.Count / 60000 + 1; punten = punten.Where((_, i) => i % stap == 0).ToList(); }
        // grove zoektocht, daarna fijner rond het beste antwoord
        double beste = 0, ben = Score(0);
        // Coarse search from -10° to 10° in 0.25° steps; a new angle must beat the best by 0.1%,
        // so near-ties stay at 0.
        for (double d = -10; d <= 10; d += 0.25) { double s = Score(d); if (s > ben * 1.001) { ben = s; beste = d; } }
        // Fine search within ±0.25° of the coarse result in 0.05° steps.
        for (double d = beste - 0.25; d <= beste + 0.25; d += 0.05) { double s = Score(d); if (s > ben) { ben = s; beste = d; } }
        // Angles under 0.08° count as straight; others are rounded to two decimals.
        return Math.Abs(beste) < 0.08 ? 0 : (float)Math.Round(beste, 2);
    }

    // ===============================================================
    // VERPAKKEN — het beeld zoals het IN de PDF komt te staan
    // ===============================================================

    /// <summary>Maakt van een bewerkt beeld de bytes van één afbeelding-object in de PDF.</summary>
    public static NieuwBeeld Verpak(Bitmap b, Kleuren k)
    {
        // kleur en grijs: JPEG
        if (k != Kleuren.ZwartWit)
            return new NieuwBeeld(Bewerkingen.Jpeg(b, 84), b.Width, b.Height, false);
        // zwart-wit: één bit per pixel, een gezette bit is wit
        int rij = (b.Width + 7) / 8;
        // The buffer starts at zero, so every bit not set below stays black.
        var bits = new byte[rij * b.Height];
        var data = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        unsafe
        {
            for (int y = 0; y < b.Height; y++)
            {
                byte* pixel = (byte*)data.Scan0 + y * data.Stride;
                for (int x = 0; x < b.Width; x++)
                    if (pixel[x * 3] > 127) bits[y * rij + x / 8] |= (byte)(0x80 >> (x & 7));
            }
        }
        b.UnlockBits(data);
        return new NieuwBeeld(bits, b.Width, b.Height, true);
    }

    /// <summary>Een afbeelding die al IN de PDF stond, terug uit pdfium tot een gewoon beeld.</summary>
    public static unsafe Bitmap? Lees(nint obj)
    {
        nint bitmap = Native.FPDFImageObj_GetBitmap(obj);
        if (bitmap == IntPtr.Zero) return null;
        try
        {
            int b = Native.FPDFBitmap_GetWidth(bitmap), h = Native.FPDFBitmap_GetHeight(bitmap);
            int rijLengte = Native.FPDFBitmap_GetStride(bitmap);
            // PDFium bitmap format 1 is grey (1 byte per pixel), 2 is BGR (3 bytes), and 3 and 4
            // carry a fourth byte, which is skipped.
            int kleuren = Native.FPDFBitmap_GetFormat(bitmap) switch { 1 => 1, 2 => 3, _ => 4 };
            var r = new Bitmap(b, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            var data = r.LockBits(new Rectangle(0, 0, b, h), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            // The buffer belongs to the PDFium bitmap, so the pixels are copied out before the
            // finally block destroys it, which happens on errors too.
            byte* bron = (byte*)Native.FPDFBitmap_GetBuffer(bitmap);
            for (int y = 0; y < h; y++)
            {
                byte* van = bron + y * rijLengte;
                byte* naar = (byte*)data.Scan0 + y * data.Stride;
                // PDFium and the 24-bit bitmap both store blue, green, red, so bytes copy across
                // directly; grey is repeated into all three channels.
                for (int x = 0; x < b; x++, van += kleuren, naar += 3) { naar[0] = van[0]; naar[1] = kleuren == 1 ? van[0] : van[1]; naar[2] = kleuren == 1 ? van[0] : van[2]; }
            }
            r.UnlockBits(data);
            return r;
        }
        finally { Native.FPDFBitmap_Destroy(bitmap); }
    }
}
