/*
 * Runs a test pass over every PDF under the given folders, tallying outcomes by label and
 * collecting failure details, then writes both to keuring.txt. Each file is opened and re-saved
 * first, and those re-saved bytes are the source for every later step. If page 0 is a scan, Scan
 * straightens it, reads it again with OCR and saves a side-by-side image. Otherwise three edits
 * are each applied to a random line and re-read, and Plaatje renders before-and-after crops for
 * selected files.
 */
using System.Drawing;
using System.Text;

namespace Pdf;

// Een oefenronde met veel verschillende bestanden: voor elk bestand wordt bewerkt
// wat er staat, het resultaat wordt gecontroleerd en in een plaatje vastgelegd, en
// bestanden met een probleem krijgen aan het eind een apart blok. De tellingen
// laten zien welk soort situaties er zijn geweest.
internal static class Keuring {
    // KEURING=3,7,15 beperkt de ronde tot die bestandsnummers; KEURING_REST kiest
    // welke bestanden (nummer modulo 12) in een gewone ronde een plaatje krijgen.
    public static int Run(string uit, string[] mappen) {
        // The default is 5, and int.Parse throws on a non-numeric value before any file is read.
        int rest = int.Parse(Environment.GetEnvironmentVariable("KEURING_REST") ?? "5");
        string? kies = Environment.GetEnvironmentVariable("KEURING");
        // "3,7,15" becomes the set {3,7,15}; when the variable is unset this stays null and every
        // file runs.
        var alleen = kies == null ? null : kies.Split(',').Select(int.Parse).ToHashSet();
        Directory.CreateDirectory(uit);
        var tellingen = new SortedDictionary<string, int>();
        // GetValueOrDefault gives 0 for an unseen label, so the first call for a label stores 1.
        void Tel(string s) => tellingen[s] = tellingen.GetValueOrDefault(s) + 1;
        var verslag = new StringBuilder();
        // The list is built once so that a file's number is its position here, which depends on
        // folder and enumeration order.
        List<string> bestanden = mappen.SelectMany(m =>
            Directory.EnumerateFiles(m, "*.pdf", new EnumerationOptions{RecurseSubdirectories = true, IgnoreInaccessible = true})).ToList();
        for (int nr = 0; nr < bestanden.Count; nr++) {
            // With no selection the expression is null rather than false, so the file is
            // processed.
            if (alleen?.Contains(nr) == false) continue;
            // Seeding with the file number makes the same file number pick the same lines on every
            // run over the same list.
            var kans = new Random(nr);
            byte[] bron;
            try {
                bron = File.ReadAllBytes(bestanden[nr]);
                if (bron.Length > 20_000_000) { Tel("bestand te groot"); continue; }
                using var schoon = PdfDoc.Open(bron, null);
                // From here on, bron holds the re-saved bytes rather than the file as read.
                bron = schoon.Bewaar();
            } catch (Exception e) { Tel("openen: " + e.Message); continue; }
            using var doc = PdfDoc.Open(bron, null);
            PaginaInhoud pagina;
            try { pagina = new PaginaInhoud(doc, 0); }
            catch (Exception e) { Tel("inhoud: " + e.Message); continue; }
            if (pagina.Scan) {
                Tel(pagina.Herkend ? "pagina: scan met herkende tekst" : "pagina: scan");
                try { Scan(bron, nr, uit, Tel, verslag); } catch (Exception e) {
                    Tel("scan: FOUT, " + e.Message); verslag.AppendLine($"{nr} scan: {e}"); }
                continue;
            }
            if (pagina.Regels.Count == 0) { Tel("pagina: geen tekst"); continue; }
            Tel("pagina: tekst");
            // For example, "alpha beta" becomes "alpha alpha beta", and "abcdefg" becomes "abc" +
            // "Qx€é7" + "defg"; an empty line gives just the inserted letters.
            foreach (var proef in new (string, Func<string, string>)[] {
                ("woord erbij", t => string.Join(" ", t.Split(' ').Take(1).Concat(t.Split(' ')))),
                ("andere letters", t => t[..(t.Length / 2)] + "Qx€é7" + t[(t.Length / 2)..]),
                ("weg", _ => ""),
            }) {
                // Each edit draws its own line, so the three edits may hit different lines or the
                // same one.
                var doel = pagina.Regels[kans.Next(pagina.Regels.Count)];
                string nieuw = proef.Item2(doel.Tekst);
                try {
                    // Every edit starts from bron, not from the previous edit's result, so the
                    // edits are independent.
                    byte[] na = Tekstbewerking.Vervang(bron, 0, [(doel.Nummer, nieuw)]);
                    Tel(proef.Item1 + ": goed");
                    // Deletion is not re-read, because an empty string is contained in any line
                    // and would always match.
                    if (proef.Item1 != "weg") {
                        using var terug = PdfDoc.Open(na, null);
                        // Spaces are stripped on both sides, so a line that is only split
                        // differently by spaces still counts as one line.
                        Tel(proef.Item1 + ": daarna " + (new PaginaInhoud(terug, 0).Regels.Any(x => ZonderSpaties(x.Tekst).Contains(ZonderSpaties(nieuw))) ? "weer een regel" : "in delen"));
                    }
                    // With rest 5, files 5, 17, 29 and so on get images; with KEURING set, every
                    // selected file does.
                    if (nr % 12 == rest || alleen != null) Plaatje(doc, na, doel.Vak, Path.Combine(uit, $"{nr:000}-{proef.Item1}.png"));
                } catch (Exception e) {
                    // NotSupportedException counts as refused, and its stack trace is left out of
                    // the failure block.
                    Tel(proef.Item1 + ": " + (e is NotSupportedException ? "geweigerd, " : "FOUT, ") + e.Message);
                    verslag.AppendLine($"{nr} {proef.Item1}: {e.InnerException?.Message ?? e.Message} {(e is NotSupportedException ? "" : e.StackTrace)}");
                }
            }
        }
        string overzicht = Path.Combine(uit, "keuring.txt");
        // Each count is right-aligned in five characters and labels come out sorted; the failure
        // block follows after a blank line.
        File.WriteAllText(overzicht, string.Join("\n", tellingen.Select(t => $"{t.Value,5}  {t.Key}")) + "\n\n" + verslag);
        return 0;
    }

