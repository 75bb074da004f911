/*
 * Builds a searchable model of one PDF page from PDFium in a fixed sequence of steps inside the
 * constructor. Loop first records every text object and image, including those inside nested
 * forms. Per-character data is then read and grouped into pieces, one per text object, and text
 * drawn over identical text is detected and removed. Reading order is repaired by chaining line
 * fragments, and lines, page text and a scan guess are derived. The public methods afterwards only
 * read Tekens, Tekst, Regels and Beelden, mapping between points on the page, character indices
 * and boxes.
 */
using System.Drawing;
using System.Text;
using System.Runtime.InteropServices;

namespace Pdf;

/// <summary>Wat over een geopende pagina te weten valt: de letters met hun plek, de stukken,
/// de regels, de afbeeldingen, de dubbel getekende tekst. Eén keer opgebouwd.</summary>
public sealed class PaginaInhoud
{
    /// <summary>
    /// Reordered by Leesvolgorde and shortened by HaalDubbelEruit, so indices are only valid after
    /// construction; entries with Stuk -1 are either PDFium-generated characters or "\r", "\n" and
    /// " " inserted during reordering.
    /// </summary>
    public Teken[] Tekens { get; private set; }
    /// <summary>
    /// Indices into this list are stored in Teken.Stuk, Verstrengeld and Overheen; entries are only
    /// ever appended, so those indices stay valid.
    /// </summary>
    public readonly List<Stuk> Stukken = new();   // alles wat uit een tekstobject komt; veel letters delen een stuk
    public readonly List<Regel> Regels = new();
    public readonly List<Beeld> Beelden = new();
    /// <summary>
    /// Holds text objects only, keyed to their form path and their index among the text objects at
    /// that level.
    /// </summary>
    internal readonly Dictionary<nint, Plek> Plekken = new();            // object → plek, alle objecten
    /// <summary>
    /// Filled by Loop for every text object; its key order is also used as drawing order in
    /// HaalDubbelEruit, and ZoekDubbel scans it for objects that received no characters.
    /// </summary>
    private readonly Dictionary<nint, Native.Matrix> _omheen = new();     // object → de matrix van het formulier eromheen
    internal readonly List<(Stuk, HashSet<int>)> Overheen = new();        // stukken die over de stukken onder zich liggen
    internal readonly HashSet<int> Verstrengeld = new();                  // stukken die maar deels over andere heen liggen
    internal readonly List<RectangleF> Verborgen = new();                 // gebieden waar verborgen tekst lag
    public readonly string Tekst;                                // de tekst van de pagina, één teken per teken in Tekens
    public readonly bool Scan;
    public readonly bool Herkend;
    /// <summary>
    /// Keys are the comma-joined form path, so the page level itself is the empty string.
    /// </summary>
    internal readonly Dictionary<string, List<nint>> PerNiveau = new();  // de tekstobjecten per formulierpad
    /// <summary>
    /// Keys are "t" or "b" followed by the path, for example "t" and "b" for the page level and
    /// "t0,1" for texts in the second form of the first form.
    /// </summary>
    internal readonly Dictionary<string, int> Tellingen = new();         // hoeveel tekstobjecten en beelden per pad

