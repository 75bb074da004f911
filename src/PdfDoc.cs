/*
 * Wraps one PDFium document so that it can be drawn, edited and saved, with pages addressed by
 * zero-based index. Page handles are loaded on demand and cached by index. Every call that shifts
 * indexes first closes the whole cache, so a stale handle is never reused. When the document has a
 * form, a form environment is created. Its static callbacks find the owning instance again through
 * a static map keyed by the form handle. Image, JPEG and save callbacks are static too, so they
 * share static buffers that are guarded by one lock. Screen coordinates in points, origin
 * top-left, are turned into PDF space through an affine map built per page.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace Pdf;

/// <summary>
/// Een geopend PDF-document (PDFium). Maakt tekenen, wijzigen en opslaan mogelijk.
/// </summary>
public sealed class PdfDoc : IDisposable
{
    private IntPtr _data;                  // ongemanaged geheugen met het gelezen bestand
    private IntPtr _form;                  // PDFium-formuliermanager (of Zero)
    /// <summary>
    /// Unmanaged callback table that PDFium keeps a pointer to while the form environment exists.
    /// The callbacks compare the pointer they receive with this field to find their document.
    /// </summary>
    private unsafe Native.FormFillInfo* _info;

    /// <summary>
    /// Becomes Zero after Dispose, which is also how Dispose detects a second call.
    /// </summary>
    public IntPtr Handle { get; private set; }

    /// <summary>Een formulierveld heeft een pagina veranderd (index van de pagina).</summary>
    public event Action<int>? PaginaVeranderd;

    /// <summary>De cursor die PDFium het laatst heeft gevraagd.</summary>
    public int GevraagdeCursor { get; private set; }

    /// <summary>
    /// Instances come only from Nieuw or Open, so Handle is always set by one of them.
    /// </summary>
    private PdfDoc() { }

    public static PdfDoc Nieuw()
    {
        return new PdfDoc { Handle = Native.FPDF_CreateNewDocument() };
    }

    public static PdfDoc Open(byte[] bytes, string? wachtwoord = null, bool formulieren = true)
    {
        // PDFium reads from this buffer for as long as the document is open, so the bytes are
        // copied to memory the GC cannot move. The buffer is freed in Dispose, or straight away if
        // loading fails.
        var doc = new PdfDoc { _data = Marshal.AllocHGlobal(bytes.Length) };
        Marshal.Copy(bytes, 0, doc._data, bytes.Length);

        // PDFium expects a NUL-terminated byte string, so a 0 is appended to the UTF-8 bytes.
        byte[]? pw = wachtwoord is null ? null
            : [.. Encoding.UTF8.GetBytes(wachtwoord), 0];

        doc.Handle = Native.FPDF_LoadMemDocument64(doc._data, (nuint)bytes.Length, pw);
        if (doc.Handle == IntPtr.Zero)
        {
            // The error is read before anything else, and the buffer is freed because no document
            // will own it.
            uint code = Native.FPDF_GetLastError();
            Marshal.FreeHGlobal(doc._data);
            doc._data = IntPtr.Zero;
            // When a password was supplied, the exception reports it as wrong. Without one, it
            // reports that a password is needed.
            if (code == Native.FPDF_ERR_PASSWORD)
                throw new WachtwoordNodigException(wachtwoord is not null);
            // PDFium zegt wat er fout ging
            string oorzaak = code switch
            {
                Native.FPDF_ERR_FILE => "Het bestand is niet gevonden of kan niet worden gelezen.",
                Native.FPDF_ERR_FORMAT => "Dit is geen PDF-bestand, of het is beschadigd.",
                Native.FPDF_ERR_SECURITY => "Deze beveiliging van PDF wordt niet ondersteund.",
                _ => "Dit PDF-bestand kan niet worden geopend.",
            };
            throw new InvalidDataException(oorzaak);
        }
        // Must run after Handle is set. It does nothing when the document has no form.
        doc.StartFormulieren(formulieren);
        return doc;
    }

    /// <summary>Is het bestand versleuteld?</summary>
    public bool Versleuteld => Native.FPDF_GetSecurityHandlerRevision(Handle) >= 0;

    /// <summary>
    /// Reads the count from the document, so it follows every delete, import and insert.
    /// </summary>
    public int Aantal => Native.FPDF_GetPageCount(Handle);

    /// <summary>Zit er echt iets in te vullen?</summary>
    public bool HeeftFormulier => _form != IntPtr.Zero && Native.FPDF_GetFormType(Handle) != Native.FORMTYPE_NONE;

    /// <summary>
    /// Size in points, read by index without loading the page.
    /// </summary>
    public SizeF Maat(int index)
    {
        Native.FPDF_GetPageSizeByIndexF(Handle, index, out var size);
        return size;
    }

    /// <summary>
    /// Cache of loaded page handles by index. It is valid only while indexes stay unchanged.
    /// </summary>
    private readonly Dictionary<int, IntPtr> _pages = new();

    public IntPtr Pagina(int index)
    {
        if (_pages.TryGetValue(index, out var page)) return page;
        // First use of an index loads the page and registers it with the form environment. Later
        // calls return the same handle until SluitPaginas or Draai drops it.
        page = Native.FPDF_LoadPage(Handle, index);
        if (page == IntPtr.Zero) throw new InvalidDataException($"Pagina {index + 1} kan niet worden gelezen.");
        if (_form != IntPtr.Zero) Native.FORM_OnAfterLoadPage(page, _form);
        _pages[index] = page;
        return page;
    }

    /// <summary>Draaiing van de pagina, in graden (0, 90, 180 of 270).</summary>
    public int Draaiing(int index) => Native.FPDFPage_GetRotation(Pagina(index)) * 90;

    /// <summary>Sluit alle geladen pagina's.</summary>
    public void SluitPaginas()
    {
        // Each page is unregistered from the form before it is closed, which mirrors the
        // registration done in Pagina.
        foreach (var page in _pages.Values)
        {
            if (_form != IntPtr.Zero) Native.FORM_OnBeforeClosePage(page, _form);
            Native.FPDF_ClosePage(page);
        }
        _pages.Clear();
    }

    /// <summary>Tekent een pagina in een bitmap van de gevraagde grootte.</summary>
    public Bitmap Teken(int index, int breed, int hoog, bool velden = true, bool annotaties = true)
    {
        // Zero or negative sizes are raised to 1, because Bitmap rejects empty dimensions.
        breed = Math.Max(1, breed);
        hoog = Math.Max(1, hoog);
        var page = Pagina(index);
        var bmp = new Bitmap(breed, hoog, PixelFormat.Format32bppRgb);
        var data = bmp.LockBits(new Rectangle(0, 0, breed, hoog), ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
        try
        {
            // Wraps the locked pixel memory of bmp, so PDFium draws straight into the .NET bitmap.
            // The wrapper must be destroyed before UnlockBits.
            var buf = Native.FPDFBitmap_CreateEx(breed, hoog, 3 /* BGRx */, data.Scan0, data.Stride);
            // Starts from opaque white, because the render call only paints what is on the page.
            Native.FPDFBitmap_FillRect(buf, 0, 0, breed, hoog, 0xFFFFFFFF);
            var flags = annotaties ? Native.FPDF_ANNOT : 0;
            Native.FPDF_RenderPageBitmap(buf, page, 0, 0, breed, hoog, 0, flags);
            // Form fields are drawn in a second pass over the same pixels, so they sit on top of
            // the page content.
            if (velden && _form != IntPtr.Zero)
                Native.FPDF_FFLDraw(_form, buf, page, 0, 0, breed, hoog, 0, Native.FPDF_ANNOT);
            Native.FPDFBitmap_Destroy(buf);
        }
        finally { bmp.UnlockBits(data); }
        return bmp;
    }

    /// <summary>
    /// De omrekening van beeld (in punten, linksboven) naar PDF-ruimte:
    /// oorsprong (a, b), stap per punt naar rechts (c, d) en per punt omlaag (e, f).
    /// </summary>
    public (double a, double b, double c, double d, double e, double f) Omrekening(int index)
    {
        var page = Pagina(index);
        var maat = Maat(index);
        // Device size is the page size times 64. The three corners mapped below are then divided
        // back by the size in points, which gives steps per point.
        int w = (int)Math.Round(maat.Width * 64), h = (int)Math.Round(maat.Height * 64);
        Native.FPDF_DeviceToPage(page, 0, 0, w, h, 0, 0, 0, out double x0, out double y0);
        Native.FPDF_DeviceToPage(page, 0, 0, w, h, 0, w, 0, out double x1, out double y1);
        Native.FPDF_DeviceToPage(page, 0, 0, w, h, 0, 0, h, out double x2, out double y2);
        // Example for an upright 612 by 792 page: top-left maps to (0, 792), top-right to (612,
        // 792) and bottom-left to (0, 0). The result is (0, 792, 1, 0, 0, -1).
        return (x0, y0, (x1 - x0) / maat.Width, (y1 - y0) / maat.Width, (x2 - x0) / maat.Height, (y2 - y0) / maat.Height);
    }

    public (double x, double y) NaarPdf(int index, double vx, double vy)
    {
        var t = Omrekening(index);
        // With the example map (0, 792, 1, 0, 0, -1), the screen point (100, 50) becomes (100,
        // 742).
        return (t.a + vx * t.c + vy * t.e, t.b + vx * t.d + vy * t.f);
    }

    /// <summary>Van PDF-ruimte terug naar beeld, met de omrekening van <see cref="Omrekening"/>.</summary>
    public static (double x, double y) NaarBeeld(
        (double a, double b, double c, double d, double e, double f) t, double px, double py)
    {
        // het stelsel oplossen, met de regel van Cramer
        var det = t.c * t.f - t.e * t.d;
        // Inverts the 2x2 part of the map. With (0, 792, 1, 0, 0, -1), det is -1, and PDF (100,
        // 742) gives dx 100 and dy -50, back to screen (100, 50).
        double dx = px - t.a, dy = py - t.b;
        return ((dx * t.f - dy * t.e) / det, (dy * t.c - dx * t.d) / det);
    }

    /// <summary>
    /// Het vak op het scherm van een PDF-rechthoek (links, onder, rechts, boven).
    /// </summary>
    public static RectangleF Beeldvak(
        (double a, double b, double c, double d, double e, double f) t,
        double l, double b, double r, double bo)
    {
        // Both corners are converted, then min and max are taken, because rotation or the flipped
        // y axis can swap which corner is top-left.
        var (x1, y1) = NaarBeeld(t, l, b);
        var (x2, y2) = NaarBeeld(t, r, bo);
        return RectangleF.FromLTRB((float)Math.Min(x1, x2), (float)Math.Min(y1, y2),
                                   (float)Math.Max(x1, x2), (float)Math.Max(y1, y2));
    }

    // --------------------------------------------------------------------- opslaan

    /// <summary>
    /// Schrijft het document naar bytes.
    /// </summary>
    public unsafe byte[] Bewaar()
    {
        // Ends editing in the focused form field before the document is written.
        if (_form != IntPtr.Zero) Native.FORM_ForceToKillFocus(_form);

        // De schrijffunctie is gedeeld (statisch): daarom onder een slot,
        // met de uitvoer naar een geheugenstroom.
        lock (SchrijfSlot)
        {
            // WriteBlock appends every block PDFium hands over to this stream. It is set only
            // inside the lock and cleared again before the result or exception leaves.
            _schrijfDoel = new MemoryStream();
            var fw = new Native.FileWrite { Version = 1, WriteBlock = WriteBlockPtr };
            // 3: beveiliging verwijderen, 2: volledig herschrijven
            int ok = Native.FPDF_SaveAsCopy(Handle, &fw, (uint)(Versleuteld ? 3 : 2));
            // The bytes are taken before the success check, so the static stream is cleared on
            // both paths.
            var uitvoer = _schrijfDoel.ToArray();
            _schrijfDoel = null;
            if (ok == 0) throw new IOException("PDFium kon het document niet bewaren.");
            return uitvoer;
        }
    }

    // --------------------------------------------------------------- pagina's

    /// <summary>Verwijdert de pagina's met deze indexen.</summary>
    public void Verwijder(IEnumerable<int> indexen)
    {
        // Index-keyed handles would point at the wrong pages after deletion, so the cache is
        // emptied first.
        SluitPaginas();
        // Highest index first, so earlier deletions never shift the ones still to come. Example:
        // for {1, 3}, page 3 goes first, then page 1.
        foreach (int index in indexen.OrderByDescending(i => i))
            Native.FPDFPage_Delete(Handle, index);
    }

    /// <summary>Zet de pagina's in deze volgorde vooraan.</summary>
    public unsafe void Volgorde(IReadOnlyList<int> volgorde)
    {
        // Moving pages changes indexes, so every cached handle is closed first.
        SluitPaginas();
        int[] lijst = volgorde.ToArray();
        fixed (int* p = lijst)
        {
            // Destination index 0 puts the listed pages at the start, in list order. The rest keep
            // their relative order behind them.
            if (Native.FPDF_MovePages(Handle, p, (nuint)lijst.Length, 0) == 0)
                throw new InvalidOperationException("Pagina's verschuiven lukte niet.");
        }
    }

    /// <summary>Draait een pagina een aantal graden verder.</summary>
    public void Draai(int index, int graden)
    {
        var page = Pagina(index);
        // Works in degrees and wraps into 0 to 359. Example: a stored rotation of 0 turned by -90
        // gives (-90 % 360 + 360) % 360 = 270, which is stored as 3.
        int nieuw = ((Native.FPDFPage_GetRotation(page) * 90 + graden) % 360 + 360) % 360;
        Native.FPDFPage_SetRotation(page, nieuw / 90);
        // The page leaves the cache, so the next Pagina call loads it afresh.
        if (_form != IntPtr.Zero) Native.FORM_OnBeforeClosePage(page, _form);
        Native.FPDF_ClosePage(page);
        _pages.Remove(index);
    }

    /// <summary>Neemt pagina's over uit een ander document, vanaf positie <paramref name="waar"/>.</summary>
    public unsafe void Importeer(PdfDoc bron, IReadOnlyList<int> paginas, int waar)
    {
        // Inserting pages shifts indexes from waar onwards, so the cache is emptied first.
        SluitPaginas();
        int[] lijst = paginas.ToArray();
        fixed (int* p = lijst)
        {
            if (Native.FPDF_ImportPagesByIndex(Handle, bron.Handle, p, (nuint)lijst.Length, waar) == 0)
                throw new InvalidOperationException("Pagina's overnemen lukte niet.");
        }
    }

    /// <summary>Voegt een lege pagina in.</summary>
    public IntPtr NieuwePagina(int waar, double breed, double hoog)
    {
        // The cache is emptied because the new page shifts later indexes. The new handle is then
        // cached under waar, so Pagina returns it and SluitPaginas closes it.
        SluitPaginas();
        var page = Native.FPDFPage_New(Handle, waar, breed, hoog);
        _pages[waar] = page;
        return page;
    }

    // ------------------------------------------------------- toestel/terugroep

    // De delegaten MOETEN blijven bestaan zolang PDFium ze kan aanroepen — anders ruimt
    // de GC ze op. De statische velden houden ze daarom vast.

    /// <summary>Zet een afbeelding op de pagina: JPEG rechtstreeks (DCT), anders via de bitmap.
    /// De matrix bepaalt plaats en grootte.</summary>
    public unsafe void Afbeelding(int index, byte[]? jpeg, Bitmap bitmap,
                                   double a, double b, double c, double d, double e, double f)
    {
        // Image functions take an array of pages, so a one-element array is built on the stack.
        var page = Pagina(index);
        var obj = Native.FPDFPageObj_NewImageObj(Handle);
        IntPtr* pages = stackalloc IntPtr[1];
        pages[0] = page;

        bool ok;
        if (jpeg is not null)
        {
            // JPEG bytes are embedded as they are, through the static reader in LaadJpeg.
            ok = LaadJpeg(pages, obj, jpeg);
        }
        else
        {
            // Eerst omzetten naar Format32bppArgb, zodat de indeling van de bytes vastligt.
            using var rgb = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(rgb))
                g.DrawImage(bitmap, 0, 0, bitmap.Width, bitmap.Height);
            // The pixel format is BGRA only when some pixel is not fully opaque. Otherwise BGRx is
            // used and the alpha byte is ignored.
            bool alfa = HeeftAlfa(rgb);
            var data = rgb.LockBits(new Rectangle(0, 0, rgb.Width, rgb.Height),
                                    ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var pdfBitmap = Native.FPDFBitmap_CreateEx(rgb.Width, rgb.Height,
                alfa ? Native.FPDFBitmap_BGRA : 3 /* BGRx */, data.Scan0, data.Stride);
            // The wrapped pixels are passed to the image object before the wrapper is destroyed
            // and the lock is released.
            ok = Native.FPDFImageObj_SetBitmap(pages, 1, obj, pdfBitmap) != 0;
            Native.FPDFBitmap_Destroy(pdfBitmap);
            rgb.UnlockBits(data);
        }
        // An object that never reached the page is not freed with it, so it is destroyed here.
        if (!ok) { Native.FPDFPageObj_Destroy(obj); throw new InvalidDataException("De afbeelding kan niet in de PDF worden gezet."); }

        // The matrix gives the placement. Its a and d scale the unit square of the image to its
        // size on the page.
        Native.FPDFImageObj_SetMatrix(obj, a, b, c, d, e, f);
        // The page takes the object. The change reaches the content stream only after Vastleggen.
        Native.FPDFPage_InsertObject(page, obj);
    }

    /// <summary>
    /// Reports true at the first pixel whose alpha byte, at offset 3 of each 4-byte pixel, is below
    /// 255. It returns false for a fully opaque bitmap.
    /// </summary>
    private static unsafe bool HeeftAlfa(Bitmap b)
    {
        var data = b.LockBits(new Rectangle(0, 0, b.Width, b.Height),
                              ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < b.Height; y++)
            {
                byte* row = (byte*)data.Scan0 + y * data.Stride;
                for (int x = 0; x < b.Width; x++)
                    if (row[x * 4 + 3] != 255) return true;
            }
            return false;
        }
        finally { b.UnlockBits(data); }
    }

    // JPEG rechtstreeks inlezen (DCT), zonder opnieuw te comprimeren.
    private static byte[]? _jpeg;

    /// <summary>
    /// Signature that PDFium uses to read a block of size bytes from position pos.
    /// </summary>
    private unsafe delegate int GetBlockFn(IntPtr param, uint pos, byte* buf, uint size);
    private static readonly unsafe GetBlockFn GetBlock = (_, pos, buf, size) =>
    {
        // Refuses reads outside the array, or when no JPEG is set. Example: pos 100 and size 50 on
        // a 120-byte array give 150 > 120, so it returns 0.
        if (_jpeg is null || pos + size > _jpeg.Length) return 0;
        Marshal.Copy(_jpeg, (int)pos, (IntPtr)buf, (int)size);
        return 1;
    };
    /// <summary>
    /// The delegate stays in a static field, so this pointer stays valid for the whole process.
    /// </summary>
    private static readonly IntPtr GetBlockPtr = Marshal.GetFunctionPointerForDelegate(GetBlock);

    private static unsafe bool LaadJpeg(IntPtr* pages, IntPtr obj, byte[] jpeg)
    {
        // _jpeg is shared static state, so concurrent loads and saves are serialised on the same
        // lock as Bewaar.
        lock (SchrijfSlot)
        {
            _jpeg = jpeg;
            var fa = new Native.FileAccess { Length = (uint)jpeg.Length, GetBlock = GetBlockPtr };
            // PDFium pulls the data through GetBlock during this call. That is why _jpeg can be
            // cleared straight after it.
            bool ok = Native.FPDFImageObj_LoadJpegFileInline(pages, 1, obj, &fa) != 0;
            _jpeg = null;
            return ok;
        }
    }

    /// <summary>Tekst plaatsen. Tekens uit Windows-1252 met het ingebouwde lettertype
    /// (Helvetica); anders een ingebed lettertype met de tekens die erin voorkomen,
    /// gemaakt uit het systeemlettertype.</summary>
    public unsafe void Tekst(int index, string tekst, float grootte, Color kleur,
                              double a, double b, double c, double d, double e, double f)
    {
        // The page is loaded before any object is made, so an unreadable index throws before
        // anything is created.
        var page = Pagina(index);
        // Afdrukbare ASCII, Latijn-1 en € passen in het ingebouwde lettertype.
        bool past = tekst.All(k => k >= '\u00A0' && k <= '\u00FF' || k == '\u20AC'
                                   || k >= ' ' && k < '\u007F');
        IntPtr obj, font = IntPtr.Zero;
        if (past)
        {
            obj = Native.FPDFPageObj_NewTextObj(Handle, "Helvetica", grootte);
        }
        else
        {
            // Builds a font file from the named system font that holds the characters of tekst. A
            // null result means no such font exists, and that becomes an exception.
            byte[] bestand = Lettertype.Maak("Arial", 0, 400, tekst)
                ?? throw new NotSupportedException(
                    $"Geen enkel lettertype op deze pc heeft alle tekens van \"{tekst}\".");
            fixed (byte* p = bestand)
                font = Native.FPDFText_LoadFont(Handle, p, (uint)bestand.Length, Native.FPDF_FONT_TRUETYPE, 1);
            obj = Native.FPDFPageObj_CreateTextObj(Handle, font, grootte);
            Native.FPDFFont_Close(font); // PDFium heeft het zelf al onthouden
        }
        Native.FPDFText_SetText(obj, tekst);
        // The colour is always fully opaque, whatever the alpha of kleur.
        Native.FPDFPageObj_SetFillColor(obj, kleur.R, kleur.G, kleur.B, 255);
        // Unlike Afbeelding, Transform multiplies the matrix into the current one of the object.
        Native.FPDFPageObj_Transform(obj, a, b, c, d, e, f);
        Native.FPDFPage_InsertObject(page, obj);
    }

    /// <summary>Onzichtbare tekst: te zoeken en te kopiëren, maar niet te zien.
    /// De tekst wordt uitgerekt tot de opgegeven breedte.</summary>
    public unsafe void OnzichtbareTekst(int index, string tekst, float grootte, double breed,
                                         (double a, double b) langs, (double c, double d) omhoog, (double e, double f) plek)
    {
        // Always uses the built-in Helvetica, because the glyphs are not shown and only their
        // width matters.
        var obj = Native.FPDFPageObj_NewTextObj(Handle, "Helvetica", grootte);
        var font = Native.FPDFTextObj_GetFont(obj);
        double breedX = 0;
        foreach (char c in tekst)
        {
            Native.FPDFFont_GetGlyphWidth(font, c, grootte, out float w);
            breedX += w;
        }
        // Stretch factor along the baseline. Example: breed 100 and summed widths of 80 give rek
        // 1.25, so langs (1, 0) becomes (1.25, 0). Empty text or zero width leaves the factor at
        // 1.
        double rek = breedX > 0 ? breed / breedX : 1;
        // The trailing space is not part of breedX, so it sits just beyond the stretched width.
        Native.FPDFText_SetText(obj, tekst + " ");
        Native.FPDFTextObj_SetTextRenderMode(obj, Native.RENDER_INVISIBLE);
        Native.FPDFPageObj_Transform(obj, langs.a * rek, langs.b * rek, omhoog.c, omhoog.d, plek.e, plek.f);
        Native.FPDFPage_InsertObject(Pagina(index), obj);
    }

    // ---------------------------------------------------------------- tekenen

    /// <summary>Tekent open lijnsegmenten (bv. een ondertekening) in PDF-ruimte.</summary>
    public void Lijn(int index, IReadOnlyList<(double x, double y)> punten, float dikte, Color kleur)
    {
        // An empty list adds nothing and does not load the page.
        if (punten.Count == 0) return;
        var page = Pagina(index);
        // Coordinates are in PDF space, not screen points. Callers convert with NaarPdf first.
        var path = Native.FPDFPageObj_CreateNewPath((float)punten[0].x, (float)punten[0].y);
        // A second point 0.01 to the right turns a single tap into a visible round dot, because of
        // the round line cap.
        if (punten.Count == 1)  // één punt: een streek van lengte 0 wordt niet getekend
            Native.FPDFPath_LineTo(path, (float)punten[0].x + 0.01f, (float)punten[0].y);
        for (int i = 1; i < punten.Count; i++)
            Native.FPDFPath_LineTo(path, (float)punten[i].x, (float)punten[i].y);
        Native.FPDFPageObj_SetStrokeColor(path, kleur.R, kleur.G, kleur.B, 255);
        Native.FPDFPageObj_SetStrokeWidth(path, dikte);
        Native.FPDFPageObj_SetLineCap(path, Native.LINECAP_ROUND);
        Native.FPDFPageObj_SetLineJoin(path, Native.LINEJOIN_ROUND);
        Native.FPDFPath_SetDrawMode(path, 0, 1);   // niet vullen, wel tekenen
        Native.FPDFPage_InsertObject(page, path);
    }

    /// <summary>Wanneer een pagina gewijzigd is, wordt GenerateContent aangeroepen
    /// om de inhoudstroom bij te werken voordat hij opgeslagen wordt.</summary>
    public void Vastleggen(int index)
    {
        // Writes the objects added by Afbeelding, Tekst, OnzichtbareTekst and Lijn into the
        // content stream of the page. Call it before Bewaar.
        if (Native.FPDFPage_GenerateContent(Pagina(index)) == 0)
            throw new InvalidOperationException($"Pagina {index + 1} kon niet worden bijgewerkt.");
    }

    /// <summary>De paginatekst, nodig om te zoeken in het document.</summary>
    public unsafe string LeesTekst(int index)
    {
        var tp = Native.FPDFText_LoadPage(Pagina(index));
        try
        {
            int n = Native.FPDFText_CountChars(tp);
            // One extra element holds the terminator that PDFium writes after the n characters. It
            // is left out of the string.
            var buf = new char[n + 1];
            fixed (char* p = buf) Native.FPDFText_GetText(tp, 0, n, p);
            return new string(buf, 0, n);
        }
        finally { Native.FPDFText_ClosePage(tp); }
    }

    /// <summary>Aantal objecten op de pagina.</summary>
    public int AantalObjecten(int index) => Native.FPDFPage_CountObjects(Pagina(index));

    // --------------------------------------------------------------- formulieren

    /// <summary>Start de formulierenverwerking, met de vaste terugroepfuncties
    /// <see cref="InvalidateCb"/> en <see cref="SetCursorCb"/>.</summary>
    private unsafe void StartFormulieren(bool markeren)
    {
        // Documents without a form get no environment, so _form stays Zero and every form method
        // returns false or empty.
        if (Native.FPDF_GetFormType(Handle) == Native.FORMTYPE_NONE) return;
        // The struct lives in unmanaged memory because PDFium keeps the pointer. Dispose frees it.
        _info = (Native.FormFillInfo*)Marshal.AllocHGlobal(sizeof(Native.FormFillInfo));
        *_info = new Native.FormFillInfo { Version = 1, Invalidate = InvalidatePtr, SetCursor = SetCursorPtr };
        _form = Native.FPDFDOC_InitFormFillEnvironment(Handle, _info);
        if (_form == IntPtr.Zero) return;
        // Registers this instance so the static callbacks can find it.
        PerForm[_form] = this;
        Native.FPDF_SetFormFieldHighlightColor(_form, 0 /* alle soorten velden */, 0xFAEEE3u);
        // With markeren false, the highlight becomes fully transparent while form handling stays
        // active.
        Native.FPDF_SetFormFieldHighlightAlpha(_form, (byte)(markeren ? 90 : 0));
    }

    // De terugroepfuncties zijn statisch; via PerForm vinden ze het document terug.
    private static readonly Dictionary<IntPtr, PdfDoc> PerForm = new();
    /// <summary>
    /// Also guards _jpeg in LaadJpeg, so one save and one JPEG load never run at the same time.
    /// </summary>
    private static readonly object SchrijfSlot = new();
    /// <summary>
    /// Non-null only during FPDF_SaveAsCopy inside Bewaar.
    /// </summary>
    private static MemoryStream? _schrijfDoel;
    private unsafe delegate int WriteBlockFn(Native.FileWrite* self, IntPtr data, uint size);
    private static readonly unsafe WriteBlockFn WriteBlock = (_, data, size) =>
    {
        // Each block is copied out at once, because the native buffer is valid only during the
        // callback.
        var buf = new byte[size];
        Marshal.Copy(data, buf, 0, (int)size);
        // Reaches this point only from inside Bewaar, where _schrijfDoel has been set.
        _schrijfDoel!.Write(buf);
        return 1;
    };
    private static readonly IntPtr WriteBlockPtr = Marshal.GetFunctionPointerForDelegate(WriteBlock);

    private unsafe delegate void InvalidateFn(Native.FormFillInfo* self, IntPtr page,
        double l, double t, double r, double b);
    private unsafe delegate void SetCursorFn(Native.FormFillInfo* self, int type);

    /// <summary>
    /// Finds the document whose callback table matches self, then maps the native page back to its
    /// index through the cache. A page that is not cached raises no event.
    /// </summary>
    private static readonly unsafe InvalidateFn InvalidateCb = (self, page, _, _, _, _) =>
    {
        foreach (var f in PerForm.Values)
            if (f._info == self)
                foreach (var h in f._pages)
                    if (h.Value == page) f.PaginaVeranderd?.Invoke(h.Key);
    };

    /// <summary>
    /// Stores the cursor kind requested by PDFium for the control to read later. It does not change
    /// the cursor itself.
    /// </summary>
    private static readonly unsafe SetCursorFn SetCursorCb = (self, type) =>
    {
        foreach (var f in PerForm.Values)
            if (f._info == self) f.GevraagdeCursor = type;
    };

    private static readonly IntPtr InvalidatePtr = Marshal.GetFunctionPointerForDelegate(InvalidateCb);
    private static readonly IntPtr SetCursorPtr = Marshal.GetFunctionPointerForDelegate(SetCursorCb);

    /// <summary>
    /// Runs once, before the first use of the type, so the library is initialised before any
    /// document call.
    /// </summary>
    static PdfDoc()
    {
        Native.FPDF_InitLibrary();
    }

    /// <summary>
    /// x and y are in PDF space. PDFium returns -1 when no field lies under the point, so 0 or more
    /// means a field was hit.
    /// </summary>
    public bool VeldOp(int index, double x, double y)
        => _form != IntPtr.Zero && Native.FPDFPage_HasFormFieldAtPoint(_form, Pagina(index), x, y) >= 0;

    /// <summary>
    /// These input handlers pass events on in PDF space with the given modifier flags. They return
    /// true only when a form exists and PDFium handled the event.
    /// </summary>
    public bool MuisBeweegt(int index, double x, double y, int mod)
        => _form != IntPtr.Zero && Native.FORM_OnMouseMove(_form, Pagina(index), mod, x, y) != 0;

    public bool MuisNeer(int index, double x, double y, int mod)
        => _form != IntPtr.Zero && Native.FORM_OnLButtonDown(_form, Pagina(index), mod, x, y) != 0;

    public bool MuisOp(int index, double x, double y, int mod)
        => _form != IntPtr.Zero && Native.FORM_OnLButtonUp(_form, Pagina(index), mod, x, y) != 0;

    public bool Toets(int index, int vk, int mod)
        => _form != IntPtr.Zero && Native.FORM_OnKeyDown(_form, Pagina(index), vk, mod) != 0;

    public bool ToetsOp(int index, int vk, int mod)
        => _form != IntPtr.Zero && Native.FORM_OnKeyUp(_form, Pagina(index), vk, mod) != 0;

    public bool Typ(int index, char c, int mod)
        => _form != IntPtr.Zero && Native.FORM_OnChar(_form, Pagina(index), c, mod) != 0;

    /// <summary>
    /// Ends editing in the focused field, as Bewaar does before writing.
    /// </summary>
    public void VeldLoslaten()
    {
        if (_form != IntPtr.Zero) Native.FORM_ForceToKillFocus(_form);
    }

    /// <summary>De formuliervelden van een pagina: naam, soort, waarde, aangevinkt en plek.</summary>
    public unsafe List<(string name, int type, string value, bool on, Native.RectF rect)> Velden(int index)
    {
        // Called twice: first with no buffer to get the length in bytes of the UTF-16 string
        // including its terminator, then to fill it. Example: "Naam" gives 10 bytes, 5 chars, and
        // a 4-character string.
        string Lees(Func<IntPtr, nuint, nuint> f)
        {
            nuint bytes = f(IntPtr.Zero, 0);
            // Two bytes or fewer is just a terminator, so it returns an empty string.
            if (bytes <= 2) return "";
            var buf = new char[bytes / 2];
            fixed (char* p = buf) f((IntPtr)p, bytes);
            return new string(buf, 0, buf.Length - 1);
        }
        var ret = new List<(string, int, string, bool, Native.RectF)>();
        if (_form == IntPtr.Zero) return ret;
        var page = Pagina(index);
        int n = Native.FPDFPage_GetAnnotCount(page);
        for (int i = 0; i < n; i++)
        {
            var a = Native.FPDFPage_GetAnnot(page, i);
            try
            {
                // Only widget annotations are form fields. Other annotations are skipped, but the
                // finally block still closes them.
                if (Native.FPDFAnnot_GetSubtype(a) != Native.FPDF_ANNOT_WIDGET) continue;
                string name = Lees((p, s) => Native.FPDFAnnot_GetFormFieldName(_form, a, (char*)p, s));
                string val = Lees((p, s) => Native.FPDFAnnot_GetFormFieldValue(_form, a, (char*)p, s));
                Native.FPDFAnnot_GetRect(a, out var r);
                ret.Add((name, Native.FPDFAnnot_GetFormFieldType(_form, a), val,
                         Native.FPDFAnnot_IsChecked(_form, a) != 0, r));
            }
            finally { Native.FPDFPage_CloseAnnot(a); }
        }
        return ret;
    }

    public unsafe void Dispose()
    {
        // A second call does nothing, because Handle is already Zero.
        if (Handle == IntPtr.Zero) return;
        // Order matters: pages are unregistered from the form before the environment exits, the
        // document is closed before its data buffer is freed, and the info struct is freed only
        // after the environment is gone.
        SluitPaginas();
        if (_form != IntPtr.Zero)
        {
            Native.FPDFDOC_ExitFormFillEnvironment(_form);
            // Removed from the map after exit, so callbacks during shutdown can still find this
            // instance.
            PerForm.Remove(_form);
            _form = IntPtr.Zero;
        }
        if (_info != null) { Marshal.FreeHGlobal((IntPtr)_info); _info = null; }
        Native.FPDF_CloseDocument(Handle);
        Handle = IntPtr.Zero;
        if (_data != IntPtr.Zero) { Marshal.FreeHGlobal(_data); _data = IntPtr.Zero; }
    }
}

/// <summary>Het PDF heeft een wachtwoord (voor openen of bewerken), en het ontbreekt
/// of het klopt niet. <see cref="WasFout"/> zegt: het was al eens geprobeerd.</summary>
public sealed class WachtwoordNodigException(bool wasFout)
    : Exception(wasFout ? "Het wachtwoord klopt niet."
                        : "Dit PDF-bestand is met een wachtwoord beveiligd.")
{
    /// <summary>
    /// Set from whether a password was passed to Open. It is true when the password given was
    /// rejected.
    /// </summary>
    public bool WasFout { get; } = wasFout;
}
