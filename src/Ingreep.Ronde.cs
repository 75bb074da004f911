/*
 * Walks the operations of one content stream in order and copies the code to a new buffer. Only
 * text, image and form operations whose running number at the current nesting level has a
 * requested change are replaced. Non-empty text shows, images (inline and named, counted together)
 * and forms are numbered separately. A form that leads to a deeper change is edited recursively
 * and then drawn from a modified copy. New images and forms get fresh names in copied resource
 * dictionaries, and the counts reached on each level are reported back.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using System.Text;

namespace Pdf;

/// De code van een pagina in opdrachten delen, teksten en beelden uitzetten, opschuiven of vervangen, en weer samenvoegen.
public static partial class Ingreep
{  /// <summary>Eén tekst die moet worden aangepast: wegstrepen, of een eind opschuiven. 'Schuif' is in duizendsten van de tekstgrootte, zoals in 'TJ'; 'NaarVolgende' en 'VolgendeGrootte' bepalen hoe ver een volgende tekst in hetzelfde blok opschuift als deze wordt weggestreept.</summary>
   public sealed record Tekstwijziging(Plek Plek, bool Weg, double Schuif, double NaarVolgende, double VolgendeGrootte);

   /// <summary>Eén tekenopdracht van een pagina: waar hij in de code begint en eindigt, zijn naam en de argumenten ervoor. 'HeeftTekst' zegt of er een niet-lege tekst in de argumenten staat; 'Voorloop' telt de getallen in een samengesteld argument op zolang er nog geen tekst was.</summary>
   public sealed class Opdracht
   {  public string Naam = "";
      public int Begin, Eind;
      public List<(int S, int E, char K)> Argumenten = new();   // teksten / samengestelde delen / namen / getallen / overig, van vóór de naam
      public bool HeeftTekst;
      public double Voorloop;
   }

   /// <summary>Eén beeldopdracht die moet worden aangepast: zonder 'Nieuw' verdwijnt het plaatje, anders komt het nieuwe ervoor in de plaats, desnoods geschaald rond het midden van zijn plek. 'MaskerHouden' neemt het masker van het oude plaatje over.</summary>
   public sealed record Beeldwijziging(Plek Plek, NieuwBeeld Nieuw, bool MaskerHouden, double SchaalX = 1, double SchaalY = 1);

   /// <summary>
   /// Holds the changes for all levels, plus a name counter shared by the recursive passes of one
   /// edit, so generated names stay distinct.
   /// </summary>
   private sealed class Ronde
   {  PdfDocument doc;
      List<Tekstwijziging> alleTeksten;
      List<Beeldwijziging> alleBeelden;
      Dictionary<string, int> tellingen;
      int _nieuw;

      public Ronde(PdfDocument doc, List<Tekstwijziging> teksten, List<Beeldwijziging> beelden, Dictionary<string, int> tellingen)
      {  this.doc = doc; alleTeksten = teksten; alleBeelden = beelden; this.tellingen = tellingen; }

      public byte[] Pas(byte[] code, ref PdfDictionary? bronnen, int[] pad)
      {  string niveau = string.Join(",", pad);
         // Changes for this level, keyed by running number; two changes with the same number make
         // ToDictionary throw.
         var teksten = alleTeksten.Where(t => t.Plek.Niveau == niveau).ToDictionary(t => t.Plek.Nummer);
         var beelden = alleBeelden.Where(b => b.Plek.Niveau == niveau).ToDictionary(b => b.Plek.Nummer);
         // Numbers of the forms drawn at this level through which some change lies deeper. For
         // example, with pad [2] a form path [2,0,1] adds 0.
         var meer  = alleTeksten.Select(t => t.Plek).Concat(alleBeelden.Select(b => b.Plek))
                       .Where(p => p.Formulieren.Length > pad.Length && p.Formulieren.Take(pad.Length).SequenceEqual(pad))
                       .Select(p => p.Formulieren[pad.Length])
                       .ToHashSet();
         var ops = Knip(code);
         var uit = new MemoryStream(code.Length + 256);
         // tot is the offset up to which code has been copied; the tel counters number texts,
         // images and forms in drawing order.
         int tot = 0, telTeksten = 0, telBeelden = 0, telFormulieren = 0;
         var xobj = bronnen is null ? null : Echt(bronnen.Elements["/XObject"]) as PdfDictionary;
         PdfDictionary? eigen = null;

         string Naam(PdfDictionary d, ref PdfDictionary? br)
         {  if (eigen is null) { br = Kopie(doc, br); eigen = Kopie(doc, xobj); br.Elements["/XObject"] = eigen; }
            string naam; do naam = "/Rv" + ++_nieuw; while (eigen.Elements.ContainsKey(naam));
            doc.Internals.AddObject(d);
            eigen.Elements[naam] = d.Reference;
            return naam;
         }

         void W(string s) => uit.Write(Encoding.Latin1.GetBytes(s));
         // Copies the untouched code before the operation, writes its replacement, then skips the
         // operation and its arguments. This works only if operations are handled in increasing
         // order, each at most once.
         void Tot(Opdracht o, Action wat) { uit.Write(code, tot, o.Begin - tot); wat(); tot = o.Eind; }
         string Arg((int S, int E, char K) a) => Encoding.Latin1.GetString(code, a.S, a.E - a.S);

         void Vervang(Opdracht o, Beeldwijziging b, PdfDictionary? oud, ref PdfDictionary? br)
         {  if (b.Nieuw is null) { Tot(o, () => { }); return; }   // geen nieuw plaatje: het oude verdwijnt
            var nieuw = MaakBeeld(doc, b.Nieuw);
            // Only masks held as references are carried over; inline images pass no old
            // dictionary.
            if (b.MaskerHouden && oud is not null)
               foreach (var sleutel in new[] { "/SMask", "/Mask" })
                  if (oud.Elements[sleutel] is PdfReference r) nieuw.Elements[sleutel] = r;
            string nm = Naam(nieuw, ref br);
            Tot(o, () =>
            {  bool schaal = b.SchaalX != 1 || b.SchaalY != 1;
               if (schaal) W($"q {G(b.SchaalX)} 0 0 {G(b.SchaalY)} {G((1 - b.SchaalX) / 2)} {G((1 - b.SchaalY) / 2)} cm ");
               W(nm + " Do ");
               if (schaal) W("Q ");
            });
         }

         foreach (var opdr in ops)
           switch (opdr.Naam)
           {  case "Tj" or "TJ" or "'" or "\"":
               if (!opdr.HeeftTekst) break;
               int nr = telTeksten++;
               if (teksten.TryGetValue(nr, out var t))
               {  Tot(opdr, () =>
                  {  if (opdr.Naam == "\"" && opdr.Argumenten.Count >= 3)   // woord- en letterruimte van '"' blijven gelden
                        W(Arg(opdr.Argumenten[0]) + " Tw " + Arg(opdr.Argumenten[1]) + " Tc ");
                     // Both quote operators move to the next line before showing, and the
                     // replacement must still do so.
                     if (opdr.Naam is "'" or "\"") W("T* ");
                     if (t.Weg)
                     {  var volg = Volgende(ops, ops.IndexOf(opdr));
                        // A removed text leaves one TJ number that moves the position to where the
                        // next show in the block expects it. NaarVolgende 500, a next Voorloop of
                        // -100, VolgendeGrootte 1 and an own Voorloop of 0 give '[-400] TJ'. With
                        // no following show, nothing is written.
                        if (volg is not null) W("[" + G(-(t.NaarVolgende + volg.Voorloop * t.VolgendeGrootte - opdr.Voorloop)) + "] TJ");
                     }
                     else
                     {  W("[" + G(-t.Schuif) + "] TJ ");
                        var a = opdr.Argumenten[^1];
                        uit.Write(code, a.S, a.E - a.S);
                        W(opdr.Naam == "TJ" ? " TJ" : " Tj");
                        W(" [" + G(t.Schuif) + "] TJ");
                     }
                     W(" ");
                  });
               }
               break;
              case "BI":
               int nrb = telBeelden++;
               if (beelden.TryGetValue(nrb, out var bb)) Vervang(opdr, bb, null, ref bronnen);
               break;
              case "Do" when opdr.Argumenten.Count > 0:
               // Names missing from the original XObject dictionary, and names of other subtypes,
               // are not counted at all.
               var naam = Ontsnap(Arg(opdr.Argumenten[^1]));
               if (Echt(xobj?.Elements[naam]) is PdfDictionary d)
               {  switch (d.Elements.GetName("/Subtype"))
                  {  case "/Image":
                        int nri = telBeelden++;   // inline en losse plaatjes tellen samen
                        if (beelden.TryGetValue(nri, out var b)) Vervang(opdr, b, d, ref bronnen);
                        break;
                     case "/Form":
                        int nrf = telFormulieren++;
                        if (meer.Contains(nrf))
                        {  var bron  = Echt(d.Elements["/Resources"]) as PdfDictionary ?? bronnen;
                           byte[] herzien = Pas(Code(d), ref bron, [..pad, nrf]);
                           var kopie = Kopie(doc, d);
                           foreach (var waar in new[] { "/Filter", "/DecodeParms", "/Length" }) kopie.Elements.Remove(waar);   // de nieuwe code is onverpakt
                           kopie.CreateStream(herzien);
                           // Resources without a reference are stored directly in the copy.
                           if (bron is not null) kopie.Elements["/Resources"] = (PdfItem?)bron.Reference ?? bron;
                           // The copy gets a new name, so the original form, which may also be
                           // drawn elsewhere, stays unchanged.
                           string nm = Naam(kopie, ref bronnen);
                           Tot(opdr, () => W(nm + " Do "));
                        }
                        break;
                  }
               }
               break;
           }
         uit.Write(code, tot, code.Length - tot);   // de rest van de code blijft zoals hij was
         // Only text and image counts are reported; form counts are not.
         tellingen["t" + niveau] = telTeksten;
         tellingen["b" + niveau] = telBeelden;
         return uit.ToArray();
      }

      /// <summary>
      /// Returns the next show with non-empty text that comes before any positioning, line, quote
      /// or BT/ET operator, and null otherwise.
      /// </summary>
      static Opdracht? Volgende(List<Opdracht> ops, int k)
      {  for (k++; k < ops.Count; k++)
         {  switch (ops[k].Naam)
            {  case "Td" or "TD" or "Tm" or "T*" or "BT" or "ET" or "\"" or "'": return null;
               case "Tj" or "TJ" when ops[k].HeeftTekst: return ops[k];
         }  }
         return null;
      }
   }
}