    public PaginaInhoud(PdfDoc doc, int index)
    {
        var page = doc.Pagina(index);
        // Starts at the page level with an empty path and the identity matrix; this must run
        // before the character pass because ZoekDubbel and HaalDubbelEruit read _omheen.
        Loop(page, IntPtr.Zero, [], new Native.Matrix { A = 1, D = 1 }, doc.Omrekening(index));

        // tekst en tekens per letter
        var tp = Native.FPDFText_LoadPage(page);
        try
        {
            int n = Math.Max(0, Native.FPDFText_CountChars(tp));
            Tekens = new Teken[n];
            var stukken = new Dictionary<nint, int>();     // tekstobject → plek in Stukken
            for (int i = 0; i < n; i++)
            {
                uint u = Native.FPDFText_GetUnicode(tp, i);
                ref var t = ref Tekens[i];
                // Both listed codes become a plain hyphen; code points above 0xFFFF do not fit in
                // one char and become U+FFFD, which keeps exactly one Teken per PDFium character.
                t.C = u is 0x02 or 0xAD ? '-' : (char)(u <= 0xFFFF ? (ushort)u : 0xFFFD);
                t.Stuk = -1;
                Native.FPDFText_GetCharOrigin(tp, i, out t.X, out t.Y);
                // When PDFium gives no box, Vak stays an empty rectangle, and later steps treat
                // zero width or height as "no box".
                if (Native.FPDFText_GetLooseCharBox(tp, i, out var box) != 0)
                    t.Vak = PdfDoc.Beeldvak(doc.Omrekening(index), box.Left, box.Bottom, box.Right, box.Top);

                // tekens die PDFium zelf invoegt staan niet in het document en horen bij geen stuk
                if (Native.FPDFText_IsGenerated(tp, i) == 1) continue;
                nint o = Native.FPDFText_GetTextObject(tp, i);
                if (o == IntPtr.Zero) continue;
                if (!stukken.TryGetValue(o, out int p))
                {
                    Native.FPDFTextObj_GetFontSize(o, out float g);
                    Native.FPDFText_GetMatrix(tp, i, out var tm);
                    Native.FPDFPageObj_GetMatrix(o, out var om);
                    // Pieces are created in the order their first character appears, and each
                    // later character of the same object reuses the stored index.
                    stukken[o] = p = Stukken.Count;
                    Stukken.Add(new Stuk { Object = o, Letter = Native.FPDFTextObj_GetFont(o), Grootte = g, M = tm, Eigen = om,
                        Modus = Native.FPDFTextObj_GetTextRenderMode(o) });
                }
                t.Stuk = p;
            }
        }
        finally { Native.FPDFText_ClosePage(tp); }

        // Must run after all pieces exist, because it only looks at text objects that did not get
        // a piece.
        ZoekDubbel(doc.Omrekening(index));
        HaalDubbelEruit();

        Leesvolgorde();    // zet aansluitende delen achter elkaar in leesvolgorde

        // regels en de tekst
        Tekst = new string(Tekens.Select(c => c.C).ToArray());
        foreach (var (van, tot) in Delen())
        {
            // Lines made of invisible-mode text (render mode 3) get no Regel, although their
            // characters stay in Tekst.
            if (Stukken[Tekens[van].Stuk].Modus == Native.RENDER_INVISIBLE) continue;
            var vak = RectangleF.Empty;
            for (int i = van; i < tot; i++)
                if (Tekens[i].Stuk >= 0 && Tekens[i].Vak is { Width: > 0, Height: > 0 } tekenVak)
                    vak = vak.IsEmpty ? tekenVak : RectangleF.Union(vak, tekenVak);
            Regels.Add(new() { Nummer = Regels.Count, Van = van, Tot = tot, Vak = vak, Eerste = Stukken[Tekens[van].Stuk],
                Tekst = Tekst[van..tot] });
        }

        // gaat het om een scan: weinig tekst en dan nog de hele pagina als plaatje
        int met = Tekens.Count(Zichtbaar);
        var heel = new RectangleF(PointF.Empty, doc.Maat(index));
        // Each image's area is clipped to the page before summing, so an image that extends past
        // the page edge counts only for its visible part.
        double flink = Beelden.Sum(b => { var d = RectangleF.Intersect(b.Vak, heel); return d.IsEmpty ? 0 : (double)(d.Width * d.Height); });
        // Example: on a 600 by 800 page, fewer than 40 visible letters and more than 336000 square
        // units of image make it a scan.
        Scan = met < 40 && flink > 0.7 * doc.Maat(index).Width * doc.Maat(index).Height;
        // herkend: een scan waarop toch een tekstlaag ligt
        Herkend = Scan && Tekens.Count(c => c.Stuk >= 0) - met > 3;
    }

