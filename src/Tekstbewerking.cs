/*
 * Replaces chosen lines of text, or one image, on a PDF page, and returns the new bytes only after
 * checking them. For text, Vervang builds one page reading (PaginaInhoud) and one Bewerking. For
 * each line, the Bewerking removes the text objects it touches and inserts new ones. It also
 * records object changes, the areas allowed to differ, and the text it expects to read back. If
 * objects were inserted, the page is saved first and Ingreep.Wijzig works on those bytes.
 * Controleer then compares renderings outside the free areas, and Nakijken reads the text back.
 * Loaded substitute fonts are closed only at the very end.
 */
using System.Drawing;
using System.Drawing.Imaging;
using static Pdf.Native;

namespace Pdf;

public static class Tekstbewerking
{
	/// <summary>De tekst bewerken kan niet hiermee.</summary>
	public const string NietGelukt = "Dit kan op deze pagina niet worden aangepast zonder dat er iets anders verandert. Er is niets gewijzigd.";

	/// <summary>Vervangt op de opgegeven pagina de aangewezen regels. Elke wijziging is een regelnummer en de nieuwe tekst.
	/// Zo blijft alles wat je niet hebt aangeraakt in de oorspronkelijke tekens staan.</summary>
	public static byte[] Vervang(byte[] pdf, int pagina, params (int Regel, string Tekst)[] wijzigingen)
	{
		using var doc = PdfDoc.Open(pdf);
		// Every change indexes into this single reading of the original page, so line numbers in
		// wijzigingen refer to the page as it was before any edit.
		var p = new PaginaInhoud(doc, pagina);
		var bw = new Bewerking(doc, pagina, p);
		try
		{
			// Line breaks and tabs are flattened so the new text stays on one line, e.g. "a\r\nb"
			// becomes "a\nb" and then "a b".
			foreach (var (nr, nieuw) in wijzigingen)
				bw.Wijzig(p.Regels[nr], nieuw.Replace('\t', ' ').Replace("\r", "").Replace('\n', ' '));
			if (bw.Ingrepen.Count == 0) return pdf; // er is niets veranderd
			var uit = pdf;
			// Objects created by Zet exist only in this open document, so the page is committed
			// and saved before Ingreep.Wijzig sees the bytes.
			if (bw.Erbij) // de nieuwe tekens worden in de inhoud opgenomen
			{
				doc.Vastleggen(pagina);
				uit = doc.Bewaar();
			}
			// The counts are read from uit rather than pdf because inserted objects change the
			// page content.
			var resultaat = Ingreep.Wijzig(uit, pagina, [.. bw.Ingrepen.Distinct()], [], Tellingen(uit, pagina));
			Controleer(pdf, resultaat, pagina, bw.Vrij);
			bw.Nakijken(resultaat); // de nieuwe tekst is terug te lezen
			return resultaat;
		}
		finally
		{
			// Text objects inserted into doc use these fonts, so they are closed only after
			// saving, checking and reading back, and also when one of those steps throws.
			foreach (var letter in bw.Geladen) FPDFFont_Close(letter);
		}
	}

	/// <summary>De tellingen van de inhoud van de pagina.</summary>
	static Dictionary<string, int> Tellingen(byte[] pdf, int pagina)
	{
		using var doc = PdfDoc.Open(pdf);
		return new PaginaInhoud(doc, pagina).Tellingen;
	}

	/// <summary>Een afbeelding op de pagina wijzigen.
	/// Controleert dat buiten de afbeelding niets anders is veranderd;
	/// anders werpt deze <see cref="NotSupportedException"/>.</summary>
	public static byte[] WijzigBeeld(byte[] pdf, int pagina, Plek plek, NieuwBeeld nieuw,
		bool masker, double sx = 1, double sy = 1)
	{
		using var doc = PdfDoc.Open(pdf);
		var p = new PaginaInhoud(doc, pagina);
		// First throws when no image has this level and number.
		var beeld = p.Beelden.First(x => x.Plek.Niveau == plek.Niveau && x.Plek.Nummer == plek.Nummer);
		var uit = Ingreep.Wijzig(pdf, pagina, [], [new(plek, nieuw, masker, sx, sy)], p.Tellingen);
		// Only the image box, grown by 2 units on each side, may differ.
		Controleer(pdf, uit, pagina, [RectangleF.Inflate(beeld.Vak, 2, 2)]);
		return uit;
	}

