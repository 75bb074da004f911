/*
 * Reads a page's content into one byte array, lets the editing pass rewrite it, and installs the
 * result as a single new content stream. Alternatively, it replaces the page's content, resources
 * and boxes with one image. An edit goes ahead only when, for every level it touches, the pass's
 * own text and image counts match the expected ones. Otherwise it throws before the page is
 * changed or anything is saved. Shared dictionaries are copied before any change, and each edit
 * ends by saving the document to a new byte array.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Pdf;

/// Een pagina weer terugschrijven, met de aangepaste opdrachten erin, of helemaal door een plaatje vervangen.
public static partial class Ingreep
{  private static PdfItem Echt(PdfItem p) => p is PdfReference r ? r.Value : p;

   /// <summary>De ruwe code van een pagina: in hapjes, of alles aan elkaar.</summary>
   private static byte[] Code(PdfItem contents)
   {  switch (Echt(contents))
      {  case PdfArray a:
         {  using var m = new MemoryStream();
            // A line feed after each part keeps the last token of one stream from running into the
            // first token of the next.
            foreach (var deel in a.Elements) { m.Write(Code(deel)); m.WriteByte(10); }
            return m.ToArray();
         }
         case PdfDictionary { Stream: { } s } d:
            // A filtered stream is decoded in place; if decoding fails and the filter is still
            // present, the page cannot be edited.
            if (d.Elements.ContainsKey("/Filter") && !s.TryUnfilter() && d.Elements.ContainsKey("/Filter"))
               throw new NotSupportedException("De code van deze pagina is op een onbekende manier verpakt.");
            return s.Value;
      }
      // Contents that is missing or not a stream gives empty code.
      return [];
   }

   /// <summary>Een eigen kopie van een woordenboek: in PDF worden ze gedeeld, en een aanpassing zou anders ook elders doorwerken.</summary>
   static PdfDictionary Kopie(PdfDocument doc, PdfDictionary? d)
   {  var nieuw = new PdfDictionary(doc);
      if (d is null) return nieuw;
      // References are kept, so the copy points at the same objects. Direct values are cloned,
      // falling back to the value itself when Clone returns null.
      foreach (var (k, v) in d.Elements) if (v is not null) nieuw.Elements[k] = v is PdfReference ? v : v.Clone() ?? v;
      return nieuw;
   }

   /// <summary>
   /// Rounds to four decimals and drops trailing zeros, always with a dot: 0.123456 gives '0.1235'
   /// and 2.0 gives '2'.
   /// </summary>
   static string G(double d) => Math.Round(d, 4).ToString("0.####", CultureInfo.InvariantCulture);

   /// <summary>
   /// Decodes '#' escapes in a name before it is looked up, so '/A#20B' gives '/A B'. A '#' that is
   /// not followed by two hex digits stays as it is.
   /// </summary>
   static string Ontsnap(string naam)
   {  if (!naam.Contains('#')) return naam;
      var uit = new StringBuilder();
      for (int i = 0; i < naam.Length; i++)
        if (naam[i] == '#' && i + 2 < naam.Length && byte.TryParse(naam.AsSpan(i + 1, 2), NumberStyles.HexNumber, null, out byte b))
           { uit.Append((char)b); i += 2; }
        else
           uit.Append(naam[i]);
      return uit.ToString();
   }

   /// <summary>Een nieuw plaatje als beeldvoorwerp: JPEG, of zwart-wit met één bit per punt en Flate-codering.</summary>
   static PdfDictionary MaakBeeld(PdfDocument doc, NieuwBeeld n)
   {  var d = new PdfDictionary(doc);
      d.Elements.SetName("/Type", "/XObject");
      d.Elements.SetName("/Subtype", "/Image");
      d.Elements.SetInteger("/Width", n.Breed);
      d.Elements.SetInteger("/Height", n.Hoog);
      d.Elements.SetInteger("/BitsPerComponent", n.ZwartWit ? 1 : 8);
      d.Elements.SetName("/ColorSpace", n.ZwartWit ? "/DeviceGray" : "/DeviceRGB");
      d.Elements.SetName("/Filter", n.ZwartWit ? "/FlateDecode" : "/DCTDecode");
      d.CreateStream(n.ZwartWit ? Zlib(n.Bytes) : n.Bytes);
      return d;
   }

   static byte[] Zlib(byte[] b)
   {  var uit = new MemoryStream();
      // Disposing the zlib stream before ToArray flushes its last block and checksum; leaveOpen
      // keeps the memory stream readable.
      using (var zlib = new ZLibStream(uit, CompressionLevel.Optimal, true)) zlib.Write(b);
      return uit.ToArray();
   }

   /// <summary>Het document terugschrijven, met verpakte code.</summary>
   static byte[] Bewaar(PdfDocument doc)
   {  doc.Options.CompressContentStreams = true;
      doc.Options.NoCompression = false;
      var uit = new MemoryStream();
      doc.Save(uit, false);
      return uit.ToArray();
   }
   static PdfDocument Lees(byte[] pdf)
   {  try { return PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify); }
      catch (Exception e) { throw new NotSupportedException("De opbouw van dit document is te bijzonder om de inhoud aan te passen. Er is niets gewijzigd.", e); }
   }

   private static void ZetCode(PdfDocument doc, PdfPage p, byte[] code)
   {  var s = new PdfDictionary(doc); s.CreateStream(code);
      // Registering the stream as an indirect object gives it the reference that /Contents needs.
      doc.Internals.AddObject(s);
      ((PdfDictionary)p).Elements["/Contents"] = s.Reference;   // altijd één stroom, die de oude vervangt
   }

   /// <summary>Veranderen wat op een pagina staat: teksten uit of opschuiven, beelden vervangen. 'verwacht' is hoeveel tekstopdrachten en plaatjes PDFium per niveau telt; wijkt de eigen telling daarvan af, dan wordt er niets gewijzigd.</summary>
   public static byte[] Wijzig(byte[] pdf, int pagina, List<Tekstwijziging> teksten, List<Beeldwijziging> beelden, Dictionary<string, int> verwacht)
   {  using var doc = Lees(pdf);
      var p    = doc.Pages[pagina];
      var bron = Echt(p.Elements["/Resources"]) as PdfDictionary;
      // Keeps the original resources, so a copy made during the pass can be detected afterwards.
      var eind = bron;
      var tellingen = new Dictionary<string, int>();
      // The pass starts at the top level with an empty form path. It may replace bron with a copy
      // that holds new image and form names, and it fills tellingen with the counts for each
      // level.
      byte[] uit = new Ronde(doc, teksten, beelden, tellingen).Pas(Code(p.Elements["/Contents"]), ref bron, []);
      // Every touched level is checked for texts ('t') and images ('b'). The defaults -1 and -2
      // differ, so a level missing from either dictionary always fails the check; a form the pass
      // never reached is one example.
      foreach (var par in teksten.Select(t => "t" + t.Plek.Niveau).Concat(beelden.Select(b => "b" + b.Plek.Niveau)).Distinct())
         if (tellingen.GetValueOrDefault(par, -1) != verwacht.GetValueOrDefault(par, -2))
            throw new NotSupportedException("Dit kan op deze pagina niet worden aangepast zonder dat er iets anders verandert. Er is niets gewijzigd.", new Exception($"telling {par}: code {tellingen.GetValueOrDefault(par, -1)}, PDFium {verwacht.GetValueOrDefault(par, -2)}"));
      ZetCode(doc, p, uit);
      // Set only when the pass copied the resources; otherwise the page keeps its own.
      if (!ReferenceEquals(bron, eind) && bron is not null) p.Elements["/Resources"] = bron;
      return Bewaar(doc);
   }

   /// <summary>Vervangt de hele pagina door één plaatje, geplaatst met matrix 'm', in het vak 'vak'.</summary>
   public static byte[] VervangPagina(byte[] pdf, int pagina, NieuwBeeld beeld, double[] m, RectangleF vak)
   {  var doc = Lees(pdf);
      // Builds a fresh array on each call, so MediaBox and CropBox get separate objects, filled
      // with the rectangle's Left, Top, Right and Bottom.
      PdfArray Vak() => new(doc, new PdfItem[] { new PdfReal(vak.Left), new PdfReal(vak.Top), new PdfReal(vak.Right), new PdfReal(vak.Bottom) });
      try
      {  var p  = doc.Pages[pagina];
         var im = MaakBeeld(doc, beeld);
         doc.Internals.AddObject(im);
         var xo = new PdfDictionary(doc) { Elements = { ["/Scan"] = im.Reference } };
         var r  = new PdfDictionary(doc) { Elements = { ["/XObject"] = xo } };
         // All old resources of the page are dropped; the image, named /Scan, is the only one
         // left.
         p.Elements["/Resources"] = r;
         // The image fills the unit square, so m sets its place and size; q and Q keep that matrix
         // local.
         ZetCode(doc, p, Encoding.Latin1.GetBytes("q " + string.Join(" ", m.Select(G)) + " cm /Scan Do Q\n"));
         p.Elements["/MediaBox"] = Vak();
         p.Elements["/CropBox"]  = Vak();
         foreach (var waar in new[] { "/TrimBox", "/BleedBox", "/ArtBox", "/Thumb" }) p.Elements.Remove(waar);   // het oude vak klopt niet meer
         return Bewaar(doc);
      }
      finally { doc?.Dispose(); }
   }
}