    /// <summary>Tekstobjecten waar PDFium geen letters aan gaf: ligt er een stuk van dezelfde grootte op dezelfde
    /// plek, dan is het een dubbel van dat stuk; anders wordt het gebied als verborgen tekst onthouden.</summary>
    private void ZoekDubbel((double a, double b, double c, double d, double e, double f) t)
    {
        var inGebruik = Stukken.Select(s => s.Object).ToHashSet();
        foreach (var (o, om) in _omheen)
        {
            // Objects that already own characters are skipped; the rest are objects for which
            // PDFium produced no characters.
            if (inGebruik.Contains(o)) continue;
            var h = BegrensAlles(o);
            // Also skips objects whose bounds could not be read, because BegrensAlles then returns
            // all zeros.
            if (h.r - h.l < 0.01 || h.t - h.b < 0.01) continue;
            Native.FPDFTextObj_GetFontSize(o, out float grootte);
            Native.FPDFPageObj_GetMatrix(o, out var eigen);
            var s = new Stuk { Object = o, Letter = Native.FPDFTextObj_GetFont(o), Grootte = grootte, Eigen = eigen,
                M = eigen.Maal(om), Modus = Native.FPDFTextObj_GetTextRenderMode(o) };

            // stuk onder een ander op dezelfde plek: dubbeltekenen
            var onder = Stukken.FirstOrDefault(q => { double g = Math.Max(0.5, q.Hoogte);
                // Example with height 10: the origins must lie within 3.5 units on both axes and
                // the heights within 0.3 units before sizes are compared.
                if (Math.Abs(q.M.E - s.M.E) > 0.35 * g || Math.Abs(q.M.F - s.M.F) > 0.35 * g || Math.Abs(g - s.Hoogte) > 0.03 * g) return false;
                var qb = BegrensAlles(q.Object);
                // Estimates the text extent in height units as the longest side of the bounds
                // times Hoogte, divided by the font size scaled by the length of the matrix's
                // vertical column, so differently built objects can be compared.
                double bijQ = Math.Max(qb.r - qb.l, qb.t - qb.b) * q.Hoogte / Math.Max(1e-6, Math.Abs(q.Grootte) * Math.Sqrt((double)q.Eigen.C * q.Eigen.C + (double)q.Eigen.D * q.Eigen.D));
                double bijS = Math.Max(h.r - h.l, h.t - h.b) * s.Hoogte / Math.Max(1e-6, Math.Abs(grootte) * Math.Sqrt((double)eigen.C * eigen.C + (double)eigen.D * eigen.D));
                return Math.Abs(bijQ - bijS) < 0.3 * g;
            });
            if (onder != null) { onder.Dubbel.Add(s); continue; }

            // geen stuk eronder en niet onzichtbaar getekend: het gebied onthouden als verborgen tekst
            if (s.Modus is 3 or 7) continue;
            // The four corners of the bounds are passed through the surrounding form matrix and
            // then converted with the page conversion; the axis-aligned box around them becomes
            // the hidden area.
            var punten = new (float x, float y)[] { (h.l, h.b), (h.r, h.b), (h.l, h.t), (h.r, h.t) }
                .Select(p => PdfDoc.NaarBeeld(t, p.x * om.A + p.y * om.C + om.E, p.x * om.B + p.y * om.D + om.F)).ToList();
            Verborgen.Add(RectangleF.FromLTRB((float)punten.Min(p => p.Item1), (float)punten.Min(p => p.Item2), (float)punten.Max(p => p.Item1), (float)punten.Max(p => p.Item2)));
        }
    }

