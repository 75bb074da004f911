/*
 * Styled dialog windows. Dialoog stacks a title and content controls top to bottom in Inhoud and
 * places a button row under them. It sizes itself in Herschik, which must run again whenever
 * content changes height. Buttons close the dialog with their DialogResult, but OK only after
 * Controleer passes. Escape and Enter are handled through KeyPreview. Vraag and Melding build
 * throwaway question dialogs, and the two subclasses add password fields with their own checks.
 */
namespace Pdf;

/// <summary>
/// Een venster met dezelfde opmaak als de rest van de app.
/// </summary>
public class Dialoog : Form
{
    protected readonly FlowLayoutPanel Inhoud;
    private readonly FlowLayoutPanel _knoppen;
    protected readonly int Breed;
    /// <summary>
    /// AutoScaleMode is None, so every pixel size is scaled for DPI through D.
    /// </summary>
    protected int D(int v) => this.LogicalToDeviceUnits(v);

    public Dialoog(string titel, int breedte = 440)
    {
        Text = titel;
        Font = Stijl.Letter(9.75f);
        BackColor = Stijl.Achter; ForeColor = Stijl.Tekst;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        Icon = Program.Pictogram;
        Breed = D(breedte);
        KeyPreview = true;
        Stijl.Titelbalk(this);

        Inhoud = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = Padding.Empty, Padding = Padding.Empty };
        _knoppen = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty };

        Controls.Add(Inhoud);
        Controls.Add(_knoppen);
        Inhoud.Controls.Add(new Tekstje(titel, false, 13, false) { Font = Stijl.Titel(13), Margin = new(0, 0, 0, D(12)) });
    }

    protected void Herschik()
    {
        int pad = D(24), boven = D(20);
        Inhoud.Location = new(pad, boven);
        // Asks the panel for its preferred size at width Breed with free height, so wrapped texts
        // get their full height.
        Inhoud.Size = Inhoud.GetPreferredSize(new(Breed, 0));

        // The button row is as tall as its tallest button, or 0 with no buttons.
        int knopHoog = _knoppen.Controls.Count == 0 ? 0 : _knoppen.Controls.Cast<Control>().Max(c => c.Height);
        _knoppen.Bounds = new(pad, Inhoud.Bottom + D(16), Breed, knopHoog);
        ClientSize = new(Breed + 2 * pad, _knoppen.Bottom + D(20));
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Herschik();
        // Midden boven de eigenaar, nu de afmeting klopt.
        if (StartPosition == FormStartPosition.CenterParent && Owner != null)
            Location = new(Owner.Left + (Owner.Width - Width) / 2, Owner.Top + (Owner.Height - Height) / 2);
    }

    protected Tekstje Uitleg(string tekst, bool sub = true, int onder = 8)
    {
        // MaximumSize with height 0 limits the width to Breed and lets the text wrap downward.
        Tekstje t = new(tekst, sub) { MaximumSize = new(Breed, 0), Margin = new(0, 0, 0, D(onder)) };
        Inhoud.Controls.Add(t);
        return t;
    }

    protected Tekstje Kopje(string tekst)
    {
        Tekstje t = new(tekst, false, 9.75f, true) { Margin = new(0, D(8), 0, D(6)) };
        Inhoud.Controls.Add(t);
        return t;
    }

    protected T Voeg<T>(T c, int onder = 8, int? breed = null) where T : Control
    {
        // Vinkjes en teksten meten zichzelf. De rest passend binnen de breedte.
        if (c is not (Vinkje or Tekstje)) c.Width = breed ?? Breed;
        c.Margin = new(0, 0, 0, D(onder));
        Inhoud.Controls.Add(c);
        return c;
    }

    protected Knop KnopToe(string tekst, DialogResult r = DialogResult.None, bool accent = false)
    {
        Knop k = new(tekst, accent) { Margin = new(D(8), 0, 0, 0) };
        k.Pas();
        k.Click += (_, _) =>
        {
            // Buttons made with None do nothing here and leave closing to handlers added
            // elsewhere, as in Vraag.
            if (r == DialogResult.None) return;
            // OK closes only when Controleer passes. Cancel and other results close without
            // checking.
            if (r == DialogResult.OK && !Controleer()) return;
            DialogResult = r; Close();
        };
        _knoppen.Controls.Add(k);
        // De knop met accent is die waar met Enter op gedrukt wordt.
        if (accent) _standaardKnop = k;
        return k;
    }

    private Knop _standaardKnop;

    protected virtual bool Controleer() => true;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            DialogResult = DialogResult.Cancel;
            Close();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Enter && ActiveControl is not Knop && _standaardKnop != null
              // In een veld met meer regels hoort Enter een nieuwe regel te openen.
              && (ActiveControl as Veld)?.Invoer.Multiline != true)
        {
            e.Handled = e.SuppressKeyPress = true;
            _standaardKnop.Focus();
            if (Controleer()) { DialogResult = DialogResult.OK; Close(); }
        }
        base.OnKeyDown(e);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // De eerste invoer, bovenaan.
        foreach (Control c in Inhoud.Controls) if (c is Veld v) { v.Invoer.Focus(); return; }
    }

    /// <summary>
    /// Een vraag stellen en het nummer van de gekozen knop teruggeven, -1 als het venster zonder keuze sluit.
    /// </summary>
    public static int Vraag(IWin32Window eigenaar, string titel, string tekst, params string[] knoppen)
    {
        using Dialoog d = new(titel);
        d.Uitleg(tekst, false, 4);
        int gekozen = -1;
        // With no buttons given, a single "OK" is shown.
        if (knoppen.Length == 0) knoppen = ["OK"];
        // The button row flows right to left, so adding from last to first shows the buttons in
        // the given order. knoppen[0] ends up leftmost and is the accent button.
        for (int k = knoppen.Length - 1; k >= 0; k--)
        {
            int i = k;
            // Each lambda captures its own copy i, so it reports the right index. Closing any
            // other way leaves gekozen at -1.
            d.KnopToe(knoppen[k], DialogResult.None, k == 0).Click += (_, _) => { gekozen = i; d.DialogResult = DialogResult.OK; d.Close(); };
        }
        d.ShowDialog(eigenaar);
        return gekozen;
    }

    public static void Melding(IWin32Window eigenaar, string titel, string tekst) => Vraag(eigenaar, titel, tekst, "OK");
}

