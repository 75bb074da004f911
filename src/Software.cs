/*
 * Routes the command line to one of several modes. Built-in tests and icon export run without any
 * window. UI tests and screenshot runs use test mode. Setup and uninstall install, update or
 * remove the program, and anything else opens the main window with the given files. Screenshot
 * runs build a dialog or the main window, place it off screen, apply the options once it is shown,
 * then after a delay draw it to a PNG and close it. Setup works out from the executable name or
 * flags whether to install silently, update with retries or show SetupForm, and reports 0 for
 * success, 1 for an error, 2 while PDF still runs and 3 for a cancelled form. Program.Instellingen
 * is loaded from disk only on the normal, setup and uninstall paths; test modes keep the default
 * instance and switch on its test flag.
 */
using System.Diagnostics;

namespace Pdf;

internal static class Program
{
    /// <summary>
    /// Cache for Pictogram, filled on first read; when ExtractAssociatedIcon returns null the
    /// generic application icon is used and cached instead.
    /// </summary>
    private static Icon _pictogram;

    // Hetzelfde icoon als de .exe.
    public static Icon Pictogram =>
        _pictogram ??= Icon.ExtractAssociatedIcon(Environment.ProcessPath) ?? SystemIcons.Application;

    // De instellingen van deze pc, geladen bij het starten.
    public static Instellingen Instellingen { get; private set; } = new();

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread, so every mode below runs
    /// in one.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Ingebouwde test (zie Proef.cs).
        if (args.Length >= 2 && args[0] == "--proef")
            return Proef.Run(args[1]);

        // Keuring (zie Keuring.cs), zonder venster.
        if (args.Length >= 3 && args[0] == "--keuring")
            return Keuring.Run(args[1], args.Skip(2).ToArray());

        // Het icoon van deze versie op schijf (zie Icoon.cs).
        if (args.Length >= 2 && args[0] == "--icoon")
            return Icoon.Schrijf(args[1], args.Length > 2 ? args[2] : null);

        // The three modes above return before this point, so they run without Windows Forms
        // initialization and without the error handler below; Initialize must run before any form
        // is created.
        ApplicationConfiguration.Initialize();
        // CatchException sends unhandled UI-thread exceptions to ThreadException instead of ending
        // the process, so the handler shows the message and the program keeps running.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
            Dialoog.Melding(null!, "PDF",
                "Er ging iets mis.\n\n" + e.Exception.Message);

        // Test van het vlak dat een gebruiker ziet (zie UiProef.cs).
        if (args.Length >= 2 && args[0] == "--uiproef")
        {
            // Only the default settings object gets the test flag; Laad is never called on this
            // path.
            Instellingen.Proefstand = true;
            return UiProef.Run(args[1]);
        }

        // Schermafbeeldingen van vensters (zie Plaatje).
        if (args.Length >= 2 && args[0] == "--plaatje")
        {
            // Same as above: the screenshot run keeps default settings in test mode.
            Instellingen.Proefstand = true;
            return Plaatje(args);
        }
        // Loaded only after every test branch has returned, so setup, uninstall and the normal
        // window all see the settings from disk.
        Instellingen = Instellingen.Laad();

        // Installeren, bijwerken en verwijderen: het installatieprogramma
        // PDF-Setup.exe start zo zelf, alleen voor het gemak ook hier.
        // Verwijderen comes first, because its /S would otherwise make IsSetup install silently.
        if (args.Length > 0 && args[0] == "--verwijderen")
            return Verwijderen(args.Contains("/S"));
        if (Setup.IsSetup(args))
            return Setup.Start(args);

