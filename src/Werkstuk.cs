/*
 * Keeps an editable PDF in memory together with a list of per-page pasted items, and records
 * changes as full snapshots for undo and redo. Most editing methods call Stap before changing
 * anything. Stap saves the document bytes and a deep copy of the page list onto the undo stack.
 * The methods then either change Doc in place or, through Vervang and Laad, swap in a new Doc
 * instance and raise Herladen. Pasted items stay apart from the document until Plak stamps them:
 * onto a separate copy in Bytes, or onto the working pages in Draai.
 */
using System.Drawing;
using System.Linq;

namespace Pdf;

/// <summary>
/// Eén pagina's inhoud: via <see cref="Opplakken"/> op het eindresultaat geplakt
/// (markeringen, gestempelde handtekeningen), nooit in de bestaande bewerkingen.
/// </summary>
public sealed class PaginaInfo
{
    /// <summary>
    /// Items belong to a page and follow it when Paginas is reordered or shrunk; they only reach
    /// the PDF through Werkstuk.Plak.
    /// </summary>
    public List<Opplak> Opplakken = [];

    /// <summary>
    /// Deep copy for undo snapshots: each item copies itself, so later edits to live items never
    /// reach a stored state.
    /// </summary>
    public PaginaInfo Kopie() => new()
    {
        Opplakken = [.. Opplakken.Select(o => o.Kopie())],
    };
}

/// <summary>
/// De werkkopie met undo/redo.
/// </summary>
public sealed class Werkstuk : IDisposable
{
    /// <summary>
    /// At most this many snapshots; the byte limit below trims further only while more than one
    /// snapshot remains.
    /// </summary>
    private const int MaxStappen = 60;
    private const long MaxBytes = 800_000_000L;

    public PdfDoc Doc { get; private set; }
    public List<PaginaInfo> Paginas { get; private set; }
    public string? Pad   { get; set; }
    public string? Wachtwoord { get; set; }
    public bool Gewijzigd { get; set; }
    public event Action? Herladen;

    /// <summary>
    /// Each entry is the saved document bytes plus a copied page list; the top is the state just
    /// before the latest change, and _vooruit holds the states Terug left behind.
    /// </summary>
    private readonly Stack<(byte[] Bytes, List<PaginaInfo> Info)> _terug = new();
    private readonly Stack<(byte[] Bytes, List<PaginaInfo> Info)> _vooruit = new();
    /// <summary>
    /// Page content by page index; _inhoudVan records which Doc instance filled it.
    /// </summary>
    private readonly Dictionary<int, PaginaInhoud> _inhoud = [];
    private PdfDoc? _inhoudVan;

    /// <summary>
    /// One empty PaginaInfo per page keeps Paginas index-aligned with the document's pages, and
    /// every page operation below preserves that alignment.
    /// </summary>
    public Werkstuk(PdfDoc doc, string? pad) { Doc = doc; Pad = pad; Paginas = [.. Enumerable.Range(0, doc.Aantal).Select(_ => new PaginaInfo())]; }

    public static Werkstuk Open(string pad, string? wachtwoord = null)
    {
        var doc = PdfDoc.Open(File.ReadAllBytes(pad), wachtwoord, true);
        // The password is kept only when the file is actually encrypted, so Opslaan reapplies it
        // only to files that had one.
        return new Werkstuk(doc, pad) { Wachtwoord = doc.Versleuteld ? wachtwoord : null };
    }

    public string Naam => Pad is null ? "Naamloos" : Path.GetFileNameWithoutExtension(Pad);
    public int Aantal  => Paginas.Count;

    public bool KanTerug   => _terug.Count > 0;
    public bool KanVooruit => _vooruit.Count > 0;

    // ---------------------------------------------------------------------- undo

    private (byte[], List<PaginaInfo>) Stand() => (Doc.Bewaar(), [.. Paginas.Select(p => p.Kopie())]);

    /// <summary>Stand vóór de wijziging bewaren.</summary>
    public void Stap()
    {
        // Taken before the caller edits, so Terug returns to the state just before this edit.
        _terug.Push(Stand());
        // Hele bestanden op de stapel: begrensd op aantal stappen en op totale grootte.
        while (_terug.Count > MaxStappen
            || (_terug.Count > 1 && _terug.Sum(s => (long)s.Bytes.Length) > MaxBytes))
        {
            // The size check stops at one entry, so a single document larger than MaxBytes still
            // keeps one undo step.
            Ondergrens();
        }
        // A new edit branches from the current state, so the redo history no longer applies.
        _vooruit.Clear();
        Gewijzigd = true;
    }

