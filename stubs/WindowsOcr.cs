/*
 * Stand-in for the Windows OCR API (Windows.Media.Ocr and the few WinRT types around it) that
 * src/Ocr.cs calls and mono on Linux lacks. Only the members Ocr.cs uses are here. Recognition
 * is handed on to Debian's tesseract-ocr: the bitmap goes to the `tesseract` command as a PNG,
 * and its TSV output gives the words with their boxes, grouped into lines.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using Windows.Storage.Streams;

namespace WinRT
{
    /// <summary>Leeg: src/Ocr.cs noemt deze namespace, maar roept er niets uit aan.</summary>
    internal static class CastExtensions { }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { byte[] Gegevens { get; } }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        private sealed class Buffer(byte[] gegevens) : IBuffer { public byte[] Gegevens => gegevens; }
        public static IBuffer AsBuffer(this byte[] gegevens) => new Buffer(gegevens);
    }
}

namespace Windows.Foundation
{
    public readonly record struct Rect(double X, double Y, double Width, double Height)
    {
        public double Left => X;
        public double Top => Y;
        public double Right => X + Width;
        public double Bottom => Y + Height;
    }
}

namespace Windows.Globalization
{
    /// <summary>Een taal; LanguageTag zoals "nl", Tesseract is de naam van tesseracts taalbestand ("nld").</summary>
    public sealed class Language(string languageTag, string tesseract)
    {
        public string LanguageTag => languageTag;
        public string Tesseract => tesseract;
        public string DisplayName => CultureInfo.GetCultureInfo(languageTag).NativeName;
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 }
    public enum BitmapAlphaMode { Premultiplied }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal Bitmap Beeld { get; }

        private SoftwareBitmap(Bitmap beeld) => Beeld = beeld;

        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer buffer, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha)
        {
            var b = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var d = b.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int rij = 0; rij < height; rij++)
                Marshal.Copy(buffer.Gegevens, rij * width * 4, d.Scan0 + rij * d.Stride, width * 4);
            b.UnlockBits(d);
            return new SoftwareBitmap(b);
        }

        public void Dispose() => Beeld.Dispose();
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    public sealed class OcrWord(string text, Rect boundingRect)
    {
        public string Text => text;
        public Rect BoundingRect => boundingRect;
    }

    public sealed class OcrLine(IReadOnlyList<OcrWord> words) { public IReadOnlyList<OcrWord> Words => words; }

    public sealed class OcrResult(IReadOnlyList<OcrLine> lines)
    {
        public IReadOnlyList<OcrLine> Lines => lines;
        /// <summary>Tesseract zet de regels zelf recht en geeft woorden in het beeld zoals het is.</summary>
        public double? TextAngle => null;
    }

    public sealed class OcrEngine
    {
        private OcrEngine(Language taal) => RecognizerLanguage = taal;

        public Language RecognizerLanguage { get; }

        /// <summary>De grootste breedte of hoogte die tesseract leest.</summary>
        public static uint MaxImageDimension => 32767;

        /// <summary>De talen waarvoor tesseract een taalbestand heeft; leeg als tesseract er niet is.</summary>
        public static IReadOnlyList<Language> AvailableRecognizerLanguages
        {
            get
            {
                string uit;
                try { uit = Tesseract("--list-langs"); }
                catch (System.ComponentModel.Win32Exception) { return []; }
                var culturen = CultureInfo.GetCultures(CultureTypes.NeutralCultures);
                return [.. uit.Split('\n').Select(r => r.Trim())
                    .Select(code => (code, cultuur: culturen.FirstOrDefault(c => c.ThreeLetterISOLanguageName == code && c.Name != "")))
                    .Where(t => t.cultuur != null)
                    .Select(t => new Language(t.cultuur!.Name, t.code))];
            }
        }

        public static OcrEngine? TryCreateFromLanguage(Language taal) =>
            AvailableRecognizerLanguages.Any(l => l.Tesseract == taal.Tesseract) ? new OcrEngine(taal) : null;

        public static OcrEngine? TryCreateFromUserProfileLanguages()
        {
            var taal = AvailableRecognizerLanguages.FirstOrDefault(l => l.LanguageTag == CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
            return taal == null ? null : new OcrEngine(taal);
        }

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap beeld) => Task.Run(() =>
        {
            string png = Path.Combine(Path.GetTempPath(), $"ocr-{Guid.NewGuid():N}.png");
            try
            {
                beeld.Beeld.Save(png, ImageFormat.Png);
                // TSV: level, page, block, paragraph, line, word, left, top, width, height, conf, text.
                var woorden = Tesseract($"\"{png}\" stdout -l {RecognizerLanguage.Tesseract} tsv").Split('\n').Skip(1)
                    .Select(r => r.TrimEnd('\r').Split('\t'))
                    .Where(k => k.Length >= 12 && k[0] == "5" && k[11].Trim() != "");
                return new OcrResult([.. woorden
                    .GroupBy(k => (k[2], k[3], k[4]))
                    .Select(regel => new OcrLine([.. regel.Select(k => new OcrWord(k[11],
                        new Rect(double.Parse(k[6]), double.Parse(k[7]), double.Parse(k[8]), double.Parse(k[9]))))]))]);
            }
            finally { File.Delete(png); }
        });

        private static string Tesseract(string argumenten)
        {
            using var p = Process.Start(new ProcessStartInfo("tesseract", argumenten)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            })!;
            p.ErrorDataReceived += (_, _) => { };
            p.BeginErrorReadLine();
            string uit = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return uit;
        }
    }
}