        // Files are opened on Shown, so the main window is visible and laid out before Open runs;
        // with "a.pdf --x b.pdf" the paths are a.pdf and b.pdf.
        var f = new Hoofdvenster();
        // Alles wat niet met `--` begint, is een bestand om te openen.
        var paden = args.Where(a => !a.StartsWith("--")).ToArray();
        if (paden.Length > 0)
            f.Shown += (_, _) => f.Open(paden);
        // Blocks until the main window closes; the exit code is then always 0.
        Application.Run(f);
        return 0;
    }

    /// <summary>Verwijdert PDF van deze pc. Zonder /S wordt er eerst gevraagd.</summary>
    private static int Verwijderen(bool stil)
    {
        // Vraag returns the index of the chosen button; any result other than 0 (Verwijderen)
        // stops with exit code 1.
        if (!stil && Dialoog.Vraag(null, "PDF verwijderen", "PDF van deze pc verwijderen?",
                ["Verwijderen", "Annuleren"]) != 0)
            return 1;

        // Running copies get 5 seconds to close; if any still run the result is 2, the same
        // meaning as in Setup.Run.
        if (!Installatie.CloseRunning(TimeSpan.FromSeconds(5)))
        {
            if (!stil)
                Dialoog.Melding(null, "PDF verwijderen",
                    "Sluit PDF eerst af en probeer het daarna opnieuw.");
            return 2;
        }
        Installatie.Uninstall(!stil);
        if (!stil)
            Dialoog.Melding(null, "PDF verwijderen", "PDF is verwijderd.");
        return 0;
    }

    /// <summary>
    /// `--plaatje vak.png [opties]`: schrijft het venster als PNG naar vak.png en
    /// sluit weer af. Met `--dialoog soort` wordt alleen die dialoog getoond.
    /// </summary>
    private static int Plaatje(string[] args)
    {
        // Returns the argument after the first occurrence of naam, or null when naam is missing or
        // is the last argument; with "--maat 800x600" it gives "800x600".
        string? Optie(string naam)
        {
            int i = Array.IndexOf(args, naam);
            return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
        }
        bool Schakelaar(string naam) => args.Contains(naam);

        string png = args[1];
        // Width and height in logical units, e.g. "800x600" becomes [800, 600]; a malformed value
        // makes int.Parse throw.
        int[] maat = (Optie("--maat") ?? "1400x860")
            .Split('x').Select(int.Parse).ToArray();

        // Dialog mode shows only that dialog, so --maat and the main-window options are ignored;
        // an unknown name falls back to the save-changes question.
        if (Optie("--dialoog") is { } soort)
        {
            Form vlak = soort switch
            {
                "splitsen" => new SplitsDialoog(12),
                "comprimeren" => new ComprimeerDialoog(8_400_000),
                "beveiligen" => new BeveiligDialoog(),
                "afbeeldingen" => new AfbeeldingenDialoog(12, 3),
                "handtekening" => Handtekening(),
                "wachtwoord" => new WachtwoordVragen("contract.pdf", true),
                "scan" => ScanVoorbeeld(),
                "beeld" => new BeeldDialoog(Proef.Foto(800, 500), false, 0),
                "setup" => new SetupForm(Updater.CurrentVersion),
                _ => VraagVoorbeeld(),
            };
            // BuitenBeeld has to subscribe before Application.Run so that its Shown handler is in
            // place.
            BuitenBeeld(vlak, png);
            Application.Run(vlak);
            return 0;
        }

        // The Load handler turns the logical size into device pixels, so at 150% scaling a width
        // of 1400 becomes 2100.
        var f = new Hoofdvenster { Proefstand = true, WindowState = FormWindowState.Normal };
        f.Load += (_, _) => f.Size = new Size(f.LogicalToDeviceUnits(maat[0]),
            f.LogicalToDeviceUnits(maat[1]));

        // Bestanden om te openen; --voorbeeld en --scan voegen er een voorbeeld aan toe.
        List<string> bestanden = args.Skip(2).Where(a => !a.StartsWith("--") && File.Exists(a)).ToList();

        // Shown handlers run in subscription order: this one opens files and sets state, the async
        // one below reads it, and BuitenBeeld's handler, added last, starts its wait after both
        // have run to their first await.
        f.Shown += (_, _) =>
        {
            if (Schakelaar("--voorbeeld"))
            {
                // The sample goes into a temp subfolder; Insert(0) puts samples before files from
                // the command line.
                string mapje = Path.Combine(Path.GetTempPath(), "pdf-voorbeeld");
                Directory.CreateDirectory(mapje);
                string pad = Path.Combine(mapje, "Huurovereenkomst.pdf");
                File.WriteAllBytes(pad, Proef.Voorbeeld());
                bestanden.Insert(0, pad);
            }
            if (Schakelaar("--scan"))   // twee scanpagina's, de eerste scheef
            {
                // Inserted after --voorbeeld, so when both switches are given the scan is the
                // first file.
                string pad = Path.Combine(Path.GetTempPath(), "Scan.pdf");
                File.WriteAllBytes(pad, ProefInhoud.Scans(2.5f, 0));
                bestanden.Insert(0, pad);
            }
            if (bestanden.Count > 0)
                f.Open(bestanden.ToArray());

            // Null when no document is open; then every option below is skipped.
            var werk = f.ProefWerkstuk;
            if (werk is null)
                return;

            if (Optie("--zoom") is { } zoom)
                f.ProefZoom(int.Parse(zoom));

            // Voorbeeldopplakken: naam, plaats en datum, een vinkje en een handtekening.
            if (Schakelaar("--opplak"))
            {
                // Width and height are left at zero here, and Meet is called on each text before
                // it is added.
                var tekstopplak = new TekstOpplak {
                    Tekst = "Jan de Vries", Grootte = 11,
                    Vak = new RectangleF(158, 313, 0, 0) };
                tekstopplak.Meet();
                werk.Paginas[0].Opplakken.Add(tekstopplak);

                var plaats = new TekstOpplak {
                    Tekst = "Utrecht, 6 december 2026", Grootte = 11,
                    Vak = new RectangleF(158, 369, 0, 0) };
                plaats.Meet();
                werk.Paginas[0].Opplakken.Add(plaats);

                // All sample overlays go to the first page, whatever --pagina says.
                werk.Paginas[0].Opplakken.Add(new MarkOpplak {
                    Soort = Markering.Vink, Vak = new RectangleF(73.5f, 418, 10, 10) });

                // Lijnen holds two strokes, one of 17 points and one of 3, all coordinates between
                // 0 and 1.
                werk.Paginas[0].Opplakken.Add(new HandtekeningOpplak {
                    Vak = new RectangleF(345, 556, 150, 52),
                    Lijnen = [new[] { new PointF(0.04f, 0.62f), new PointF(0.09f, 0.3f), new PointF(0.13f, 0.12f),
                                     new PointF(0.16f, 0.4f), new PointF(0.18f, 0.85f), new PointF(0.22f, 0.55f),
                                     new PointF(0.27f, 0.45f), new PointF(0.31f, 0.62f), new PointF(0.36f, 0.4f),
                                     new PointF(0.4f, 0.6f), new PointF(0.45f, 0.35f), new PointF(0.5f, 0.62f),
                                     new PointF(0.56f, 0.4f), new PointF(0.62f, 0.6f), new PointF(0.7f, 0.42f),
                                     new PointF(0.8f, 0.55f), new PointF(0.95f, 0.38f) },
                              new[] { new PointF(0.25f, 0.78f), new PointF(0.55f, 0.72f), new PointF(0.85f, 0.7f) }],
                });
            }
            // Page numbers are 1-based on the command line and converted to 0-based: "1,3" becomes
            // [0, 2].
            if (Optie("--kies") is { } nummers)
                f.ProefKies(nummers.Split(',').Select(s => int.Parse(s) - 1).ToArray());
            if (Optie("--pagina") is { } bladzij)
                f.ProefWeergave.NaarPagina(int.Parse(bladzij) - 1);
            // Any tool name other than the three listed selects Kiezen.
            if (Optie("--gereedschap") is { } naam)
                f.ProefWeergave.Kies(naam switch {
                    "tekst" => Gereedschap.Tekst, "vink" => Gereedschap.Vink,
                    "bewerken" => Gereedschap.Bewerken, _ => Gereedschap.Kiezen });
        };

        // Subscribed after the handler above, so it reads the current page after --pagina has been
        // applied; inhoud is taken before the search is awaited.
        f.Shown += async (_, _) =>
        {
            var werk = f.ProefWerkstuk;
            if (werk is null)
                return;
            PaginaInhoud inhoud = werk.Inhoud(f.ProefWeergave.Huidig);

            if (Optie("--zoek") is { } zoek)
                await f.ProefZoek(zoek);
            if (Optie("--regel") is { } keer)
            {
                // Only the first line containing the text is edited; if none matches, nothing
                // happens.
                var regel = inhoud.Regels.FirstOrDefault(r => r.Tekst.Contains(keer));
                if (regel is not null)
                    f.ProefWeergave.BewerkRegel(f.ProefWeergave.Huidig, regel);
            }
            // Selects the first hit of the search, passing its two values to KiesTekst.
            if (Optie("--selectie") is { } zoektekst &&
                inhoud.Zoek(zoektekst) is { Count: >= 1 } stand)
                f.ProefWeergave.KiesTekst(f.ProefWeergave.Huidig, stand[0].Item1, stand[0].Item2);
            if (Schakelaar("--beeld") && inhoud.Beelden.Count > 0)
                f.ProefWeergave.KiesBeeld(f.ProefWeergave.Huidig, inhoud.Beelden[0]);
        };

        // The main window waits 1200 ms instead of the default 700 before the capture.
        BuitenBeeld(f, png, 1200);
        Application.Run(f);
        return 0;
    }

    // De vlakken die --plaatje toont zónder een PDF eronder.
    private static Form Handtekening() => new HandtekeningDialoog(new HandtekeningOpplak {
        Vak = new RectangleF(0, 0, 300, 100),
        Lijnen = [new[] { new PointF(0.1f, 0.6f), new PointF(0.2f, 0.2f), new PointF(0.3f, 0.8f),
                          new PointF(0.45f, 0.35f), new PointF(0.6f, 0.6f), new PointF(0.8f, 0.4f),
                          new PointF(0.9f, 0.5f) }],
    });

    /// <summary>
    /// Scan dialog preset with example adjustments: rotation, contrast, crop and one erased area.
    /// </summary>
    private static Form ScanVoorbeeld()
    {
        var dialoog = new BeeldDialoog(ProefInhoud.Scanbeeld(2.5f, true), true, 3);
        dialoog.Zet(new Beeldinstelling { PapierWit = true, Hoek = -2.5f, Contrast = 20,
            Snij = new RectangleF(0.04f, 0.03f, 0.92f, 0.94f),
            Wissen = [new RectangleF(0.1f, 0.6f, 0.4f, 0.12f)] });
        return dialoog;
    }

    private static Form VraagVoorbeeld() => new Dialoog("Wijzigingen opslaan?", 440);

    /// <summary>
    /// Zet `f` buiten beeld, schrijft `wacht` milliseconden na `Shown` het venster
    /// als PNG naar `png` en sluit het daarna.
    /// </summary>
    public static void BuitenBeeld(Form f, string png, int wacht = 700)
    {
        // Manual start position is needed, otherwise Windows places the form itself and ignores
        // Location; -8000 keeps it off every screen.
        f.StartPosition = FormStartPosition.Manual;
        f.Location = new Point(-8000, -8000);
        f.ShowInTaskbar = false;
        f.Shown += async (_, _) =>
        {
            // ProefKlaar is called only when the form is the main window.
            await Task.Delay(wacht);
            (f as Hoofdvenster)?.ProefKlaar();
            // Draws the window at its current size; closing the main form then ends
            // Application.Run and the mode returns 0.
            using var bitmap = new Bitmap(f.Width, f.Height);
            f.TekenInBitmap(bitmap, new Rectangle(Point.Empty, f.Size));
            bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            f.Close();
        };
    }
}