    /// <summary>Vergeet alle stappen, voor een document dat net uit meerdere bestanden is samengesteld.</summary>
    public void WisGeschiedenis() { _terug.Clear(); _vooruit.Clear(); }

    private void Ondergrens()
    {
        // Het oudste op de bodem laten wegvallen.
        var alles = _terug.ToArray();
        _terug.Clear();
        // ToArray lists the top first, so dropping the last element removes the oldest, and
        // pushing the rest reversed restores the order. Example: stack C,B,A (top first) gives
        // [C,B,A]; B then C are pushed.
        foreach (var s in alles.Take(alles.Length - 1).Reverse()) _terug.Push(s);
    }

    /// <summary>
    /// Symmetric: the current state goes onto the opposite stack before the popped one is loaded,
    /// so Terug followed by Vooruit returns to the same state.
    /// </summary>
    public void Terug() => Wissel(_terug, _vooruit);
    public void Vooruit() => Wissel(_vooruit, _terug);

    private void Wissel(Stack<(byte[], List<PaginaInfo>)> van, Stack<(byte[], List<PaginaInfo>)> naar)
    {
        // Empty stack: nothing is pushed and Gewijzigd is left unchanged.
        if (van.Count == 0) return;
        naar.Push(Stand());
        var (bytes, info) = van.Pop();
        Laad(bytes, info);
        Gewijzigd = true;
    }

    private void Laad(byte[] bytes, List<PaginaInfo> info)
    {
        Doc.Dispose();
        Doc = PdfDoc.Open(bytes, null, true);
        // The list is used as given, not copied; from Wissel it is a popped snapshot that no stack
        // holds any more.
        Paginas = info;
        Herladen?.Invoke();
    }

    // --------------------------------------------------------------- bewerkingen

    /// <summary>Draait de pagina's; getekende markeringen draaien met mee.</summary>
    public void Draai(IEnumerable<int> indexen, int graden)
    {
        // Stap runs before the items are baked in, so Terug restores the pages with their items
        // still separate and editable.
        Stap();
        var lijst = indexen.ToList();
        // Een opplak glijdt tijdens het draaien al van de pagina: crop en mediabox
        // meegedraaid, en de koppelingen zijn dan niet te berekenen. Eerst vastleggen.
        if (lijst.Any(i => Paginas[i].Opplakken.Count > 0))
        {
            // Every item of each selected page is stamped and then cleared before rotating; Plak
            // skips pages that have none.
            foreach (var i in lijst) Plak(Doc, i, Paginas[i]);
            foreach (var i in lijst) Paginas[i].Opplakken.Clear();
        }
        foreach (var i in lijst) Doc.Draai(i, graden);
        InhoudVeranderd();
    }

    public void Verwijder(IEnumerable<int> indexen)
    {
        // Duplicates are removed, so the check below compares distinct pages against the page
        // total.
        var lijst = indexen.Distinct().OrderBy(i => i).ToList();
        if (lijst.Count == 0) return;
        // Zonder pagina's valt niets te bewerken.
        if (lijst.Count >= Aantal)
            throw new InvalidOperationException("Er moet minstens één pagina overblijven.");
        // Only after the checks, so an empty or refused removal records no undo step.
        Stap();
        Doc.Verwijder(lijst);
        InhoudVeranderd();
        // Removing from the highest index down keeps lower indexes valid: deleting pages 1 and 3
        // of five removes 3 first, then 1.
        foreach (var i in lijst.OrderByDescending(i => i)) Paginas.RemoveAt(i);
    }

    /// <summary>Verplaatst de pagina's; gekozen pagina's schuiven samen op en blijven gekozen.</summary>
    public List<int> Verplaats(IEnumerable<int> indexen, int doel)
    {
        var gekozen = indexen.Distinct().OrderBy(i => i).ToList();
        var rest = Enumerable.Range(0, Aantal).Where(i => !gekozen.Contains(i)).ToList();
        // doel counts positions in the full list, so selected pages before it are subtracted to
        // get the insertion point among the rest. Example: five pages, gekozen [0,1], doel 3 gives
        // rest [2,3,4], voor 1 and order [2,0,1,3,4].
        var voor = doel - gekozen.Count(i => i < doel);
        // doelen lists old indexes in their new order; Doc.Volgorde and Paginas both apply it, so
        // items stay with their pages.
        var doelen = rest.Take(voor).Concat(gekozen).Concat(rest.Skip(voor)).ToList();
        // An unchanged order returns the selection without an undo step.
        if (doelen.SequenceEqual(Enumerable.Range(0, Aantal))) return gekozen;
        Stap();
        Doc.Volgorde(doelen);
        InhoudVeranderd();
        Paginas = [.. doelen.Select(i => Paginas[i])];
        // The moved block starts at voor; the example returns [1,2].
        return [.. Enumerable.Range(voor, gekozen.Count)];
    }

