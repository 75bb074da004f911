/*
 * Splits a page's raw content stream into drawing operations. A byte scanner skips whitespace and
 * comments and sorts each token into string, dictionary, array, name, number or operator. Every
 * non-operator token is kept as an argument until an operator closes the operation. Helpers
 * measure strings and nested structures, and they also report whether any non-empty string was
 * seen. All positions are byte offsets into the same array, so a caller can copy untouched
 * stretches verbatim.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Pdf;

/// <summary>Kent de tekenopdrachten van een PDF-pagina, en kan een tekstopdracht uitschakelen of opschuiven, een plaatje vervangen of een hele pagina door een plaatje vervangen.</summary>
public static partial class Ingreep
{  /// <summary>Een witruimte-teken in een PDF.</summary>
   static bool Wit(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;

   /// <summary>Een teken dat een naam of een getal beëindigt.</summary>
   static bool Grens(byte b) => Wit(b) || b is (byte)'%' or (byte)'(' or (byte)')' or (byte)'/' or (byte)'<' or (byte)'>'
      or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}';

   /// <summary>Knip de code van een pagina op in tekenopdrachten, elk met de argumenten die ervoor staan.</summary>
   public static List<Opdracht> Knip(byte[] c)
   { var lijst = new List<Opdracht>();
     // Argument spans of the operation being read: start, exclusive end and kind. 's' is a string,
     // '<' a dictionary, '[' an array, '/' a name, 'n' a number and 'x' a stray delimiter or a
     // true/false/null keyword.
     var args   = new List<(int S, int E, char K)>();
     // Whether the current operation's arguments hold a non-empty string; reset after each
     // operation.
     bool tekst = false;
     // Sum of the numbers in a compound argument that come before its first non-empty string.
     double voorloop = 0;
     // Offset of the operation's first token, so Begin covers its arguments as well; -1 means no
     // token has been read yet.
     int opdrachtBegin = -1;
     int i = 0, n = c.Length;
     while (true)
     {  i = Overslaan(c, i);
        if (i >= n) break;
        int start = i;
        // De soort van dit object: tekst (s), naam (/), een getal (n) of ander werk (o).
        char soort;
        byte eerste = c[i];
        if (eerste == '(')
        {  i = Tekst(c, i, out bool t);
           soort = 's'; tekst |= t;
        }
        else if (eerste == '<' && i + 1 < n && c[i + 1] == '<')
        {  i = Samengesteld(c, i, ref tekst, ref voorloop);
           soort = '<';
        }
        else if (eerste == '<')
        {  i = Hex(c, i, out bool t);
           soort = 's'; tekst |= t;
        }
        else if (eerste == '[')
        {  i = Samengesteld(c, i, ref tekst, ref voorloop);
           soort = '[';
        }
        else if (eerste == '/')
        {  i++;
           while (i < n && !Grens(c[i])) i++;
           soort = '/';
        }
        else if (eerste is (byte)')' or (byte)'>' or (byte)']' or (byte)'{' or (byte)'}')
        {  i++;
           soort = 'x';
        }
        else
        {  while (i < n && !Grens(c[i])) i++;
           // Any token that starts with a digit, sign or dot is a number even if it does not
           // parse; every other undelimited token is an operator.
           soort = eerste is (>= (byte)'0' and <= (byte)'9') or (byte)'+' or (byte)'-' or (byte)'.' ? 'n' : 'o';
        }
        if (opdrachtBegin < 0) opdrachtBegin = start;
        if (soort != 'o')
        {  args.Add((start, i, soort)); continue;
        }
        string naam = Encoding.Latin1.GetString(c, start, i - start);
        // 'true', 'false' en 'null' zijn waarden, geen opdracht.
        if (naam is "true" or "false" or "null")
        {  args.Add((start, i, 'x')); continue;
        }
        if (naam == "BI") i = Inlinebeeld(c, i);   // de afbeelding staat ín de code, tussen 'BI' en 'EI'
        lijst.Add(new Opdracht { Naam = naam, Begin = opdrachtBegin, Eind = i, Argumenten = args,
                                 HeeftTekst = tekst, Voorloop = voorloop });
        args = new(); opdrachtBegin = -1; tekst = false; voorloop = 0;   // de volgende opdracht krijgt vanzelf een eigen voorloop
     }
     return lijst;
   }

   /// <summary>
   /// Returns the offset of the next token, or c.Length if the code ends first.
   /// </summary>
   static int Overslaan(byte[] c, int i)
   {  while (i < c.Length)
      {  if (Wit(c[i])) { i++; continue; }
         if (c[i] != '%') break;
         while (i < c.Length && c[i] is not (10 or 13)) i++;   // commentaar loopt tot het eind van de regel
      }
      return i;
   }

   /// <summary>
   /// Scans a literal string from its '(' and counts nested parentheses. A backslash skips the next
   /// byte, so an escaped ')' does not close the string. vol is true when at least one byte lies
   /// between the outer parentheses: '()' gives false and '(a)' gives true. An unclosed string runs
   /// to the end of the code.
   /// </summary>
   static int Tekst(byte[] c, int i, out bool vol)
   {  int haken = 0, begin = i;
      for (; i < c.Length; i++)
      {  if (c[i] == '\\') { i++; continue; }
         if (c[i] == '(') haken++;
         else if (c[i] == ')' && --haken == 0) { i++; break; }
      }
      i = Math.Min(i, c.Length);
      vol = i - begin > 2;
      return i;
   }

   /// <summary>Een hexadecimale tekenreeks tussen '&lt;' en '&gt;'; 'vol' zegt of er iets in staat.</summary>
   static int Hex(byte[] c, int i, out bool vol)
   {  vol = false;
      i++;
      // Any byte that is not whitespace marks the string as non-empty, so '< >' counts as empty.
      for (; i < c.Length && c[i] != '>'; i++) if (!Wit(c[i])) vol = true;
      return Math.Min(i + 1, c.Length);
   }

   /// <summary>
   /// Skips a dictionary or array from its opening bracket. '&lt;&lt;'/'&gt;&gt;' and '['/']' share
   /// one depth counter, and the result is the offset after the bracket that brings the depth back
   /// to zero. Strings inside set tekst. While tekst is still false, each parseable number is added
   /// to voorloop, so '[-250 (ab) 30 (c)]' adds -250 only.
   /// </summary>
   static int Samengesteld(byte[] c, int i, ref bool tekst, ref double voorloop)
   {  int diep = 0;
      while (i < c.Length)
      {  i = Overslaan(c, i);
         if (i >= c.Length) break;
         byte k = c[i];
         if (k == '(') { i = Tekst(c, i, out bool tt); tekst |= tt; continue; }
         if (k == '<' && i + 1 < c.Length && c[i + 1] == '<') { diep++; i += 2; continue; }
         if (k == '>' && i + 1 < c.Length && c[i + 1] == '>') { i += 2; if (--diep <= 0) return i; continue; }
         if (k == '<') { i = Hex(c, i, out bool h); tekst |= h; continue; }
         if (k == '[') { diep++; i++; continue; }
         if (k == ']') { i++; if (--diep <= 0) return i; continue; }

         // Names and other tokens are read up to the next delimiter; their first byte is always
         // consumed, so the loop always advances.
         int s = i++;
         while (i < c.Length && !Grens(c[i])) i++;
         if (!tekst && Getal(c, s, i) is { } v) voorloop += v;
      }
      return i;
   }

   static double? Getal(byte[] c, int s, int e) =>
      double.TryParse(Encoding.Latin1.GetString(c, s, e - s), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;

   /// <summary>Het plaatje tussen 'BI' en 'EI' overslaan. 'EI' is kort, en komt tussen de bytes van een afbeelding vanzelf voor: daarom moeten de bytes erna leesbaar zijn. Ontbreekt 'EI', dan loopt het plaatje tot het eind van de code.</summary>
   static int Inlinebeeld(byte[] c, int i)
   {  while (i + 2 < c.Length && (!Wit(c[i]) || c[i + 1] != 'I' || c[i + 2] != 'D' || i + 3 < c.Length && !Wit(c[i + 3]))) i++;
      // Skips the whitespace, 'ID' and the single byte after it, so i lands on the first data
      // byte.
      i = Math.Min(i + 4, c.Length);
      for (; i + 1 < c.Length; i++)
      {  if (c[i] == 'E' && c[i + 1] == 'I' && Wit(c[i - 1]) && (i + 2 >= c.Length || Wit(c[i + 2])))
         {  bool ok = true;
            // Accepts 'EI' only when up to 16 following bytes are all printable ASCII or
            // whitespace.
            for (int k = i + 2; k < Math.Min(c.Length, i + 18); k++)
               if (c[k] > 126 || (c[k] < 32 && !Wit(c[k]))) { ok = false; break; }
            if (ok) return i + 2;
         }
      }
      return c.Length;
   }
}
