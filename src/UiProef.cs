/*
 * Runs an end-to-end check of the main window. It opens the window off-screen, and once the window
 * is shown an async handler drives it through editing steps on the sample PDF. The saved result is
 * then reread and its content checked. Each check goes through one local assert that adds a line
 * to a report and counts failures. The handler writes the report and ends the process itself, so
 * the exit code comes from those checks.
 */
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace Pdf;

/// <summary>
/// Een proef die het hoofdvenster buiten beeld opent en de schermen bedient zoals
/// een gebruiker dat zou doen. Eerst opent hij het voorbeeld. Dan zet hij er een
/// tekstje en een vinkje in en versleept hij het tekstje. Dat slepen draait hij terug
/// en weer vooruit. Daarna maakt hij het tekstje groter en haalt hij het vinkje weg.
/// Hij vult een formulierveld in, draait pagina 2 en slaat op. Op het eind leest hij
/// het resultaat weer in en maakt hij er een plaatje van. Het verslag komt in
/// <c>verslag.txt</c>; de eindcode is 0 als alles goed ging.
/// </summary>
static class UiProef
{
    /// <summary>
    /// Creates the folder for the sample, output, image and report files. It then blocks in
    /// Application.Run until the Shown handler calls Environment.Exit.
    /// </summary>
    public static int Run(string map)
    {
        Directory.CreateDirectory(map);
        var verslag = new StringBuilder();
        int fouten = 0;
        // A failed check is recorded and counted but does not stop the run, so later steps still
        // execute.
        void assert(bool goed, string wat)
        {
            verslag.AppendLine((goed ? "goed  " : "FOUT  ") + wat);
            if (!goed) fouten++;
        }

        var bron = Path.Combine(map, "voorbeeld.pdf");
        // Writes the generated sample to disk because the window opens documents by path.
        File.WriteAllBytes(bron, Proef.Voorbeeld());

        var f = new Hoofdvenster
        {
            Proefstand = true,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-8000, -8000),
            ShowInTaskbar = false
        };
        // The steps run only after Shown, once the form and its controls exist; awaits inside
        // return control to the message loop.
        f.Shown += async (_, _) =>
        {
            try
            {
                await Task.Delay(300);
                // The empty panel is drawn twice: its title font belongs to Stijl's cache.
                var leeg = f.Controls.OfType<Leeg>().Single();
                bool tekent = true;
                using (var bmp = new Bitmap(leeg.Width, leeg.Height))
                    try { for (int i = 0; i < 2; i++) leeg.DrawToBitmap(bmp, leeg.ClientRectangle); }
                    catch (ArgumentException) { tekent = false; }
                assert(tekent, "leeg vlak tekent ook een tweede keer");

                // Two files open as one document with nothing to undo; redoing the removal of the
                // current last page leaves a page that exists current.
                f.Open(new[] { bron, bron });
                assert(f.ProefWerkstuk!.Aantal == 12 && !f.ProefWerkstuk.KanTerug, "twee bestanden open, niets terug te zetten");
                f.ProefKies(11);
                f.ProefOpdracht("weg");
                f.ProefOpdracht("terug");
                f.ProefWeergave.NaarPagina(11);
                f.ProefOpdracht("vooruit");
                assert(f.ProefWeergave.Huidig == 10, $"huidige pagina {f.ProefWeergave.Huidig + 1} van {f.ProefWerkstuk.Aantal}");

                f.Open(new[] { bron });
                var werk = f.ProefWerkstuk;
                var weergave = f.ProefWeergave;
                // The sample must have 6 pages, and the undo button must still be disabled.
                assert(werk.Aantal == 6 && !f.ProefKnopActief("terug"), "voorbeeld open, nog niets terug te zetten");

                f.ProefOpdracht("tekst");
                assert(weergave.Gereedschap == Gereedschap.Tekst, "gereedschap Tekst aan");
                weergave.ProefKlik(weergave.ProefPunt(0, 160f, 322f), 1);
                assert(weergave.ProefInvoer != null, "tekstvak verschijnt na klik");
                weergave.ProefInvoer.Text = "Piet Proef";
                weergave.Klaar();
                var tekst = werk.Paginas[0].Opplakken.OfType<TekstOpplak>().FirstOrDefault();
                // Requires a width above 40 pt, so a box that exists but is nearly empty fails.
                assert(tekst?.Tekst == "Piet Proef" && tekst.Vak.Width > 40f,
                    $"tekst staat erop ({tekst?.Tekst}, {tekst?.Vak.Width:0} pt breed)");
                assert(f.ProefKnopActief("terug") && werk.Gewijzigd, "gewijzigd, ongedaan maken kan");

                // Clicking elsewhere with the text tool starts a new empty box; after Klaar the
                // page must still hold only the first text.
                weergave.ProefKlik(weergave.ProefPunt(0, 300f, 150f), 1);
                weergave.Klaar();
                assert(werk.Paginas[0].Opplakken.Count == 1, "leeg tekstvak verdwijnt weer");

                f.ProefOpdracht("vink");
                weergave.ProefKlik(weergave.ProefPunt(0, 78f, 423f), 1);
                assert(werk.Paginas[0].Opplakken.OfType<MarkOpplak>().Count() == 1, "vinkje gezet");

                weergave.Kies(Gereedschap.Kiezen);
                var voor = tekst.Vak;
                // Drags from 10,5 inside the box to 40,25, so the box should move by 30,20, within
                // 1.5 pt.
                weergave.ProefSleep(weergave.ProefPunt(0, voor.X + 10f, voor.Y + 5f), weergave.ProefPunt(0, voor.X + 40f, voor.Y + 25f));
                assert(Math.Abs(tekst.Vak.X - voor.X - 30f) < 1.5 && Math.Abs(tekst.Vak.Y - voor.Y - 20f) < 1.5,
                    $"tekst versleept ({tekst.Vak.X - voor.X:0.0}, {tekst.Vak.Y - voor.Y:0.0})");

                f.ProefOpdracht("terug");
                var terug = werk.Paginas[0].Opplakken.OfType<TekstOpplak>().First();
                // Compares the position after undo with the one recorded before the drag, within
                // 0.5 pt.
                assert(Math.Abs(terug.Vak.X - voor.X) < 0.5, "slepen ongedaan gemaakt");

                f.ProefOpdracht("vooruit");
                var groter = werk.Paginas[0].Opplakken.OfType<TekstOpplak>().First();
                var oudeGrootte = groter.Grootte;
                // The click selects the text; dragging its bottom-right corner by half its size
                // must raise the font size by over 30%, e.g. 12 pt to above 15.6.
                weergave.ProefKlik(weergave.ProefPunt(0, groter.Vak.X + 5f, groter.Vak.Y + 5f), 1);
                var vak = groter.Vak;
                weergave.ProefSleep(weergave.ProefPunt(0, vak.Right, vak.Bottom),
                    weergave.ProefPunt(0, vak.Right + vak.Width * 0.5f, vak.Bottom + vak.Height * 0.5f));
                assert(groter.Grootte > oudeGrootte * 1.3f, $"tekst groter gemaakt ({oudeGrootte} -> {groter.Grootte} pt)");

                var vink = werk.Paginas[0].Opplakken.OfType<MarkOpplak>().First();
                weergave.ProefKlik(weergave.ProefPunt(0, vink.Vak.X + vink.Vak.Width / 2f, vink.Vak.Y + vink.Vak.Height / 2f), 1);
                // The click must select this same checkmark object, not a copy.
                assert(ReferenceEquals(weergave.ProefGekozen, vink), "vinkje gekozen met een klik");
                weergave.ProefToets(Keys.Delete);
                assert(!werk.Paginas[0].Opplakken.Contains(vink), "Delete haalt het vinkje weg");
                f.ProefOpdracht("terug");

                // Strokes drawn over a restored signature image are what the dialog hands back.
                using (var png = new MemoryStream())
                {
                    using (var b = new Bitmap(40, 20)) b.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    using var hd = new HandtekeningDialoog(new AfbeeldingOpplak { Bytes = png.ToArray() });
                    const BindingFlags eigen = BindingFlags.NonPublic | BindingFlags.Instance;
                    var vlak = typeof(HandtekeningDialoog).GetField("_vlak", eigen)!.GetValue(hd);
                    foreach (var (muis, x) in new[] { ("OnMouseDown", 20), ("OnMouseMove", 90) })
                        typeof(Control).GetMethod(muis, eigen)!.Invoke(vlak, [new MouseEventArgs(MouseButtons.Left, 1, x, 40, 0)]);
                    typeof(HandtekeningDialoog).GetMethod("Controleer", eigen)!.Invoke(hd, null);
                    assert(hd.Uitkomst is HandtekeningOpplak, "getekend over een afbeelding geeft de tekening");
                }

                // Clicks into a form field, moves the caret to the end and types a suffix. The
                // later click elsewhere leaves the field, and the saved file must show a field
                // "adres" ending in "(achterom)".
                weergave.ProefKlik(weergave.ProefPunt(0, 400f, 347f), 1);
                weergave.ProefToets(Keys.End);
                foreach (var teken in " (achterom)")
                    weergave.ProefTyp(teken);
                weergave.ProefKlik(weergave.ProefPunt(0, 300f, 760f), 1);

                // Selects the second page (index 1); rotating it right must give 90 degrees.
                f.ProefKies(new[] { 1 });
                f.ProefOpdracht("rechts");
                assert(werk.Doc.Draaiing(1) == 90, "pagina 2 rechtsom gedraaid");

                var uit = Path.Combine(map, "ingevuld.pdf");
                f.ProefOpslaan(uit);
                using (var d = PdfDoc.Open(File.ReadAllBytes(uit), null, true))
                {
                    var gelezen = d.LeesTekst(0);
                    assert(gelezen.Contains("Piet Proef"), "opgeslagen met de getypte tekst");
                    var velden = d.Velden(0);
                    assert(velden.Any(x => x.Item1 == "adres" && x.Item3.EndsWith("(achterom)")),
                        "formulierveld in het venster ingevuld: " + string.Join(", ", velden.Select(x => x.Item1 + "=" + x.Item3)));
                    assert(d.Draaiing(1) == 90 && d.Aantal == 6, "draaiing opgeslagen");
                    assert(!werk.Gewijzigd, "na opslaan niet meer gewijzigd");
                    // Renders page 0 at 595 by 842, the A4 size in points, and saves it as PNG.
                    // The same assert is then passed on so the further window checks join this
                    // report.
                    using (var beeld = d.Teken(0, 595, 842, true, true))
                    {
                        beeld.Save(Path.Combine(map, "ingevuld.png"));
                        await ProefInhoud.Venster(f, map, assert);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception counts as one failure with its full text, and the report is still
                // written.
                assert(false, "onverwacht: " + ex);
            }

            verslag.AppendLine(fouten != 0 ? $"\n{fouten} fout(en)." : "\nAlles goed.");
            File.WriteAllText(Path.Combine(map, "verslag.txt"), verslag.ToString());
            Environment.Exit(fouten != 0 ? 1 : 0);
        };
        Application.Run(f);
        // Reached only if the message loop ends without the handler's Exit; this counts as a
        // failure.
        return 1;
    }
}