    /// <summary>Pagina's van een ander document invoegen op positie.</summary>
    public int Invoegen(PdfDoc bron, int waar)
    {
        Stap();
        var n = bron.Aantal;
        Doc.Importeer(bron, [.. Enumerable.Range(0, n)], waar);
        InhoudVeranderd();
        // Empty entries go in at the same position as the imported pages, keeping both lists
        // aligned.
        Paginas.InsertRange(waar, Enumerable.Range(0, n).Select(_ => new PaginaInfo()));
        return n;
    }

    /// <summary>Inhoud van een pagina, gecachet zolang het document hetzelfde blijft.</summary>
    public PaginaInhoud Inhoud(int i)
    {
        // The cache follows Doc identity: after Laad installs a new instance, the old entries are
        // dropped here.
        if (!ReferenceEquals(_inhoudVan, Doc)) { _inhoud.Clear(); _inhoudVan = Doc; }
        // The assignment both stores and returns the new entry, so each page is built at most once
        // until the cache is cleared.
        return _inhoud.TryGetValue(i, out var z) ? z : _inhoud[i] = new(Doc, i);
    }

    /// <summary>Cache weggooien; alleen bij een stap die de inhoud raakt (tekst, beeld, ocr...).</summary>
    public void InhoudVeranderd() => _inhoud.Clear();

    private void Vervang(Func<byte[], byte[]> werk)
    {
        var oud = Doc.Bewaar();
        var nieuw = werk(oud);
        // werk gets the current bytes and signals "no change" by returning that same array.
        if (ReferenceEquals(nieuw, oud)) return;    // niets te doen
        // Runs only once werk has produced new bytes, so an unchanged result or an exception from
        // werk leaves no undo step.
        Stap();
        Laad(nieuw, Paginas);                       // nieuw document, oude info blijft geldig
    }

    public void WijzigTekst(int pagina, params (int Stuk, string Tekst)[] wijzigingen)
        => Vervang(bytes => Tekstbewerking.Vervang(bytes, pagina, wijzigingen));

    /// <summary>Tekst in een bereik weghalen uit de regels die het bereik raakt.</summary>
    public void WisTekst(int pagina, int van, int tot)
    {
        (int Stuk, string Tekst)[] wijzigingen = [.. Inhoud(pagina).Regels
            .Where(r => r.Van < tot && r.Tot > van)
            .Select(r => (r.Nummer, r.Tekst.Remove(Math.Max(0, van - r.Van), Math.Min(tot, r.Tot) - Math.Max(van, r.Van))))];
        // Geen tekstregel geraakt: dan staat de tekst in een beeld.
        if (wijzigingen.Length == 0)
            throw new NotSupportedException("Dit is een scan: de tekst zit in de foto. Gebruik Beeld bewerken om iets weg te vegen.");
        // Lines overlapping the half-open range van to tot lose only the overlapping characters,
        // counted from each line's Van. Example: a line with Van 10, Tot 20 and the range 15 to 30
        // keeps its first five characters.
        WijzigTekst(pagina, wijzigingen);
    }

    public void WijzigBeeld(int pagina, Plek plek, NieuwBeeld nieuw, bool masker, double sx = 1, double sy = 1)
        => Vervang(bytes => Tekstbewerking.WijzigBeeld(bytes, pagina, plek, nieuw, masker, sx, sy));

    /// <summary>
    /// Scan van de hele pagina voor het beeldbewerken-scherm.
    /// </summary>
    public Bitmap ScanBeeld(int pagina)
    {
        var m = Doc.Maat(pagina);

        // De resolutie van het grootste beeld op de pagina, anders 200 dpi; tussen 100 en 400 dpi
        // en hooguit 9000 px aan de langste zijde.
        var grootste = Inhoud(pagina).Beelden.MaxBy(x => x.Vak.Width * x.Vak.Height);
        // sqrt(pixels / drawn area) gives the image's pixels per page unit. Example: a 2550 by
        // 3300 pixel scan over 612 by 792 gives 4.17, i.e. 300/72.
        double gewenst = grootste is { } b
            ? Math.Sqrt((double)b.Breed * b.Hoog / Math.Max(1f, b.Vak.Width * b.Vak.Height))
            : 200.0 / 72;
        // Example: a 612 by 792 page without images uses 200/72 ≈ 2.78, giving 1700 by 2200
        // pixels, because the limit 9000/792 ≈ 11.4 is higher.
        gewenst = Math.Min(Math.Clamp(gewenst, 100.0 / 72, 400.0 / 72), 9000 / Math.Max(m.Width, m.Height));
        return Doc.Teken(pagina, (int)Math.Round(m.Width * gewenst), (int)Math.Round(m.Height * gewenst),
            velden: false, annotaties: false);
    }

