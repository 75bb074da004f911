/*
 * Asks how a document with a given page count is split into groups of page numbers. Changing the
 * mode runs Bijwerken, which shows or hides the input field, fills in an example and recomputes.
 * Every edit of the field runs Reken again, which rebuilds Groepen through Bewerkingen and shows
 * either the number of files or the error message in the error colour. OK is accepted only while
 * Groepen holds at least one group.
 */
using System.Windows.Forms;

namespace Pdf;

/// <summary>Splitsen: elke pagina apart, per aantal of een eigen indeling.</summary>
public sealed class SplitsDialoog : Dialoog
{
    /// <summary>
    /// Left empty after invalid input, so Controleer blocks OK.
    /// </summary>
    public List<List<int>> Groepen { get; private set; } = new();

    readonly int _aantal;
    readonly Tekstje _uitleg;
    readonly Keuze _soort = new("Elke pagina", "Per aantal", "Eigen indeling");
    readonly Veld _veld = new(false);
    readonly Tekstje _uitkomst;

    public SplitsDialoog(int aantal) : base("Splitsen", 460)
    {
        _aantal = aantal;
        Uitleg($"Het document heeft {aantal} pagina's. Elk deel wordt een eigen PDF in een map naar keuze.", true, 12);
        Voeg(_soort, 12);
        _uitleg = Uitleg("", true, 6);
        Voeg(_veld, 8);
        _uitkomst = Uitleg("", true, 0);
        _soort.Veranderd += Bijwerken;
        _veld.Invoer.TextChanged += (_, _) => Reken();
        KnopToe("Annuleren", DialogResult.Cancel, false);
        KnopToe("Splitsen", DialogResult.OK, true);
        Bijwerken();
    }

    void Bijwerken()
    {
        _veld.Visible = _soort.Index > 0;
        _uitleg.Visible = _soort.Index > 0;
        _uitleg.Text = _soort.Index == 1
            ? "Hoeveel pagina's per bestand?"
            : "Welke pagina's samen? Bijvoorbeeld 1-3, 4, 5-8 of 9- (tot het eind).";
        // Example text for a custom split: with 10 pages it becomes "1-5, 6-"; the first mode
        // leaves the field empty.
        _veld.Text = _soort.Index == 1 ? "2" : _soort.Index == 2 ? $"1-{Math.Max(1, _aantal / 2)}, {Math.Min(_aantal, _aantal / 2 + 1)}-" : "";
        Reken();
        // Bijwerken also runs from the constructor, before a window handle exists, so layout is
        // redone only once the handle is there.
        if (IsHandleCreated) Herschik();
    }

    void Reken()
    {
        _uitkomst.ForeColor = Stijl.Sub;
        try
        {
            // Mode 1 accepts only a whole number of at least 1; any other text throws, and its
            // message lands in the catch below.
            Groepen = _soort.Index switch
            {
                0 => Bewerkingen.Per(1, _aantal),
                1 when int.TryParse(_veld.Text.Trim(), out var n) && n >= 1 => Bewerkingen.Per(n, _aantal),
                1 => throw new FormatException("Vul een getal in."),
                _ => Bewerkingen.Bereiken(_veld.Text, _aantal)
            };
            _uitkomst.Text = Groepen.Count == 1 ? "Dit wordt 1 bestand." : $"Dit worden {Groepen.Count} bestanden.";
        }
        catch (FormatException ex)
        {
            // Clearing the groups keeps Controleer from accepting a stale result.
            Groepen = new();
            _uitkomst.Text = ex.Message;
            _uitkomst.ForeColor = Stijl.Fout;
        }
    }

    protected override bool Controleer() => Groepen.Count > 0;
}
