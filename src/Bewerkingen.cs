/*
 * Whole-document operations built on PDFsharp and System.Drawing. Beveilig encrypts with a user
 * password and print and copy rights. Comprimeer walks every object, passes each image dictionary
 * to Herschrijf, and keeps the result only if the file got smaller. Herschrijf reads /Filter,
 * /ColorSpace and /BitsPerComponent (with Kanalen, Inflate and UitPixels), scales the image down
 * and stores it again as JPEG through Jpeg. The remaining methods build A4 pages from pictures,
 * export pages as PNG or JPEG files, and turn page-range text or a chunk size into lists of
 * zero-based page indexes.
 */
namespace Pdf;

using PDFIO = global::PdfSharp.Pdf.IO;
using PS = global::PdfSharp.Pdf;

using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

/// <summary>
/// Het werk wat op een hele PDF tegelijk slaat.
/// </summary>
public static class Bewerkingen
{
    /// <summary>
    /// A4 in punten, puur staand.
    /// </summary>
    public const double A4Breed = 595.28, A4Hoog = 841.89;

    /// <summary>
    /// Schrijft eerst naast het bestand en verplaatst het pas, zodat een mislukt opslaan nooit het origineel wegslaat.
    /// </summary>
    public static void Schrijf(string pad, byte[] bytes)
    {
        // If a file with this temporary name already exists, WriteAllBytes overwrites it.
        string tijdelijk = pad + ".nieuw";
        File.WriteAllBytes(tijdelijk, bytes);
        // The move overwrites the target in one step, so pad only changes once the full new
        // content is on disk.
        File.Move(tijdelijk, pad, true);
    }

    /// <summary>
    /// Versleutelt de PDF met AES-256.
    /// </summary>
    public static byte[] Beveilig(byte[] pdf, string wachtwoord, string eigenaar, bool afdrukken, bool kopieren)
    {
        using MemoryStream uit = new();
        using PS.PdfDocument doc = PDFIO.PdfReader.Open(new MemoryStream(pdf), PDFIO.PdfDocumentOpenMode.Modify);
        doc.SecuritySettings.UserPassword = wachtwoord;
        // An empty owner password becomes a random 32-hex-digit GUID, so no one knows the owner
        // password for the saved file.
        doc.SecuritySettings.OwnerPassword = string.IsNullOrEmpty(eigenaar) ? Guid.NewGuid().ToString("N") : eigenaar;
        doc.SecurityHandler.SetEncryptionToV5(true);

        // Both print flags follow the same choice, so printing is allowed at full quality or not
        // at all.
        doc.SecuritySettings.PermitPrint = doc.SecuritySettings.PermitFullQualityPrint = afdrukken;
        doc.SecuritySettings.PermitExtractContent = kopieren;
        doc.SecuritySettings.PermitModifyDocument = false;
        doc.SecuritySettings.PermitAnnotations = false;
        // Filling in forms stays allowed, while changing, annotating and reassembling are always
        // refused, whatever the caller passes.
        doc.SecuritySettings.PermitFormsFill = true;
        doc.SecuritySettings.PermitAssembleDocument = false;
        doc.Save(uit);
        return uit.ToArray();
    }

    public enum Niveau { Licht, Gemiddeld, Sterk }

    /// <summary>
    /// Dezelfde PDF met kleinere afbeeldingen.
    ///
    /// Het verkleint afbeeldingen en slaat ze opnieuw op.
    /// </summary>
    public static byte[] Comprimeer(byte[] pdf, Niveau niveau, out int beelden)
    {
        (int Maat, long Kwaliteit) = Instelling(niveau);
        // De langste zijde: de resolutie maal de hoogte van een A4 in inch.
        int maxZijde = (int)(Maat * 11.7);
        // beelden counts only images that Herschrijf actually replaced.
        beelden = 0;

        using PS.PdfDocument invoer = PDFIO.PdfReader.Open(new MemoryStream(pdf), PDFIO.PdfDocumentOpenMode.Modify);
        foreach (PS.PdfObject obj in invoer.Internals.GetAllObjects())
        {
            // Only dictionaries with a stream and /Subtype /Image are candidates; other objects
            // pass through unchanged.
            if (obj is not PS.PdfDictionary d || d.Stream == null || d.Elements.GetName("/Subtype") != "/Image") continue;
            // An exception while decoding or encoding one image skips that image and leaves the
            // rest of the run intact.
            try { if (Herschrijf(d, maxZijde, Kwaliteit)) beelden++; }
            catch { /* een afbeelding waarmee het niet lukt blijft zoals hij is */ }
        }
        // These options make the save compress content streams at the strongest Flate level, which
        // can shrink the file even when no image was replaced.
        invoer.Options.CompressContentStreams = true;
        invoer.Options.NoCompression = false;
        invoer.Options.FlateEncodeMode = PS.PdfFlateEncodeMode.BestCompression;

        using MemoryStream uit = new();
        invoer.Save(uit);
        byte[] resultaat = uit.ToArray();
        // Een bestand groter maken hebt u niet gevraagd.
        return resultaat.Length < pdf.Length ? resultaat : pdf;
    }

