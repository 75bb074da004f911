/*
 * Reads a page bitmap with Windows OCR and places each recognized word as invisible PDF text.
 * Herken copies the pixels into an opaque BGRA buffer and runs recognition. It rotates the results
 * back by the page's text angle and returns each word in pixels. Zet divides by the render scale,
 * derives font size and reading direction, and maps every word through the page's transform from
 * Omrekening. Motor is created anew on each call of Beschikbaar, Taal and Herken.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using WinRT;
namespace Pdf
{
    /// <summary>Tekstlaag voor gescande pdf's: Windows herkent wat op een scan staat, dat wordt
    /// onzichtbare tekst op de pagina.</summary>
    public static class Ocr
    {
        /// <summary>De motor om mee te lezen: de talen van de gebruiker, anders de eerste die er is.</summary>
        private static OcrEngine? Motor()
        {
            OcrEngine? motor = OcrEngine.TryCreateFromUserProfileLanguages();
            // Falls back to the first installed recognizer language that yields an engine, and
            // returns null when none does.
            return motor ?? OcrEngine.AvailableRecognizerLanguages.Select(OcrEngine.TryCreateFromLanguage)
                .FirstOrDefault(m => m != null);
        }

        public static bool Beschikbaar
        {
            get { try { return Motor() != null; } catch { return false; } }
        }

        public static string Taal
        {
            get { try { return Motor()?.RecognizerLanguage.DisplayName ?? ""; } catch { return ""; } }
        }

        /// <summary>Opschalen: met meer pixels leest windows beter, maar niet voorbij de grootste
        /// maat die de motor aankan.</summary>
        public static float Schaal(SizeF maat) => Math.Min(4.1666665f, Math.Min(9000f, OcrEngine.MaxImageDimension)
            / Math.Max(maat.Width, maat.Height));

        public static async Task<List<Woord>> Herken(Bitmap b)
        {
            OcrEngine? motor = Motor() ?? throw new NotSupportedException(
                "Windows heeft op deze pc geen tekstherkenning. Voeg een taal toe bij Instellingen > Tijd en taal > Taal en regio.");
            BitmapData d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly,
                PixelFormat.Format32bppRgb);
            // The buffer is packed at Width*4 bytes per row while Stride may include padding, so
            // rows are copied one by one.
            byte[] pixels = new byte[b.Width * b.Height * 4];
            for (int rij = 0; rij < b.Height; rij++)
                Marshal.Copy(d.Scan0 + rij * d.Stride, pixels, rij * b.Width * 4, b.Width * 4);
            b.UnlockBits(d);
            // Format32bppRgb does not define the fourth byte, so alpha is forced to 255 to suit
            // the premultiplied BGRA input.
            for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;   // elke pixel volledig dekkend
            using SoftwareBitmap invoer = SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(),
                BitmapPixelFormat.Bgra8, b.Width, b.Height, BitmapAlphaMode.Premultiplied);
            OcrResult? uitslag = await motor.RecognizeAsync(invoer);
            // A null TextAngle counts as zero, which leaves every point unrotated.
            double hoek = (uitslag.TextAngle ?? 0) * Math.PI / 180;
            double cos = Math.Cos(hoek), sin = Math.Sin(hoek);                // OcrLine heeft geen hoek, dus draaien wij terug
            double mx = b.Width / 2.0, my = b.Height / 2.0;
            PointF Terug(double x, double y) =>
                new((float)(mx + (x - mx) * cos - (y - my) * sin), (float)(my + (x - mx) * sin + (y - my) * cos));
            List<Woord> woorden = [];
            foreach (OcrLine lijn in uitslag.Lines)
            {
                // Each word gets the span from the line's lowest Top to its highest Bottom as its
                // height, and that Bottom as the y of both end points, so words on one line share
                // one bottom edge.
                double bovenkant = lijn.Words.Min(w => w.BoundingRect.Top), onderkant = lijn.Words.Max(w => w.BoundingRect.Bottom);
                foreach (OcrWord w in lijn.Words)
                    woorden.Add(new Woord(w.Text, Terug(w.BoundingRect.Left, onderkant),
                        Terug(w.BoundingRect.Right, onderkant), (float)(onderkant - bovenkant)));
            }
            return woorden;
        }

        /// <summary>De onzichtbare letters op een pagina zetten.</summary>
        public static void Zet(PdfDoc doc, int pagina, List<Woord> woorden, float schaal)
        {
            if (woorden.Count == 0) return;
            (double a, double b, double c, double d, double e, double f) = doc.Omrekening(pagina);
            foreach (Woord w in woorden)
            {
                string tekst = Schoon(w.Tekst);
                if (tekst.Length == 0) continue;
                // With Hoogte 50 px and schaal 2, cap is 25 and grootte about 26.9. For a horizontal
                // word (rx 1, ry 0), the baseline then moves about 5.6 page units up from the
                // bottom edge.
                float cap = w.Hoogte / schaal;                                // de pixelhoogte van dit woord is de hoofdletterhoogte
                float grootte = Math.Max(1, cap / 0.93f);                        // in pdf is een hoofdletter maar 0,93 lettergroottes
                double dx = (w.Rechts.X - w.Links.X) / schaal,
                       dy = (w.Rechts.Y - w.Links.Y) / schaal;
                // lengte is the word's length in page units. Words shorter than
                // 0.2 are skipped, which also keeps the division on the next line away from zero.
                double lengte = Math.Sqrt(dx * dx + dy * dy);
                if (lengte < .2) continue;
                double rx = dx / lengte, ry = dy / lengte;                // de leesrichting
                double gx = w.Links.X / schaal + ry * .21 * grootte, gy = w.Links.Y / schaal - rx * .21 * grootte; // de basislijn ligt 0,21 lettergroottes boven de onderkant
                // The linear part c,d,e,f turns both unit vectors and a,b shift the baseline
                // point, so the page transform applies to the direction as well as the origin.
                doc.OnzichtbareTekst(pagina, tekst, grootte, lengte,
                    (c * rx + e * ry, d * rx + f * ry),                       // de richting van de tekst
                    (c * ry - e * rx, d * ry - f * rx),                       // en die loodrecht erop
                    (a + gx * c + gy * e, b + gx * d + gy * f));
            }
            // This runs once, after all words are added; an empty list returns before reaching it.
            doc.Vastleggen(pagina);
        }

        /// <summary>Typografische aanhalingstekens en streepjes omzetten; alleen tekens die het standaardlettertype kent blijven over.</summary>
        private static string Schoon(string s)
        {
            var b = new StringBuilder();
            foreach (char c in s) b.Append(c switch { '‘' or '’' => '\'', '“' or '”' => '"', '–' or '—' => '-', '•' => '·', _ => c });
            // Spaces are dropped along with the other characters. A word made only of unsupported
            // characters becomes empty and is skipped in Zet.
            return new string(b.ToString().Where(c => (c > 32 && c < 127) || (c >= 161 && c <= 255) || c == '€').ToArray());
        }
    }
}
