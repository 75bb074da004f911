/*
 * Runs the editor's main window. It builds the toolbar, thumbnail strip, page view, notice strip,
 * search bar and status bar, wires their events, and routes toolbar buttons, menu items and
 * shortcuts through one string-keyed dispatcher to methods that act on the open Werkstuk in _w.
 * Most edits go through Doe, which runs the change, shows any exception and then calls Vernieuw to
 * reload view, thumbnails, search hits, title and buttons. Two timers delay thumbnail repaints and
 * strip updates until changes pause, and searching walks the pages asynchronously, dropping a run
 * when _zoekbeurt moves on or the document changes. On closing, unsaved changes are offered for
 * saving and the window size is stored in logical units.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Pdf;

/// <summary>Het venster: knoppenbalk, miniaturen, het werk en de statusbalk.</summary>
public sealed class Hoofdvenster : Form
{
    /// <summary>
    /// When true, blocking dialogs are skipped. MagWeg answers yes without asking, Gelukt shows
    /// nothing, and BewerkScan and the update check return at once. Edit failures reported by the
    /// view are thrown instead of shown, and ProefVervang lets its exceptions through.
    /// </summary>
    public bool Proefstand { get; set; }

    /// <summary>
    /// Set by the strip's close button so scan notices stop appearing; Open resets it to false for
    /// each newly opened document.
    /// </summary>
    private bool _scanstrookWeg;

    /// <summary>
    /// Search generation counter: each Zoek takes the next value and SluitZoeken bumps it, so a
    /// running search that finds a different value after a pause drops its results.
    /// </summary>
    int _zoekbeurt;
    /// <summary>The last context menu shown; the next right-click disposes it.</summary>
    ContextMenuStrip? _menu;
    /// <summary>
    /// The open document, or null when nothing is open; most handlers return early on null, and
    /// KnoppenBijwerken then disables every button except openen and over.
    /// </summary>
    Werkstuk _w;
    /// <summary>
    /// Release returned by the last successful update check in OnShown; its Version goes to the
    /// status bar, and Bijwerken does nothing while this is null.
    /// </summary>
    Updater.Release _update;

    /// <summary>
    /// Scales a size given at 96 DPI to the window's current DPI, because AutoScaleMode is None and
    /// nothing is scaled for us. At 144 DPI, D(200) gives 300.
    /// </summary>
    int D(int v) => this.LogicalToDeviceUnits(v);

    // ----- de onderdelen -----
    readonly Balk _balk = new();
    /// <summary>
    /// This Width is replaced by D(200) in the constructor, because a field initializer can't call
    /// the instance method D.
    /// </summary>
    readonly Miniaturen _mini = new() { Dock = DockStyle.Left, Width = 200 };
    readonly Weergave _weergave = new() { Dock = DockStyle.Fill };
    readonly Statusbalk _status = new() { Dock = DockStyle.Bottom };
    readonly Leeg _leeg = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// One-pixel divider between thumbnails and view; Toon shows and hides it together with them.
    /// </summary>
    readonly Panel _scheiding = new() { Dock = DockStyle.Left, Width = 1, BackColor = Stijl.Rand };

    /// <summary>
    /// Delay timer for thumbnail repaints: every MiniatuurLater restarts it, so changed pages
    /// collect in _teVerversen and are redrawn together once 350 ms pass without a new change.
    /// </summary>
    readonly System.Windows.Forms.Timer _miniVerversen = new() { Interval = 350 };
    /// <summary>
    /// Page indexes waiting for a thumbnail repaint; a set, so a page changed many times in a burst
    /// is redrawn once.
    /// </summary>
    readonly HashSet<int> _teVerversen = [];

    readonly Strook _strook = new() { Dock = DockStyle.Top };
    readonly Zoekbalk _zoek = new() { Dock = DockStyle.Top };
    /// <summary>
    /// Delays StrookBijwerken while the current page keeps changing; the tick handler stops the
    /// timer, so each burst leads to one update.
    /// </summary>
    readonly System.Windows.Forms.Timer _strookLater = new() { Interval = 150 };
    /// <summary>
    /// Search hits as page index plus the character range Van..Tot on that page, in the page order
    /// Zoek collected them.
    /// </summary>
    List<(int Pagina, int Van, int Tot)> _treffers = [];
    /// <summary>
    /// Index into _treffers of the highlighted hit, or -1 when there is none.
    /// </summary>
    int _treffer = -1;

    public Hoofdvenster()
    {
        Text = "PDF";
        Icon = Program.Pictogram;
        Font = Stijl.Letter(9.75f);
        BackColor = Stijl.Achter;
        // All sizes are scaled by hand through D, so automatic scaling is turned off to keep the
        // layout from being scaled twice.
        AutoScaleMode = AutoScaleMode.None;
        KeyPreview = true;
        AllowDrop = true;
        MinimumSize = new Size(D(760), D(480));

        var inst = Program.Instellingen;
        // The stored size is in logical units (see OnFormClosing), so it is converted to device
        // pixels for this screen.
        Size = new Size(D(inst.Breedte), D(inst.Hoogte));
        StartPosition = FormStartPosition.CenterScreen;
        if (inst.Groot) WindowState = FormWindowState.Maximized;
        Stijl.Titelbalk(this);

        _mini.Width = D(200);
        _weergave.Tekstgrootte = inst.Tekstgrootte;

        Balk();
        // Docking is resolved from the last added control backwards: the toolbar added last takes
        // the top edge first, then the status bar, thumbnails, divider, search bar and strip, and
        // the view and empty panel added first fill what is left.
        Controls.Add(_weergave);
        Controls.Add(_leeg);
        Controls.Add(_strook);
        Controls.Add(_zoek);
        Controls.Add(_scheiding);
        Controls.Add(_mini);
        Controls.Add(_status);
        Controls.Add(_balk);

        // ----- miniaturen -----
        _mini.Aantal = () => _w?.Aantal ?? 0;
        _mini.Maat = i => _w!.Doc.Maat(i);
        _mini.Teken = TekenMiniatuur;
        _mini.PaginaGekozen += i => _weergave.NaarPagina(i);
        // Drag-reordering inside the thumbnails: Verplaats returns the new indexes of the moved
        // pages, which become the selection, and the view jumps to the first of them.
        _mini.Verplaatsen += (lijst, plek) => Doe(() =>
        {
            var kies = _w!.Verplaats(lijst, plek);
            Vernieuw(kies);
            _weergave.NaarPagina(kies[0]);
        });
        // Files dropped onto the thumbnails go in at the drop position; drops on the other targets
        // go through Neerzetten, which appends at the end.
        _mini.Neergezet += (paden, plek) => Invoegen(paden, plek);
        _mini.Verwijderen += VerwijderPaginas;
        _mini.Menu += Paginamenu;

        // ----- de weergave -----
        _weergave.AllowDrop = true;
        // The status updates at once, while the notice strip waits for StrookLater's pause so
        // scrolling through pages doesn't rebuild it on every step.
        _weergave.HuidigVeranderd += i =>
        {
            _mini.ZetHuidig(i, false);
            StatusBijwerken();
            StrookLater();
        };
        _weergave.KeuzeVeranderd += () => { StrookBijwerken(); StatusBijwerken(); };
        _weergave.ScanAangeklikt += BewerkScan;
        // The message is shown through BeginInvoke, so the dialog opens after the view's own
        // handler has returned; in Proefstand the text is thrown as an exception instead.
        _weergave.Mislukt += t =>
        {
            if (Proefstand) throw new InvalidOperationException(t);
            BeginInvoke(() => Dialoog.Melding(this, "Bewerken", t));
        };
        _weergave.Menu += Tekstmenu;
        _strook.Geklikt += Opdracht;
        _strookLater.Tick += (_, _) => { _strookLater.Stop(); StrookBijwerken(); };
        _zoek.Zoeken += t => Zoek(t);
        _zoek.Stap += StapTreffer;
        _zoek.Sluiten += SluitZoeken;
        _weergave.Veranderd += () => { Kop(); KnoppenBijwerken(); };
        // Each page the view reports as changed is queued for a delayed thumbnail repaint.
        _weergave.PaginaVeranderd += MiniatuurLater;
        _weergave.GereedschapVeranderd += () => { KnoppenBijwerken(); StatusBijwerken(); };
        _weergave.ZoomVeranderd += StatusBijwerken;
        _leeg.Openen += () => Opdracht("openen");
        _leeg.Afbeeldingen += () => Opdracht("beelden");
        _status.Zoom += Zoom;
        _status.Bijwerken += () => Bijwerken();

        // Repaints every queued page once and empties the queue; the timer is stopped first so it
        // fires once per pause.
        _miniVerversen.Tick += (_, _) =>
        {
            _miniVerversen.Stop();
            foreach (var i in _teVerversen) _mini.Ververs(i);
            _teVerversen.Clear();
        };
        // Drops are handled on the form, view, empty panel and thumbnails. The thumbnails keep the
        // effect they set themselves and get no DragDrop handler here, since their Neergezet event
        // covers them; the other three accept file drops as Copy and pass the paths to Neerzetten.
        foreach (var c in (Control[])[this, _weergave, _leeg, _mini])
        {
            c.DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true && !ReferenceEquals(c, _mini) ? DragDropEffects.Copy : e.Effect;
            if (c != _mini) c.DragDrop += (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] p) Neerzetten(p); };
        }

        // _w is still null here, so the empty panel shows and every button but openen and over is
        // disabled.
        Toon();
    }

    /// <summary>
    /// Registers toolbar buttons in display order with id, icon, caption and tooltip; sep starts a
    /// new group and rechts places a button on the right. The ids are the same strings that
    /// Opdracht and ProcessCmdKey use.
    /// </summary>
    void Balk()
    {
        _balk.Voeg("openen", "\uE8E5", "Openen", $"PDF of afbeeldingen openen (Ctrl+O)");
        _balk.Voeg("opslaan", "\uE74E", "Opslaan", "Opslaan (Ctrl+S)");
        _balk.Voeg("opslaanals", "\uE792", "", "Opslaan als (Ctrl+Shift+S)");
        _balk.Voeg("terug", "\uE7A7", "", "Ongedaan maken (Ctrl+Z)", groep: true);
        _balk.Voeg("vooruit", "\uE7A6", "", "Opnieuw (Ctrl+Y)");
        _balk.Voeg("toevoegen", "\uE710", "Toevoegen", "Pagina's uit een andere PDF of afbeeldingen toevoegen, na de gekozen pagina", groep: true);
        // Left rotation uses the same icon as right rotation, drawn mirrored.
        _balk.Voeg("links", "\uE72C", "", "Linksom draaien (Ctrl+Shift+R)").Gespiegeld = true;
        _balk.Voeg("rechts", "\uE72C", "", "Rechtsom draaien (Ctrl+R)");
        _balk.Voeg("weg", "\uE74D", "", "Gekozen pagina's verwijderen (Delete)");
        _balk.Voeg("uitpakken", "\uE8C8", "", "Gekozen pagina's opslaan als nieuwe PDF");
        _balk.Voeg("bewerken", "\uE70F", "Bewerken", "Bestaande tekst en afbeeldingen wijzigen (E)", groep: true);
        _balk.Voeg("tekst", "\uE8D2", "Tekst", "Nieuwe tekst op de pagina zetten (T)");
        _balk.Voeg("vink", "\uE73E", "", "Vinkje zetten (V)");
        _balk.Voeg("kruis", "\uE711", "", "Kruisje zetten (X)");
        _balk.Voeg("handtekening", "\uEE56", "Handtekening", "Handtekening zetten (H)");
        _balk.Voeg("splitsen", "\uE8C6", "Splitsen", "In meerdere PDF-bestanden splitsen", groep: true);
        _balk.Voeg("comprimeren", "\uE73F", "Comprimeren", "Kleiner maken");
        _balk.Voeg("beveiligen", "\uE72E", "Beveiligen", "Beveiligen met een wachtwoord");
        _balk.Voeg("afbeeldingen", "\uEB9F", "Afbeeldingen", "Pagina's opslaan als PNG of JPEG");
        _balk.Voeg("zoeken", "\uE721", "", "Zoeken in de tekst (Ctrl+F)", rechts: true);
        _balk.Voeg("over", "\uE946", "", "Over PDF (F1)", rechts: true);
        _balk.Geklikt += Opdracht;
    }

    /// <summary>Zet de knoppen goed: zonder open bestand werken alleen openen en over.</summary>
    void KnoppenBijwerken()
    {
        // Without a document every button except openen and over is turned off; undo and redo then
        // follow the document's history, and the tool buttons show which tool is on.
        bool open = _w != null;
        foreach (var knop in _balk.Knoppen)
            if (knop.Id is not ("openen" or "over")) knop.Actief = open;
        _balk["terug"].Actief = _w?.KanTerug ?? false;
        _balk["vooruit"].Actief = _w?.KanVooruit ?? false;
        _balk["bewerken"].Aan = _weergave.Gereedschap == Gereedschap.Bewerken;
        _balk["zoeken"].Aan = _zoek.Visible;
        _balk["tekst"].Aan = _weergave.Gereedschap == Gereedschap.Tekst;
        _balk["vink"].Aan = _weergave.Gereedschap == Gereedschap.Vink;
        _balk["kruis"].Aan = _weergave.Gereedschap == Gereedschap.Kruis;
        _balk["handtekening"].Aan = _weergave.Gereedschap == Gereedschap.Handtekening;
        _balk.Invalidate();
    }

    /// <summary>
    /// Central dispatcher for ids from the toolbar, strip, empty panel, menus and shortcuts. The
    /// view's Klaar runs before every command, and an unknown id does nothing else.
    /// </summary>
    void Opdracht(string id)
    {
        _weergave.Klaar();
        switch (id)
        {
            case "openen": Openen(); break;
            case "beelden": Openen(true); break;
            case "opslaan": Opslaan(false); break;
            case "opslaanals": Opslaan(true); break;
            case "terug": Doe(() => _w!.Terug()); break;
            case "vooruit": Doe(() => _w!.Vooruit()); break;
            case "toevoegen": Toevoegen(); break;
            case "links": Draai(-90); break;
            case "rechts": Draai(90); break;
            case "weg": VerwijderPaginas(); break;
            case "uitpakken": Uitpakken(); break;
            case "bewerken": Wissel(Gereedschap.Bewerken); break;
            // Ctrl+F closes the bar only when its field already has focus; otherwise it opens the
            // bar or puts focus back in the field.
            case "zoeken":
                if (_zoek.Visible && _zoek.Veld.Invoer.Focused) SluitZoeken();
                else OpenZoeken();
                break;
            case "kopieren": Kopieer(); break;
            case "tekstweg": WisSelectie(); break;
            case "scan": BewerkScan(_weergave.Huidig); break;
            case "herkennen": Herkennen(); break;
            // Hides the scan notice until another document is opened; the strip is rebuilt at once
            // rather than after the timer.
            case "strookweg": _scanstrookWeg = true; StrookBijwerken(); break;
            case "beeldbewerken": BewerkBeeld(); break;
            case "beeldvervangen": VervangBeeld(); break;
            case "beeldopslaan": BewaarBeeld(); break;
            case "beeldweg": BeeldWeg(); break;
            case "tekst": Wissel(Gereedschap.Tekst); break;
            case "vink": Wissel(Gereedschap.Vink); break;
            case "kruis": Wissel(Gereedschap.Kruis); break;
            case "handtekening": Handtekening(); break;
            case "splitsen": Splitsen(); break;
            case "comprimeren": Comprimeren(); break;
            case "beveiligen": Beveiligen(); break;
            case "afbeeldingen": NaarAfbeeldingen(); break;
            case "over": Over(); break;
        }
    }

    /// <summary>
    /// Choosing the tool that is already on switches back to Kiezen, so each tool button works as a
    /// toggle.
    /// </summary>
    void Wissel(Gereedschap g) => _weergave.Kies(_weergave.Gereedschap == g ? Gereedschap.Kiezen : g);

    /// <summary>
    /// Keys are checked in a fixed order: Tab inside a form field, then toolbar shortcuts, then F3
    /// for search hits, then keys that act on the view; anything not handled goes to the base
    /// class.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // In tekstvelden horen de pijltjes en de letters in het veld, niet aan het programma.
        bool invoer = ActiveControl is TextBoxBase || _weergave.BezigMetTekst
                      || (_weergave.ContainsFocus && _weergave.BezigMetVeld);
        // Tab gaat daarvoor naar het volgende veld van het formulier.
        if (_weergave.ContainsFocus && _weergave.BezigMetVeld
            && (keyData == Keys.Tab || keyData == (Keys.Tab | Keys.Shift)))
        { _weergave.ToetsVoorVeld(keyData); return true; }

        // Sneltoetsen van de knoppenbalk; een deel ervan niet terwijl u in een veld typt
        string? doe = keyData switch
        {
            Keys.O | Keys.Control => "openen",
            Keys.F1 => "over",
            Keys.S | Keys.Control => "opslaan",
            Keys.S | Keys.Control | Keys.Shift => "opslaanals",
            Keys.Z | Keys.Control when !invoer => "terug",
            Keys.Y | Keys.Control when !invoer => "vooruit",
            Keys.Z | Keys.Control | Keys.Shift when !invoer => "vooruit",
            Keys.R | Keys.Control => "rechts",
            Keys.R | Keys.Control | Keys.Shift => "links",
            Keys.F | Keys.Control => "zoeken",
            Keys.E when !invoer => "bewerken",
            Keys.T when !invoer => "tekst",
            Keys.V when !invoer => "vink",
            Keys.X when !invoer => "kruis",
            Keys.H when !invoer => "handtekening",
            _ => null,
        };
        // Without a document only the openen and over shortcuts count. A recognised shortcut is
        // consumed even when its button is disabled, so the key never reaches the focused control.
        if (doe != null && (_w != null || doe is "openen" or "over"))
        {
            if (_balk[doe].Actief) Opdracht(doe);
            return true;
        }

        // F3 steps to the next hit and Shift+F3 to the previous one, and only while there are
        // hits.
        if (_w != null && (keyData == Keys.F3 || keyData == (Keys.F3 | Keys.Shift)) && _treffers.Count > 0)
        { StapTreffer(keyData == Keys.F3 ? 1 : -1); return true; }

        // The keys below need a document and are ignored while typing in a text box, text edit or
        // form field.
        if (_w != null && !invoer)
            switch (keyData)
            {
                case Keys.Control | Keys.C when _weergave.HeeftSelectie:
                case Keys.Control | Keys.Insert when _weergave.HeeftSelectie:
                    Kopieer(); return true;
                case Keys.Control | Keys.A when _weergave.Focused:
                    _weergave.KiesAlles(); return true;
                // Case order matters: Delete and Back first remove selected text, then a chosen
                // image, and only after that delete pages, which is skipped while an overlay is
                // chosen or the thumbnails have focus.
                case Keys.Delete when _weergave.HeeftSelectie:
                case Keys.Back when _weergave.HeeftSelectie:
                    WisSelectie(); return true;
                case Keys.Escape when _zoek.Visible && !_weergave.Focused: SluitZoeken(); return true;
                case Keys.Control | Keys.Add:
                case Keys.Control | Keys.Oemplus: Zoom(1); return true;
                case Keys.Control | Keys.Subtract:
                case Keys.Control | Keys.OemMinus: Zoom(-1); return true;
                case Keys.Control | Keys.D0:
                case Keys.Control | Keys.NumPad0: Zoom(0); return true;
                case Keys.Control | Keys.D1:
                case Keys.Control | Keys.NumPad1: _weergave.ZetProcent(100); return true;
                // Without Control, plus or minus (or Oem6 and Oem4) resize the chosen overlay one
                // step at a time.
                case Keys.Oemplus or Keys.Oem6 when _weergave.HeeftGekozenOpplak:
                    _weergave.GrootteAanpassen(1); return true;
                case Keys.OemMinus or Keys.Oem4 when _weergave.HeeftGekozenOpplak:
                    _weergave.GrootteAanpassen(-1); return true;
                case Keys.Delete when _weergave.GekozenBeeld != null:
                case Keys.Back when _weergave.GekozenBeeld != null:
                    BeeldWeg(); return true;
                case Keys.Delete when !_weergave.HeeftGekozenOpplak && !_mini.Focused:
                    VerwijderPaginas(); return true;
            }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Plus of min: een stap uit de lijst van schaalmaten. Nul: passend.</summary>
    void Zoom(int richting)
    {
        if (_w == null) return;
        // The one-percent margins let a step be skipped when the zoom is at or next to it: from
        // 100, plus gives 110 and minus gives 90; from 99, plus gives 110. Past the ends the
        // defaults keep 400 and 25.
        var stappen = new[] { 25, 33, 50, 67, 75, 90, 100, 110, 125, 150, 175, 200, 250, 300, 400 };
        // Zero means fit to the window, as with Ctrl+0.
        if (richting == 0) _weergave.ZetPassend();
        else
        {
            int nu = _weergave.Procent;
            int doel = richting > 0
                ? stappen.FirstOrDefault(s => s > nu + 1, stappen[^1])
                : stappen.LastOrDefault(s => s < nu - 1, stappen[0]);
            _weergave.ZetProcent(doel);
        }
        StatusBijwerken();
    }

    // ----- beeld bijwerken -----

    void Toon()
    {
        // Shows either the empty panel or the thumbnails, divider and view depending on whether a
        // document is open, then refreshes title, buttons and status; the strip waits for its
        // timer.
        bool open = _w != null;
        _mini.Visible = _scheiding.Visible = _weergave.Visible = open;
        _leeg.Visible = !open;
        StrookLater();
        Kop();
        KnoppenBijwerken();
        StatusBijwerken();
    }

    /// <summary>
    /// Title shows an asterisk when changed, then the name and the extension of the path, giving
    /// for example "*Rapport.pdf | PDF"; a document built from images has no path and so no
    /// extension.
    /// </summary>
    void Kop() => Text = _w == null ? "PDF" : $"{(_w.Gewijzigd ? "*" : "")}{_w.Naam}{(_w.Pad != null ? Path.GetExtension(_w.Pad) : "")} | PDF";

    void StatusBijwerken()
    {
        // The page number is shown 1-based.
        _status.Pagina = _w == null ? "" : $"Pagina {_weergave.Huidig + 1} van {_w.Aantal}";
        // Hint priority: an active text edit first, then the chosen tool, and only in Kiezen a
        // note about form fields.
        _status.Hint = _w == null ? "" :
            _weergave.BezigMetTekst ? _weergave.Gereedschap == Gereedschap.Tekst ? "Klik op de pagina om te typen. Esc om te stoppen."
                : "Enter om de wijziging toe te passen, Esc om te stoppen."
            : _weergave.Gereedschap switch
            {
                Gereedschap.Bewerken => "Klik op een regel tekst of een afbeelding om die te wijzigen. Esc om te stoppen.",
                Gereedschap.Tekst => "Klik op de pagina om te typen. Esc om te stoppen.",
                Gereedschap.Vink or Gereedschap.Kruis => "Klik waar het teken moet komen. Esc om te stoppen.",
                Gereedschap.Handtekening => "Klik op de pagina waar de handtekening moet komen.",
                _ => _w.Doc.HeeftFormulier ? "Dit is een formulier: klik in een veld om het in te vullen." : ""
            };
        _status.ZoomTekst = _w == null ? "" : _weergave.Passend ? $"Passend ({_weergave.Procent}%)" : $"{_weergave.Procent}%";
        // Stays null until an update check has returned a release.
        _status.Update = _update?.Version;
        _status.Invalidate();
    }

    /// <summary>De miniaturen opnieuw maken, nadat de pagina's zijn veranderd.</summary>
    void Vernieuw(IEnumerable<int>? kies = null)
    {
        // Full refresh after pages changed: reload the view, rebuild the strip at once, rerun an
        // open search, and clear the thumbnails, selecting kies if given.
        _weergave.Herlaad();
        StrookBijwerken();
        // spring is false, so the hit index is kept and clamped to the new list instead of jumping
        // to the current page.
        if (_zoek.Visible) Zoek(_zoek.Veld.Text, false);
        _mini.Wis(kies);
        Kop();
        KnoppenBijwerken();
        StatusBijwerken();
    }

    /// <summary>Voert een wijziging uit, meldt het als die mislukt, en vernieuwt daarna het beeld.</summary>
    void Doe(Action a)
    {
        // Vernieuw runs whether the action succeeded or threw; the exception only becomes a
        // message.
        if (_w == null) return;
        try { a(); } catch (Exception ex) { Dialoog.Melding(this, "PDF", ex.Message); }
        Vernieuw();
    }

    // ----- miniaturen verversen -----

    /// <summary>Na het bewerken: alleen die paar miniaturen opnieuw tekenen, en pas na een korte rust.</summary>
    void MiniatuurLater(int i)
    {
        // Stop then Start restarts the 350 ms wait, so a burst of changes ends in one repaint of
        // all collected pages.
        _teVerversen.Add(i);
        _miniVerversen.Stop();
        _miniVerversen.Start();
    }

    /// <summary>Het plaatje dat de miniatuur is, met wat er is opgeplakt erbij.</summary>
    Bitmap? TekenMiniatuur(int i, int w, int h)
    {
        // An index past the page count or any drawing error gives null instead of an exception.
        if (_w == null || i >= _w.Aantal) return null;
        try
        {
            var bron = _w.Doc.Teken(i, w, h, true, true);
            if (_w.Paginas[i].Opplakken.Count > 0)
                using (var g = Graphics.FromImage(bron))
                {
                    var maat = _w.Doc.Maat(i);
                    // Overlays are stored in page units, so the graphics are scaled to pixels per
                    // page unit; a page 595 units wide drawn 150 pixels wide gives about 0.25.
                    g.ScaleTransform(w / maat.Width, h / maat.Height);
                    Weergave.TekenOpplakken(g, _w.Paginas[i].Opplakken);
                }
            return bron;
        }
        catch { return null; }
    }

    // ----- het werk -----

    void Koppel(Werkstuk w)
    {
        // When the document reloads, PaginaVeranderd is hooked on whatever w.Doc is at that moment
        // and everything is refreshed; the line below hooks the Doc present now.
        w.Herladen += () =>
        {
            w.Doc.PaginaVeranderd += VeldVeranderd;
            Vernieuw();
        };
        w.Doc.PaginaVeranderd += VeldVeranderd;
    }

    /// <summary>
    /// One page changed: redraw it in the view now and its thumbnail after the pause.
    /// </summary>
    void VeldVeranderd(int i)
    {
        _weergave.VerversPagina(i);
        MiniatuurLater(i);
    }

    /// <summary>De gekozen pagina's, of die ene waar u staat.</summary>
    List<int> Gekozen()
    {
        // Selected thumbnails past the page count are dropped; with none left, the current page is
        // used, clamped to 0..Aantal-1. With indexes 2 and 9 selected in a 5-page document, only 2
        // remains.
        if (_w == null) return [];
        var lijst = _mini.Gekozen.Where(i => i < _w.Aantal).ToList();
        if (lijst.Count == 0) lijst.Add(Math.Clamp(_weergave.Huidig, 0, _w.Aantal - 1));
        return lijst;
    }

    // ----- openen, opslaan -----

    /// <summary>Opent de pdf. Is hij met een wachtwoord beveiligd? Er wordt gevraagd tot het goed is.</summary>
    PdfDoc? LaadPdf(string pad, out string? wachtwoord)
    {
        // The file is read once and the same bytes are opened again with each entered password.
        // Cancelling the prompt returns null, and any exception other than
        // WachtwoordNodigException goes to the caller.
        wachtwoord = null;
        var bytes = File.ReadAllBytes(pad);
        bool fout = false;
        while (true)
            try { return PdfDoc.Open(bytes, wachtwoord, true); }
            catch (WachtwoordNodigException)
            {
                // fout is false for the first prompt and true afterwards, so the prompt can say
                // that the previous password was wrong.
                using var wv = new WachtwoordVragen(Path.GetFileName(pad), fout);
                if (wv.ShowDialog(this) != DialogResult.OK) return null;
                wachtwoord = wv.Wachtwoord;
                fout = true;
            }
    }

    void Openen(bool alleenBeelden = false)
    {
        using var dlg = new OpenFileDialog
        {
            Filter = alleenBeelden
                ? "Afbeeldingen|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff"
                : "PDF en afbeeldingen|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|PDF-bestanden|*.pdf|Alle bestanden|*.*",
            Multiselect = true,
            Title = alleenBeelden ? "Afbeeldingen kiezen voor een nieuwe PDF" : "Openen"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The file picker comes first and MagWeg second, so cancelling the picker never asks about
        // saving.
        if (!MagWeg()) return;
        Open(dlg.FileNames);
    }

    /// <summary>Opent een pdf, of afbeeldingen als nieuwe pdf. Eventuele verdere bestanden komen erachter.</summary>
    public void Open(string[] paden)
    {
        // Keeps only existing files with a PDF or image extension, in the given order; the first
        // one decides whether a PDF opens or images form a new document.
        var overig = paden.Where(p => File.Exists(p) && (IsPdf(p) || Bewerkingen.IsBeeld(p))).ToList();
        if (overig.Count == 0)
        {
            if (paden.Length != 0) Dialoog.Melding(this, "Openen", "Dat is geen PDF of afbeelding die PDF kan openen.");
            return;
        }

        try
        {
            Werkstuk? w = null;
            if (IsPdf(overig[0]))
            {
                var doc = LaadPdf(overig[0], out string? wachtwoord);
                if (doc == null) return; // u wilde hem niet openen
                // The password is kept only when the loaded document is encrypted; Opslaan and
                // Comprimeren use it later.
                w = new Werkstuk(doc, overig[0]) { Wachtwoord = doc.Versleuteld ? wachtwoord : null };
                overig.RemoveAt(0);
            }
            else
            {
                // Afbeeldingen die achter elkaar in de keuze stonden, vormen samen een nieuwe pdf.
                var beelden = overig.TakeWhile(Bewerkingen.IsBeeld).ToList();
                // A document built from images has no path and counts as changed, so saving asks
                // where to write it and closing asks whether to save.
                w = new Werkstuk(Bewerkingen.AfbeeldingenNaarPdf(beelden), null) { Gewijzigd = true };
                overig.RemoveRange(0, beelden.Count);
            }

            // The old search, strip state and document are cleared only after loading succeeded,
            // so a failed open leaves the current document in place.
            SluitZoeken();
            _scanstrookWeg = false;
            _w?.Dispose();
            _w = w;
            Koppel(_w);
            _weergave.W = _w;
            _mini.Wis([0]);
            _mini.ZetHuidig(0, true);
            Toon();
            // Files left after the first one or the first image run are appended after the last
            // page.
            if (overig.Count > 0) Invoegen([.. overig], _w.Aantal, true);
        }
        catch (Exception ex)
        {
            Dialoog.Melding(this, "Openen", $"{Path.GetFileName(overig[0])} kan niet worden geopend.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Decided by extension only, ignoring case.
    /// </summary>
    static bool IsPdf(string p) => Path.GetExtension(p).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>Bestanden die uit het scherm in het venster zijn gezet.</summary>
    void Neerzetten(string[] paden)
    {
        if (_w == null) Open(paden);
        else Invoegen(paden, _w.Aantal);
    }

    /// <summary>Pagina's uit een andere pdf of afbeeldingen toevoegen, na de gekozen pagina.</summary>
    void Toevoegen()
    {
        if (_w == null) return;
        using var dlg = new OpenFileDialog
        {
            Filter = "PDF en afbeeldingen|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff",
            Multiselect = true,
            Title = "Pagina's toevoegen"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // New pages go after the highest selected thumbnail, or after the current page, clamped to
        // 0..Aantal. With indexes 1 and 4 selected, they start at index 5.
        int plek = _mini.Gekozen.Count > 0 ? _mini.Gekozen.Max + 1 : _weergave.Huidig + 1;
        Invoegen(dlg.FileNames, Math.Clamp(plek, 0, _w.Aantal));
    }

    /// <summary>Pagina's op de gekozen plek zetten: pdf-bestanden erin, losse fotos er als afbeeldpagina's bij.</summary>
    void Invoegen(string[] paden, int plek, bool wisGeschiedenis = false)
    {
        if (_w == null) return;
        // start and totaal record where insertion began and how many pages went in, so the new
        // pages can be selected afterwards.
        int start = plek, totaal = 0;
        try
        {
            // Achter elkaar liggende afbeeldingen worden samen als één nieuw deel toegevoegd.
            var beelden = new List<string>();
            void BeeldenWeg()
            {
                if (beelden.Count == 0) return;
                using var d = Bewerkingen.AfbeeldingenNaarPdf(beelden);
                int n = _w.Invoegen(d, plek);
                // plek advances by the count Invoegen returns, so files keep their selected order:
                // an image part of 2 pages placed at 2 puts the next PDF at 4.
                plek += n; totaal += n;
                beelden.Clear();
            }
            foreach (var p in paden)
            {
                // Images are gathered until a non-image file or the end, then inserted together as
                // one part.
                if (Bewerkingen.IsBeeld(p)) { beelden.Add(p); continue; }
                BeeldenWeg();
                // Files that are neither images nor existing PDFs are skipped without a message.
                if (!IsPdf(p) || !File.Exists(p)) continue;
                // Each loaded PDF is disposed once its pages are inserted; a cancelled password
                // prompt skips only that file.
                using var d = LaadPdf(p, out string? wachtwoord);
                if (d == null) continue; // u wilde hem niet openen
                int n = _w.Invoegen(d, plek);
                plek += n; totaal += n;
            }
            BeeldenWeg();
            if (wisGeschiedenis) _w.WisGeschiedenis();
        }
        catch (Exception ex)
        {
            Dialoog.Melding(this, "Toevoegen", $"Toevoegen lukte niet.\n\n{ex.Message}");
        }
        // Pages inserted before an error stay and are still selected; with nothing inserted, only
        // a refresh happens.
        if (totaal == 0) { Vernieuw(); return; }
        Vernieuw(Enumerable.Range(start, totaal));
        _weergave.NaarPagina(start);
    }

    void Draai(int graden)
    {
        // The selection is read before Doe, whose refresh clears the thumbnails, and the same
        // indexes are selected again afterwards.
        var lijst = Gekozen();
        Doe(() => _w!.Draai(lijst, graden));
        _mini.Wis(lijst);
    }

    void VerwijderPaginas()
    {
        if (_w == null) return;
        var lijst = Gekozen();
        // At least one page must remain, so removing the whole document is refused.
        if (lijst.Count >= _w.Aantal)
        {
            Dialoog.Melding(this, "Verwijderen", "Er moet minstens één pagina overblijven. Gebruik Ctrl+Z als je iets terug wilt.");
            return;
        }
        int laagste = lijst.Min();
        Doe(() => _w!.Verwijder(lijst));
        // The lowest removed index becomes current, or the new last page if that lies past the
        // end: removing indexes 3 and 4 from 5 pages leaves 3 and lands on index 2.
        int nu = Math.Min(laagste, _w.Aantal - 1);
        _mini.Wis(new HashSet<int> { nu });
        _mini.ZetHuidig(nu, false);
        _weergave.NaarPagina(nu);
    }

    /// <summary>
    /// Context menu of the thumbnails; each item calls the same method as its toolbar button, so it
    /// acts on the selected pages.
    /// </summary>
    void Paginamenu(Point waar)
    {
        _menu?.Dispose();
        var menu = _menu = new ContextMenuStrip { Font = Font, ShowImageMargin = false, BackColor = Stijl.Knopvlak };
        menu.Items.Add("Rechtsom draaien", null, (_, _) => Draai(90));
        menu.Items.Add("Linksom draaien", null, (_, _) => Draai(-90));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Opslaan als nieuwe PDF...", null, (_, _) => Uitpakken());
        menu.Items.Add("Opslaan als afbeeldingen...", null, (_, _) => NaarAfbeeldingen());
        menu.Items.Add("Pagina's hierna toevoegen...", null, (_, _) => Toevoegen());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Verwijderen", null, (_, _) => VerwijderPaginas());
        // Item padding is scaled with D like the rest of the layout.
        foreach (ToolStripItem i in menu.Items) i.Padding = new Padding(D(4), D(5), D(4), D(5));
        menu.Show(waar);
    }

    /// <summary>
    /// Save dialog that starts in the document's folder when it has a path; returns the chosen
    /// path, or null on cancel, and the dialog asks before replacing an existing file.
    /// </summary>
    string? Kies(string titel, string naam, string filter = "PDF-bestand|*.pdf")
    {
        using var dlg = new SaveFileDialog
        {
            Title = titel,
            Filter = filter,
            FileName = naam,
            InitialDirectory = _w?.Pad != null ? Path.GetDirectoryName(_w.Pad) : null,
            OverwritePrompt = true,
        };
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
    }

    bool Opslaan(bool als)
    {
        if (_w == null) return false;
        string? plek = _w.Pad;
        // Save goes straight to the known path; Save As, or a document without a path, asks first
        // and returns false on cancel.
        if (als || plek == null)
        {
            plek = Kies("Opslaan als", _w.Naam + ".pdf");
            if (plek == null) return false;
        }
        try
        {
            Cursor = Cursors.WaitCursor;
            _w.Opslaan(plek);
            // When any page carries overlays, the saved file is opened again as a new Werkstuk
            // with the stored password and replaces the current one, keeping the current page;
            // without overlays the document stays as it is.
            if (_w.Paginas.Any(p => p.Opplakken.Count > 0))
            {
                var w = Werkstuk.Open(plek, _w.Wachtwoord);
                int nu = _weergave.Huidig;
                _w.Dispose();
                _w = w;
                Koppel(_w);
                _weergave.W = _w;
                _mini.Wis();
                _weergave.NaarPagina(nu);
            }
            Toon();
            return true;
        }
        catch (Exception ex)
        {
            Dialoog.Melding(this, "Opslaan", "Opslaan lukte niet.\n\n" + ex.Message);
            return false;
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>True als u wilt doorgaan en het bestand gewoon kunt weggooien: niet gewijzigd, bewaard, of "niet opslaan".</summary>
    bool MagWeg()
    {
        // Question answers: 0 saves and returns whether that worked, 1 discards the changes, and
        // any other value cancels.
        if (_w == null || !_w.Gewijzigd || Proefstand) return true;
        _weergave.Klaar();
        int keus = Dialoog.Vraag(this, "Wijzigingen opslaan?", $"{_w.Naam} is gewijzigd. Wil je de wijzigingen opslaan?",
            ["Opslaan", "Niet opslaan", "Annuleren"]);
        return keus switch { 0 => Opslaan(false), 1 => true, _ => false };
    }

    /// <summary>De gekozen pagina's opslaan als een los bestand.</summary>
    void Uitpakken()
    {
        if (_w == null) return;
        var lijst = Gekozen();
        // Gives a name such as "Rapport - pagina 3-5.pdf" from Bereik.
        string naam = _w.Naam + " - " + Bereik(lijst) + ".pdf";
        string? plek = Kies("Gekozen pagina's opslaan als nieuwe PDF", naam);
        if (plek == null) return;
        try
        {
            Bewerkingen.Schrijf(plek, _w.Bytes(lijst));
            Gelukt($"{Aantal(lijst.Count)} opgeslagen in {Path.GetFileName(plek)}.", plek);
        }
        catch (Exception ex) { Dialoog.Melding(this, "Opslaan", ex.Message); }
    }

    static string Aantal(int n) => n == 1 ? "1 pagina" : $"{n} pagina's";

    /// <summary>"pagina 3", "pagina 3-5" of "pagina 3, 5, 7".</summary>
    static string Bereik(List<int> lijst)
    {
        // A sorted copy tests for one unbroken run, used only when the list was already ascending.
        // [2,3,4] gives "pagina 3-5", [4,2,3] gives "pagina 5, 3, 4", and more than six pages
        // lists the first six in given order followed by "enz".
        var s = lijst.OrderBy(i => i).ToList();
        if (s.Count == 1) return $"pagina {s[0] + 1}";
        if (s.Count == s[^1] - s[0] + 1 && s.SequenceEqual(lijst))
            return $"pagina {s[0] + 1}-{s[^1] + 1}";
        string opgesomd = string.Join(", ", lijst.Take(6).Select(i => i + 1));
        return "pagina " + (lijst.Count > 6 ? opgesomd + " enz" : opgesomd);
    }

    /// <summary>
    /// Each group from the dialog becomes its own file named after its pages, in a folder the user
    /// picks; Vrij keeps existing files from being overwritten, and Explorer can open on the first
    /// file.
    /// </summary>
    void Splitsen()
    {
        if (_w == null) return;
        using var dlg = new SplitsDialoog(_w.Aantal);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        using var map = new FolderBrowserDialog
        {
            Description = "Map voor de delen",
            UseDescriptionForTitle = true,
            InitialDirectory = _w.Pad != null ? Path.GetDirectoryName(_w.Pad) : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (map.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            Cursor = Cursors.WaitCursor;
            var namen = new List<string>();
            foreach (var groep in dlg.Groepen)
            {
                string plek = Vrij(Path.Combine(map.SelectedPath, $"{_w.Naam} - {Bereik(groep)}.pdf"));
                Bewerkingen.Schrijf(plek, _w.Bytes(groep));
                namen.Add(plek);
            }
            Cursor = Cursors.Default;
            Gelukt($"{namen.Count} bestanden gemaakt in {map.SelectedPath}.", namen[0]);
        }
        catch (Exception ex) { Cursor = Cursors.Default; Dialoog.Melding(this, "Splitsen", ex.Message); }
    }

    /// <summary>Zonder overschrijven: er komt een nummer achteraan.</summary>
    static string Vrij(string pad)
    {
        // Tries "naam (2).pdf", then "(3)" and upward, and returns the first path that doesn't
        // exist yet.
        if (!File.Exists(pad)) return pad;
        string map = Path.GetDirectoryName(pad)!, naam = Path.GetFileNameWithoutExtension(pad), ext = Path.GetExtension(pad);
        for (int i = 2; ; i++)
        {
            string kans = Path.Combine(map, $"{naam} ({i}){ext}");
            if (!File.Exists(kans)) return kans;
        }
    }

    void Comprimeren()
    {
        if (_w == null) return;
        byte[] bytes;
        // The current contents, unsaved changes included, are written to bytes before the dialog,
        // so the dialog can show a starting size and failure stops early.
        try { bytes = _w.Bytes(); }
        catch (Exception ex) { Dialoog.Melding(this, "Comprimeren", ex.Message); return; }

        // The starting size is the file on disk when nothing changed since it was opened,
        // otherwise the size of the freshly written bytes.
        using var dlg = new ComprimeerDialoog(_w.Pad != null && !_w.Gewijzigd ? new FileInfo(_w.Pad).Length : bytes.Length);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        string? plek = Kies("Kleinere versie opslaan", _w.Naam + " (klein).pdf");
        if (plek == null) return;
        try
        {
            Cursor = Cursors.WaitCursor;
            var klein = Bewerkingen.Comprimeer(bytes, dlg.Niveau, out _);
            if (_w.Wachtwoord != null)
                klein = Bewerkingen.Beveilig(klein, _w.Wachtwoord, null, true, true); // een wachtwoord gaat er niet af
            Bewerkingen.Schrijf(plek, klein);
            Cursor = Cursors.Default;
            long voor = _w.Pad != null && !_w.Gewijzigd ? new FileInfo(_w.Pad).Length : bytes.Length;
            // Saving in percent: 1,000,000 bytes down to 400,000 gives 60; zero or less is
            // reported as already as small as it gets. Math.Max keeps an empty size from dividing
            // by zero.
            int procent = (int)Math.Round(100.0 - klein.Length * 100.0 / Math.Max(1, voor));
            Gelukt(procent > 0 ? $"Van {Maat.Bytes(voor)} naar {Maat.Bytes(klein.Length)}: {procent}% kleiner."
                : $"Dit document was al zo klein als het kan ({Maat.Bytes(klein.Length)}). Er staan weinig of geen foto's in.", plek);
        }
        catch (Exception ex) { Cursor = Cursors.Default; Dialoog.Melding(this, "Comprimeren", "Comprimeren lukte niet.\n\n" + ex.Message); }
    }

    void Beveiligen()
    {
        if (_w == null) return;

        using var dlg = new BeveiligDialoog();
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        string? plek = Kies("Beveiligde PDF opslaan", _w.Naam + " (beveiligd).pdf");
        if (plek == null) return;
        try
        {
            // The protected copy goes to the chosen path with the print and copy choices from the
            // dialog; the open document itself isn't changed.
            Bewerkingen.Schrijf(plek, Bewerkingen.Beveilig(_w.Bytes(), dlg.Wachtwoord, null, dlg.Afdrukken, dlg.Kopieren));
            Gelukt($"{Path.GetFileName(plek)} is beveiligd. Bewaar het wachtwoord goed: zonder kan niemand het bestand openen.", plek);
        }
        catch (Exception ex) { Dialoog.Melding(this, "Beveiligen", ex.Message); }
    }

    void NaarAfbeeldingen()
    {
        if (_w == null) return;
        // The selection count is passed so the dialog can offer to export only the chosen pages;
        // with none chosen, every page is exported.
        var gekozen = _mini.Gekozen.ToList();
        using var dlg = new AfbeeldingenDialoog(_w.Aantal, gekozen.Count);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        using var map = new FolderBrowserDialog
        {
            Description = "Map voor de afbeeldingen",
            UseDescriptionForTitle = true,
            InitialDirectory = _w.Pad != null ? Path.GetDirectoryName(_w.Pad) : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        if (map.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            Cursor = Cursors.WaitCursor;
            var paginas = dlg.AlleenGekozen && gekozen.Count > 0 ? gekozen : Enumerable.Range(0, _w.Aantal).ToList();
            var geslaagd = Bewerkingen.NaarAfbeeldingen(_w.Bytes(), paginas, dlg.Dpi, dlg.Jpeg, map.SelectedPath, _w.Naam);
            Cursor = Cursors.Default;
            // One file is named, several are counted, and Explorer can open on the first file.
            Gelukt(geslaagd.Count == 1 ? $"{Path.GetFileName(geslaagd[0])} opgeslagen." : $"{geslaagd.Count} afbeeldingen opgeslagen in {map.SelectedPath}.", geslaagd[0]);
        }
        catch (Exception ex) { Cursor = Cursors.Default; Dialoog.Melding(this, "Afbeeldingen", ex.Message); }
    }

    void Gelukt(string tekst, string pad)
    {
        if (Proefstand) return;
        // Choice 1 opens Explorer with the file selected; the quotes keep paths with spaces whole.
        if (Dialoog.Vraag(this, "Klaar", tekst, ["OK", "In Verkenner tonen"]) == 1)
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{pad}\"") { UseShellExecute = true });
    }

    /// <summary>
    /// About box with the version and library notices; its answer is ignored.
    /// </summary>
    void Over()
        => Dialoog.Vraag(this, $"PDF {Updater.CurrentVersion}",
                         "Gratis PDF-bewerker van Voorbeeldsoft, www.voorbeeld.example/software/pdf/.\n\n"
                       + "Gemaakt met PDFium (Copyright 2014 The PDFium Authors, BSD-3-Clause en Apache License 2.0; "
                       + "pdfium.dll van github.com/voorbeeld/pdfium-binaries, Apache License 2.0) en "
                       + "PDFsharp (Copyright empira Software GmbH, MIT-licentie). De volledige licentieteksten staan op "
                       + "opensource.org/licenses/BSD-3-Clause, apache.org/licenses/LICENSE-2.0 en opensource.org/licenses/MIT.\n\n"
                       + "Tekst herkennen gebeurt met de tekstherkenning van Windows. "
                       + "Alles gebeurt op deze pc; er gaat niets naar internet behalve de vraag of er een nieuwe versie is.",
                       ["OK"]);

    // ----- wijzigen -----

    /// <summary>Laat een handtekening tekenen of kiezen en zet die op volgende klikken. Nog eens klikken zet het gereedschap uit.</summary>
    void Handtekening()
    {
        if (_w == null) return;
        // Pressing again while the signature tool is on switches it off without opening the
        // dialog.
        if (_weergave.Gereedschap == Gereedschap.Handtekening) { _weergave.Kies(Gereedschap.Kiezen); return; }
        using var hv = new HandtekeningDialoog(Program.Instellingen.LeesHandtekening());
        if (hv.ShowDialog(this) != DialogResult.OK || hv.Uitkomst == null) return;
        // The signature is stored only when Onthouden is ticked; otherwise the stored one is
        // cleared. The chosen image becomes the view's Sjabloon, placed on later clicks.
        Program.Instellingen.ZetHandtekening(hv.Onthouden ? hv.Uitkomst : null);
        _weergave.Sjabloon = hv.Uitkomst;
        _weergave.Kies(Gereedschap.Handtekening);
    }

    /// <summary>Naar het klembord. Mislukt dat, bijvoorbeeld omdat een ander programma het gebruikt: doet dan niets.</summary>
    void Kopieer()
    {
        string tekst = _weergave.SelectieTekst();
        // Empty selected text leaves the clipboard as it is.
        if (tekst == "") return;
        try { Clipboard.SetText(tekst); } catch (ExternalException) { }
    }

    void WisSelectie()
    {
        if (!_weergave.HeeftSelectie) return;
        // The selection is a page plus a character range; it is removed through Doe, so failures
        // are shown and the view refreshed.
        var (pagina, van, tot) = _weergave.Selectie;
        Doe(() => _w!.WisTekst(pagina, van, tot));
    }

    /// <summary>
    /// Builds a menu from what lies under the click: selection items, then either a text line to
    /// edit or, on a non-scan page, an image, then scan items, and always select-all and search.
    /// </summary>
    void Tekstmenu(Point waar, int pagina, PointF punt)
    {
        if (_w == null) return;
        var p = _w.Inhoud(pagina);
        _menu?.Dispose();
        var menu = _menu = new ContextMenuStrip { Font = Font, ShowImageMargin = false, BackColor = Stijl.Knopvlak };
        void Pak(string tekst, Action wat) => menu.Items.Add(tekst, null, (_, _) => wat());

        if (_weergave.HeeftSelectie)
        {
            Pak("Kopiëren", Kopieer);
            Pak("Gekozen tekst verwijderen", WisSelectie);
        }

        var regel = p.RegelOp(punt);
        // A text line under the point wins over an image there.
        if (regel != null) Pak("Tekst wijzigen", () => _weergave.BewerkRegel(pagina, regel));
        else if (!p.Scan && p.BeeldOp(punt) is { } beeld)
        {
            // The image is chosen first, so the image commands below act on it through
            // GekozenBeeld.
            _weergave.KiesBeeld(pagina, beeld);
            Pak("Afbeelding bewerken...", BewerkBeeld);
            Pak("Vervangen...", VervangBeeld);
            Pak("Opslaan als...", BewaarBeeld);
            Pak("Afbeelding verwijderen", BeeldWeg);
        }
        if (p.Scan)
        {
            Pak("Scan bewerken...", () => BewerkScan(pagina));
            // The recognise item appears only on scans without recognised text.
            if (!p.Herkend) Pak("Tekst herkennen...", Herkennen);
        }
        // A separator is added only when items came before it.
        if (menu.Items.Count > 0) menu.Items.Add(new ToolStripSeparator());
        Pak("Alle tekst op deze pagina kiezen", () => _weergave.KiesTekst(pagina, 0, p.Tekens.Length));
        Pak("Zoeken...", OpenZoeken);

        foreach (ToolStripItem i in menu.Items) i.Padding = new Padding(D(4), D(5), D(4), D(5));
        menu.Show(waar);
    }

    /// <summary>De zoekbalk openen, met de gekozen tekst erin als die kort is en op één regel staat.</summary>
    void OpenZoeken()
    {
        _zoek.Visible = true;
        if (_weergave.HeeftSelectie)
        {
            string kies = _weergave.SelectieTekst();
            if (kies != null && kies.Length < 60 && !kies.Contains('\n'))
                _zoek.Veld.Text = kies;
        }
        _zoek.Veld.Invoer.Focus();
        _zoek.Veld.Invoer.SelectAll();
        KnoppenBijwerken();
        // The task from Zoek isn't awaited; it sets the hits and status itself when done, and a
        // later search makes it stop.
        _ = Zoek(_zoek.Veld.Text);
    }

    void SluitZoeken()
    {
        _zoekbeurt++; // het lopende zoeken stopt
        _zoek.Visible = false;
        _treffers = [];
        _treffer = -1;
        // Passing an empty list and -1 removes all highlights from the view.
        _weergave.Treffers(_treffers, -1);
        _weergave.Focus();
        KnoppenBijwerken();
    }

    /// <summary>De pagina's een voor een doorlopen, zodat het venster reageert. Een nieuwe vraag of nieuw werk breekt het af.</summary>
    async Task Zoek(string wat, bool spring = true)
    {
        // beurt marks this run and w captures the document, so after each pause the run can tell
        // whether it was superseded or the document replaced.
        int beurt = ++_zoekbeurt;
        var w = _w;
        wat = wat.Trim();
        var gevonden = new List<(int Pagina, int Van, int Tot)>();
        if (w != null && wat != "")
        {
            var klok = Stopwatch.StartNew();
            for (int i = 0; i < w.Aantal; i++)
            {
                // A page whose content can't be read is skipped rather than ending the search.
                try { gevonden.AddRange(w.Inhoud(i).Zoek(wat).Select(t => (Pagina: i, Van: t.Van, Tot: t.Tot))); }
                catch (InvalidDataException) { }
                // After 40 ms of work the loop shows progress, yields once so the window can
                // repaint, and stops if it is stale; a quick search finishes without pausing.
                if (klok.ElapsedMilliseconds >= 40)
                {
                    _zoek.Stand = $"Zoeken, pagina {i + 1} van {w.Aantal}...";
                    await Task.Delay(1); // het scherm laten bijwerken
                    if (beurt != _zoekbeurt || !ReferenceEquals(_w, w)) return;
                    klok.Restart();
                }
            }
        }
        if (beurt != _zoekbeurt) return; // iets nieuwers is gevraagd
        _treffers = gevonden;
        int huidig = _weergave.Huidig;
        // With spring, the highlighted hit is the first on or after the current page, or the very
        // first when none is; hits on pages 1 and 6 from page 4 select page 6. Without spring, the
        // old index is kept but clamped to the new list.
        _treffer = gevonden.Count == 0 ? -1 : spring ? Math.Max(0, _treffers.FindIndex(t => t.Pagina >= huidig)) : Math.Clamp(_treffer, 0, gevonden.Count - 1);
        _weergave.Treffers(_treffers, _treffer);
        if (wat == "") _zoek.Stand = "";
        else if (gevonden.Count > 0) _zoek.Stand = $"{_treffer + 1} van {gevonden.Count}";
        else _zoek.Stand = Enumerable.Range(0, w.Aantal).Any(i => w.Inhoud(i) is { Scan: true, Herkend: false })
            ? "Niet gevonden. In scans kun je zoeken na Tekst herkennen." : "Niet gevonden";
    }

    void StapTreffer(int stap)
    {
        if (_treffers.Count == 0) return;
        // Wraps both ways; adding Count keeps the value non-negative, so stepping back from hit 0
        // of 5 gives 4.
        _treffer = (_treffer + stap + _treffers.Count) % _treffers.Count;
        _weergave.Treffers(_treffers, _treffer);
        _zoek.Stand = $"{_treffer + 1} van {_treffers.Count}";
    }

    // ----- de strook onder de knoppenbalk -----

    /// <summary>De strook pas na een korte rust bijwerken.</summary>
    void StrookLater()
    {
        // Stop then Start restarts the 150 ms wait, so only the last of several quick calls
        // updates the strip.
        _strookLater.Stop();
        _strookLater.Start();
    }

    /// <summary>Zegt wat er onder de knoppen staat: een gekozen afbeelding, een scan, een herkende scan, of helemaal niets.</summary>
    void StrookBijwerken()
    {
        // A chosen image takes priority over the scan notice.
        if (_w == null || _weergave.Huidig >= _w.Aantal) { _strook.Weg(); return; }
        if (_weergave.GekozenBeeld is var (_, beeld))
        {
            _strook.Toon("beeld", $"Afbeelding, {beeld.Breed} x {beeld.Hoog} pixels",
                         ("beeldbewerken", "Bewerken", "\uE70F"),
                         ("beeldvervangen", "Vervangen", "\uEB9F"),
                         ("beeldopslaan", "Opslaan als", "\uE792"),
                         ("beeldweg", "Verwijderen", "\uE74D"));
            return;
        }
        PaginaInhoud p;
        // A page whose content can't be read hides the strip.
        try { p = _w.Inhoud(_weergave.Huidig); }
        catch (InvalidDataException) { _strook.Weg(); return; }
        // Once the scan notice was dismissed, no scan notice returns until another document is
        // opened.
        if (!p.Scan || _scanstrookWeg) { _strook.Weg(); return; }
        // A recognised scan gets a strip without the recognise button.
        if (p.Herkend) _strook.Toon("herkend", "Scan met herkende tekst: je kunt zoeken en kopiëren.",
                                    ("scan", "Scan bewerken", "\uE70F"),
                                    ("strookweg", "", "\uE711"));
        else _strook.Toon("scan", "Deze pagina is een scan: de tekst is een foto.",
                          ("scan", "Scan bewerken", "\uE70F"),
                          ("herkennen", "Tekst herkennen", "\uE8FE"),
                          ("strookweg", "", "\uE711"));
    }

    // ----- scans -----

    /// <summary>De pagina's die scan zijn; met, zo nodig, alleen die waar nog geen tekst op staat.</summary>
    List<int> Scans(bool alleenZonderTekst)
    {
        // Reads every page's content, which can be slow, so the wait cursor is shown;
        // alleenZonderTekst keeps only scans without recognised text.
        Cursor.Current = Cursors.WaitCursor;
        return Enumerable.Range(0, _w!.Aantal).Where(i =>
        {
            var p = _w.Inhoud(i);
            return p is { Scan: true } && (!alleenZonderTekst || !p.Herkend);
        }).ToList();
    }

    /// <summary>De scan van de pagina bijsnijden, recht leggen, opruimen en weer in de pdf zetten, op de plek (en maat) waar hij stond.</summary>
    void BewerkScan(int pagina)
    {
        if (_w == null || Proefstand) return;
        if (!_w.Inhoud(pagina).Scan) { Dialoog.Melding(this, "Scan bewerken", "Deze pagina is geen scan."); return; }
        try
        {
            var scans = Scans(false);
            using var scan = _w.ScanBeeld(pagina);
            // scans.Count - 1 is passed as the number of other scan pages the dialog can offer to
            // change as well.
            using var dlg = new BeeldDialoog(scan, true, scans.Count - 1);
            // Nothing happens when the dialog is cancelled or its settings change nothing.
            if (dlg.ShowDialog(this) != DialogResult.OK || !dlg.Instelling.Iets) return;
            // The clicked page goes first, then the other scans in page order.
            var lijst = dlg.OokAndere ? new List<int> { pagina }.Concat(scans.Where(i => i != pagina)).ToList() : [pagina];
            var klaar = new List<(int, NieuwBeeld, RectangleF)>();
            var tekst = new List<(int, List<Woord>, float)>();
            // Other pages get only the general settings from Algemeen, and their own skew is
            // searched when the clicked page was straightened. When Loop returns false, nothing is
            // written.
            if (!Voortgang.Loop(this, "Scan bewerken", "Even geduld.", lijst.Count,
                async i => await PasScan(lijst[i], lijst[i] == pagina ? dlg.Instelling : Algemeen(dlg.Instelling),
                    lijst[i] != pagina && dlg.Instelling.Hoek != 0, klaar, tekst))) return;
            // Every processed page is written in one step after all of them are done.
            ZetScans(klaar, tekst);
            _weergave.NaarPagina(pagina);
        }
        catch (Exception ex) { Dialoog.Melding(this, "Scan bewerken", ex.Message); }
    }

    /// <summary>
    /// Copies brightness, contrast, paper white and colours only; crop and angle keep the values of
    /// a new Beeldinstelling, since they belong to the clicked page.
    /// </summary>
    static Beeldinstelling Algemeen(Beeldinstelling i) =>
        new Beeldinstelling { Helderheid = i.Helderheid, Contrast = i.Contrast, PapierWit = i.PapierWit, Kleuren = i.Kleuren };

    async Task PasScan(int pagina, Beeldinstelling i, bool zoekHoek,
        List<(int Pagina, NieuwBeeld Beeld, RectangleF Snij)> klaar, List<(int, List<Woord>, float)> tekst)
    {
        // het rekenwerk voor deze pagina gebeurt op een achtergronddraad, zodat het venster blijft reageren
        bool herkend = _w!.Inhoud(pagina).Herkend;
        float paginabreedte = _w.Doc.Maat(pagina).Width;
        using var bron = _w.ScanBeeld(pagina);
        using var uit = await Task.Run(() =>
        {
            // de scheefstand zoeken, als daarom gevraagd is
            if (zoekHoek) i.Hoek = Beeldwerk.ZoekHoek(bron);
            return Beeldwerk.Pas(bron, i, true);
        });
        // The crop rectangle goes with the new image, so ZetScans can place it where the scan
        // stood.
        klaar.Add((pagina, await Task.Run(() => Beeldwerk.Verpak(uit, i.Kleuren)), i.Snij));
        // Text is read again only for pages that had recognised text before, and only when
        // recognition is available.
        if (!herkend || !Ocr.Beschikbaar) return;
        // Scale is image pixels per page unit over the cropped width: a 2480-pixel result from a
        // page 595 wide cropped to 0.8 of its width gives about 5.2.
        tekst.Add((pagina, await Ocr.Herken(uit), uit.Width / (paginabreedte * i.Snij.Width)));
    }

    void ZetScans(List<(int Pagina, NieuwBeeld Beeld, RectangleF Snij)> klaar, List<(int, List<Woord>, float)> tekst)
    {
        // Images are written first and recognised text second; ZetHerkend gets false here, where
        // Herkennen passes true.
        _w!.WijzigScans(klaar);
        if (tekst.Count > 0) _w.ZetHerkend(tekst, false);
        Vernieuw();
    }

    /// <summary>De tekst van de gescande pagina's lezen en er tekst voor zetten, op de pagina zelf.</summary>
    void Herkennen()
    {
        if (_w == null) return;
        try
        {
            if (!Ocr.Beschikbaar)
            {
                Dialoog.Melding(this, "Tekst herkennen",
                    "Windows heeft op deze pc nog geen tekstherkenning. Voeg een taal toe bij Instellingen > Tijd en taal > Taal en regio, en probeer het daarna opnieuw.");
                return;
            }
            var lijst = Scans(true);
            int pagina = _weergave.Huidig;
            if (lijst.Count == 0) { Dialoog.Melding(this, "Tekst herkennen", "Er zijn geen scans zonder tekst in dit document."); return; }
            // The choice is offered only when more than one scan lacks text and the current page
            // is among them; otherwise all of them are read.
            if (lijst.Count > 1 && lijst.Contains(pagina))
            {
                int keus = Dialoog.Vraag(this, "Tekst herkennen", $"Er zijn {lijst.Count} scans zonder tekst. Van welke wil je de tekst herkennen?",
                                         ["Alle scans", "Deze pagina", "Annuleren"]);
                // keus above 1 covers Annuleren and any other result.
                if (keus > 1) return;
                if (keus == 1) lijst = [pagina];
            }
            var uit = new List<(int, List<Woord>, float)>();
            // Each page is drawn and read in Herken; when Loop returns false, the document stays
            // unchanged.
            if (!Voortgang.Loop(this, "Tekst herkennen", "Lezen in het " + Ocr.Taal + ", op deze pc.", lijst.Count,
                i => Herken(lijst[i], uit))) return;
            int woorden = uit.Sum(u => u.Item2.Count);
            // Finding no words changes nothing, and the message asks whether the page is upright.
            if (woorden == 0) { Dialoog.Melding(this, "Tekst herkennen", "Er is geen tekst gevonden. Staat de pagina rechtop?"); return; }
            _w.ZetHerkend(uit, true);
            Vernieuw();
            Dialoog.Melding(this, "Tekst herkennen", $"{woorden} woorden herkend. Je kunt nu zoeken, kiezen en kopiëren; de scan ziet er hetzelfde uit.");
        }
        catch (Exception ex) { Dialoog.Melding(this, "Tekst herkennen", ex.Message); }
    }
    
    /// <summary>Eén pagina tekenen en de tekst erop laten herkennen.</summary>
    async Task Herken(int pagina, List<(int, List<Woord>, float)> uit)
    {
        var maat = _w!.Doc.Maat(pagina); // de pagina getekend op een schaal die scherp genoeg is voor de herkenning
        float schaal = Ocr.Schaal(maat);
        // Drawn at Ocr.Schaal times the page size: a 595 by 842 page at scale 4 becomes 2380 by
        // 3368 pixels. The scale is stored with the words for ZetHerkend.
        using var bron = _w.Doc.Teken(pagina, (int)Math.Round(maat.Width * schaal), (int)Math.Round(maat.Height * schaal), false, false);
        uit.Add((pagina, await Ocr.Herken(bron), schaal));
    }

    /// <summary>Het geselecteerde beeld op de pagina bewerken, en in de pdf terugzetten op dezelfde plek en maat.</summary>
    void BewerkBeeld()
    {
        // Takes page and image from GekozenBeeld, and returns when there is no document or no
        // chosen image.
        if (_w is not { } w || _weergave.GekozenBeeld is not var (pagina, beeld)) return;
        try
        {
            using var bron = Beeldwerk.Lees(beeld.Object) ?? throw new NotSupportedException("Deze afbeelding kan niet worden gelezen.");
            using var dlg = new BeeldDialoog(bron, false, 0);
            if (dlg.ShowDialog(this) != DialogResult.OK || !dlg.Instelling.Iets) return;
            Cursor.Current = Cursors.WaitCursor;
            using var uit = Beeldwerk.Pas(bron, dlg.Instelling, true);
            // The edited image replaces the old one at the same Plek with true and scale 1 by 1,
            // where ProefVervang passes false and its fitted factors.
            w.WijzigBeeld(pagina, beeld.Plek, Beeldwerk.Verpak(uit, dlg.Instelling.Kleuren), true, 1, 1);
            Vernieuw();
        }
        catch (Exception ex) { Dialoog.Melding(this, "Afbeelding", ex.Message); }
    }

    /// <summary>Een nieuwe afbeelding in plaats van de gekozen, op dezelfde plek.</summary>
    void VervangBeeld()
    {
        if (_w == null || _weergave.GekozenBeeld is not var (pagina, beeld)) return;
        using var dlg = new OpenFileDialog { Filter = "Afbeeldingen|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff", Title = "Afbeelding vervangen" };
        if (dlg.ShowDialog(this) == DialogResult.OK) ProefVervang(pagina, beeld, dlg.FileName);
    }

    /// <summary>De stap die <see cref="VervangBeeld"/> neemt, zodat hij te toetsen is. Een fout wordt gemeld, behalve in de proefstand: dan gaat hij door.</summary>
    public void ProefVervang(int pagina, Beeld beeld, string pad)
    {
        try
        {
            using var gekozen = new Bitmap(pad);
            using var nieuw = Beeldwerk.Naar24(gekozen, 0, 0);
            // De nieuwe afbeelding houdt haar eigen verhouding en past binnen de plek.
            double doel = beeld.Vak.Width / Math.Max(0.01, beeld.Vak.Height), bron = (double)nieuw.Width / nieuw.Height;
            // The factors shrink one side so the new picture keeps its shape inside the old box: a
            // 2:1 picture in a square box gives 1 by 0.5, a 1:2 picture gives 0.5 by 1. Math.Max
            // keeps a zero height from dividing by zero.
            _w!.WijzigBeeld(pagina, beeld.Plek, Beeldwerk.Verpak(nieuw, Kleuren.Kleur), false,
                bron < doel ? bron / doel : 1, bron > doel ? doel / bron : 1);
            Vernieuw();
        }
        catch (Exception ex) when (!Proefstand) { Dialoog.Melding(this, "Afbeelding", ex.Message); }
    }

    void BewaarBeeld()
    {
        if (_w == null || _weergave.GekozenBeeld is not var (_, beeld)) return;
        string? plek = Kies("Afbeelding opslaan", _w.Naam + " - afbeelding.png", "PNG|*.png|JPEG|*.jpg");
        if (plek == null) return;
        try
        {
            using var bron = Beeldwerk.Lees(beeld.Object) ?? throw new NotSupportedException("Deze afbeelding kan niet worden gelezen.");
            // The format follows the typed extension: .jpg or .jpeg writes JPEG, anything else
            // PNG.
            if (Path.GetExtension(plek).ToLowerInvariant() is ".jpg" or ".jpeg") File.WriteAllBytes(plek, Bewerkingen.Jpeg(bron, 92L));
            else bron.Save(plek, System.Drawing.Imaging.ImageFormat.Png);
        }
        catch (Exception ex) { Dialoog.Melding(this, "Afbeelding", ex.Message); }
    }

    void BeeldWeg()
    {
        if (_w == null || _weergave.GekozenBeeld is not var (pagina, beeld)) return;
        // Removal is a WijzigBeeld with a null image, run through Doe so failures are shown and
        // the view refreshed.
        Doe(() => _w.WijzigBeeld(pagina, beeld.Plek, null, false, 1, 1));
    }

    // ----- slot -----

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (Proefstand) return;
        var inst = Program.Instellingen;
        // Checks at most once per 20 hours. The time is stored only after a successful check, so a
        // failed check is tried again on the next start.
        if (DateTime.Now - inst.LaatsteUpdateCheck < TimeSpan.FromHours(20)) return;
        try
        {
            _update = await Updater.CheckAsync();
            inst.LaatsteUpdateCheck = DateTime.Now;
            inst.Bewaar();
            StatusBijwerken();
        }
        catch (Exception) { /* geen internet: niets aan de hand */ }
    }

    /// <summary>De downloadknop: de nieuwe versie ophalen en starten. Staat PDF niet zelf geïnstalleerd, dan de downloadpagina openen.</summary>
    async Task Bijwerken()
    {
        if (_update == null) return;
        // When not running as an installed copy, the download page opens in the browser instead.
        if (!Updater.RunningInstalled)
        {
            Process.Start(new ProcessStartInfo("https://www.voorbeeld.example/software/pdf/") { UseShellExecute = true });
            return;
        }
        // Unsaved changes are settled before downloading, and cancelling stops the update.
        if (!MagWeg()) return;
        try
        {
            _status.Update = "bezig";
            _status.Invalidate();
            // Progress reports are ignored; only success or failure matters here.
            await Updater.DownloadAndStartAsync(_update, new Progress<int>(_ => { }), CancellationToken.None, "/bijwerken");
            if (_w != null) _w.Gewijzigd = false; // nu niet vragen of u wilt opslaan
            // Closing runs OnFormClosing, whose MagWeg now passes because Gewijzigd was just
            // cleared.
            Close();
        }
        catch (Exception ex)
        {
            Dialoog.Melding(this, "Bijwerken", ex.Message);
            StatusBijwerken();
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancelling the save question keeps the window open and stores nothing.
        if (!MagWeg()) { e.Cancel = true; return; }
        var inst = Program.Instellingen;
        // The size is kept only in the normal state, so a maximized window keeps its last normal
        // size for next time.
        inst.Groot = WindowState == FormWindowState.Maximized;
        if (WindowState == FormWindowState.Normal)
        {
            // De grootte wordt in logische punten bewaard, zodat hij op ieder scherm zo groot terugkomt
            inst.Breedte = (int)(Width / (this.DeviceDpi / 96f));
            inst.Hoogte = (int)(Height / (this.DeviceDpi / 96f));
        }
        inst.Tekstgrootte = _weergave.Tekstgrootte;
        inst.Bewaar();
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The open document is disposed once the window is gone.
        _w?.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>Alleen voor de zelftest: de gekozen miniaturen zetten zonder op klikken met de muis te vertrouwen.</summary>
    public void ProefKies(params int[] paginas)
    {
        // Sets the selection directly and makes the first given page current.
        _mini.Wis(paginas);
        if (paginas.Length > 0) _mini.ZetHuidig(paginas[0], false);
    }

    /// <summary>Alleen voor de zelftest: het beeldgedeelte van het venster.</summary>
    public Weergave ProefWeergave => _weergave;
    /// <summary>
    /// For the self-test: the open document, or null.
    /// </summary>
    public Werkstuk? ProefWerkstuk => _w;

    /// <summary>Alleen voor de zelftest: zoomen naar een percentage.</summary>
    public void ProefZoom(int procent) => _weergave.ZetProcent(procent);
    /// Alleen voor de zelftest: een sneltoets uit de knoppenbalk
    public void ProefCmd(Keys k) { var m = new Message(); _weergave.Focus(); ProcessCmdKey(ref m, k); }

    /// Alleen voor de zelftest: dezelfde stap als de knop
    public void ProefOpdracht(string id) => Opdracht(id);

    /// Alleen voor de zelftest: het document bewaren zonder dat er iets wordt gevraagd
    public void ProefOpslaan(string pad)
    {
        // Unlike Opslaan, no dialog, no reopening when overlays exist, and exceptions are not
        // caught.
        _w!.Opslaan(pad);
        Toon();
    }

    /// Alleen voor de zelftest: of de knop nu bruikbaar is.
    public bool ProefKnopActief(string id) => _balk[id].Actief;

    /// <summary>
    /// Reads each page in turn with Herken, then writes all text at once, as Herkennen does.
    /// </summary>
    public async Task ProefHerken(params int[] paginas)
    { var uit = new List<(int, List<Woord>, float)>(); foreach (var p in paginas) await Herken(p, uit); _w!.ZetHerkend(uit, true); Vernieuw(); }

    /// Alleen voor de zelftest: een scan bewerken met de gegeven instelling, zonder dialoog.
    public async Task ProefScan(int pagina, Beeldinstelling i)
    {
        // Runs PasScan without skew search and writes the result as BewerkScan does.
        var klaar = new List<(int, NieuwBeeld, RectangleF)>();
        var tekst = new List<(int, List<Woord>, float)>();
        await PasScan(pagina, i, false, klaar, tekst);
        ZetScans(klaar, tekst);
    }

    /// <summary>Alleen voor de zelftest: hetzelfde alsof u zelf de tekst in de zoekbalk typt.</summary>
    public async Task<int> ProefZoek(string t)
    {
        // Fills the field like typing would and waits for the search to finish before counting
        // hits.
        _zoek.Visible = true; _zoek.Veld.Text = t;
        await Zoek(t);
        return _treffers.Count;
    }

    /// <summary>Alleen voor de zelftest: welke strook er nu onder de knoppen staat.</summary>
    public string? ProefStrook
    {
        // Rebuilds the strip at once instead of waiting for the timer, then reports which strip is
        // shown.
        get { StrookBijwerken(); return _strook.Sleutel; }
    }

    /// <summary>Alleen voor de zelftest: teken alles wat anders staat te wachten, om te bewijzen dat het wel op het scherm komt.</summary>
    public void ProefKlaar() { _mini.TekenAlles(); _mini.Refresh(); _weergave.Refresh(); }
}