internal static class Setup
{
    /// <summary>Is dit de setup (bestandsnaam of een aangehaalde vlag), en niet PDF zelf?</summary>
    public static bool IsSetup(string[] args)
    {
        // Matches on the executable name prefix, ignoring case, so "pdf-setup-x.exe" counts; a
        // null ProcessPath becomes "" and does not match.
        if (Path.GetFileName(Environment.ProcessPath ?? "").StartsWith("PDF-Setup",
                StringComparison.OrdinalIgnoreCase))
            return true;
        // /S and /bijwerken ignore case, but --installeren must match exactly.
        return args.Any(a => a.Equals("/S", StringComparison.OrdinalIgnoreCase) ||
                             a.Equals("/bijwerken", StringComparison.OrdinalIgnoreCase) ||
                             a == "--installeren");
    }

    /// <summary>
    /// Start de setup. /S installeert stil; /bijwerken wacht tot PDF gesloten is,
    /// vraagt zo nodig om opnieuw te proberen en start PDF daarna weer.
    /// /log=bestand schrijft de uitkomst en de melding weg.
    /// Zonder die vlaggen verschijnt het setup-venster.
    /// </summary>
    public static int Start(string[] args)
    {
        bool stil = args.Any(a => a.Equals("/S", StringComparison.OrdinalIgnoreCase));
        bool bijwerken = args.Any(a => a.Equals("/bijwerken", StringComparison.OrdinalIgnoreCase));
        // Strips the five-character "/log=" prefix, so "/log=uit.txt" gives "uit.txt".
        string? log = args.FirstOrDefault(a => a.StartsWith("/log=", StringComparison.OrdinalIgnoreCase))?[5..];
        if (stil || bijwerken)
        {
            // solo is false when another process already holds this named mutex; only an update
            // stops then, while a silent install goes on.
            using var slot = new Mutex(true, "PDF-bijwerken", out bool solo);
            if (bijwerken && !solo)
                return 0;    // er loopt al een bijwerking van PDF
            // Keeps the current desktop shortcut setting and waits 30 s for an update or 5 s for a
            // silent install.
            int uitkomst = Run(Installatie.HasDesktopLink, bijwerken ? 30 : 5, out string tekst);
            // Each Opnieuw retries with a 15 s wait; Annuleren leaves uitkomst at 2.
            while (bijwerken && uitkomst == 2 &&
                   Dialoog.Vraag(null, "PDF bijwerken",
                       $"PDF kan pas bijgewerkt worden naar {Updater.CurrentVersion} " +
                       "als alle vensters van PDF gesloten zijn.\n\n" +
                       "Sluit PDF en klik op Opnieuw. Met Annuleren blijft de " +
                       "huidige versie staan.",
                       ["Opnieuw", "Annuleren"]) == 0)
                uitkomst = Run(Installatie.HasDesktopLink, 15, out tekst);
            // Only an update shows the error; a silent install reports it only through the exit
            // code and the log.
            if (bijwerken && uitkomst == 1)
                Dialoog.Melding(null, "PDF bijwerken", "Bijwerken naar PDF " +
                    $"{Updater.CurrentVersion} lukte niet.\n\n{tekst}");
            // Writes one line such as "0 PDF … is geïnstalleerd in …": the code, a space, then the
            // message.
            if (log is not null)
                File.WriteAllText(log, $"{uitkomst} {tekst}{Environment.NewLine}");
            // PDF is restarted only after a successful update.
            if (uitkomst == 0 && bijwerken)
                Process.Start(new ProcessStartInfo(Installatie.Exe) { UseShellExecute = true });
            return uitkomst;
        }

        using var form = new SetupForm(Updater.CurrentVersion);
        // Strips the nine-character "/plaatje=" prefix and screenshots the setup form to that
        // path.
        if (args.FirstOrDefault(a => a.StartsWith("/plaatje=", StringComparison.OrdinalIgnoreCase)) is
                { } plaatje)
            Program.BuitenBeeld(form, plaatje[9..]);
        Application.Run(form);
        return form.ExitCode;
    }