    public void WijzigScans(IReadOnlyList<(int Pagina, NieuwBeeld Nieuw, RectangleF Vak)> scans)
    {
        // Items are shifted on a copy, so the snapshot Stap takes inside Vervang keeps the
        // original positions for undo.
        var verschoven = Paginas.Select(p => p.Kopie()).ToList();
        Vervang(bytes =>
        {
            foreach (var (pagina, nieuw, vak) in scans)
            {
                // NaarPagina applies this affine map from Vak coordinates to page coordinates:
                // a/b are the offset, c/d the image of the x axis, e/f that of the y axis.
                var t = Doc.Omrekening(pagina);
                var maat = Doc.Maat(pagina);
                // vak is given as fractions of the page size; X 0.5 on a 612-wide page becomes
                // 306.
                var stuk = new RectangleF(vak.X * maat.Width, vak.Y * maat.Height, vak.Width * maat.Width, vak.Height * maat.Height);

                (double x, double y) NaarPagina(double vx, double vy) => (t.a + vx * t.c + vy * t.e, t.b + vx * t.d + vy * t.f);
                var beeldBeneden = NaarPagina(stuk.X, stuk.Bottom);
                var beeldBoven = NaarPagina(stuk.Right, stuk.Top);
                // Both corners are transformed and sorted per axis, so the box stays valid when a
                // rotation flips or swaps the axes.
                var paginaBox = RectangleF.FromLTRB(
                    (float)Math.Min(beeldBeneden.x, beeldBoven.x),
                    (float)Math.Min(beeldBeneden.y, beeldBoven.y),
                    (float)Math.Max(beeldBeneden.x, beeldBoven.x),
                    (float)Math.Max(beeldBeneden.y, beeldBoven.y));

                // The matrix maps the unit image square onto stuk, with the origin at its
                // bottom-left corner and the height axis negated because Vak y runs downward.
                // bytes is chained, so several scans build one result.
                bytes = Ingreep.VervangPagina(
                    bytes,
                    pagina,
                    nieuw,
                    [t.c * stuk.Width, t.d * stuk.Width, -t.e * stuk.Height, -t.f * stuk.Height, beeldBeneden.x, beeldBeneden.y],
                    paginaBox);
                // Vak is a field, so Offset changes the stored rectangle itself rather than a
                // copy; items now measure from the region's top-left corner.
                foreach (var o in verschoven[pagina].Opplakken)
                    o.Vak.Offset(-stuk.X, -stuk.Y);
            }
            return bytes;
        });
        // Laad inside Vervang already raised Herladen with the old list, so it is raised again for
        // the shifted items.
        Paginas = verschoven;
        Herladen?.Invoke();
    }

    /// <summary>Herkende woorden en rasterhoogte opslaan; het document blijft een scan.</summary>
    public void ZetHerkend(IReadOnlyList<(int Pagina, List<Woord> Woorden, float Hoog)> paginas, bool stap = true)
    {
        // With stap false the recognized text joins the previous undo step; Gewijzigd is set below
        // for that case.
        if (stap) Stap();
        foreach (var (pagina, woorden, hoog) in paginas)
            Ocr.Zet(Doc, pagina, woorden, hoog);
        InhoudVeranderd();
        Gewijzigd = true;
    }

    // --------------------------------------------------------------------- uitvoer

    /// <summary>
    /// Bestand uit het werkstuk, opplakken geplakt. <paramref name="paginas"/> geeft de
    /// volgorde, nodig bij het delen: alleen het gekozen deel plakken en uittrekken.
    /// Zonder opplakken en met alle pagina's is het de werkkopie zelf.
    /// </summary>
    public byte[] Bytes() => Bytes(Enumerable.Range(0, Aantal));

