/*
 * Stand-in: the few newer Windows Forms members that the code calls and Mono's Windows Forms
 * lacks (DPI scaling, SetHighDpiMode, PlaceholderText, the folder dialog's title and start
 * folder). Mono draws at one DPI, so these scale by the screen's DPI and keep the other values
 * beside the control; they do nothing a Mono window cannot show. TekenInBitmap stands in for
 * DrawToBitmap, which under Mono draws a control without its children.
 */
using System.Runtime.CompilerServices;

namespace System.Windows.Forms;

public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

public static class WinFormsAanvulling
{
    private static readonly ConditionalWeakTable<object, string> Teksten = new();
    private static readonly ConditionalWeakTable<object, object> Vlaggen = new();
    private static int? _dpi;

    private static int Dpi
    {
        get
        {
            if (_dpi == null)
            {
                try { using var g = Graphics.FromHwnd(IntPtr.Zero); _dpi = (int)Math.Round(g.DpiX); }
                catch { _dpi = 96; }
            }
            return _dpi.Value;
        }
    }

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode modus) => true;
    }

    extension(Control c)
    {
        public int DeviceDpi => Dpi;
        public int LogicalToDeviceUnits(int waarde) => (int)Math.Round(waarde * Dpi / 96.0);

        /// <summary>Zoals DrawToBitmap, met de zichtbare onderdelen erin, van achter naar voor.</summary>
        public void TekenInBitmap(Bitmap b, Rectangle vak)
        {
            c.DrawToBitmap(b, vak);
            using var g = Graphics.FromImage(b);
            Kinderen(c, g, new Point(vak.X, vak.Y) + (Size)c.PointToScreen(Point.Empty) - (Size)(c.Parent?.PointToScreen(c.Location) ?? c.Location));
        }
    }

    private static void Kinderen(Control ouder, Graphics g, Point oorsprong)
    {
        for (int i = ouder.Controls.Count - 1; i >= 0; i--)
        {
            var kind = ouder.Controls[i];
            if (!kind.Visible || kind.Width <= 0 || kind.Height <= 0) continue;
            using var beeld = new Bitmap(kind.Width, kind.Height);
            kind.DrawToBitmap(beeld, new Rectangle(0, 0, kind.Width, kind.Height));
            var plek = oorsprong + (Size)kind.Location;
            g.DrawImage(beeld, plek);
            Kinderen(kind, g, plek + (Size)kind.PointToScreen(Point.Empty) - (Size)ouder.PointToScreen(kind.Location));
        }
    }

    extension(TextBox t)
    {
        /// <summary>Grijze tekst in het lege veld.</summary>
        public string PlaceholderText
        {
            get => Teksten.TryGetValue(t, out var s) ? s : "";
            set
            {
                Teksten.Remove(t);
                Teksten.Add(t, value);
                if (Vlaggen.TryGetValue(t, out _)) { t.Invalidate(); return; }
                Vlaggen.Add(t, true);
                t.HandleCreated += (_, _) => t.Invalidate();
                t.TextChanged += (_, _) => t.Invalidate();
                t.Paint += (_, e) =>
                {
                    if (t.Text.Length == 0 && !t.Focused)
                        TextRenderer.DrawText(e.Graphics, Teksten.TryGetValue(t, out var p) ? p : "", t.Font,
                            t.ClientRectangle, SystemColors.GrayText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
                };
            }
        }
    }

    extension(FolderBrowserDialog d)
    {
        public bool UseDescriptionForTitle
        {
            get => false;
            set { }
        }

        public string InitialDirectory
        {
            get => d.SelectedPath;
            set => d.SelectedPath = value ?? "";
        }
    }
}