    /// <summary>Tekst die over andere tekst heen getekend is: dezelfde letter, op dezelfde plek, even groot.
    /// Een stuk dat helemaal zo'n kopie is gaat uit de tekens en hangt aan het origineel als dubbel of komt in
    /// Overheen; een stuk dat het maar deels is, komt met zijn originelen in Verstrengeld.</summary>
    private void HaalDubbelEruit()
    {
        // letters in tekenvolgorde van hun objecten; per letter zoeken naar een eerdere gelijke letter vlakbij
        var laag = _omheen.Keys.Select((o, i) => (o, i)).ToDictionary(x => x.o, x => x.i);
        var onder = new Dictionary<int, int>();
        // Grid keyed by character and whole-unit cell of the origin; only letters without a match
        // are put in, so a copy always points to a first-drawn original and never to another copy.
        var vakjes = new Dictionary<(char, int, int), List<int>>();
        foreach (int i in Enumerable.Range(0, Tekens.Length).Where(i => Tekens[i].Stuk >= 0 && !char.IsWhiteSpace(Tekens[i].C))
            .OrderBy(i => laag.GetValueOrDefault(Stukken[Tekens[i].Stuk].Object)))
        {
            var t = Tekens[i]; var s = Stukken[t.Stuk];
            // Example: height 12 gives a tolerance of 1.2 and r = 2, so a 5 by 5 block of cells
            // around the letter is searched.
            double ruim = Math.Min(3, 0.1 * s.Hoogte);
            int mk = (int)Math.Floor(t.X), my = (int)Math.Floor(t.Y), r = (int)Math.Ceiling(ruim);
            int match = -1;
            // Stops at the first cell holding a matching candidate; a cell whose candidates all
            // fail leaves match at -1 and the search continues.
            for (int dx = -r; dx <= r && match < 0; dx++) for (int dy = -r; dy <= r && match < 0; dy++)
                if (vakjes.TryGetValue((t.C, mk + dx, my + dy), out var kand))
                {
                    int k = kand.FindIndex(j => Tekens[j].Stuk != t.Stuk
                        && Math.Abs(Tekens[j].X - t.X) <= ruim && Math.Abs(Tekens[j].Y - t.Y) <= ruim
                        && Math.Abs(Stukken[Tekens[j].Stuk].Hoogte - s.Hoogte) < .05 * s.Hoogte   // even groot
                        && (s.Modus == Native.RENDER_INVISIBLE || Stukken[Tekens[j].Stuk].Modus != Native.RENDER_INVISIBLE));                 // een zichtbare letter is geen kopie van een onzichtbare
                    match = k >= 0 ? kand[k] : -1;
                }
            if (match >= 0) onder[i] = match;
            else
            {
                if (!vakjes.TryGetValue((t.C, mk, my), out var lijst)) vakjes[(t.C, mk, my)] = lijst = new();
                lijst.Add(i);
            }
        }
        if (onder.Count == 0) return;

        var volledig = new HashSet<int>();
        // Groups the non-whitespace letters by piece, so w.Count() below is that piece's letter
        // count.
        foreach (var w in Enumerable.Range(0, Tekens.Length).Where(i => Tekens[i].Stuk >= 0 && !char.IsWhiteSpace(Tekens[i].C)).GroupBy(i => Tekens[i].Stuk).ToList())
        {
            var over = w.Where(onder.ContainsKey).Select(i => Tekens[onder[i]].Stuk).ToHashSet();
            if (over.Count == 0) continue;
            // A piece that is only partly a copy stays in the text, and both it and every piece it
            // overlaps are marked.
            if (!w.All(onder.ContainsKey)) { Verstrengeld.UnionWith(over); Verstrengeld.Add(w.Key); continue; }   // maar deels een kopie

            volledig.Add(w.Key);
            // precies één origineel, even lang en op dezelfde plek: een dubbel daarvan; anders ligt het over de originelen heen
            var origineel = over.First();
            int n = Tekens.Count(t => t.Stuk == origineel && !char.IsWhiteSpace(t.C));
            var s = Stukken[w.Key]; var b = Stukken[origineel];
            // Example: for an original with height 10 the origins may differ by at most 1 unit on
            // each axis.
            double d = 0.1 * Math.Max(0.5, b.Hoogte);
            if (over.Count == 1 && n == w.Count() && Math.Abs(b.M.E - s.M.E) <= d && Math.Abs(b.M.F - s.M.F) <= d)
                Stukken[origineel].Dubbel.Add(Stukken[w.Key]);
            else Overheen.Add((Stukken[w.Key], over));
        }
        var uit = new List<Teken>(Tekens.Length); bool weg = false;
        // The weg flag persists over characters with Stuk -1, so generated characters right after
        // a removed piece are dropped with it.
        foreach (var t in Tekens) { if (t.Stuk >= 0) weg = volledig.Contains(t.Stuk); if (!weg) uit.Add(t); }
        Tekens = uit.ToArray();
    }