	/// <summary>Controleert dat het aantal pagina's en de grootte van de pagina ongewijzigd zijn,
	/// en dat de afdruk buiten de door de ingreep aangeraakte gebieden niet is veranderd.</summary>
	public static void Controleer(byte[] voor, byte[] na, int pagina, List<RectangleF> vrij)
	{
		using var d1 = PdfDoc.Open(voor); using var d2 = PdfDoc.Open(na);
		// The two size differences are added together, e.g. a width change of 0.05 and a height
		// change of 0.06 give 0.11 and the edit is refused.
		if (d1.Aantal != d2.Aantal || Math.Abs(d1.Maat(pagina).Width - d2.Maat(pagina).Width) +
			Math.Abs(d1.Maat(pagina).Height - d2.Maat(pagina).Height) > 0.1)
			throw new NotSupportedException(NietGelukt, new Exception("maat anders"));
		var verschil = Verschil(d1, d2, pagina, vrij);
		// Up to 40 differing pixels are tolerated; the inner exception carries the count.
		if (verschil > 40)
			throw new NotSupportedException(NietGelukt, new Exception($"beeld anders: {verschil} pixels"));
	}

	/// <summary>Hoeveel punten er tussen twee afdrukken verschillen;
	/// wat binnen de vrij te laten gebieden valt, telt niet mee.</summary>
	public static unsafe int Verschil(PdfDoc d1, PdfDoc d2, int pagina, List<RectangleF> vrij)
	{
		var m = d1.Maat(pagina);
		// Pages whose longest side is at most 1600 units render at 1.5 pixels per unit, e.g.
		// 595×842 becomes 892×1263; a 2000-unit side gets 1.2, so 2400 pixels.
		var per = Math.Min(1.5f, 2400f / Math.Max(m.Width, m.Height)); // een pagina blijft binnen ongeveer 2400 pixels
		// At least one pixel in each direction, so a tiny page still yields a valid bitmap.
		var b = Math.Max(1, (int)(m.Width * per));
		var h = Math.Max(1, (int)(m.Height * per));
		var aantal = 0;
		using (var voor = d1.Teken(pagina, b, h, true, true))
		using (var na = d2.Teken(pagina, b, h, true, true))
		{
			// De vrij te laten gebieden worden op beide afdrukken wit geverfd voordat er wordt geteld.
			foreach (var beeld in new[] { voor, na })
			{
				using var g = Graphics.FromImage(beeld);
				foreach (var r in vrij)
					g.FillRectangle(Brushes.White, r.X * per - 2, r.Y * per - 2, r.Width * per + 4, r.Height * per + 4);
			}
			var door = new Rectangle(0, 0, b, h);
			// With 32bppRgb each pixel is 4 bytes; only bytes 0 to 2 are compared, so the fourth
			// byte never counts.
			var voorData = voor.LockBits(door, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
			var naData = na.LockBits(door, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
			for (var y = 0; y < h; y++)
			{
				var rijVoor = (byte*)voorData.Scan0 + y * voorData.Stride;
				var rijNa = (byte*)naData.Scan0 + y * naData.Stride;
				for (var x = 0; x < b; x++, rijVoor += 4, rijNa += 4)
					if (Math.Abs(rijVoor[0] - rijNa[0]) > 40 || Math.Abs(rijVoor[1] - rijNa[1]) > 40 || Math.Abs(rijVoor[2] - rijNa[2]) > 40)
						aantal++;
			}
			voor.UnlockBits(voorData); na.UnlockBits(naData);
		}
		return aantal;
	}

	/// <summary>Eén bewerking op één pagina: de regels uitwisselen, nakijken en samenvoegen.</summary>
	private sealed class Bewerking(PdfDoc doc, int pagina, PaginaInhoud p)
	{
		/// <summary>De wijzigingen aan bestaande tekstobjecten.</summary>
		public readonly List<Ingreep.Tekstwijziging> Ingrepen = [];
		/// <summary>Het vak van elke gewijzigde regel, met wat rondom mag veranderen;
		/// bij het controleren tellen deze vakken niet mee.</summary>
		public readonly List<RectangleF> Vrij = [];
		/// <summary>Elk geladen vervangend lettertype; het wordt pas losgelaten als de pagina is bewaard.</summary>
		public readonly List<nint> Geladen = [];
		/// <summary>
		/// Set by every Zet call; Vervang saves the page only when it is true.
		/// </summary>
		public bool Erbij; // er zijn tekens toegevoegd

		/// <summary>
		/// Shared pieces already handled by an earlier Wijzig call, so two lines touching the same
		/// shared piece produce only one change for it.
		/// </summary>
		private readonly HashSet<Stuk> _overheen = [];
		/// <summary>
		/// One entry per edited line: the expected non-space text, the line direction, the
		/// baseline's sideways offset, the height, and the first and last position along the line.
		/// </summary>
		private readonly List<(string Tekst, double UX, double UY, double C, double Hoogte, double Eerste, double Laatste)> _verwacht = [];
		/// <summary>
		/// Set anew by each Wijzig call; Langs and Zet use it, so they only make sense within the
		/// Wijzig call that set it.
		/// </summary>
		private double _ux, _uy; // eenheidsvector in schrijfrichting, vlak op de pagina

		/// <summary>De voorspelling klopt pas als we hem aan de andere kant teruglezen.</summary>
		public void Nakijken(byte[] uit)
		{
			using var doc = PdfDoc.Open(uit);
			var p = new PaginaInhoud(doc, pagina);
			foreach (var v in _verwacht)
			{
				// Keeps characters whose sideways distance from the baseline is under 0.6 heights
				// and whose position lies at most one height beyond the recorded start or end.
				var teken = p.Tekens.Where(t => t.Stuk >= 0 && !char.IsWhiteSpace(t.C) &&
					Math.Abs(-t.X * v.UY + t.Y * v.UX - v.C) < 0.6 * v.Hoogte)
					.Select(t => (t.C, Langs: t.X * v.UX + t.Y * v.UY))
					.Where(t => t.Langs > v.Eerste - v.Hoogte && t.Langs < v.Laatste + v.Hoogte)
					.OrderBy(t => t.Langs).Select(t => t.C).ToList();
				var goed = 0;
				// Expected characters must appear in order, but extra characters may sit in
				// between, e.g. expected "abc" against "xaybc" gives 3, while against "acb" it
				// gives 2 and is refused.
				foreach (var c in teken) if (goed < v.Tekst.Length && c == v.Tekst[goed]) goed++;
				if (goed < v.Tekst.Length)
					throw new NotSupportedException(NietGelukt, new($"tekst anders: {goed} van {v.Tekst.Length} tekens terug"));
			}
		}

		/// <summary>Na hoeveel punten langs de uitlijnlijn een punt ligt.</summary>
		private double Langs(double x, double y) => x * _ux + y * _uy;
		private double Langs(int teken) => Langs(p.Tekens[teken].X, p.Tekens[teken].Y);

		private double Glyph(nint letter, char c, Stuk s)
		{
			_ = FPDFFont_GetGlyphWidth(letter, c, Math.Abs(s.Grootte), out var g);
			// Glyph width from PDFium at the absolute font size, multiplied by the piece's
			// horizontal scale.
			return g * s.Schaal; // breedte in punten van het lettertype, bij deze grootte, met de schaling gerekend
		}

		/// <summary>De tekst van regel <paramref name="r"/> vervangen door <paramref name="nieuw"/>.</summary>
		public void Wijzig(Regel r, string nieuw)
		{
			var oud = r.Tekst;
			if (oud == nieuw) return;
			// Ligt er verborgen tekst over de regel, dan kan die niet zonder gevolgen worden aangepast.
			if (p.Verborgen.Any(v =>
			{
				var d = RectangleF.Intersect(v, r.Vak);
				// Hidden text counts when more than half of its own area overlaps the line box,
				// e.g. 60 of 100 square units.
				return d.Width * d.Height > 0.5 * v.Width * v.Height;
			}))
				throw new NotSupportedException(NietGelukt, new Exception("verborgen tekst over de regel"));

			// Voorvoegsel en achtervoegsel zonder wijziging gaan onveranderd mee (hun tekens blijven staan).
			var kort = Math.Min(oud.Length, nieuw.Length);
			// For "prijs 10 euro" to "prijs 12 euro": voor is 7 and erachter is 5 (" euro"), so
			// midden is 8 and only "0" is replaced by "2".
			var voor = 0;
			while (voor < kort && oud[voor] == nieuw[voor]) voor++;
			var erachter = 0;
			while (erachter < oud.Length - voor && erachter < nieuw.Length - voor && oud[oud.Length - 1 - erachter] == nieuw[nieuw.Length - 1 - erachter]) erachter++;
			var midden = oud.Length - erachter; // regel.Tekst[voor..midden) wordt opnieuw neergezet

			// Het stuk van elk teken in de regel (een teken zonder eigen stuk hoort bij het vorige).
			var s = new int[oud.Length];
			var nu = p.Tekens[r.Van].Stuk;
			for (var i = 0; i < oud.Length; i++)
			{
				if (p.Tekens[r.Van + i].Stuk >= 0) nu = p.Tekens[r.Van + i].Stuk;
				s[i] = nu;
			}
			int links, rechts;
			if (voor < midden) { links = voor; rechts = midden - 1; }
			else links = rechts = voor > 0 ? voor - 1 : 0;
			// Pieces that also draw visible characters elsewhere on the page.
			var ander = new HashSet<int>();
			for (var i = 0; i < p.Tekens.Length; i++)
				if ((i < r.Van || i >= r.Tot) && p.Tekens[i].Stuk >= 0 && !char.IsWhiteSpace(p.Tekens[i].C))
					ander.Add(p.Tekens[i].Stuk);
			// Loopt een stuk verderop in de regel ook buiten de regel door,
			// dan wordt de regel tot en met dat stuk opnieuw gezet.
			var grens = rechts;
			// Scans from the end, so grens becomes the last character whose piece also appears
			// outside the line.
			for (var i = s.Length - 1; i > grens; i--) if (ander.Contains(s[i])) grens = i;
			var raak = new HashSet<int>();
			var verandert = true;
			while (verandert)
			{
				verandert = false;
				// Repeats until stable: all pieces inside links..grens are touched, and any line
				// character of a touched piece outside the range widens it. A piece spanning
				// characters 2..6 thus turns range 4..5 into 2..6.
				for (var i = links; i <= grens; i++) verandert |= raak.Add(s[i]);
				for (var i = 0; i < s.Length; i++) if (raak.Contains(s[i])) if (i < links || i > grens) { links = Math.Min(links, i); grens = Math.Max(grens, i); verandert = true; }
			}

			var stuk = p.Stukken[s[links]];
			_ux = stuk.M.A / stuk.Schaal; _uy = stuk.M.B / stuk.Schaal; // richting langs de uitlijnlijn

			// Tekens buiten de regel in de geraakte stukken: die moeten opnieuw worden neergezet, in aaneengesloten reeksen.
			var beschikbaar = new List<(int Van, int Tot)>();
			for (var i = 0; i < p.Tekens.Length; i++)
			{
				// Skips the line's own characters by jumping to its end.
				if (i == r.Van) { i = r.Tot - 1; continue; }
				var t = p.Tekens[i];
				// Touched pieces are removed entirely, so their characters outside this line are
				// collected in runs of consecutive indices with the same piece and redrawn later.
				if (t.Stuk >= 0 && raak.Contains(t.Stuk) && !char.IsWhiteSpace(t.C))
					if (beschikbaar.Count > 0 && beschikbaar[^1].Tot == i && p.Tekens[i - 1].Stuk == t.Stuk)
						beschikbaar[^1] = (beschikbaar[^1].Van, i + 1);
					else beschikbaar.Add((i, i + 1));
			}
			// De tekens die opnieuw worden gezet: het ongewijzigde begin, de nieuwe tekst en het ongewijzigde einde tot de grens.
			var uit = new List<(char C, int Stuk, int Teken)>();
			for (var i = links; i < voor; i++)
				uit.Add((oud[i], s[i], r.Van + i));
			// New characters take the piece of the first replaced character; a pure insertion
			// takes the piece before the insertion point, or the first piece at the start of the
			// line.
			var stukStaat = s[voor < midden ? voor : links == voor ? links : voor - 1];
			for (var i = voor; i < nieuw.Length - erachter; i++)
				uit.Add((nieuw[i] == '\u00a0' ? ' ' : nieuw[i], stukStaat, -1));
			var naNieuw = uit.Count; // vanaf hier volgen de oorspronkelijke tekens achter de nieuwe tekst
			for (var i = midden; i <= grens; i++) uit.Add((oud[i], s[i], r.Van + i));

			// Every character that will be drawn, including those redrawn outside the line, so
			// each gets a font before anything is placed.
			var letter = Letters(uit.Select(l => (l.C, l.Stuk)).Concat(beschikbaar.SelectMany(e => Enumerable.Range(e.Item1, e.Item2 - e.Item1)).Select(i => (p.Tekens[i].C, p.Tekens[i].Stuk))));

			var langs = Langs(r.Van + links); // waar het eerste teken moet staan

			// Na de nieuwe tekst schuiven de oorspronkelijke tekens allemaal even ver op.
			var vaste = 0.0;
			var bekend = false;
			for (var i = 0; i < uit.Count; i++)
			{
				var (teken, stukNr, bronTeken) = uit[i];
				var oorspronkelijk = bronTeken >= 0 && p.Tekens[bronTeken].Stuk >= 0;
				// Before the new text, each original character snaps to its own old position; new
				// characters continue from the advance of the previous one.
				if (i < naNieuw) { if (oorspronkelijk) langs = Langs(bronTeken); }
				else if (oorspronkelijk)
				{
					if (!bekend)
					{
						// The first kept character after the new text fixes the shift, e.g.
						// writing reached 120 and it used to sit at 115, so it and every later one
						// move by 5.
						vaste = langs - Langs(bronTeken);
						bekend = true;
					}
					langs = Langs(bronTeken) + vaste;
				}
				if (teken == ' ')
				{
					// Spaces are not drawn as objects; they only advance the position.
					langs += Spatie(r, stukNr, letter[(stukNr, teken)]);
					continue;
				}
				var (letterNu, vast) = letter[(stukNr, teken)];
				var extra = Wijd(r, stukNr);
				var einde = i + 1;
				if (extra == 0) // zonder wijding mag een hele reeks letters tegelijk
					while (einde < uit.Count && einde != naNieuw && uit[einde].C is not ' ' &&
						uit[einde].Stuk == stukNr && letter[(uit[einde].Stuk, uit[einde].C)].Letter == letterNu) einde++;
				var reeks = new string(uit.GetRange(i, einde - i).Select(l => l.C).ToArray());
				// Een aansluitende spatie krijgt hetzelfde lettertype (zelfde glyfmetriek).
				var tekst = einde < uit.Count && uit[einde].C == ' ' && vast ? reeks + " " : reeks;
				Zet(stukNr, letterNu, tekst, langs);
				// With tracking, each character is a separate object and the tracking is added
				// after every glyph.
				foreach (var c in reeks) langs += Glyph(letterNu, c, p.Stukken[stukNr]) + extra;
				i = einde - 1;
			}

			// De tekens buiten de regel in de geraakte stukken komen op hun eigen plaats terug.
			foreach (var (van, tot) in beschikbaar)
				for (var i = van; i < tot; i++)
				{
					var t = p.Tekens[i];
					// One object per character, each at its own original position.
					Zet(t.Stuk, letter[(t.Stuk, t.C)].Letter, t.C.ToString(), Langs(i));
				}

			// Hoeveel de rest van de regel na de grens moet opschuiven.
			var naGrens = r.Van + grens + 1;
			while (naGrens < r.Tot && p.Tekens[naGrens].Stuk < 0) naGrens++; // het eerste teken na de grens met een eigen stuk
			if (!bekend && naGrens < r.Tot)
			{
				// Zonder oorspronkelijke tekens na de nieuwe tekst volgt de verschuiving uit de afstand
				// tussen het laatste teken voor de grens en het volgende.
				var voorGrens = r.Van + grens;
				while (voorGrens > r.Van && (p.Tekens[voorGrens].Stuk < 0 || p.Tekens[voorGrens].C == ' ')) voorGrens--;
				var st = p.Stukken[p.Tekens[voorGrens].Stuk];
				var verschil = Langs(naGrens) - Langs(voorGrens) - Glyph(st.Letter, p.Tekens[voorGrens].C, st);
				// The old gap after the glyph is kept, e.g. glyph at 95 of width 5 and next at 103
				// gives 3; writing ended at 110, so the shift is 110 + 3 - 103 = 10. After a
				// trailing space, the next character starts exactly where writing stopped.
				vaste = uit.Count == 0 || uit[^1].C == ' ' ? langs - Langs(naGrens) : langs + verschil - Langs(naGrens);
			}
			foreach (var origineel in raak) // de geraakte stukken verdwijnen, met al hun lagen
				foreach (var laag in Lagen(origineel)) Ingrepen.Add(Maak(laag, true, 0));
			var vervolg = s.Skip(grens + 1).Where(x => !raak.Contains(x)).ToHashSet(); // de stukken na de grens die niet geraakt zijn
			// Shifts below 0.01 units are ignored and nothing moves.
			if (Math.Abs(vaste) > 0.01) // de tekens ervoor blijven staan, die erna schuiven op
				foreach (var volgend in vervolg) foreach (var o in Lagen(volgend)) Ingrepen.Add(Maak(o, false, vaste));
			if (p.Verstrengeld.Overlaps(raak) || (Math.Abs(vaste) > 0.01 && p.Verstrengeld.Overlaps(vervolg)))
				throw new NotSupportedException(NietGelukt, new Exception("deels dubbele tekst"));
			// Een stuk dat bij twee woordbeelden hoort, moet het geheel aangedaan zijn of geheel stilstaan.
			foreach (var (gedeeld, van) in p.Overheen)
			{
				var schuift = Math.Abs(vaste) > 0.01 && van.Overlaps(vervolg);
				if (!(van.Overlaps(raak) || schuift)) continue;
				if (!_overheen.Add(gedeeld)) continue;
				// A shared piece moves only when all of its owners move; otherwise, once it is
				// touched or one of its owners moves, it is removed.
				foreach (var laag in Lagen(gedeeld)) Ingrepen.Add(van.IsSubsetOf(vervolg) ? Maak(laag, false, vaste) : Maak(laag, true, 0));
			}
			// Wat bij het nakijken terug moet komen: de nieuwe tekst op de uitlijnlijn van de regel, tussen begin en einde.
			_verwacht.Add((new string(uit.Select(l => l.C).Where(c => !char.IsWhiteSpace(c)).ToArray()), _ux, _uy,
				-stuk.M.E * _uy + stuk.M.F * _ux, stuk.Hoogte, Langs(r.Van + links), langs));
			// Het vlak dat mag veranderen: het vak van de regel, en hetzelfde vak verschoven over wat de regel langer is geworden.
			var (bx0, by0) = PdfDoc.NaarBeeld(doc.Omrekening(pagina), 0, 0);
			// Zero when the line got shorter, so the free area only grows to the right as the line
			// grows longer.
			var overloop = Math.Max(0, Math.Max(langs, Langs(r.Tot - 1) + vaste) - Langs(r.Tot - 1)); // punten over het einde heen
			var (bx1, by1) = PdfDoc.NaarBeeld(doc.Omrekening(pagina), overloop * _ux, overloop * _uy);
			var ver = r.Vak;
			ver.Offset((float)(bx1 - bx0), (float)(by1 - by0));
			var marge = (float)stuk.Hoogte * 0.4f; // ook een stukje rondom, want net buiten de tekens vertoont het maskeren de laatste pixels
			Vrij.Add(RectangleF.Inflate(RectangleF.Union(r.Vak, ver), marge, marge));
		}

		/// <summary>Het lettertype per stuk en teken. Ontbreken er tekens in het lettertype van het stuk,
		/// dan wordt een passend lettertype van deze pc geladen.</summary>
		private unsafe Dictionary<(int Stuk, char C), (nint Letter, bool Vast)> Letters(IEnumerable<(char C, int Stuk)> letters)
		{
			// For each font, the characters the page already draws in it; only those count as
			// present in an embedded font.
			var per = new Dictionary<nint, HashSet<char>>();
			foreach (var t in p.Tekens)
				if (t.Stuk >= 0)
				{
					var l = p.Stukken[t.Stuk].Letter;
					if (!per.TryGetValue(l, out var z)) per[l] = z = [];
					z.Add(t.C);
				}
			var uit = new Dictionary<(int, char), (nint, bool)>();
			foreach (var groep in letters.GroupBy(l => p.Stukken[l.Stuk].Letter).ToList())
			{
				var letter = groep.Key;
				var nodig = groep.Select(l => l.C).Where(c => c != ' ').Distinct().ToList();
				var naam = PaginaInhoud.LetterNaam(letter);
				var lees = per[letter];
				// Een teken ontbreekt als het in dit lettertype niet op de pagina voorkomt;
				// een niet-ingebed bekend lettertype heeft alle gewone ASCII-tekens.
				var vast = FPDFFont_GetIsEmbedded(letter) == 0 && Lettertype.Bekend(naam);
				// Vast in the result means the font has a usable space glyph, either seen on the
				// page or assumed for a known system font.
				var alleen = lees.Contains(' ') | vast;
				var eigen = (letter, alleen);
				// U+FFFD always counts as missing; a known non-embedded font covers printable
				// ASCII 33 to 126.
				var mis = nodig.Where(c => !(c != '\ufffd' && (lees.Contains(c) || vast && c > ' ' && c < 127))).ToList();
				if (mis.Count > 0)
				{
					var lettertype = Lettertype.Maak(naam, FPDFFont_GetFlags(letter), FPDFFont_GetWeight(letter), nodig);
					// A font covering every needed character is then used for all of them, so the
					// run looks uniform; otherwise only the missing ones switch.
					var alles = lettertype is not null; // een lettertype met alle tekens neemt ze allemaal over
					lettertype ??=
						// Geen lettertype met alle tekens: dan alleen voor de ontbrekende.
						Lettertype.Maak(naam, FPDFFont_GetFlags(letter), FPDFFont_GetWeight(letter), mis) ??
						throw new NotSupportedException("Geen enkel lettertype op deze pc heeft al deze tekens.");
					nint nieuw;
					fixed (byte* b = lettertype)
						nieuw = FPDFText_LoadFont(doc.Handle, b, (uint)lettertype.Length, FPDF_FONT_TRUETYPE, 1); // met CID
					if (nieuw == 0) throw new NotSupportedException("Het vervangende lettertype kon niet worden geladen.");
					// Closed in Vervang's finally once the page is saved.
					Geladen.Add(nieuw);
					eigen = (nieuw, true);
					if (alles) mis = nodig;
				}
				foreach (var stukNr in groep.Select(l => l.Stuk).Distinct())
				{
					foreach (var c in nodig)
						uit[(stukNr, c)] = mis.Contains(c) ? eigen : (letter, alleen);
					// Space uses the substitute font only when every needed character does, so a
					// space does not split runs in the original font.
					uit[(stukNr, ' ')] = mis.Count == nodig.Count ? eigen : (letter, alleen);
				}
			}
			return uit;
		}

		/// <summary>Breedte van een spatie: gemeten tussen woorden op de regel, anders die van het lettertype,
		/// anders een vaste fractie van de hoogte.</summary>
		private double Spatie(Regel r, int s, (nint Letter, bool Vast) g)
		{
			var gezien = new List<double>();
			for (var i = r.Van; i + 2 < r.Tot; i++)
			{
				// Measures each gap of the form letter, space, letter: the distance from the first
				// letter to the third minus the first glyph's width.
				var (a, b, c) = (p.Tekens[i], p.Tekens[i + 1], p.Tekens[i + 2]);
				if (b.C == ' ' && a.C != ' ' && c.C != ' ' && a.Stuk >= 0 && c.Stuk >= 0)
					gezien.Add(Langs(i + 2) - Langs(i) - Glyph(p.Stukken[a.Stuk].Letter, a.C, p.Stukken[a.Stuk]));
			}
			gezien.Sort();
			// De mediaan van de gemeten spaties; een onwaarschijnlijk grote of kleine waarde
			// wordt vervangen door een vaste fractie van de hoogte.
			var d = gezien.Count > 0 ? gezien[gezien.Count / 2] : g.Vast ? Glyph(g.Letter, ' ', p.Stukken[s]) : 0;
			var hoogte = p.Stukken[s].Hoogte;
			// At height 10, a gap of 3 is kept, while 0.5 or 15 becomes 2.6.
			return d > 0.08 * hoogte && d < 1.2 * hoogte ? d : 0.26 * hoogte;
		}

		/// <summary>Loopwijdte per teken van het stuk; 0 als er geen samenhangend patroon in is.</summary>
		private double Wijd(Regel r, int s)
		{
			double som = 0;
			var n = 0;
			var st = p.Stukken[s];
			for (var i = r.Van; i + 1 < r.Tot; i++)
			{
				var (a, b) = (p.Tekens[i], p.Tekens[i + 1]);
				// Samples the gap left after each glyph between adjacent non-space characters of
				// this piece.
				if (a.Stuk == s && b.Stuk == s && a.C != ' ' && b.C != ' ')
				{
					som += Langs(i + 1) - Langs(i) - Glyph(st.Letter, a.C, st);
					n++;
				}
			}
			var w = n < 3 ? 0 : som / n;
			// At least 3 samples are needed; at height 10, a mean of 0.2 counts as none, while 0.4
			// is kept.
			return Math.Abs(w) > 0.025 * st.Hoogte ? w : 0;
		}

		/// <summary>Alle samengevoegde delen (recursief).</summary>
		private IEnumerable<Stuk> Lagen(int s) => Lagen(p.Stukken[s]);
		/// <summary>
		/// Yields the piece itself first, then its merged parts depth-first.
		/// </summary>
		private static IEnumerable<Stuk> Lagen(Stuk s) => s.Dubbel.SelectMany(Lagen).Prepend(s);

		private Ingreep.Tekstwijziging Maak(Stuk st, bool weg, double schuif)
		{
			// A piece with no known object position cannot be changed, so the edit is refused.
			if (!p.Plekken.TryGetValue(st.Object, out var plek)) throw new NotSupportedException(NietGelukt);
			double volgendeSchuif = 0, hoogte = 1; // verschuiving van het volgende object en de verhouding van de lettergroottes
			var objecten = p.PerNiveau[plek.Niveau];
			var volgende = plek.Nummer + 1;
			if (weg && volgende < objecten.Count)
			{
				_ = FPDFPageObj_GetMatrix(objecten[volgende], out var m); // de plaats van het volgende object terugrekenen
				_ = FPDFTextObj_GetFontSize(objecten[volgende], out var volgendeGrootte);
				var lengte = (double)st.Eigen.A * st.Eigen.A + (double)st.Eigen.B * st.Eigen.B;
				// The next object's offset, projected on this piece's own direction and expressed
				// in thousandths of text space, together with the ratio of font sizes, are passed
				// along with a removal.
				volgendeSchuif = ((m.E - st.Eigen.E) * st.Eigen.A + (m.F - st.Eigen.F) * st.Eigen.B) / lengte / st.Grootte * 1000;
				hoogte = volgendeGrootte / st.Grootte;
			}
			// The page-unit shift becomes thousandths of text space, e.g. 5 units at size 10 and
			// scale 1 gives 500.
			return new(plek, weg, schuif / (st.Grootte * st.Schaal) * 1000, volgendeSchuif, hoogte);
		}

		private void Zet(int s, nint letter, string tekst, double langs)
		{
			var stuk = p.Stukken[s];
			foreach (var laag in Lagen(s))
				Zet(laag, letter, tekst, langs + Langs(laag.M.E - stuk.M.E, laag.M.F - stuk.M.F));
		}
		/// <summary>Nieuwe tekens als tekstobject op <paramref name="langs"/> punten langs de uitlijnlijn, met de opmaak van het stuk.</summary>
		private void Zet(Stuk st, nint letter, string tekst, double langs)
		{
			var obj = FPDFPageObj_CreateTextObj(doc.Handle, letter, st.Grootte);
			if (obj == 0 || FPDFText_SetText(obj, tekst) == 0) throw new NotSupportedException(NietGelukt);
			var zijwaards = -st.M.E * _uy + st.M.F * _ux; // afstand loodrecht op de uitlijnlijn
			// Keeps the piece's sideways offset and places the new origin at langs along the line:
			// origin = langs·(ux, uy) + zijwaards·(−uy, ux).
			var m = st.M; m.E = (float)(langs * _ux - zijwaards * _uy); m.F = (float)(langs * _uy + zijwaards * _ux);
			FPDFPageObj_SetMatrix(obj, in m);
			if (FPDFPageObj_GetFillColor(st.Object, out var r, out var gr, out var b, out var a) != 0)
				FPDFPageObj_SetFillColor(obj, r, gr, b, a);
			// PDF render modes 3 (invisible) and 7 (clip only) both become plain invisible text.
			if (st.Modus is 3 or 7) FPDFTextObj_SetTextRenderMode(obj, RENDER_INVISIBLE);
			// Bij omlijnde tekst gaan ook de lijnkleur en -breedte mee.
			if (st.Modus is 1 or 2)
			{
				FPDFTextObj_SetTextRenderMode(obj, st.Modus);
				if (FPDFPageObj_GetStrokeColor(st.Object, out r, out gr, out b, out a) != 0)
					FPDFPageObj_SetStrokeColor(obj, r, gr, b, a);
				if (FPDFPageObj_GetStrokeWidth(st.Object, out var breedte) != 0)
					FPDFPageObj_SetStrokeWidth(obj, breedte);
			}
			// Inserted into the page that Vervang saves when Erbij is set.
			FPDFPage_InsertObject(doc.Pagina(pagina), obj);
			Erbij = true;
		}
	}
}