    public byte[] Bytes(IEnumerable<int> paginas)
    {
        var volgorde = paginas.ToList();
        var bytes = Doc.Bewaar();
        bool hele = volgorde.SequenceEqual(Enumerable.Range(0, Aantal));
        // The working copy's own bytes serve when nothing needs stamping and the order is the
        // identity.
        if (hele && Paginas.All(p => p.Opplakken.Count == 0)) return bytes;

        // Stamping happens on a separately opened copy, so the working document and its undo
        // history keep the items separate.
        using var doc = PdfDoc.Open(bytes, null, false);
        // Distinct avoids stamping a page twice when it is listed more than once.
        foreach (var i in volgorde.Distinct()) Plak(doc, i, Paginas[i]);
        bytes = doc.Bewaar();
        if (hele) return bytes;
        // A partial or reordered result imports the listed pages into an empty document in order.
        // Example: [2,0] gives page 3 then page 1.
        using var deel = PdfDoc.Open(bytes, null, false);
        using var uit = PdfDoc.Nieuw();
        uit.Importeer(deel, volgorde, 0);
        return uit.Bewaar();
    }

    public void Opslaan(string pad)
    {
        var bytes = Bytes();
        // De werkkopie is onversleuteld (het wachtwoord werd bij het openen gecontroleerd),
        // dus het eindresultaat krijgt het wachtwoord opnieuw opgelegd.
        if (Wachtwoord is not null) bytes = Bewerkingen.Beveilig(bytes, Wachtwoord, null, true, true);
        Bewerkingen.Schrijf(pad, bytes);
        // Reached only after a successful write; the undo history is kept.
        Pad = pad;
        Gewijzigd = false;
    }

    /// <summary>
    /// Tekent de opplakken van pagina <paramref name="i"/> op het document, omgerekend naar
    /// paginacoördinaten, en legt de pagina daarna vast.
    /// </summary>
    public static void Plak(PdfDoc doc, int i, PaginaInfo info)
    {
        // No items: the page is not touched and Vastleggen is not called.
        if (info.Opplakken.Count == 0) return;
        var t = doc.Omrekening(i);      // met de draaiing al verwerkt
        (double, double) NaarPagina(double vx, double vy) => (t.a + vx * t.c + vy * t.e, t.b + vx * t.d + vy * t.f);
        foreach (var o in info.Opplakken)
        {
            switch (o)
            {
                case TekstOpplak z:
                {
                    // Windows-regeleinden gelijkmaken; elke regel apart tekenen.
                    foreach (var (r, regel) in z.Tekst.Replace("\r", "").Split('\n').Index())
                    {
                        if (regel.Length == 0) continue;    // een lege regel is niets te tekenen
                        // Lines are Grootte × Regel apart, and the baseline sits Grootte ×
                        // Stijging below each line's top. Example: size 11, second line: 12.65 +
                        // 9.955 ≈ 22.6 below Vak.Y. Index also counts skipped empty lines, so
                        // blank lines keep their space.
                        var (x, y) = NaarPagina(z.Vak.X, z.Vak.Y + r * z.Grootte * TekstOpplak.Regel + z.Grootte * TekstOpplak.Stijging);
                        doc.Tekst(i, regel, z.Grootte, z.Kleur, t.c, t.d, -t.e, -t.f, x, y);
                    }
                    break;
                }
                case MarkOpplak m:
                {
                    // Points are fractions of the box, scaled to its size and then mapped to the
                    // page.
                    foreach (var lijn in m.Lijnen()) doc.Lijn(i, [.. lijn.Select(p => NaarPagina(m.Vak.X + p.X * m.Vak.Width, m.Vak.Y + p.Y * m.Vak.Height))], m.Dikte, m.Kleur);
                    break;
                }
                case HandtekeningOpplak h:
                {
                    // Thickness is relative to box height, so a resized signature keeps its
                    // proportions.
                    foreach (var lijn in h.Lijnen) doc.Lijn(i, [.. lijn.Select(p => NaarPagina(h.Vak.X + p.X * h.Vak.Width, h.Vak.Y + p.Y * h.Vak.Height))], h.Dikte * h.Vak.Height, h.Kleur);
                    break;
                }
                case AfbeeldingOpplak b:
                {
                    var (x, y) = NaarPagina(b.Vak.X, b.Vak.Bottom);
                    // A JPEG passes its original bytes and no bitmap; any other picture passes
                    // only the decoded bitmap.
                    doc.Afbeelding(i, b.IsJpeg ? b.Bytes : null, b.IsJpeg ? null : b.Beeld, t.c * b.Vak.Width, t.d * b.Vak.Width, -t.e * b.Vak.Height, -t.f * b.Vak.Height, x, y);
                    break;
                }
                // Unknown item kinds are skipped; the page is still committed below.
                default: continue;
            }
        }
        doc.Vastleggen(i);
    }

    public void Dispose() => Doc.Dispose();
}
