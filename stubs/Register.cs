/*
 * Stand-in for the one part of the Windows registry that src/Lettertype.cs reads: the list of
 * installed fonts under SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts, as "name (TrueType)"
 * with the font file. On Windows it hands on to the real registry. Under mono on Linux, whose
 * registry has no such list, fontconfig gives it: fc-list names the installed fonts, and fc-match
 * the substitutes for the Windows fonts that PDFs name (Arial, Times New Roman, Courier New,
 * Segoe UI), as Windows itself has them.
 */
using System.Diagnostics;

namespace Pdf;

internal sealed class Registry(Microsoft.Win32.RegistryKey echt, bool lettertypen)
{
    public static readonly Registry LocalMachine = new(Microsoft.Win32.Registry.LocalMachine, true);
    public static readonly Registry CurrentUser = new(Microsoft.Win32.Registry.CurrentUser, false);

    public sealed class Sleutel(Dictionary<string, object?> waarden) : IDisposable
    {
        public string[] GetValueNames() => [.. waarden.Keys];
        public object? GetValue(string naam) => waarden.TryGetValue(naam, out var w) ? w : null;
        public void Dispose() { }
    }

    public Sleutel? OpenSubKey(string naam)
    {
        if (Environment.OSVersion.Platform != PlatformID.Unix)
        {
            using var k = echt.OpenSubKey(naam);
            return k == null ? null : new Sleutel(k.GetValueNames().ToDictionary(n => n, n => k.GetValue(n)));
        }
        return lettertypen && naam.EndsWith(@"\Fonts") ? new Sleutel(Fontconfig()) : null;
    }

    private static Dictionary<string, object?> Fontconfig()
    {
        var uit = new Dictionary<string, object?>();
        void Voeg(string familie, string stijl, string pad)
        {
            stijl = string.Join(" ", stijl.Split(' ').Where(s => s is "Bold" or "Italic" or "Oblique"));
            uit[$"{familie}{(stijl == "" ? "" : " " + stijl)} (TrueType)"] = pad.Trim();
        }
        foreach (var regel in Fc("fc-list", ": file family style").Split('\n'))
            if (regel.Split(':') is [var pad, var familie, var stijl, ..])
                Voeg(familie.Split(',')[0].Trim(), stijl.Replace("style=", "").Split(',')[0], pad);
        foreach (var familie in new[] { "Arial", "Times New Roman", "Courier New", "Segoe UI", "Segoe UI Symbol" })
            foreach (var stijl in new[] { "Regular", "Bold", "Italic", "Bold Italic" })
                Voeg(familie, stijl, Fc("fc-match", $"-f %{{file}} \"{familie}:style={stijl}\""));
        return uit;
    }

    private static string Fc(string opdracht, string argumenten)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(opdracht, argumenten) { UseShellExecute = false, RedirectStandardOutput = true })!;
            string uit = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return uit;
        }
        catch (System.ComponentModel.Win32Exception) { return ""; }
    }
}