    /// <summary>
    /// Het getal en de kwaliteit.
    /// </summary>
    public static (int Maat, long Kwaliteit) Instelling(Niveau n) => n switch
    {
        Niveau.Licht    => (200, 85),
        Niveau.Gemiddeld => (150, 72),
        _                => (100, 55),
    };

    /// <summary>
    /// Een afbeelding kleiner en opnieuw als jpeg, of false als dat niet hoeft of niet kan.
    /// Alleen als het minstens tien procent kleiner wordt.
    /// </summary>
    private static bool Herschrijf(PS.PdfDictionary d, int maxZijde, long kwaliteit)
    {
        // Maskers en afbeeldingen met een eigen /Decode blijven zoals ze zijn.
        if (d.Elements.GetBoolean("/ImageMask") || d.Elements.ContainsKey("/Decode")) return false;
        // Only 8-bit samples are read, because UitPixels copies exactly one byte per channel.
        if (d.Elements.GetInteger("/BitsPerComponent") != 8) return false;
        // A single name or a one-element array gives the filter name. A missing /Filter gives "",
        // meaning raw pixels. Anything else, such as a chain of filters, gives null and is refused
        // below.
        string? filter = d.Elements.GetValue("/Filter") switch
        {
            PdfSharp.Pdf.PdfName n     => n.Value,
            PdfSharp.Pdf.PdfArray a when a.Elements.Count == 1 => (a.Elements[0] as PS.PdfName)?.Value,
            null                       => "",
            _                          => null,
        };
        if (filter is not "/DCTDecode" and not "/FlateDecode" and not "") return false;
        // Flate data with /DecodeParms (for example predictors) cannot be read as plain rows by
        // UitPixels, so it is left alone.
        if (filter == "/FlateDecode" && d.Elements.ContainsKey("/DecodeParms")) return false;

        int kanalen = Kanalen(d.Elements.GetValue("/ColorSpace"));
        if (kanalen == 0) return false;
        int w = d.Elements.GetInteger("/Width"), h = d.Elements.GetInteger("/Height");
        // Images smaller than 16 pixels on either side are not worth re-encoding.
        if (w < 16 || h < 16) return false;
        byte[] raw = d.Stream!.Value;

        System.Drawing.Bitmap hele;
        if (filter == "/DCTDecode")
        {
            // JPEG data is decoded as a whole by GDI+, so its colour space is checked on the
            // decoded bitmap, not on the PDF entry.
            hele = new System.Drawing.Bitmap(new MemoryStream(raw));
            // Een CMYK-jpeg blijft zoals hij is.
            if ((hele.Flags & (int)System.Drawing.Imaging.ImageFlags.ColorSpaceCmyk) != 0) { hele.Dispose(); return false; }
        }
        else
        {
            byte[] pixels = filter == "" ? raw : Inflate(raw);
            // Guards UitPixels against reading past the end: a 100×50 RGB image needs at least
            // 15,000 bytes.
            if (pixels.Length < w * h * kanalen) return false;
            hele = UitPixels(pixels, w, h, kanalen);
        }

        using (hele)
        {
            // f never exceeds 1, so images are only scaled down. Example with maxZijde 1755 and a
            // 4000×3000 image: f = 0.43875, giving 1755×1316.
            double f = Math.Min(1.0, maxZijde / (double)Math.Max(w, h));
            int nw = Math.Max(1, (int)Math.Round(w * f)), nh = Math.Max(1, (int)Math.Round(h * f));
            using System.Drawing.Bitmap klein = new(nw, nh, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(klein))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                using System.Drawing.Imaging.ImageAttributes rand = new();
                // Zonder dit trekt hij aan de rand wat van de overkant mee.
                rand.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                g.DrawImage(hele, new System.Drawing.Rectangle(0, 0, nw, nh), 0, 0, w, h, System.Drawing.GraphicsUnit.Pixel, rand);
            }

            byte[] nieuw = Jpeg(klein, kwaliteit);
            // The new JPEG must be at most 90% of the old stream: for a 100,000-byte stream it may
            // be at most 90,000 bytes.
            if (nieuw.Length > raw.Length * 0.9) return false;
            d.Stream.Value = nieuw;
            // The dictionary must describe the new stream. It becomes a single DCT filter, the new
            // size, and 8-bit RGB, because the bitmap drawn into is 24-bit RGB even for grey
            // sources.
            d.Elements.SetName("/Filter", "/DCTDecode");
            d.Elements.Remove("/DecodeParms");
            d.Elements.SetInteger("/Width", nw);
            d.Elements.SetInteger("/Height", nh);
            d.Elements.SetName("/ColorSpace", "/DeviceRGB");
            d.Elements.SetInteger("/BitsPerComponent", 8);
            return true;
        }
    }

    /// <summary>
    /// Kanalen per pixel. 0 betekent dat we dit niet kunnen lezen en dan doen we de afbeelding niet aan.
    /// </summary>
    private static int Kanalen(PdfSharp.Pdf.PdfItem? cs)
    {
        // A colour space can be an indirect object, so the reference is resolved first.
        if (cs is PdfReference r) cs = r.Value;
        switch (cs)
        {
            case PdfName n: return n.Value switch { "/DeviceRGB" => 3, "/DeviceGray" => 1, _ => 0 };
            case PdfArray a when a.Elements.Count == 2 && a.Elements[0] is PdfName m && m.Value == "/ICCBased":
                {
                    // The ICC profile stream may be referenced or inline. Its /N gives the channel
                    // count, and only 1 or 3 are accepted.
                    PdfDictionary? p = (a.Elements[1] as PdfReference)?.Value as PdfDictionary ?? a.Elements[1] as PdfDictionary;
                    int n = p?.Elements.GetInteger("/N") ?? 0;
                    return n is 1 or 3 ? n : 0;
                }
        }
        return 0;
    }

    private static byte[] Inflate(byte[] data)
    {
        using System.IO.Compression.ZLibStream z = new(new MemoryStream(data), System.IO.Compression.CompressionMode.Decompress);
        MemoryStream uit = new(); z.CopyTo(uit); return uit.ToArray();
    }

    /// <summary>
    /// De pixels die uit een stroom komen als een plaatje. PDF geeft RGB of grijs, de bitmap wil BGR.
    /// </summary>
    private static unsafe System.Drawing.Bitmap UitPixels(byte[] px, int w, int h, int kanalen)
    {
        System.Drawing.Bitmap b = new(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        System.Drawing.Imaging.BitmapData data = b.LockBits(new(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        for (int y = 0; y < h; y++)
        {
            // Destination rows are Stride bytes apart, because bitmap rows can be padded. Source
            // rows are packed tightly at w * kanalen bytes.
            byte* rij = (byte*)data.Scan0 + y * data.Stride;
            int bronRij = y * w * kanalen;
            for (int x = 0; x < w; x++)
            {
                // RGB order is swapped to the bitmap's BGR. For grey, the one byte is copied into
                // all three channels.
                if (kanalen == 3) { rij[x * 3] = px[bronRij + x * 3 + 2]; rij[x * 3 + 1] = px[bronRij + x * 3 + 1]; rij[x * 3 + 2] = px[bronRij + x * 3]; }
                else { rij[x * 3] = rij[x * 3 + 1] = rij[x * 3 + 2] = px[bronRij + x]; }
            }
        }
        b.UnlockBits(data);
        return b;
    }

    /// <summary>
    /// Een plaatje naar jpeg met de gegeven kwaliteit.
    /// </summary>
    public static byte[] Jpeg(System.Drawing.Bitmap b, long kwaliteit = 90)
    {
        // Looks up the installed JPEG encoder so that a quality parameter can be passed.
        System.Drawing.Imaging.ImageCodecInfo codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        using System.Drawing.Imaging.EncoderParameters p = new(1);
        p.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, kwaliteit);
        MemoryStream uit = new();
        b.Save(uit, codec, p);
        return uit.ToArray();
    }

    /// <summary>
    /// De plaatjesformaten die als afbeelding gelezen worden.
    /// </summary>
    public static readonly string[] Beeldformaten = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };

    /// <summary>
    /// The extension is lowercased first, so ".JPG" matches ".jpg".
    /// </summary>
    public static bool IsBeeld(string pad) => Beeldformaten.Contains(Path.GetExtension(pad).ToLowerInvariant());

    /// <summary>
    /// Elk plaatje eigen pagina, A4 staand of liggend zoals het plaatje.
    /// </summary>
    public static PdfDoc AfbeeldingenNaarPdf(IEnumerable<string> paden)
    {
        PdfDoc doc = PdfDoc.Nieuw();
        int i = 0;
        // A picture that cannot be read stops the loop; the half-built document is freed first.
        try
        {
            foreach (string pad in paden)
            {
                byte[] raw = File.ReadAllBytes(pad);
                using System.Drawing.Bitmap b = new(new MemoryStream(raw));

                // Een foto van de telefoon hangt er vaak nog voorover op. De draai naar de pixels brengen.
                bool jpeg = b.RawFormat.Guid == System.Drawing.Imaging.ImageFormat.Jpeg.Guid;
                // Rotation happens before the width and height are read, so page orientation follows
                // the upright picture.
                bool gedraaid = RechtOp(b);
                bool cmyk = (b.Flags & (int)System.Drawing.Imaging.ImageFlags.ColorSpaceCmyk) != 0;

                double w = b.Width, h = b.Height;
                // A square picture counts as portrait.
                bool liggend = w > h;
                double paginaBreed = liggend ? A4Hoog : A4Breed, paginaHoog = liggend ? A4Breed : A4Hoog;
                // Passend binnen de pagina, niet uitgerokken.
                double f = Math.Min(paginaBreed / w, paginaHoog / h);
                // Example with 4000×3000: a landscape page of 841.89×595.28 gives f = min(0.2105,
                // 0.1984) = 0.1984, so the image is 793.7×595.28 and sits about 24.1 points from the
                // left.
                double iw = w * f, ih = h * f;
                double links = (paginaBreed - iw) / 2, onder = (paginaHoog - ih) / 2;

                doc.NieuwePagina(i, paginaBreed, paginaHoog);
                // The file's own bytes are embedded only for a JPEG that needed no rotation and is not
                // CMYK. Otherwise the decoded, possibly rotated bitmap is passed instead.
                bool eigen = jpeg && !gedraaid && !cmyk;
                doc.Afbeelding(i, eigen ? raw : null, eigen ? null : b, iw, 0, 0, ih, links, onder);
                doc.Vastleggen(i++);
            }
        }
        catch { doc.Dispose(); throw; }
        return doc;
    }

    /// <summary>
    /// Zet een foto van een telefoon rechtop. False als er niets gedraaid hoefde te worden.
    /// </summary>
    private static bool RechtOp(System.Drawing.Image b)
    {
        // 0x0112 is the EXIF Orientation tag. Without it, the picture is left as is.
        if (!b.PropertyIdList.Contains(0x0112)) return false;
        int draai = b.GetPropertyItem(0x0112)?.Value is { Length: > 0 } v ? v[0] : 1;
        // EXIF values 2 to 8 map to flips and quarter turns. Value 1 and unknown values mean no
        // change.
        System.Drawing.RotateFlipType soort = draai switch
        {
            2 => System.Drawing.RotateFlipType.RotateNoneFlipX, 3 => System.Drawing.RotateFlipType.Rotate180FlipNone,
            4 => System.Drawing.RotateFlipType.Rotate180FlipX,  5 => System.Drawing.RotateFlipType.Rotate90FlipX,
            6 => System.Drawing.RotateFlipType.Rotate90FlipNone, 7 => System.Drawing.RotateFlipType.Rotate270FlipX,
            8 => System.Drawing.RotateFlipType.Rotate270FlipNone, _ => System.Drawing.RotateFlipType.RotateNoneFlipNone,
        };
        if (soort == System.Drawing.RotateFlipType.RotateNoneFlipNone) return false;
        b.RotateFlip(soort);
        return true;
    }

    /// <summary>
    /// Elke pagina in de lijst naar een plaatje: naar jpg als <paramref name="jpeg"/>, anders naar png.
    /// </summary>
    public static List<string> NaarAfbeeldingen(byte[] pdf, IReadOnlyList<int> paginas, int dpi, bool jpeg, string map, string basis, IProgress<int>? voortgang = null)
    {
        List<string> bestanden = new();
        using PdfDoc doc = PdfDoc.Open(pdf);
        // The digit count of the total page count sets the zero padding: 120 pages give three
        // digits, so page index 6 becomes "basis-007".
        int cijfers = doc.Aantal.ToString().Length;
        for (int i = 0; i < paginas.Count; i++)
        {
            int p = paginas[i];
            System.Drawing.SizeF grootte = doc.Maat(p);
            // Page sizes are in points (72 per inch). An A4 page at 150 dpi gives 1240×1754
            // pixels.
            int w = (int)Math.Round(grootte.Width * dpi / 72.0), h = (int)Math.Round(grootte.Height * dpi / 72.0);
            using System.Drawing.Bitmap b = doc.Teken(p, w, h, false, true);

            // De gekozen resolutie ook in het bestand.
            b.SetResolution(dpi, dpi);
            // naam-001.ext, aangevuld met nullen tot het aantal cijfers van het aantal pagina's.
            string pad = Path.Combine(map, $"{basis}-{(p + 1).ToString().PadLeft(cijfers, '0')}{(jpeg ? ".jpg" : ".png")}");
            if (jpeg) File.WriteAllBytes(pad, Jpeg(b, 90));
            else b.Save(pad, System.Drawing.Imaging.ImageFormat.Png);
            bestanden.Add(pad);
            // Integer percentage of pages done: after 3 of 7 pages this reports 42.
            voortgang?.Report((i + 1) * 100 / paginas.Count);
        }
        return bestanden;
    }

    /// <summary>
    /// Een paginaopgave in 1-basis, zo schrijven de mensen het. Een lege kant van een streepje is het begin of het einde: "8-" tot het einde.
    /// </summary>
    public static List<List<int>> Bereiken(string tekst, int aantal)
    {
        // An empty side returns the given default. A number outside 1..aantal, or text that is not
        // a number, throws FormatException.
        int Getal(string s, int leeg) => s == ""
            ? leeg
            : int.TryParse(s, out int n) && n >= 1 && n <= aantal
                ? n
                : throw new FormatException($"\"{s}\" is geen paginanummer tussen 1 en {aantal}.");

        List<List<int>> lijst = new();
        // Komma en puntkomma scheiden allebei.
        foreach (string deel in tekst.Split(',', ';').Select(d => d.Trim()).Where(d => d != ""))
        {
            string[] uit = deel.Split('-').Select(d => d.Trim()).ToArray();
            int van, tot;
            if (uit.Length == 1) van = tot = Getal(uit[0], -1);
            else if (uit.Length == 2) { van = Getal(uit[0], 1); tot = Getal(uit[1], aantal); }
            else throw new FormatException($"\"{deel}\" begrijp ik niet. Schrijf bijvoorbeeld 1-3, 5, 8-.");
            if (van < 1) throw new FormatException($"\"{deel}\" begrijp ik niet.");

            // Output indexes are zero-based. With aantal 10, "8-" gives 7, 8, 9. A reversed range
            // "5-3" gives 4, 3, 2, in descending order.
            IEnumerable<int> reeks = van <= tot ? Enumerable.Range(van - 1, tot - van + 1) : Enumerable.Range(tot - 1, van - tot + 1).Reverse();
            lijst.Add(reeks.ToList());
        }
        // Text holding only separators or spaces leaves the list empty and throws.
        if (lijst.Count == 0) throw new FormatException("Vul in welke pagina's, bijvoorbeeld 1-3, 4-6.");
        return lijst;
    }

    /// <summary>
    /// Steeds <paramref name="per"/> pagina's per document.
    /// </summary>
    public static List<List<int>> Per(int per, int aantal)
        => Enumerable.Range(0, aantal).Chunk(Math.Max(1, per)).Select(c => c.ToList()).ToList();
}
