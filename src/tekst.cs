/*
 * Holds data for text pieces, placed images and recognised text lines, with a text piece's scale
 * and height computed from its matrix on each read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Native;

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
