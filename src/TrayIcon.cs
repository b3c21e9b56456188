using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;

namespace Ablage;

/// The 32 px notification-area glyph (2.6 stroke),
/// tinted for the taskbar carrying it — dark glyph on a light taskbar, white on dark — and
/// updated over a run: a progress ring during transfers, a dot for unseen arrivals.
public static class TrayIcon
{
    private static readonly Dictionary<string, ImageSource> Cache = [];

    public static System.Drawing.Icon Icon(double? progress, bool dark, int count)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create((BitmapSource)Render(progress, dark, count)));
        using var png = new MemoryStream();
        encoder.Save(png);
        var bytes = png.ToArray();
        using var ico = new MemoryStream();
        var w = new BinaryWriter(ico);
        // ICONDIR + a single 32x32x32 PNG-compressed image (valid since Windows Vista).
        w.Write((short)0); w.Write((short)1); w.Write((short)1);
        // Width and height are 32 each, followed by a colour count of 0 and a reserved byte.
        w.Write((byte)32); w.Write((byte)32); w.Write((byte)0); w.Write((byte)0);
        // One plane at 32 bits per pixel.
        w.Write((short)1); w.Write((short)32);
        w.Write(bytes.Length);
        // The image data starts after the 6-byte header and the single 16-byte entry, at offset
        // 22.
        w.Write(6 + 16);
        w.Write(bytes);
        ico.Position = 0;
        return new System.Drawing.Icon(ico);
    }

    /// `progress`: null or negative → idle glyph · 0…1 → determinate ring.
    public static ImageSource Render(double? progress, bool dark, int count)
    {
        // Progress is rounded to 5% steps to keep the cache small: 0.43 × 20 = 8.6, which rounds
        // to 9 and gives 0.45. Null maps to −1, and a negative input stays negative, so both give
        // the idle glyph.
        var step = progress is null ? -1d : Math.Round(progress.Value * 20) / 20;
        // Counts above 10 share one key.
        var key = $"{step}|{dark}|{Math.Min(count, 10)}";
        if (Cache.TryGetValue(key, out var hit)) return hit;
        var fg = dark ? Colors.White : Color.FromRgb(0x1a, 0x1a, 0x1a);
        var v = new DrawingVisual();
        using (var c = v.RenderOpen())
        {
            var brush = new SolidColorBrush(fg);
            var pen = new Pen(brush, 2.6) { LineJoin = PenLineJoin.Round };
            // With a ring around it, the in-tray is ~28% smaller.
            double s = step >= 0 ? 0.72 : 1;
            // Scaling about (16,16) shrinks the in-tray toward the centre so it stays inside the
            // ring.
            c.PushTransform(new ScaleTransform(s, s, 16, 16));
            c.DrawRoundedRectangle(null, pen, new Rect(10, 4, 12, 12), 1.5, 1.5);
            var path = new StreamGeometry();
            using (var ctx = path.Open())
            {
                ctx.BeginFigure(new Point(5, 15), false, false);
                ctx.LineTo(new Point(5, 26), true, true);
                ctx.LineTo(new Point(27, 26), true, true);
                ctx.LineTo(new Point(27, 15), true, true);
            }
            c.DrawGeometry(null, pen, path);
            c.DrawLine(new Pen(brush, 2.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, new Point(12, 20.5), new Point(20, 20.5));
            c.Pop();

            if (step >= 0)
            {
                // Determinate ring: in glyph colour over a wash.
                var ring = new Pen(new SolidColorBrush(Color.FromArgb(0x46, fg.R, fg.G, fg.B)), 2.4);
                // The radius of 14.5 plus half the 2.6 stroke reaches 15.8, just inside the 32 px
                // edge.
                c.DrawEllipse(null, ring, new Point(16, 16), 14.5, 14.5);
                var arc = new StreamGeometry();
                // Clamped so a tiny value still shows a stub, and a full value never makes the
                // start and end points meet, which would draw no arc.
                double a = Math.Max(.05, Math.Min(.999, step)) * 2 * Math.PI;
                using (var ctx = arc.Open())
                {
                    ctx.BeginFigure(new Point(16, 1.5), false, false);
                    // The angle is measured clockwise from the top. For step 0.25, a = π/2 and the
                    // end is (30.5,16); past half a turn, the large-arc flag is needed.
                    ctx.ArcTo(new Point(16 + 14.5 * Math.Sin(a), 16 - 14.5 * Math.Cos(a)),
                        new Size(14.5, 14.5), 0, a > Math.PI, SweepDirection.Clockwise, true, false);
                }
                c.DrawGeometry(null, new Pen(new SolidColorBrush(fg), 2.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, arc);
            }
            else if (count > 0)
            {
                // Unseen arrivals: a dot over the corner, ringed so it reads on any colour.
                var accent = Native.Accent();
                c.DrawEllipse(new SolidColorBrush(accent), new Pen(new SolidColorBrush(dark ? Color.FromRgb(32,32,32) : Colors.White), 1.5), new Point(25.5, 6.5), 6, 6);
            }
        }
        // At 96 dpi, 32 units render as exactly 32 pixels.
        var bmp = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(v);
        // Frozen because the same bitmap is handed out from the cache on every hit.
        bmp.Freeze();
        Cache[key] = bmp;
        return bmp;
    }
}
