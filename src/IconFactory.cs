/*
 * Renders a square icon of the requested pixel size into a frozen bitmap: a rounded square, a
 * white speech bubble made of an ellipse plus a triangular tail, and the text "AI" centred on the
 * ellipse. Every coordinate is a fraction of size, so one call serves any icon size.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SELTERO.Addin
{
    /// <summary>Draws the ribbon button's icon in code: a blue rounded square with a white speech bubble.</summary>
    public static class IconFactory
    {
        public static ImageSource Build(int size)
        {
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(0x1E, 0x5A, 0xA8)), null,
                    new Rect(0, 0, size, size), size * 0.18, size * 0.18);
                // For size 32 the ellipse is centred at (16, 14.4) with radii 11.52 by 8.96; the
                // text below is centred on the same height, 0.45 of size.
                dc.DrawEllipse(Brushes.White, null, new Point(size * 0.5, size * 0.45), size * 0.36, size * 0.28);
                var tail = new StreamGeometry();
                using (StreamGeometryContext g = tail.Open())
                {
                    g.BeginFigure(new Point(size * 0.3, size * 0.62), true, true);
                    g.LineTo(new Point(size * 0.22, size * 0.88), true, false);
                    g.LineTo(new Point(size * 0.48, size * 0.7), true, false);
                }
                dc.DrawGeometry(Brushes.White, null, tail);
                var text = new FormattedText("AI", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), size * 0.32, new SolidColorBrush(Color.FromRgb(0x1E, 0x5A, 0xA8)), 1.0);
                dc.DrawText(text, new Point((size - text.Width) / 2, size * 0.45 - text.Height / 2));
            }
            // At 96 DPI one drawing unit is one pixel, so the size-by-size drawing fills the
            // bitmap exactly; Freeze then makes it read-only and usable from any thread.
            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