    /// <summary>Installeert deze versie. 0: gelukt, 1: fout, 2: PDF draait nog.</summary>
    public static int Run(bool desktopLink, int waitForClose, out string message)
    {
        try
        {
            // The catch also covers failures of CloseRunning and Install, which then give 1.
            if (!Installatie.CloseRunning(TimeSpan.FromSeconds(waitForClose)))
            {
                message = "PDF draait nog. Sluit het af en probeer het opnieuw.";
                return 2;
            }
            Installatie.Install(Environment.ProcessPath!, Updater.CurrentVersion, desktopLink);
            message = "PDF " + Updater.CurrentVersion + " is geïnstalleerd in " + Installatie.Dir;
            return 0;
        }
        catch (Exception e)
        {
            message = e.Message;
            return 1;
        }
    }
}

/// <summary>Het setup-venster: installeren of bijwerken, met uitleg.</summary>
internal sealed class SetupForm : Dialoog
{
    /// <summary>
    /// Stays 1 when the window is closed without either button.
    /// </summary>
    public int ExitCode { get; private set; } = 1;

    public SetupForm(string version) : base("PDF " + version + " installeren", 480)
    {
        // An existing installation switches the form to update mode.
        string? geInstalleerd = Installatie.IsInstalled ? Installatie.InstalledVersion : null;
        bool bijwerken = Installatie.IsInstalled;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;

        Uitleg(!bijwerken
            ? "PDF-bestanden bekijken en bewerken: pagina's verschuiven, draaien, samenvoegen en splitsen, formulieren invullen en ondertekenen, comprimeren en beveiligen."
            : $"PDF {geInstalleerd ?? ""} staat al op deze pc en wordt bijgewerkt naar {version}.", false, 12);
        Uitleg("Map: " + Installatie.Dir + "\nAlleen voor jouw Windows-account; beheerdersrechten zijn niet nodig.", true, 8);
        Uitleg("Wil je dat PDF-bestanden met een dubbelklik in PDF opengaan? Klik dan na het installeren met de rechtermuisknop op een PDF, kies Openen met > Een andere app kiezen > PDF, en zet \"Altijd\" aan.", true, 12);

        // The shortcut box starts on only when updating an install that has one; the start box
        // starts on only for a fresh install.
        var desktop = Voeg(new Vinkje("Snelkoppeling op het bureaublad", bijwerken && Installatie.HasDesktopLink), 4);
        var start = Voeg(new Vinkje("PDF starten na het installeren", !bijwerken), 0);

        // DialogResult.None keeps the buttons from closing the form; the Click handlers decide.
        var annuleren = KnopToe("Annuleren", DialogResult.None, false);
        annuleren.Click += (_, _) => { ExitCode = 3; Close(); };
        var ok = KnopToe(bijwerken ? "Bijwerken" : "Installeren", DialogResult.None, true);
        ok.Click += (_, _) =>
        {
            // Setup.Run runs synchronously on the UI thread, so OK is disabled and the wait cursor
            // shown for its duration.
            ok.Enabled = false;
            UseWaitCursor = true;
            int uitkomst = Setup.Run(desktop.Aan, 5, out string tekst);
            UseWaitCursor = false;
            ExitCode = uitkomst;
            // When PDF still runs after 5 s, the user may end those processes; failures of Kill
            // are ignored and install is retried with a 1 s wait.
            if (uitkomst == 2 && Installatie.RunningInstances().Count > 0 &&
                Dialoog.Vraag(this, Text, "PDF is nog open. Afsluiten en doorgaan?",
                    ["Afsluiten", "Annuleren"]) == 0)
            {
                foreach (var proces in Installatie.RunningInstances())
                    try { proces.Kill(); proces.WaitForExit(5000); } catch { }
                uitkomst = ExitCode = Setup.Run(desktop.Aan, 1, out tekst);
            }
            // On failure the form stays open, OK is enabled again and ExitCode keeps the failure
            // code.
            if (uitkomst != 0)
            {
                Dialoog.Melding(this, Text, tekst);
                ok.Enabled = true;
                return;
            }
            if (start.Aan)
                Process.Start(new ProcessStartInfo(Installatie.Exe) { UseShellExecute = true });
            else
                Dialoog.Melding(this, Text, tekst + ".\n\nJe vindt PDF in het Startmenu.");
            // Reached only on success, so the form closes with ExitCode 0.
            Close();
        };
    }
}