    /// <summary>Loopt de objecten van de pagina of van een formulier af, formulieren tot acht niveaus diep,
    /// en onthoudt de tekstobjecten en de afbeeldingen met hun plek.</summary>
    private void Loop(nint page, nint form, int[] pad, Native.Matrix m, (double a, double b, double c, double d, double e, double f) t)
    {
        // PDFium object type numbers used below: 1 is text, 3 is image and 5 is form; all other
        // types are ignored.
        int n = form == 0 ? Native.FPDFPage_CountObjects(page) : Native.FPDFFormObj_CountObjects(form);
        int tekens = 0, beelden = 0, overig = 0;
        string naam = string.Join(",", pad);                // sleutel van dit niveau: het pad door de formulieren
        var diep = PerNiveau[naam] = new();
        for (int i = 0; i < n; i++)
        {
            // A zero form means the page level.
            nint o = form == 0 ? Native.FPDFPage_GetObject(page, i) : Native.FPDFFormObj_GetObject(form, (uint)i);
            int f = Native.FPDFPageObj_GetType(o);
            switch (f)
            {
                // The index counts text objects at this level only, so together with the path it
                // locates the object within its form.
                case 1: Plekken[o] = new(pad, tekens++); _omheen[o] = m; diep.Add(o); continue;   // tekstobject: plek en de matrix van het formulier eromheen
                // The image matrix is combined with the surrounding form matrix; PDF draws an
                // image into the unit square, so mapping its four corners gives the placed box.
                case 3: { Native.FPDFPageObj_GetMatrix(o, out var om); om = om.Maal(m);
                    var hoekjes = new (float, float)[] { (0,0),(1,0),(0,1),(1,1) }.Select(h => PdfDoc.NaarBeeld(t, h.Item1*om.A + h.Item2*om.C + om.E, h.Item1*om.B + h.Item2*om.D + om.F)).ToList();
                    Native.FPDFImageObj_GetImagePixelSize(o, out uint bb, out uint hh);
                    Beelden.Add(new() { Object = o, Plek = new(pad, beelden++), Breed = (int)bb, Hoog = (int)hh, Vak = RectangleF.FromLTRB(
                        (float)hoekjes.Min(h => h.Item1), (float)hoekjes.Min(h => h.Item2), (float)hoekjes.Max(h => h.Item1), (float)hoekjes.Max(h => h.Item2)) }); continue; }
                case 5: break;
                default: continue;
            }
            // Numbers forms at this level only, since every other type has already continued; this
            // number extends the path of the nested level.
            int ieder = overig++;
            if (pad.Length < 8)
            {
                Native.FPDFPageObj_GetMatrix(o, out var matrix);
                // The form's own matrix is combined with the surrounding one, so deeper objects
                // get their full placement.
                Loop(page, o, [..pad, ieder], matrix.Maal(m), t);        // formulier in formulier, tot acht diep
            }
        }
        Tellingen["t" + naam] = tekens;
        Tellingen["b" + naam] = beelden;
    }

    /// <summary>De ruimte tussen het eind van letter i en het begin van letter j, als j in dezelfde richting en op
    /// dezelfde regel na i komt; null als ze niet op elkaar aansluiten.</summary>
    private double? Aansluiting(int i, int j)
    {
        var a = Tekens[i]; var b = Tekens[j];
        var sa = Stukken[a.Stuk]; var sb = Stukken[b.Stuk];
        if ((sa.Modus == Native.RENDER_INVISIBLE) != (sb.Modus == Native.RENDER_INVISIBLE)) return null;
        double hoogte = Math.Max(0.5, sb.Hoogte);
        // Unit vector of a's writing direction, taken from the first column of its matrix divided
        // by its scale.
        double rx = sa.M.A / Math.Max(1e-9, sa.Schaal), ry = sa.M.B / Math.Max(1e-9, sa.Schaal);   // de schrijfrichting
        double dx = b.X - a.X, dy = b.Y - a.Y;
        // langs is the advance of b along a's writing direction, and dwars is its distance across
        // that direction.
        double langs = dx * rx + dy * ry;
        double dwars = Math.Abs(-dx * ry + dy * rx);
        // b must write in the same direction: the cross product may be at most 2 percent of b's
        // scale, and opposite directions are rejected.
        if (Math.Abs(sb.M.A * ry - sb.M.B * rx) > 0.02 * sb.Schaal || sb.M.A * rx + sb.M.B * ry < 0) return null;
        if (dwars > 0.25 * hoogte || langs < -0.3 * hoogte) return null;
        Native.FPDFFont_GetGlyphWidth(sa.Letter, a.C, Math.Abs(sa.Grootte), out float breedte);
        // Example with height 10, scale 1 and a glyph width of 6: b 8 units further gives 2, while
        // b 20 units further gives 14, which is more than 12 and returns null.
        double ruimte = langs - breedte * sa.Schaal;
        return ruimte > 1.2 * hoogte ? null : ruimte;
    }

