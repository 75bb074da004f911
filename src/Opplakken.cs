/*
 * Defines the kinds of item stamped on a page (free text, marks, signature strokes and pictures),
 * each placed by a box Vak. Kopie serves the undo snapshots taken through PaginaInfo.Kopie, and
 * Werkstuk.Plak reads each kind's fields to draw it onto the PDF. Marks and signatures store
 * points as fractions of Vak, so moving or resizing an item only changes its box.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Pdf;

/// <summary>
/// Een opplak: getekend op één pagina, gekoppeld aan zijn pagina (niet aan zijn plek).
/// De opplakken per pagina staan in <see cref="PaginaInfo"/>; bij het uitvoeren plakt <see cref="Werkstuk"/> ze op de pagina.
/// </summary>
public abstract class Opplak { public RectangleF Vak; public abstract Opplak Kopie(); public virtual bool VasteVerhouding => true; }

/// <summary>
/// Vrije tekst op de pagina, één of meer regels.
/// </summary>
public sealed class TekstOpplak : Opplak
{
    public const float Regel = 1.15f;           // regelhoogte als deel van de lettergrootte
    public const float Stijging = 0.905f;       // afstand bovenkant tot grondlijn als deel van de lettergrootte (Arial)

    /// <summary>
    /// Font size in pixels used only for measuring in Meet.
    /// </summary>
    private const float MeetGrootte = 100f;

    public string Tekst = "";
    public float Grootte = 11f;                 // punten
    public Color Kleur = Color.FromArgb(20, 20, 20);

    /// <summary>
    /// A shallow copy suffices: all fields are values or immutable strings.
    /// </summary>
    public override Opplak Kopie() => (TekstOpplak)MemberwiseClone();

    /// <summary>Past het vak aan de tekst aan.</summary>
    public void Meet()
    {
        var regels = Tekst.Split('\n');
        // Meten op een groot lettertype, zodat afronding op hele pixels niet meetelt;
        // daarna terugschalen naar de lettergrootte.
        using var groot = new Font("Arial", MeetGrootte, GraphicsUnit.Pixel);
        float breed = 0;
        foreach (var r in regels)
            breed = Math.Max(breed, TextRenderer.MeasureText(r.Length == 0 ? " " : r, groot, Size.Empty, TextFormatFlags.NoPadding).Width);
        Vak.Width = Math.Max(Grootte * 0.6f, breed / MeetGrootte * Grootte);
        Vak.Height = regels.Length * Grootte * Regel;
    }
}

public enum Markering { Vink, Kruis, Punt }

/// <summary>Een vinkje, een kruisje of een punt.</summary>
public sealed class MarkOpplak : Opplak
{
    public Markering Soort;
    public Color Kleur = Color.FromArgb(20, 20, 20);

    public override Opplak Kopie() => (MarkOpplak)MemberwiseClone();

    /// <summary>In vakverhoudingen.</summary>
    public IEnumerable<PointF[]> Lijnen() => Soort switch
    {
        Markering.Vink => [[new(0.12f, 0.55f), new(0.40f, 0.82f), new(0.90f, 0.18f)]],
        Markering.Kruis => [[new(0.18f, 0.18f), new(0.82f, 0.82f)], [new(0.82f, 0.18f), new(0.18f, 0.82f)]],
        _ => [[new(0.5f, 0.5f)]],
    };

    /// <summary>Lijndikte; een punt is half zo dik als het vak breed is.</summary>
    public float Dikte => Soort == Markering.Punt ? Vak.Width * 0.5f : Vak.Width * 0.11f;
}

/// <summary>Een handtekening: de lijnen uit het handtekeningveld, als opplak op de pagina.</summary>
public sealed class HandtekeningOpplak : Opplak
{
    // In vakverhoudingen; de dikte als deel van de vakhoogte.
    public List<PointF[]> Lijnen = [];
    /// <summary>
    /// Example: a box 40 high gives a stroke 1.4 thick in Plak.
    /// </summary>
    public float Dikte = 0.035f;
    public Color Kleur = Color.FromArgb(18, 38, 90);

    public override Opplak Kopie()
    {
        var kopie = (HandtekeningOpplak)MemberwiseClone();
        // The point arrays are copied so a snapshot shares no points with the live item.
        kopie.Lijnen = [.. Lijnen.Select(l => l.ToArray())];
        return kopie;
    }
}

/// <summary>Een afbeelding; een JPEG gaat ongewijzigd het bestand in.</summary>
public sealed class AfbeeldingOpplak : Opplak
{
    public bool IsJpeg;
    private Bitmap? _beeld;     // pas uit de bytes gemaakt wanneer het nodig is
    /// <summary>
    /// Decoded from Bytes on first access and cached; later changes to Bytes do not refresh it.
    /// </summary>
    public Bitmap Beeld => _beeld ??= new(new MemoryStream(Bytes));
    public byte[] Bytes = [];

    /// <summary>
    /// The copy shares the byte array and any already decoded bitmap with the original.
    /// </summary>
    public override Opplak Kopie() => (AfbeeldingOpplak)MemberwiseClone();
}
