/*
 * Asks for a compression level and shows what that level means. The level is the chosen option's
 * index cast to the enum, and Bijwerken reads its dpi and quality from Bewerkingen.Instelling to
 * describe it.
 */
using System.Windows.Forms;

namespace Pdf;

/// <summary>Vraagt hoe sterk er wordt gecomprimeerd.</summary>
public sealed class ComprimeerDialoog : Dialoog
{
    /// <summary>
    /// The cast only works while the option order matches the enum order.
    /// </summary>
    public Bewerkingen.Niveau Niveau => (Bewerkingen.Niveau)_niveau.Index;

    readonly Keuze _niveau = new("Licht", "Gemiddeld", "Sterk");
    readonly Tekstje _uitleg;

    public ComprimeerDialoog(long grootte) : base("Comprimeren", 460)
    {
        Uitleg($"Nu {Maat.Bytes(grootte)}. Foto's en scans worden kleiner opgeslagen; tekst en lijnen blijven scherp. Je krijgt een nieuw bestand, het origineel blijft zoals het is.", true, 12);
        Voeg(_niveau, 8);
        // The middle level is preset before the Veranderd handler is attached, so Bijwerken is
        // called directly afterwards to fill in its text.
        _niveau.Index = 1;
        _uitleg = Uitleg("", true, 0);
        _niveau.Veranderd += Bijwerken;
        Bijwerken();
        KnopToe("Annuleren", DialogResult.Cancel, false);
        KnopToe("Comprimeren", DialogResult.OK, true);
    }

    void Bijwerken()
    {
        var (dpi, kwaliteit) = Bewerkingen.Instelling(Niveau);
        // The default branch covers the strongest level.
        _uitleg.Text = Niveau switch
        {
            Bewerkingen.Niveau.Licht => $"Afbeeldingen tot {dpi} dpi, kwaliteit {kwaliteit}. Geschikt om af te drukken.",
            Bewerkingen.Niveau.Gemiddeld => $"Afbeeldingen tot {dpi} dpi, kwaliteit {kwaliteit}. Goed voor e-mail en op het scherm.",
            _ => $"Afbeeldingen tot {dpi} dpi, kwaliteit {kwaliteit}. Zo klein mogelijk; foto's worden zichtbaar grover."
        };
    }
}