    /// <summary>Deelt de tekens op in delen die op elkaar aansluiten, zonder witruimte aan het eind: (van, tot).</summary>
    private List<(int van, int tot)> Delen()
    {
        // van is the first letter of the open part or -1, and vorige is its last non-whitespace
        // letter, so a part never ends in whitespace.
        var deel = (van: -1, uit: new List<(int van, int tot)>(), vorige: -1);
        int vorigTeken = -1;                                // het vorige teken met een stuk, spaties meegerekend
        for (int i = 0; i < Tekens.Length; i++)
        {
            var t = Tekens[i];
            if (t.C is '\n' or '\r') Sluit(ref deel);          // echt een nieuwe regel
            else if (t.Stuk >= 0)
            {
                // Connection is checked against the previous character with a piece, spaces
                // included, so a wide space also breaks a part; characters with Stuk -1 other than
                // line ends are passed over.
                if (deel.van >= 0 && Aansluiting(vorigTeken, i) is null) Sluit(ref deel);
                vorigTeken = i;
                // Whitespace never starts a part, so every part begins and ends with a
                // non-whitespace character that has a piece.
                if (!char.IsWhiteSpace(t.C)) { if (deel.van < 0) deel.van = i; deel.vorige = i; }
            }
        }
        Sluit(ref deel);
        return deel.uit;
    }

    /// <summary>
    /// Links each part to at most one following part on the same line when its first letter
    /// continues the other's last, then rewrites Tekens so that linked parts stand together in
    /// chain order.
    /// </summary>
    private void Leesvolgorde()
    {
        var delen = Delen();
        // Very large pages are left as they are, because candidate pairs can grow quadratically.
        if (delen.Count is < 2 or > 4000) return;
        int n = delen.Count;
        // paD[a] is the part linked after a and onder[b] is the part linked before b, with -1
        // meaning none.
        var paD = Enumerable.Repeat(-1, n).ToArray(); var onder = Enumerable.Repeat(-1, n).ToArray();
        var kand = new List<(double d, int achter, int aan)>();
        // delen per hoogteband indelen, zodat niet alle paren geprobeerd hoeven te worden
        var opHoogte = new Dictionary<int, List<int>>();
        // The band is the middle of the first letter's box divided by 20; example: top 100 and
        // height 10 give floor(5 + 0.25) = 5.
        int sleutel(int d) => (int)Math.Floor(Tekens[delen[d].van].Vak.Top / 20f + Tekens[delen[d].van].Vak.Height / 40f);
        for (int d = 0; d < n; d++)
        {
            if (!opHoogte.TryGetValue(sleutel(d), out var lijst)) opHoogte[sleutel(d)] = lijst = new();
            lijst.Add(d);
        }
        bool opEenRegel(int d) => Math.Abs(Tekens[delen[d].van].Vak.Top - Tekens[delen[d].tot - 1].Vak.Top) < 20;  // een deel over meer regels wordt met alle delen vergeleken
        for (int a = 0; a < n; a++)
           foreach (int b in opEenRegel(a) ? new[] { -1, 0, 1 }.SelectMany(h => opHoogte.GetValueOrDefault(sleutel(a) + h) ?? []) : Enumerable.Range(0, n))
            {
                if (a == b) continue;
                if (Aansluiting(delen[a].tot - 1, delen[b].van) is not { } afstand) continue;
                // Only near-touching pairs are kept: with a height of 10 the gap must be below 6
                // units either way.
                if (Math.Abs(afstand) < 0.6 * Stukken[Tekens[delen[b].van].Stuk].Hoogte)
                    kand.Add((Math.Abs(afstand), a, b));
            }
        if (kand.Count == 0) return;
        bool wel = false;
        // Greedy by smallest gap; each part takes one follower and one predecessor, and the chain
        // walk from b rejects links that would close a loop.
        foreach (var (_, a, b) in kand.OrderBy(p => p.d))
        {
            if (paD[a] >= 0 || onder[b] >= 0) continue;
            int x = b; while (paD[x] >= 0) x = paD[x];
            if (x == a) continue;
            paD[a] = b; onder[b] = a; wel = true;
        }
        if (!wel) return;

        var nieuw = new List<Teken>(Tekens.Length + kand.Count);
        // Characters before the first part with Stuk -1 are dropped.
        nieuw.AddRange(Tekens.Take(delen[0].van).Where(t => t.Stuk >= 0));   // wat vóór het eerste deel stond
        for (int d = 0; d < n; d++)
        {
            // Only chain heads start output, so each part is written exactly once, at its head's
            // position.
            if (onder[d] >= 0) continue;
            for (int x = d; x >= 0; x = paD[x])
            {
                nieuw.AddRange(Tekens.Skip(delen[x].van).Take(delen[x].tot - delen[x].van));
                // rest holds the characters between this part and the next part in original order,
                // which is not necessarily the next part in the chain.
                int verder = x + 1 < n ? delen[x + 1].van : Tekens.Length;
                var rest = Tekens.Skip(delen[x].tot).Take(verder - delen[x].tot).ToArray();
                // At the end of a chain the gap text is kept as it is, and if it contains no line
                // end or space, a generated "\r\n" separates the chain from what follows.
                if (paD[x] < 0) { nieuw.AddRange(rest); if (!rest.Any(t => t.C is '\n' or '\r' or ' ')) { nieuw.Add(new() { C = '\r', Stuk = -1 }); nieuw.Add(new() { C = '\n', Stuk = -1 }); } }
                else
                {
                    int einde = delen[x].tot - 1, begin = delen[paD[x]].van;
                    var zichtbaar = rest.Where(t => t.Stuk >= 0).ToList();
                    nieuw.AddRange(zichtbaar);
                    // Inside a chain only the gap characters with a piece survive; if there are
                    // none and the gap exceeds 12 percent of the height (1.2 units at height 10),
                    // a generated space is inserted.
                    if (zichtbaar.Count == 0 && Aansluiting(einde, begin) is { } afstand && afstand > 0.12 * Stukken[Tekens[begin].Stuk].Hoogte)
                    {
                        var a = Tekens[einde].Vak; var b = Tekens[begin].Vak;
                        nieuw.Add(new() { C = ' ', Stuk = -1, X = Tekens[begin].X, Y = Tekens[begin].Y, Vak = b.Left > a.Right ? RectangleF.FromLTRB(a.Right, a.Top, b.Left, a.Bottom) : RectangleF.Empty });
                    }
                }
            }
        }
        Tekens = nieuw.ToArray();
    }

