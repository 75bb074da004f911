/*
 * The settings of this PC: window size, text size, the last update check and the remembered
 * signature, kept as JSON in the user's profile. Laad gives the defaults when there is no file or
 * it can't be read; in test mode Bewaar writes nothing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pdf;

public sealed class Instellingen
{
    public int Breedte { get; set; } = 1200;
    public int Hoogte { get; set; } = 800;
    public bool Groot { get; set; }
    public float Tekstgrootte { get; set; } = 11f;
    public DateTime LaatsteUpdateCheck { get; set; }
    /// <summary>Getekende handtekening: per lijn x, y, x, y, … in verhoudingen van het vak.</summary>
    public List<float[]>? Handtekening { get; set; }
    /// <summary>Breedte, hoogte en dikte van de getekende handtekening.</summary>
    public float[]? HandtekeningMaat { get; set; }
    /// <summary>Of een gekozen afbeelding als handtekening.</summary>
    public byte[]? HandtekeningBeeld { get; set; }
    public bool HandtekeningJpeg { get; set; }

    [JsonIgnore] public bool Proefstand { get; set; }

    public static string Map => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PDF");
    static string Pad => Path.Combine(Map, "instellingen.json");

    public static Instellingen Laad()
    {
        try { return File.Exists(Pad) ? JsonSerializer.Deserialize<Instellingen>(File.ReadAllText(Pad)) ?? new() : new(); }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return new(); }
    }

    public void Bewaar()
    {
        if (Proefstand) return;
        Directory.CreateDirectory(Map);
        File.WriteAllText(Pad, JsonSerializer.Serialize(this));
    }

    public Opplak? LeesHandtekening()
    {
        if (HandtekeningBeeld != null)
            return new AfbeeldingOpplak { Bytes = HandtekeningBeeld, IsJpeg = HandtekeningJpeg };
        if (Handtekening == null || HandtekeningMaat is not [var w, var h, var dikte]) return null;
        return new HandtekeningOpplak
        {
            Vak = new RectangleF(0, 0, w, h),
            Dikte = dikte,
            Lijnen = [.. Handtekening.Select(l => Enumerable.Range(0, l.Length / 2).Select(i => new PointF(l[2 * i], l[2 * i + 1])).ToArray())]
        };
    }

    /// <summary>Onthoudt de handtekening, of vergeet hem met null.</summary>
    public void ZetHandtekening(Opplak? h)
    {
        HandtekeningBeeld = (h as AfbeeldingOpplak)?.Bytes;
        HandtekeningJpeg = h is AfbeeldingOpplak { IsJpeg: true };
        Handtekening = (h as HandtekeningOpplak)?.Lijnen.Select(l => l.SelectMany(p => new[] { p.X, p.Y }).ToArray()).ToList();
        HandtekeningMaat = h is HandtekeningOpplak t ? [t.Vak.Width, t.Vak.Height, t.Dikte] : null;
        Bewaar();
    }
}
