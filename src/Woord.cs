namespace Pdf;

/// Een woord op een pagina, met zijn linker- en rechterpunt en zijn hoogte
public sealed record Woord(string Tekst, PointF Links, PointF Rechts, float Hoogte);