    /// <summary>De grens tussen twee tekens die het dichtst bij het punt ligt; afstand in de hoogte telt
    /// vier keer zo zwaar, zodat ook tussen de regels nog te klikken is</summary>
    public int Grens(PointF p)
    {
        // Returns -1 when no character has a piece and a box; ties keep the earlier character.
        int best = -1; double bd = double.MaxValue;
        for (int i = 0; i < Tekens.Length; i++)
        {
            var t = Tekens[i];
            if (t.Stuk < 0 || t.Vak.Height <= 0) continue;
            double dx = Math.Max(0, Math.Max(t.Vak.Left - p.X, p.X - t.Vak.Right));
            double dy = Math.Max(0, Math.Max(t.Vak.Top - p.Y, p.Y - t.Vak.Bottom));
            // Example: a point 2 units left of a box and 1 unit above it scores 2 + 4 = 6.
            double d = dx + dy * 4;
            if (d >= bd) continue;
            bd = d;
            best = p.X > t.Vak.Left + t.Vak.Width / 2 ? i + 1 : i;   // rechter helft ervan: net erna
        }
        return best;
    }

    /// <summary>Of het punt op een letter ligt</summary>
    public bool OpTekst(PointF p)
    {
        foreach (var t in Tekens)
            if (t.Stuk >= 0 && RectangleF.Inflate(t.Vak, 1.5f, 1f).Contains(p)) return true;
        return false;
    }

    /// <summary>Het woord of de losse letter waarop geklikt is — een woord loopt door over streepjes,
    /// apostrofs en lage streepjes binnen het woord, een punt of komma staat los</summary>
    public (int van, int tot) Woord(int i)
    {
        // Works on all characters, including generated ones without a piece.
        bool W(char c) => char.IsLetterOrDigit(c) || c is '\'' or '-' or '_';
        if (Tekens.Length == 0) return (0, 0);
        i = Math.Clamp(i, 0, Tekens.Length - 1);
        // Example: clicking the period of "end." steps back one character and returns "end".
        if (!W(Tekens[i].C) && i > 0 && W(Tekens[i - 1].C)) i--;                 // net na het woord: het woord ervóór
        if (!W(Tekens[i].C)) return (i, i + 1);
        int van = i, tot = i + 1;
        while (van > 0 && W(Tekens[van - 1].C)) van--;
        while (tot < Tekens.Length && W(Tekens[tot].C)) tot++;
        return (van, tot);
    }