/// <summary>
/// Het wachtwoord voor een PDF die schuilgaat.
/// </summary>
public sealed class WachtwoordVragen : Dialoog
{
    public string Wachtwoord => _veld.Text;
    private readonly Veld _veld = new(true);

    public WachtwoordVragen(string bestand, bool fout) : base("Wachtwoord nodig")
    {
        Uitleg($"{bestand} is beveiligd. Vul het wachtwoord in om het te openen.");
        // Shown only after a wrong attempt, as a red line under the explanation.
        if (fout) Uitleg("Dat wachtwoord klopt niet. Probeer het nog eens.").ForeColor = Stijl.Fout;
        Voeg(_veld);
        KnopToe("Annuleren", DialogResult.Cancel);
        KnopToe("Openen", DialogResult.OK, true);
    }
}

/// <summary>
/// Het nieuwe wachtwoord, twee keer zodat een typfout niet wordt opgeslagen.
/// </summary>
public sealed class BeveiligDialoog : Dialoog
{
    public string Wachtwoord => _een.Text;
    public bool Afdrukken => _afdrukken.Aan;
    public bool Kopieren => _kopieren.Aan;
    private readonly Veld _een = new(true), _twee = new(true);
    private readonly Vinkje _afdrukken = new("Afdrukken toestaan", true), _kopieren = new("Tekst kopiëren toestaan", true);
    private readonly Tekstje _fout;

    public BeveiligDialoog() : base("Beveiligen met wachtwoord")
    {
        Uitleg("Wie de PDF opent, moet dit wachtwoord invullen. Versleuteld met AES-256; zonder wachtwoord is de inhoud niet te lezen. Je krijgt een nieuw bestand, het origineel blijft zoals het is.", true, 12);
        Kopje("Wachtwoord"); Voeg(_een);
        Kopje("Nog een keer"); Voeg(_twee, 12);
        Voeg(_afdrukken, 4); Voeg(_kopieren, 4);
        // An empty placeholder that Controleer fills with an error message.
        _fout = Uitleg("", true, 0);
        _fout.ForeColor = Stijl.Fout;
        KnopToe("Annuleren", DialogResult.Cancel);
        KnopToe("Beveiligen", DialogResult.OK, true);
    }

    protected override bool Controleer()
    {
        // Length is checked before matching: "abc" typed twice still gets the length message.
        _fout.Text = _een.Text.Length < 4 ? "Kies een wachtwoord van minstens 4 tekens." : _een.Text != _twee.Text ? "De twee wachtwoorden zijn niet hetzelfde." : "";
        // The error text can change height, so the layout is recalculated.
        Herschik();
        return _fout.Text == "";
    }
}
