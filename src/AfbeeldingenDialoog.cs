/*
 * Collects the options for saving pages as images: file type, resolution, and all pages or only
 * the chosen ones. The caller reads the three properties from the chosen indices after the dialog
 * closes.
 */
using System.Windows.Forms;

namespace Pdf;

/// <summary>Vraagt hoe pagina's als afbeeldingen worden opgeslagen.</summary>
public sealed class AfbeeldingenDialoog : Dialoog
{
    public bool Jpeg => _formaat.Index == 1;
    /// <summary>
    /// Index 2, or any other value, gives 300.
    /// </summary>
    public int Dpi => _dpi.Index switch { 0 => 96, 1 => 150, _ => 300 };
    public bool AlleenGekozen => _welke.Index == 1;

    readonly Keuze _formaat = new("PNG", "JPEG");
    readonly Keuze _dpi = new("96 dpi", "150 dpi", "300 dpi");
    readonly Keuze _welke;

    public AfbeeldingenDialoog(int aantal, int gekozen) : base("Opslaan als afbeeldingen", 460)
    {
        // The second option is worded in the singular when exactly one page is chosen.
        _welke = new Keuze($"Alle {aantal} pagina's", gekozen == 1 ? "De gekozen pagina" : $"De {gekozen} gekozen pagina's");
        Uitleg("Elke pagina wordt een eigen afbeelding in een map naar keuze.", true, 12);
        Kopje("Bestandstype");
        Voeg(_formaat, 4);
        Uitleg("PNG is scherp voor tekst; JPEG is kleiner voor foto's.", true, 8);
        Kopje("Resolutie");
        Voeg(_dpi, 4);
        _dpi.Index = 1;
        Uitleg("150 dpi is goed voor het scherm, 300 dpi om af te drukken.", true, 8);
        Kopje("Pagina's");
        Voeg(_welke, 0);
        // Only a real subset preselects the chosen pages: 3 of 10 picks them, while 0 or 10 of 10
        // keeps all pages.
        if (gekozen > 0 && gekozen < aantal) _welke.Index = 1;
        KnopToe("Annuleren", DialogResult.Cancel, false);
        KnopToe("Opslaan", DialogResult.OK, true);
    }
}
