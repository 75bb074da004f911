/*
 * A modal dialog that, once shown, awaits one step per page index in order, updating the label and
 * a filling bar. Stoppen, Escape and the close box only set a stop flag that is checked between
 * steps. The dialog closes itself after the loop. Loop shows it, rethrows an exception thrown by a
 * step, and returns whether every step finished.
 */
namespace Pdf;

/// <summary>Een naam voor een taak die kan duren, met eromheen de knop Stoppen.</summary>
public sealed class Voortgang : Dialoog
{
    private readonly Tekstje _wat;
    private readonly Panel _balk = new() { BackColor = Stijl.Rand };
    private readonly Panel _vol = new() { BackColor = Stijl.Accent, Width = 0 };
    private bool _stop, _klaar, _af;
    private Exception? _fout;

    private Voortgang(string titel, string wat, int aantal, Func<int, Task> stap) : base(titel, 440)
    {
        _wat = Uitleg(wat, true);
        _balk.Height = _vol.Height = D(6);
        _balk.Controls.Add(_vol);
        Voeg(_balk, 4);
        KnopToe("Stoppen").Click += (_, _) => _stop = true;

        Shown += async (_, _) =>
        {
            try
            {
                // _stop is only checked between steps, so a running step always finishes first.
                for (int i = 0; i < aantal && !_stop; i++)
                {
                    _wat.Text = aantal == 1 ? wat : $"{wat} Pagina {i + 1} van {aantal}.";
                    // Even tijd laten aan het scherm, anders verschijnt er nooit iets.
                    await Task.Delay(15);
                    await stap(i);
                    // Integer arithmetic: a bar 400 wide with 3 pages gives 133 after the first
                    // step and 400 after the last.
                    _vol.Width = _balk.Width * (i + 1) / aantal;
                }
                // Stays false after a stop, and also when a step throws, because the catch skips
                // this line.
                _klaar = !_stop;
            }
            catch (Exception ex) { _fout = ex; }
            // Set before Close so that FormClosing lets this close through instead of cancelling
            // it.
            _af = true;
            DialogResult = _klaar ? DialogResult.OK : DialogResult.Cancel;
            Close();
        };
        // Sluiten met het kruisje kan ook onderweg, en blijft dan staan.
        FormClosing += (_, e) => { if (!_af) { _stop = true; e.Cancel = true; } };
    }

    /// <summary>true als alles af is, false als het gestopt werd.</summary>
    public static bool Loop(IWin32Window eigenaar, string titel, string wat, int aantal, Func<int, Task> stap)
    {
        using var d = new Voortgang(titel, wat, aantal, stap);
        d.ShowDialog(eigenaar);
        // A step's failure surfaces from Loop to the caller rather than staying inside the Shown
        // handler.
        if (d._fout is { } f) throw f;
        return d._klaar;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape only asks for a stop, like the button; the dialog closes once the current step
        // ends.
        if (e.KeyCode == Keys.Escape) { _stop = true; e.Handled = true; } else base.OnKeyDown(e);
    }
}
