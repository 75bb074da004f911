/*
 * Builds its test inputs in memory and runs an end-to-end self-test of the editor, reporting each
 * check to the moet callback as a pass flag plus a message. Alles writes the sample document into
 * the given folder and works through reading, searching, editing, undo, deletion, rotation and
 * saving on one Werkstuk. It then runs Dubbel, Afbeeldingen and Scan, each on its own file in the
 * same folder. Scanbeeld and Scans turn the sample's first page into skewed, tinted bitmaps and
 * wrap them as PDF pages, so the scan tests need no outside files. Venster drives a Hoofdvenster
 * through its test hooks the way a mouse and keyboard would. Anders and Midden are the shared
 * pixel and position comparisons.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Pdf;

// De proef. Geen bestanden nodig: de voorbeeldpagina is in de proef zelf
// opgebouwd, zodat ook de lezer die we meebouwen er een heeft.
internal static class ProefInhoud
{
    // Een paginabeeld zoals een scanner het levert: ietwat scheef, iets uitgezoomd,
    // met een vleug vuil en een rand op papier dat ooit wit was.
    public static Bitmap Scanbeeld(float hoek, bool vuil = true)
    {
        // Renders page 0 of the sample at the scan's pixel size; the rendered sheet lives until
        // the method returns, after it has been drawn into the new bitmap.
        using var doc = PdfDoc.Open(Proef.Voorbeeld());
        using var vel = doc.Teken(0, 1654, 2339, true, true); // A4 op 200 dpi
        var scan = new Bitmap(1654, 2339, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(scan))
        {
            g.Clear(Color.White);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Rotates about the centre: move the origin to the middle, rotate by hoek degrees,
            // move back, so the page turns around (827, 1169.5) rather than its top-left corner.
            // The corners that turn away keep the white from Clear.
            g.TranslateTransform(scan.Width / 2f, scan.Height / 2f);
            g.RotateTransform(hoek);
            g.TranslateTransform(-scan.Width / 2f, -scan.Height / 2f);
            g.DrawImage(vel, new Rectangle(0, 0, scan.Width, scan.Height));
            // The transform is reset before staining, so the tint and the shade cover the whole
            // upright bitmap.
            g.ResetTransform();
            // Without vuil the clean rotated page is returned early; the using block still
            // disposes the Graphics.
            if (!vuil) return scan;
            // An alpha-60 yellowish wash over the whole sheet, which the PapierWit check further
            // down has to remove again.
            using (var b = new SolidBrush(Color.FromArgb(60, 190, 170, 120)))
                g.FillRectangle(b, 0, 0, scan.Width, scan.Height);
            // A gradient from transparent to alpha-80 black at 20 degrees darkens towards its far
            // end, near the corner that the papier-wit check samples at (1600, 2300).
            using (var b = new LinearGradientBrush(new Rectangle(0, 0, scan.Width, scan.Height), Color.FromArgb(0, 0, 0, 0), Color.FromArgb(80, 0, 0, 0), 20f))
                g.FillRectangle(b, 0, 0, scan.Width, scan.Height);
        }
        return scan;
    }

    // Een PDF die bestaat uit scans, pagina's van 595x842 punten zoals de scanner ze schreef.
    public static byte[] Scans(params float[] hoeken)
    {
        // First a document with one empty 595x842 page per angle, saved to bytes, so that each
        // page can then be replaced by its index.
        using var doc = PdfDoc.Nieuw();
        for (int k = 0; k < hoeken.Length; k++) doc.NieuwePagina(k, 595, 842);
        var pdf = doc.Bewaar();
        for (int k = 0; k < hoeken.Length; k++)
        {
            using var bron = Scanbeeld(hoeken[k]);
            // Each pass feeds the previous bytes back in and receives new ones. The matrix [595,
            // 0, 0, 842, 0, 0] stretches the image's unit square over the full page, and the
            // rectangle keeps the whole page.
            pdf = Ingreep.VervangPagina(pdf, k, Beeldwerk.Verpak(bron, Kleuren.Kleur),
                [595, 0, 0, 842, 0, 0], new RectangleF(0, 0, 595, 842));
        }
        return pdf;
    }

    // De strook gebruikt opgemaakte tekstblokken: ze wikkelen regels af en rafelen
    // ze uit zodra de ruimte krap wordt. De proef leest daarom alleen de tekst
    // zonder de opmaak.
    private static string Plat(string s) => string.Join(' ', s.Split([' ', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries));

    // Hoeveel pixels in het stuk anders zijn.
    private static int Anders(Bitmap a, Bitmap b, Func<int, int, bool> tel)
    {
        // Counts only the pixels for which tel returns true. b is read at a's coordinates, so it
        // must be at least as large as a.
        var aantal = 0;
        for (int y = 0; y < a.Height; y++)
            for (int x = 0; x < a.Width; x++)
            {
                if (!tel(x, y)) continue;
                var (ka, kb) = (a.GetPixel(x, y), b.GetPixel(x, y));
                // A pixel counts as different when the summed channel distances exceed 60. For
                // example, (200, 200, 200) against (180, 180, 170) gives 20 + 20 + 30 = 70 and
                // counts, while slight anti-aliasing differences below that sum do not.
                if (Math.Abs(ka.R - kb.R) + Math.Abs(ka.G - kb.G) + Math.Abs(ka.B - kb.B) > 60) aantal++;
            }
        return aantal;
    }

    /// <summary>
    /// The steps below share one Werkstuk and each works on the state the previous step left, for
    /// instance the deletion after Vooruit sees the price already changed to € 110,50.
    /// </summary>
    public static void Alles(string map, Action<bool, string> moet)
    {
        var ruw = Path.Combine(map, "inhoud.pdf");
        // The sample is written to disk so that Werkstuk opens a real path; the saved copy later
        // goes into the same folder.
        File.WriteAllBytes(ruw, Proef.Voorbeeld());
        using (var werk = Werkstuk.Open(ruw))
        {
            // --- lezen: tekst en waar hij staat -------------------------------
            var inhoud = werk.Inhoud(0);
            // The page must be read as text rather than as a scan, with the heading as one whole
            // line.
            moet(!inhoud.Scan && inhoud.Regels.Any(r => r.Tekst == "Huurovereenkomst garagebox"),
                $"tekst gelezen: {inhoud.Regels.Count} regels");
            // Klein geschreven in de zin, gezocht in hoofdletters.
            var (ig, eg) = inhoud.Zoek("HUURPRIJS").Single();
            // Zoek returns character ranges into Tekst. The slice shows that the hit keeps its
            // lowercase spelling, and a word on one line should give exactly one box.
            moet(inhoud.Tekst[ig..eg] == "huurprijs" && inhoud.Vakken(ig, eg).Count == 1, "zoeken, ongeacht hoofdletters");
            var vak = inhoud.Vakken(ig, eg)[0];
            // Takes the centre of that box, maps it back to a character position with Grens and
            // widens it to a word with Woord. Trim allows the range to include a neighbouring
            // space.
            var (a, b) = inhoud.Woord(inhoud.Grens(new PointF(vak.X + vak.Width / 2, vak.Y + vak.Height / 2)));
            moet(inhoud.Tekst[a..b].Trim() == "huurprijs", "woord onder de muis: " + inhoud.Tekst[a..b]);

            // --- wijzigen: de regel krijgt een andere tekst, de rest blijft ---
            using var beeld = werk.Doc.Teken(0, 595, 842, true, true);
            // The render just above was taken before the change, so the two renders can be
            // compared pixel by pixel.
            var regel = inhoud.Regels.First(r => r.Tekst.StartsWith("De huurprijs"));
            // Edits by line number with the full new text; the euro sign and the decimals make the
            // line longer than before.
            werk.WijzigTekst(0, (regel.Nummer, regel.Tekst.Replace("95 euro", "€ 110,50")));
            using var beeldNa = werk.Doc.Teken(0, 595, 842, true, true);
            // Saved for looking at only; no check reads this PNG.
            beeldNa.Save(Path.Combine(map, "gewijzigd.png"));
            var rv = RectangleF.Inflate(regel.Vak, 60, 3); // ver genoeg buiten de tekst
            // Plat removes line breaks, so the check still passes if the longer line wraps. The
            // phrase shows the words kept their reading order.
            moet(Plat(werk.Inhoud(0).Tekst).Contains("bedraagt € 110,50 per maand, vooruit"), "regel gewijzigd, in leesvolgorde");
            // LeesTekst reads the document's own text, apart from the Inhoud view.
            moet(!werk.Doc.LeesTekst(0).Contains("95 euro"), "de oude tekst is echt weg");
            // Zero different pixels outside rv and more than 20 inside: the edit is visible, yet
            // it stays within the widened line box.
            moet(Anders(beeld, beeldNa, (x, y) => !rv.Contains(x, y)) == 0
                 && Anders(beeld, beeldNa, (x, y) => rv.Contains(x, y)) > 20, "de rest van de pagina is gelijk gebleven");

            // --- ongedaan maken -----------------------------------------------
            werk.Terug();
            // After Terug the old amount is back in the document text.
            moet(werk.Doc.LeesTekst(0).Contains("95 euro"), "wijziging ongedaan gemaakt");
            // Vooruit reapplies the edit, so the later steps run on the changed page and the saved
            // file contains 110,50.
            werk.Vooruit();

            // --- wissen op leesvolgorde, ook een stuk dat door tabs loopt ---
            inhoud = werk.Inhoud(0);
            // van and tot are offsets into the current Tekst. The cut starts at "Opslag van" and
            // ends just before "niet toegestaan", so that phrase itself survives, as the check
            // after it expects.
            var van = inhoud.Tekst.IndexOf("Opslag van", StringComparison.Ordinal);
            var tot = inhoud.Tekst.IndexOf("niet toegestaan", StringComparison.Ordinal);
            werk.WisTekst(0, van, tot);
            // With the text flattened, the sentence before the cut must join directly onto the
            // text after it, with no leftover words in between.
            moet(!werk.Doc.LeesTekst(0).Contains("brandbare")
                 && Plat(werk.Inhoud(0).Tekst).Contains("daarbij horen. niet toegestaan"), "gekozen tekst weggehaald");

            // --- regel wijzigen, een andere taal: de gekozen stukken winnen ---
            inhoud = werk.Inhoud(0);
            var kop = inhoud.Regels.First(r => r.Tekst.StartsWith("Huurovereenkomst"));
            // The new heading contains ż and Ω, and the check reads them back from the document
            // rather than from Inhoud.
            werk.WijzigTekst(0, (kop.Nummer, "Umowa najmu garażu Ω"));
            moet(werk.Doc.LeesTekst(0).Contains("garażu Ω"), "tekens die het lettertype niet heeft");

            // --- een gedraaide pagina blijft te bewerken, zoals een scan -------
            werk.Draai([1], 90);
            // Page 1 has just been rotated by 90 with Draai; its lines are still found by their
            // text and edited by number.
            var tweede = werk.Inhoud(1).Regels.First(r => r.Tekst.StartsWith("Een proefdocument"));
            werk.WijzigTekst(1, (tweede.Nummer, "Een aangepast document, gedraaid."));
            // Both the new text and the rotation of 90 must survive the edit.
            moet(werk.Doc.LeesTekst(1).Contains("aangepast") && werk.Doc.Draaiing(1) == 90,
                "tekst gewijzigd op een gedraaide pagina");

            // --- opslaan en weer lezen ----------------------------------------
            var nieuw = Path.Combine(map, "inhoud-gewijzigd.pdf");
            werk.Opslaan(nieuw);
            // Reopens the saved bytes with a fresh PdfDoc, so the checks read the file and not the
            // edited state in memory.
            using var weer = PdfDoc.Open(File.ReadAllBytes(nieuw));
            moet(weer.Aantal == 6 && weer.HeeftFormulier && weer.LeesTekst(0).Contains("110,50"),
                "opgeslagen, formulier blijft werken");
        }
        // The remaining groups each create their own file in map; the Werkstuk above is already
        // disposed by then.
        Dubbel(map, moet);
        Afbeeldingen(map, moet);
        Scan(map, moet);
    }

    // PDF-bouwers tekenen tekst die ze wijzigden soms twee keer over na een afronding
    // op hele punten. Dan staat hij op de pagina twee keer, precies op elkaar.

    private static void Dubbel(string map, Action<bool, string> moet)
    {
        var ruw = Path.Combine(map, "dubbel.pdf");
        using (var doc = PdfDoc.Nieuw())
        {
            doc.NieuwePagina(0, 595, 842);
            // x is 72 and then 72.3: two draws of the same string, 0.3 point apart.
            foreach (var x in new double[] { 72, 72.3 })
                doc.Tekst(0, "Geheim bedrag 500", 20, Color.Black, 1, 0, 0, 1, x, 700);
            doc.Vastleggen(0);
            File.WriteAllBytes(ruw, doc.Bewaar());
        }
        using var werk = Werkstuk.Open(ruw);
        // Eén keer gelezen, niet twee keer.
        moet(werk.Inhoud(0).Regels.Count == 1 && werk.Inhoud(0).Stukken[0].Dubbel.Count == 1, "dubbel getekende tekst herkend");
        // Wijzigen houdt beide lagen, zodat de tekst even vet blijft.
        werk.WijzigTekst(0, (0, "Bedrag 7"));
        // After the edit there must still be one line with one duplicate, and an even object count
        // on the page, which fits both layers being kept.
        moet(werk.Inhoud(0).Regels is [var r] && r.Tekst == "Bedrag 7"
             && werk.Inhoud(0).Stukken[0].Dubbel.Count == 1
             && werk.Doc.AantalObjecten(0) % 2 == 0,
            "dubbel getekende tekst gewijzigd, blijft even vet");
        // Empties the line, and Stap is called before the next part draws on the same page.
        werk.WijzigTekst(0, (0, ""));
        werk.Stap();
        // Ook getekend uit losse teken-opdrachten.
        void T(double x, string t) { werk.Doc.Tekst(0, t, 20, Color.Black, 1, 0, 0, 1, x, 600); werk.Doc.Vastleggen(0); werk.InhoudVeranderd(); }
        T(72, "Saldo 1200 euro");
        T(72, "Saldo");
        // Places "1200 euro" where the '1' of the first draw sits: 72 plus the '1''s distance from
        // the first glyph. If that distance were 70, it would land at 142, so every glyph is
        // painted twice by separate draw commands.
        T(72 + werk.Inhoud(0).Tekens.First(t => t.C == '1').X - werk.Inhoud(0).Tekens[0].X, "1200 euro");
        werk.Doc.Vastleggen(0);
        werk.InhoudVeranderd();
        // The flattened text must equal the phrase exactly, so any glyph read twice makes it fail.
        moet(Plat(werk.Inhoud(0).Tekst) == "Saldo 1200 euro", "tweede laag niet dubbel gelezen: " + Plat(werk.Inhoud(0).Tekst));
        werk.WijzigTekst(0, (0, ""));
        using var beeld = werk.Doc.Teken(0, 595, 842, true, true);
        // With the line emptied, Donker over the whole 595x842 render must return 0, so neither
        // layer may remain.
        moet(Proef.Donker(beeld, new System.Drawing.Rectangle(0, 0, 595, 842)) == 0,
            "dubbel getekende tekst helemaal weg");
    }

    // Een foto op een gewone pagina: vervangen en verwijderen raakt alleen die ene pagina.
    private static void Afbeeldingen(string map, Action<bool, string> moet)
    {
        // Rood tests one pixel for strong red with little green, which the replacement fill (220,
        // 20, 20) meets.
        static bool Rood(Bitmap y, int px, int py) { var c = y.GetPixel(px, py); return c.R > 190 && c.G < 70; }
        var foto = Path.Combine(map, "foto.jpg");
        using (var bron = Proef.Foto(800, 500)) File.WriteAllBytes(foto, Bewerkingen.Jpeg(bron));
        // De foto wordt door een ander programma toegevoegd, niet door dit programma zelf.
        var ruw = Path.Combine(map, "met-foto.pdf");
        // The photo PDF is written with PdfSharp directly, placing the 800x500 JPEG in a 240x150
        // box at (100, 200) on each of the two pages.
        using (var doc = new PdfSharp.Pdf.PdfDocument())
        {
            using var f = PdfSharp.Drawing.XImage.FromFile(foto);
            // Twee pagina's met dezelfde foto: anders raakt dit bewerken er wellicht ook
            // een die hij niet mag.
            for (int k = 0; k < 2; k++)
                using (var g = PdfSharp.Drawing.XGraphics.FromPdfPage(doc.AddPage())) g.DrawImage(f, 100, 200, 240, 150);
            doc.Save(ruw);
        }
        // En tekst op dezelfde pagina's, die moet blijven staan.
        using (var doc = PdfDoc.Open(File.ReadAllBytes(ruw)))
        {
            // Reopened with PdfDoc to add a text line to both pages, then saved over the same
            // file.
            for (int k = 0; k < 2; k++)
            {
                doc.Tekst(k, "Tekst boven de foto", 14, Color.Black, 1, 0, 0, 1, 100, 700);
                doc.Vastleggen(k);
            }
            File.WriteAllBytes(ruw, doc.Bewaar());
        }
        using var werk = Werkstuk.Open(ruw);
        // (200, 270) lies inside the box from (100, 200) to (340, 350). The box is expected back
        // at X 100 and Y 200, the same numbers given to DrawImage.
        var beeld = werk.Inhoud(0).BeeldOp(new PointF(200, 270));
        moet(beeld is { Breed: 800, Hoog: 500 } && Math.Abs(beeld.Vak.X - 100) < 1 && Math.Abs(beeld.Vak.Y - 200) < 1
             && !werk.Inhoud(0).Scan,
            "afbeelding gevonden: " + beeld?.Breed + "x" + beeld?.Hoog + " op " + beeld?.Vak);
        // The image object is decoded back to a bitmap; because of the null-conditional, a failed
        // read fails the check instead of throwing.
        using (var origineel = Beeldwerk.Lees(beeld.Object))
            moet(origineel?.Width == 800, "afbeelding gelezen");

        using var nieuw = new Bitmap(300, 300, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(nieuw)) g.Clear(Color.FromArgb(220, 20, 20));
        // A 300x300 red square replaces the photo; 0.625 equals 150/240, the box's height over its
        // width.
        werk.WijzigBeeld(0, beeld.Plek, Beeldwerk.Verpak(nieuw, Kleuren.Kleur), false, 0.625, 1.0);
        using var pag = werk.Doc.Teken(0, 595, 842, true, true);
        using var elders = werk.Doc.Teken(1, 595, 842, true, true);
        pag.Save(Path.Combine(map, "vervangen.png"));
        // Red at x 220 but not at 110 or 330, all at y 275. A 150-wide square centred in the
        // 240-wide box would span x 145 to 295.
        moet(Rood(pag, 220, 275) && !Rood(pag, 110, 275) && !Rood(pag, 330, 275),
             "afbeelding vervangen, niet uitgerekt");
        // The same spot on the other page must not have turned red.
        moet(!Rood(elders, 220, 275), "dezelfde foto op pagina 2 is niet veranderd");
        // Passing null as the image removes it. Plek is read afresh from Inhoud because the
        // replacement above changed the page.
        werk.WijzigBeeld(0, werk.Inhoud(0).Beelden[0].Plek, null, false, 1.0, 1.0);
        moet(werk.Inhoud(0).Beelden.Count == 0 && werk.Inhoud(1).Beelden.Count == 1 && werk.Doc.LeesTekst(0).Contains("boven de foto"),
            "afbeelding verwijderd, tekst blijft");
    }

    // De scanstrook: herkennen, draaien, wijzigen en de hele strook bewerken.
    private static void Scan(string map, Action<bool, string> moet)
    {
        var ruw = Path.Combine(map, "scan.pdf");
        // Twee pagina's: een rechte en een die 2,5 graden scheef ligt.
        File.WriteAllBytes(ruw, Scans(0, 2.5f));
        using var werk = Werkstuk.Open(ruw);
        // A freshly opened scan must count as a scan that has not yet been recognised.
        moet(werk.Inhoud(0) is { Scan: true, Herkend: false } && werk.Inhoud(1).Scan, "scan herkend als scan");

        using (var beeld = werk.ScanBeeld(1))
        {
            // ScanBeeld should give back roughly the 1654-pixel width the scan was built with,
            // within 12 pixels.
            moet(Math.Abs(beeld.Width - 1654) < 12, $"scan op eigen resolutie: {beeld.Width}x{beeld.Height}");
            var hoek = Beeldwerk.ZoekHoek(beeld);
            // The page was drawn turned by +2.5 degrees, so ZoekHoek must return about -2.5 within
            // 0.15.
            moet(Math.Abs(hoek + 2.5f) < 0.15f, $"scheefstand gevonden: {hoek} (verwacht -2,5)");
        }

        // Tekst uit beelden. Vergelijken tegen wat de gewone strook leest: dezelfde
        // woorden, en waar ze staan klopt met die ene scheefstand van 2,5 graden.
        if (Ocr.Beschikbaar)
        {
            using var bron = PdfDoc.Open(Proef.Voorbeeld());
            // The unrotated sample read as text gives the reference positions for each word.
            PaginaInhoud gelezen = new(bron, 0);
            // Herkennen op de schaal die de strook ook kiest.
            var beelden = new List<(int, List<Woord>, float)>();
            foreach (var k in new[] { 0, 1 })
            {
                var maat = werk.Doc.Maat(k);
                // Renders each page at the factor Ocr.Schaal picks for its size, so f = 2 would
                // give 1190x1684 pixels for 595x842 points. f travels with the words into
                // ZetHerkend.
                var f = Ocr.Schaal(maat);
                using var klein = werk.Doc.Teken(k, (int)Math.Round(maat.Width * f), (int)Math.Round(maat.Height * f), false, false);
                // GetAwaiter().GetResult() blocks until recognition finishes, as this method is
                // synchronous.
                beelden.Add((k, Ocr.Herken(klein).GetAwaiter().GetResult(), f));
            }
            // Met verborgen tekst staat de tekst nog wel op de scan, zichtbaar mag hij niet zijn.
            using var eerder = werk.Doc.Teken(1, 595, 842, true, true);
            werk.ZetHerkend(beelden, stap: true);
            using var na = werk.Doc.Teken(1, 595, 842, true, true);
            // Page 1 rendered before and after adding the hidden text must match at every pixel.
            moet(Anders(eerder, na, (_, _) => true) == 0, "herkende tekst is onzichtbaar");

            foreach (var k in new[] { 0, 1 })
            {
                var q = werk.Inhoud(k);
                // The expected rotation in radians: 0 for page 0 and 2.5 degrees for page 1.
                var op = Math.PI * k * 2.5 / 180;
                double ver = 0; int gevonden = 0;
                string[] zoek = ["garagebox te huren", "opzegtermijn", "Opslag", "Gegevens", "akkoord", "factuur"];
                foreach (var woord in zoek)
                {
                    var s = q.Zoek(woord);
                    // A word that is not found is skipped and not counted.
                    if (s is not [var h, ..]) continue;
                    gevonden++;
                    var p = Midden(q, h);
                    var g = Midden(gelezen, gelezen.Zoek(woord)[0]);
                    // draaien om het midden van de pagina, zoals de scan scheef ligt
                    var (cx, cy) = (g.X - 297.5, g.Y - 421f);
                    // Standard 2D rotation about the page centre (297.5, 421). On page 1, a point
                    // 100 points right of centre moves to about (397.4, 425.4).
                    var rx = 297.5 + cx * Math.Cos(op) - cy * Math.Sin(op);
                    var ry = 421 + cx * Math.Sin(op) + cy * Math.Cos(op);
                    // ver keeps the largest distance over the words found, so one word more than 5
                    // points off fails the page.
                    ver = Math.Max(ver, Math.Sqrt((p.X - rx) * (p.X - rx) + (p.Y - ry) * (p.Y - ry)));
                }
                // Eén woord mag ontbreken.
                moet(q.Herkend && gevonden >= 5 && ver < 5, $"tekst herkend op pagina {k + 1}: {gevonden} van {zoek.Length} gevonden, hooguit {ver:0.0} pt ernaast");
            }
            // Recognised text on page 0 can be searched, but Regels stays empty, so no line is
            // offered for editing.
            moet(werk.Inhoud(0).Regels.Count == 0, "herkende tekst is niet los te wijzigen");
        }
        else moet(true, "tekstherkenning overgeslagen: geen taal op deze pc");

        // Pagina draaien en dan de scan bewerken: wat erop geplakt is schuift mee.
        werk.Draai([1], 90);
        // A check mark stuck at (400, 300) on the rotated page 1, to follow through the crop.
        var stuk = new MarkOpplak { Soort = Markering.Vink, Vak = new RectangleF(400, 300, 12, 12) };
        werk.Paginas[1].Opplakken.Add(stuk);
        var vooraf = werk.Doc.Maat(1);
        using (var was = werk.ScanBeeld(1))
        {
            // Snij gives fractions of the page: 10% in from the left, 5% from the top, 80% wide
            // and 90% high.
            var inst = new Beeldinstelling { PapierWit = true, Kleuren = Kleuren.ZwartWit, Snij = new RectangleF(0.1f, 0.05f, 0.8f, 0.9f), Wissen = [new RectangleF(0.40f, 0.30f, 0.10f, 0.10f)] };
            using var bew = Beeldwerk.Pas(was, inst, snijden: true);
            bew.Save(Path.Combine(map, "scan-zw.png"));
            werk.WijzigScans([(1, Beeldwerk.Verpak(bew, inst.Kleuren), inst.Snij)]);
            var na = werk.Doc.Maat(1);
            // The page size must become 0.8 times the old width and 0.9 times the old height; a
            // 595x842 page would become about 476x758.
            moet(Math.Abs(na.Width - vooraf.Width * 0.8) < 1 && Math.Abs(na.Height - vooraf.Height * 0.9) < 1,
                $"bijgesneden: {vooraf.Width:0}x{vooraf.Height:0} -> {na.Width:0}x{na.Height:0}");
            // Wat erop geplakt was schuift mee met het bijsnijden.
            var v = werk.Paginas[1].Opplakken[0].Vak;
            // The sticker moves back by the cut-off margins, 400 − 0.1 × width and 300 − 0.05 ×
            // height, for example 340.5 and 257.9 on a 595x842 page.
            moet(Math.Abs(v.X - (400 - 0.1 * vooraf.Width)) < 0.5 && Math.Abs(v.Y - (300 - 0.05 * vooraf.Height)) < 0.5,
                "wat erop geplakt was schuift mee");
            // Renders the page at half the edited bitmap's size and scales that bitmap to the same
            // size, so the two compare pixel for pixel.
            using var beeld = werk.Doc.Teken(1, bew.Width / 2, bew.Height / 2, true, true);
            using var verwacht = Beeldwerk.Naar24(bew, bew.Width / 2, bew.Height / 2);
            beeld.Save(Path.Combine(map, "scan-pagina.png"));
            var verschil = Anders(beeld, verwacht, (x, y) => (x + y) % 3 == 0); // een derde van de pixels
            // Of the compared third of the pixels, fewer than 3% may differ.
            moet(verschil < beeld.Width * beeld.Height / 3 * 0.03,
                $"de pagina toont het bewerkte beeld rechtop ({verschil} pixels anders)");
            moet(werk.Inhoud(1).Scan, "het blijft een scan");
        }

        // Papier wit: ook de schaduw in de hoek van de scan wordt wit.
        {
            // A fresh, straight, stained scan. After PapierWit, the pixel at (1600, 2300) in the
            // shaded corner must be above 245 in every channel.
            using var was = Scanbeeld(0);
            using var bew = Beeldwerk.Pas(was, new Beeldinstelling { PapierWit = true }, snijden: true);
            bew.Save(Path.Combine(map, "papier-wit.png"));
            var hoek = bew.GetPixel(1600, 2300);
            moet(hoek.R > 245 && hoek.G > 245 && hoek.B > 245, $"papier is wit, ook in de schaduw ({hoek.R},{hoek.G},{hoek.B})");
        }
        // Terug undoes the WijzigScans step, so the width measured before the crop returns.
        werk.Terug();
        moet(Math.Abs(werk.Doc.Maat(1).Width - vooraf.Width) < 0.1, "scan bewerken ongedaan gemaakt");
        // The bytes for pages 0 and 1 must be non-empty after all these edits.
        moet(werk.Bytes([0, 1]).Length > 0, "opslaan na scans");
    }

    // De hele werkrondte, met echte schermactiviteit: pagina's kijken, tekst
    // kiezen en wissen, een pagina wijzigen, opslaan, een scan rechtzetten en
    // doorzoeken. Elke handeling is er een zoals degene in het venster hem
    // maakt, niet een afkorting die iets anders zou kunnen doen.
    public static async Task Venster(Hoofdvenster f, string map, Action<bool, string> moet)
    {
        var ruw = Path.Combine(map, "inhoud.pdf");
        File.WriteAllBytes(ruw, Proef.Voorbeeld());
        // Open loads the file into the window, and the test hooks then expose its Werkstuk and
        // view.
        f.Open([ruw]);
        var werk = f.ProefWerkstuk;
        var v = f.ProefWeergave;
        v.Kies(Gereedschap.Kiezen);
        // Tekst kiezen: van het begin van een woord tot het eind van een ander.
        var p0 = werk.Inhoud(0);
        // Punt puts the start half a point inside "De huurprijs" and the end half a point inside
        // the end of "95 euro", so the drag should cover exactly those words.
        v.ProefSleep(Punt(p0, "De huurprijs"), Punt(p0, "95 euro", eind: true));
        moet(v.SelectieTekst() == "De huurprijs bedraagt 95 euro", "tekst gekozen met slepen: " + v.SelectieTekst());

        // Een woord met een dubbelklik, weghalen met Delete.
        var di = Punt(p0, "verhuurder");
        // Clicks 8 pixels right of the start of "verhuurder" with 2 as the click argument.
        v.ProefKlik(new Point(di.X + 8, di.Y), 2);
        moet(v.SelectieTekst().Trim() == "verhuurder", "dubbelklik kiest een woord: " + v.SelectieTekst());
        // aantal records the page count, so Delete must change the text and not remove a page.
        var aantal = werk.Aantal;
        f.ProefCmd(Keys.Delete);
        moet(werk.Aantal == aantal && !werk.Inhoud(0).Tekst.Contains("de verhuurder en"),
            "Delete haalt de gekozen tekst weg, niet de pagina");
        // Undo through the window's command string "terug".
        f.ProefOpdracht("terug");
        moet(werk.Inhoud(0).Tekst.Contains("de verhuurder en"), "en ongedaan gemaakt");

        // Zoeken gaat over alle pagina's en vindt ook wat op een andere staat.
        moet(await f.ProefZoek("pagina") >= 5, "zoeken over alle pagina's");
        // A search without hits must return 0.
        moet(await f.ProefZoek("bestaatniet") == 0, "niets gevonden is ook goed");
        f.ProefOpdracht("bewerken");
        moet(v.Gereedschap == Gereedschap.Bewerken, "gereedschap Bewerken aan");
        // With Bewerken on, clicking a line opens an input that holds the whole line.
        v.ProefKlik(Punt(werk.Inhoud(0), "Box 14"));
        moet(v.ProefInvoer?.Text == "Box 14, Industrieweg 3, Utrecht", "klik op een regel opent hem: " + v.ProefInvoer?.Text);
        v.ProefInvoer!.Text = "Box 27, Havenkade 12, Zwolle";
        // Klaar commits the input's text as the line's new text.
        v.Klaar();
        moet(werk.Inhoud(0).Regels.Any(r => r.Tekst == "Box 27, Havenkade 12, Zwolle"), "regel gewijzigd in het venster");
        // Opens the line just changed, to check it can be edited a second time.
        v.ProefKlik(Punt(werk.Inhoud(0), "Box 27"));
        v.ProefInvoer!.Text = "Box 28, Havenkade 12, Zwolle";
        v.Klaar();
        moet(werk.Inhoud(0).Regels.Any(r => r.Tekst == "Box 28, Havenkade 12, Zwolle"), "dezelfde regel nog een keer gewijzigd");
        // A line still open when the view gets another document is applied to the old one.
        v.ProefKlik(Punt(werk.Inhoud(0), "Box 28"));
        v.ProefInvoer!.Text = "Box 29, Havenkade 12, Zwolle";
        using (var ander = Werkstuk.Open(ruw))
        {
            v.W = ander;
            v.W = werk;
            moet(werk.Inhoud(0).Regels.Any(r => r.Tekst.StartsWith("Box 29")) && !ander.Inhoud(0).Tekst.Contains("Box 29"),
                "open regel blijft bij het oude stuk");
        }
        f.ProefOpslaan(Path.Combine(map, "inhoud-uit.pdf"));

        // Een scan openen, herkennen en rechtzetten. Zonder OCR wordt het herkennen
        // overgeslagen, het rechtzetten toetsen we altijd.
        var f2 = Path.Combine(map, "scan.pdf");
        // A one-page scan tilted by 1.5 degrees replaces the open document. werk is fetched again
        // because the window now holds a different Werkstuk.
        File.WriteAllBytes(f2, Scans(1.5f));
        f.Open([f2]);
        werk = f.ProefWerkstuk;
        moet(f.ProefStrook == "scan", "strook zegt dat het een scan is");
        if (Ocr.Beschikbaar)
        {
            // Recognition on page 0, after which the status reads "herkend" and the word is found
            // once.
            await f.ProefHerken([0]);
            moet(f.ProefStrook == "herkend" && await f.ProefZoek("opzegtermijn") == 1, "na herkennen kun je zoeken in de scan");
        }
        // A Hoek of -1.5 counters the 1.5-degree tilt.
        await f.ProefScan(0, new Beeldinstelling { Hoek = -1.5f, PapierWit = true });
        // Without OCR the || short-circuits, so ProefZoek is not awaited and the check passes.
        moet(!Ocr.Beschikbaar || (werk.Inhoud(0).Herkend && await f.ProefZoek("opzegtermijn") == 1), "na rechtzetten is de tekst opnieuw gelezen");
        f.ProefOpdracht("terug");
        // After one undo the tilt is back, so ZoekHoek again finds about -1.5.
        using (var beeld = werk.ScanBeeld(0)) moet(Math.Abs(Beeldwerk.ZoekHoek(beeld) + 1.5f) < 0.2f, "scan bewerken is in één stap terug");

        // "Ook op de andere scan", ticked, still holds once the dialog has closed.
        using (var beeld = werk.ScanBeeld(0))
        using (var dlg = new BeeldDialoog(beeld, true, 1))
        {
            IEnumerable<Control> Alle(Control c) => c.Controls.Cast<Control>().SelectMany(x => Alle(x).Prepend(x));
            dlg.Shown += (_, _) => { Alle(dlg).OfType<Vinkje>().Single(x => x.Text.StartsWith("Ook op")).Aan = true; dlg.DialogResult = DialogResult.OK; };
            dlg.ShowDialog(f);
            moet(dlg.OokAndere, "ook op de andere scan blijft aangevinkt");
        }

        // Een stuk tekst op de pagina, vanaf het venster: de paginacoördinaat werkt
        // terug naar een punt op het scherm.
        Point Punt(PaginaInhoud p, string t, int pagina = 0, bool eind = false)
        {
            // Uses the first hit and its first box. x sits half a point inside the start, or
            // inside the end when eind is set, and y at the box's vertical middle; ProefPunt then
            // turns this into a screen point.
            var (b, c) = p.Zoek(t)[0];
            var vak = p.Vakken(b, c)[0];
            return v.ProefPunt(pagina, eind ? vak.Right - 0.5f : vak.X + 0.5f, vak.Y + vak.Height / 2);
        }
    }

    // Het midden van een stuk tekst op de pagina.
    internal static PointF Midden(PaginaInhoud q, (int, int) u)
    {
        // The union of all boxes of the range gives one centre even for text that spans several
        // boxes. Aggregate without a seed throws on an empty list, so the range needs at least one
        // box.
        var v = q.Vakken(u.Item1, u.Item2).Aggregate(RectangleF.Union);
        return new(v.X + v.Width / 2, v.Y + v.Height / 2);
    }
}