    static void Scan(byte[] pdf, int nr, string uit, Action<string> tel, StringBuilder verslag) {
        // The fixed name in the output folder is removed in finally, even when a step throws.
        string tijdelijk = Path.Combine(uit, "scan-tijdelijk.pdf");
        File.WriteAllBytes(tijdelijk, pdf);
        try { using var werk = Werkstuk.Open(tijdelijk, null);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        using var gescand = werk.ScanBeeld(0);
        // This word count is the baseline for judging the straightened image.
        int vroeger = Ocr.Herken(gescand).GetAwaiter().GetResult().Count;
        var inst = new Beeldinstelling { PapierWit = true, Hoek = Beeldwerk.ZoekHoek(gescand) };
        using var bewerkt = Beeldwerk.Pas(gescand, inst, true);
        werk.WijzigScans([(0, Beeldwerk.Verpak(bewerkt, inst.Kleuren), inst.Snij)]);
        using var teruggelezen = werk.ScanBeeld(0);
        var woorden = Ocr.Herken(teruggelezen).GetAwaiter().GetResult();
        werk.ZetHerkend([(0, woorden, teruggelezen.Width / werk.Doc.Maat(0).Width)], true);
        int teHerkennen = werk.Inhoud(0).Tekst.Count(c => !char.IsWhiteSpace(c));
        int gevonden = woorden.Sum(x => x.Tekst.Length);
        // The word check comes first: 200 words before and 179 after is under 180, so fewer were
        // read. Otherwise, 960 characters on the page against 1000 OCR letters is under 970, so
        // the text is not complete.
        tel(woorden.Count < vroeger * 0.9 ? "scan: na bewerken minder gelezen"
            : teHerkennen < gevonden * 0.97 ? "scan: tekst niet compleet terug" : "scan: goed");
        verslag.AppendLine($"{nr} scan: {gescand.Width}x{gescand.Height}, hoek {inst.Hoek}, woorden {vroeger} -> {woorden.Count}, tekens {teHerkennen} van {gevonden}, {sw.ElapsedMilliseconds} ms");
        // The original goes on the left and the re-read image on the right, each squeezed to
        // 495×700 with a 10-pixel gap.
        using var vergelijk = new Bitmap(1000, 700);
        using (var g = Graphics.FromImage(vergelijk)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(gescand, 0, 0, 495, 700); g.DrawImage(teruggelezen, 505, 0, 495, 700); }
        vergelijk.Save(Path.Combine(uit, $"scan-{nr:000}.png"));
        } finally { File.Delete(tijdelijk); }
    }

    // Voor en na onder elkaar, bijgesneden rond de bewerkte regel, zodat je kunt
    // zien wat er in de tekst veranderd is, niet een veel te ruim stuk van de pagina.
    static void Plaatje(PdfDoc voor, byte[] na, RectangleF vak, string pad) {
        using var naDoc = PdfDoc.Open(na, null);
        var maat = voor.Maat(0);
        var zoom = 2.5f;
        // Both pages are rendered at the original page's size, so one crop rectangle fits both.
        using var a = voor.Teken(0, (int)(maat.Width * zoom), (int)(maat.Height * zoom), true, true);
        using var b = naDoc.Teken(0, (int)(maat.Width * zoom), (int)(maat.Height * zoom), true, true);
        // The crop starts 20 units left of and above the line and adds 40 units to its height, all
        // times 2.5. For example, y=100 and height 12 give y=200 and 130 pixels.
        var gebied = Rectangle.Intersect(
            Rectangle.Round(new RectangleF((vak.X - 20) * zoom, (vak.Y - 20) * zoom, 900, (vak.Height + 40) * zoom)),
            new Rectangle(Point.Empty, a.Size));
        if (gebied.Height > 260) gebied.Height = 260;
        // The red background shows as the 6-pixel strip between the crops and beside any crop
        // narrower than 900.
        using var onderElkaar = new Bitmap(900, gebied.Height * 2 + 6, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(onderElkaar)) { g.Clear(Color.Red);
            g.DrawImage(a, new Rectangle(0, 0, gebied.Width, gebied.Height), gebied, GraphicsUnit.Pixel);
            g.DrawImage(b, new Rectangle(0, gebied.Height + 6, gebied.Width, gebied.Height), gebied, GraphicsUnit.Pixel); }
        onderElkaar.Save(pad);
    }

    // Tekst zonder spaties, om regels voor en na het bewerken te vergelijken.
    internal static string ZonderSpaties(string t) => t.Replace(" ", "");
}