    /// <summary>
    /// Each box is compared only with the last box produced, so text that returns to an earlier
    /// line starts a new box.
    /// </summary>
    public List<RectangleF> Vakken(int van, int tot)     // als regelvakken: per regel een vak met elk teken erin
    {
        var uit = new List<RectangleF>();
        for (int i = Math.Max(0, van); i < Math.Min(tot, Tekens.Length); i++)
        {
            var vak = Tekens[i].Vak;
            if (Tekens[i].C is '\n' or '\r' || vak.Width <= 0 || vak.Height <= 0) continue;
            // Merges when the vertical overlap exceeds half the smaller height and the horizontal
            // gap is less than one character height; example: 100 to 110 and 102 to 111 overlap by
            // 8, which is more than 4.5.
            if (uit.Count > 0 && Math.Min(uit[^1].Bottom, vak.Bottom) - Math.Max(uit[^1].Top, vak.Top) > 0.5f * Math.Min(uit[^1].Height, vak.Height)
                && vak.Left < uit[^1].Right + vak.Height && vak.Right > uit[^1].Left - vak.Height)
                uit[^1] = RectangleF.Union(uit[^1], vak);        // echt op dezelfde regel: samenvoegen, niet alle losse stukjes los
            else uit.Add(vak);
        }
        return uit;
    }

    /// <summary>Alle plekken waar de tekst voorkomt, zonder onderscheid tussen hoofd- en kleine letters</summary>
    public List<(int Van, int Tot)> Zoek(string wat)
    {
        var uit = new List<(int, int)>();
        if (wat.Length == 0) return uit;
        // plek maps each index of the search string back to an index in Tekst, and therefore in
        // Tekens.
        var zoek = new StringBuilder(); var plek = new List<int>();
        for (int i = 0; i < Tekst.Length; i++)
            if (Tekst[i] != '\r' || i + 1 >= Tekst.Length || Tekst[i + 1] != '\n')   // een losse \r is wél een nieuwe regel
                { zoek.Append(Tekst[i] is '\n' or '\r' or (char)0xA0 ? ' ' : Tekst[i]); plek.Add(i); }   // een echte regeleinde is een spatie
        string z = zoek.ToString();
        // Matches do not overlap, because the next search starts after the end of the previous
        // match.
        for (int i = z.IndexOf(wat, StringComparison.OrdinalIgnoreCase); i >= 0; i = z.IndexOf(wat, i + wat.Length, StringComparison.OrdinalIgnoreCase))
            uit.Add((plek[i], plek[i + wat.Length - 1] + 1));
        return uit;
    }

    /// <summary>De kortste regel waarop een punt ligt, de kortste omdat een langere die overlapt eromheen zit</summary>
    public Regel? RegelOp(PointF p)
        => Regels.Where(r => RectangleF.Inflate(r.Vak, 2, 1).Contains(p)).OrderBy(r => r.Vak.Width * r.Vak.Height).FirstOrDefault();

    /// <summary>
    /// Beelden follows the order in which Loop visited the objects, depth first through forms.
    /// </summary>
    public Beeld? BeeldOp(PointF p)
        => Beelden.LastOrDefault(b => b.Vak.Contains(p));                         // bovenste eerst, net als de muis

    /// <summary>De naam van het lettertype zoals het document hem geeft</summary>
    public static unsafe string LetterNaam(nint letter)
    {
        var buf = new byte[256];
        fixed (byte* p = buf)
        {
            // The count is treated as including a terminating zero byte, which is dropped; a count
            // of 0 or 1 gives an empty name, and larger counts are capped at the buffer.
            int n = (int)Native.FPDFFont_GetBaseFontName(letter, p, 256);
            return n > 1 ? Encoding.UTF8.GetString(buf, 0, Math.Min(n, 256) - 1) : "";
        }
    }
    private bool Zichtbaar(Teken c) => c.Stuk >= 0 && Stukken[c.Stuk].Modus != Native.RENDER_INVISIBLE && !char.IsWhiteSpace(c.C);                  // zichtbare letter, geen witruimte

    /// <summary>
    /// Returns all zeros when PDFium cannot give the bounds.
    /// </summary>
    internal static (float l, float b, float r, float t) BegrensAlles(nint o)
        => Native.FPDFPageObj_GetBounds(o, out float l, out float b, out float r, out float t) != 0 ? (l, b, r, t) : default;

    /// <summary>
    /// Stores the part as an exclusive range ending after its last non-whitespace letter and resets
    /// it; calling it with no open part adds nothing.
    /// </summary>
    private static void Sluit(ref (int van, List<(int van, int tot)> uit, int vorige) a)
    {
        if (a.van >= 0) a.uit.Add((a.van, a.vorige + 1));
        a.van = a.vorige = -1;
    }
}
