/*
 * The built-in self-test without a window (--proef map) and what the tests share: the sample
 * document, a photo-like picture and a count of dark pixels. Run writes one line per check and
 * returns 0 only when every check passed; an exception counts as a failed check.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Pdf;

public static class Proef
{
    public static int Run(string map)
    {
        Directory.CreateDirectory(map);
        int fouten = 0;
        // moet is the callback ProefInhoud.Alles uses for each check; through the closure it
        // raises fouten on every failure.
        void moet(bool goed, string wat)
        {
            Console.WriteLine((goed ? "goed  " : "FOUT  ") + wat);
            if (!goed) fouten++;
        }
        // An exception stops the remaining checks and counts as a single failure.
        try { ProefInhoud.Alles(map, moet); }
        catch (Exception ex) { moet(false, "onverwacht: " + ex); }
        Console.WriteLine(fouten != 0 ? $"\n{fouten} fout(en)." : "\nAlles goed.");
        return fouten != 0 ? 1 : 0;
    }

    /// <summary>Hoeveel pixels in het vak donker zijn.</summary>
    public static int Donker(Bitmap b, Rectangle vak)
    {
        int aantal = 0;
        // The rectangle is clamped to the bitmap, so a box partly outside counts only the inside
        // pixels, and one fully outside counts zero.
        for (int y = Math.Max(0, vak.Top); y < Math.Min(b.Height, vak.Bottom); y++)
            for (int x = Math.Max(0, vak.Left); x < Math.Min(b.Width, vak.Right); x++)
            {
                var c = b.GetPixel(x, y);
                // A pixel is dark when its channel sum is below 384: (100,100,100) sums to 300 and
                // counts, (128,128,128) sums to 384 and does not.
                if (c.R + c.G + c.B < 3 * 128) aantal++;
            }
        return aantal;
    }

    /// <summary>Een beeld als een foto: lucht, zon en heuvels, zonder fel rood.</summary>
    public static Bitmap Foto(int breed, int hoog)
    {
        var b = new Bitmap(breed, hoog, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(b);
        Stijl.Hoogkwaliteit(g);
        // A 90-degree gradient runs top to bottom, from the darker blue to the pale one.
        using (var lucht = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, breed, hoog),
                   Color.FromArgb(70, 130, 200), Color.FromArgb(200, 225, 245), 90f))
            g.FillRectangle(lucht, 0, 0, breed, hoog);
        using (var zon = new SolidBrush(Color.FromArgb(250, 220, 120)))
            g.FillEllipse(zon, breed * 0.7f, hoog * 0.12f, hoog * 0.2f, hoog * 0.2f);
        using (var ver = new SolidBrush(Color.FromArgb(90, 150, 90)))
            g.FillEllipse(ver, -breed * 0.2f, hoog * 0.55f, breed * 0.9f, hoog * 0.8f);
        using (var dichtbij = new SolidBrush(Color.FromArgb(50, 110, 50)))
            g.FillEllipse(dichtbij, breed * 0.3f, hoog * 0.65f, breed, hoog * 0.7f);
        return b;
    }

    /// <summary>Het voorbeeld: een huurovereenkomst van zes pagina's met een formulierveld "adres".</summary>
    public static byte[] Voorbeeld()
    {
        const int aantal = 6;
        byte[] pdf;
        using (var doc = PdfDoc.Nieuw())
        {
            // x en y van boven gemeten, zoals de proeven ze lezen.
            void T(int p, string tekst, double x, double y, float grootte = 11) =>
                doc.Tekst(p, tekst, grootte, Color.Black, 1, 0, 0, 1, x, 842 - y);
            // L flips y the same way as T and draws 0.8-point black lines.
            void L(int p, params (double x, double y)[] punten) =>
                doc.Lijn(p, [.. punten.Select(q => (q.x, 842 - q.y))], 0.8f, Color.Black);
            // Eerst alle pagina's: een nieuwe pagina sluit de open pagina's, met wat er nog niet vastlag.
            for (int p = 0; p < aantal; p++) doc.NieuwePagina(p, 595, 842);
            // The footer at 810 from the top is 32 points above the bottom of the 842-point page.
            for (int p = 0; p < aantal; p++) T(p, $"Pagina {p + 1} van {aantal}", 260, 810, 9);
            T(0, "Huurovereenkomst garagebox", 72, 80, 20);
            T(0, "Deze overeenkomst is gesloten tussen de verhuurder en de huurder.", 72, 120);
            T(0, "Er is een garagebox te huren aan de rand van de stad.", 72, 140);
            T(0, "De huurprijs bedraagt 95 euro per maand, vooruit te betalen.", 72, 160);
            T(0, "Elke maand volgt een factuur. De opzegtermijn is een maand.", 72, 180);
            T(0, "De huurder gebruikt de box alleen voor de auto en de spullen die", 72, 200);
            // Een regel in losse stukken, met ruimte ertussen zoals tabs die geven.
            double x = 72;
            using (var maat = new Font("Arial", 100f, GraphicsUnit.Pixel))
                foreach (var stuk in new[] { "daarbij horen. Opslag van", "brandbare stoffen", "is", "niet toegestaan." })
                {
                    T(0, stuk, x, 220);
                    // Measuring at 100 px and scaling to 11 points keeps rounding small: a piece
                    // 500 px wide advances x by 500/100*11 + 5 = 60.
                    x += TextRenderer.MeasureText(stuk, maat, Size.Empty, TextFormatFlags.NoPadding).Width / 100.0 * 11 + 5;
                }
            T(0, "Gegevens", 72, 270, 14);
            T(0, "Box 14, Industrieweg 3, Utrecht", 72, 296);
            T(0, "Naam:", 72, 326);
            T(0, "Adres:", 72, 351);
            T(0, "Plaats en datum:", 72, 378);
            // The closed path is a 10×10 square, the checkbox; its text starts at 92, right of it.
            L(0, (73.5, 418), (83.5, 418), (83.5, 428), (73.5, 428), (73.5, 418));
            T(0, "Ik ga akkoord met de voorwaarden.", 92, 427);
            T(0, "Handtekening huurder:", 72, 600);
            L(0, (345, 600), (495, 600));
            T(1, "Een proefdocument om de bewerkingen mee te proberen.", 72, 80);
            T(1, "Draai deze pagina, verplaats hem of haal hem weg.", 72, 100);
            for (int p = 2; p < aantal; p++)
                T(p, $"Bijlage {p - 1}: voorwaarden, deel {p - 1}.", 72, 80);
            // Each page is fixed only after all text and lines are added, and before Bewaar.
            for (int p = 0; p < aantal; p++) doc.Vastleggen(p);
            pdf = doc.Bewaar();
        }

        // Het formulierveld "adres", met PDFsharp.
        using var pd = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        var pagina = pd.Pages[0];
        var veld = new PdfDictionary(pd);
        veld.Elements.SetName("/Type", "/Annot");
        veld.Elements.SetName("/Subtype", "/Widget");
        veld.Elements.SetName("/FT", "/Tx");
        veld.Elements.SetString("/T", "adres");
        veld.Elements.SetString("/V", "Dorpsstraat 1");
        veld.Elements.SetString("/DA", "/Helv 11 Tf 0 g");
        // Annotation flag 4 is Print, so the field also appears when printed.
        veld.Elements.SetInteger("/F", 4);
        // PDF y runs upward, so 485 to 505 is 337 to 357 from the top, around the "Adres:" line at
        // 351.
        veld.Elements["/Rect"] = new PdfArray(pd, new PdfReal(150), new PdfReal(842 - 357), new PdfReal(520), new PdfReal(842 - 337));
        veld.Elements["/P"] = pagina.Reference;
        pd.Internals.AddObject(veld);
        // The page's annotation list becomes just this widget.
        pagina.Elements["/Annots"] = new PdfArray(pd, veld.Reference!);
        // This Helvetica font resource is named Helv, the name both DA strings refer to.
        var helv = new PdfDictionary(pd);
        helv.Elements.SetName("/Type", "/Font");
        helv.Elements.SetName("/Subtype", "/Type1");
        helv.Elements.SetName("/BaseFont", "/Helvetica");
        helv.Elements.SetName("/Encoding", "/WinAnsiEncoding");
        var letters = new PdfDictionary(pd);
        letters.Elements["/Helv"] = helv;
        var bronnen = new PdfDictionary(pd);
        bronnen.Elements["/Font"] = letters;
        var formulier = new PdfDictionary(pd);
        formulier.Elements["/Fields"] = new PdfArray(pd, veld.Reference!);
        formulier.Elements.SetString("/DA", "/Helv 0 Tf 0 g");
        formulier.Elements["/DR"] = bronnen;
        // No appearance stream is written for the field, so NeedAppearances asks the viewer to
        // build one.
        formulier.Elements.SetBoolean("/NeedAppearances", true);
        pd.Internals.Catalog.Elements["/AcroForm"] = formulier;
        var uit = new MemoryStream();
        // With false the stream stays open, so ToArray can read it afterwards.
        pd.Save(uit, false);
        return uit.ToArray();
    }
}
