/*
 * Holds data for text pieces, placed images and recognised text lines, with a text piece's scale
 * and height computed from its matrix on each read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using static Pdf.Native;

namespace Pdf;

public sealed class Stuk
{
  public nint Object;
  public nint Letter;
  public float Grootte;
  public Matrix M;
  public Matrix Eigen;
  public int Modus;

  public readonly List<Stuk> Dubbel = [];

  /// <summary>
  /// The scale is the length of the matrix's horizontal axis, so A=3 and B=4 give 5.
  /// </summary>
  public double Schaal => Math.Sqrt((double)M.A * M.A + (double)M.B * M.B);

  // De hoogte is de grootte maal de lengte van de verticale as van de matrix.
  public double Hoogte => Math.Abs(Grootte) * Math.Sqrt((double)M.C * M.C + (double)M.D * M.D);
}

public sealed class Beeld
{
  public nint Object;
  public Plek Plek;
  public RectangleF Vak;
  public int Breed;
  public int Hoog;
}

public sealed class Regel
{
  public int Nummer;
  public int Van;
  public int Tot;
  public RectangleF Vak;
  public string Tekst = "";
  public Stuk Eerste;
}

/// <summary>Waar een object staat: het pad door de formulieren en zijn nummer op dat niveau.</summary>
public sealed record Plek(int[] Formulieren, int Nummer)
{
  public string Niveau => string.Join(",", Formulieren);
}

/// <summary>Eén teken van de pagina: de letter, het stuk waar hij uit komt (of -1), zijn oorsprong en vak.</summary>
public struct Teken
{
  public char C;
  public int Stuk;
  public double X, Y;
  public RectangleF Vak;
}
