/*
 * Draws the app mark into any drawing context: a diagonal gradient rounded square with a
 * near-white star on top. Paint does all the drawing. Bitmap renders it off-screen at a fixed
 * pixel size, and View renders it into a control's bounds with the current accent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Lumina.Mac.Ui;

/// <summary>The four-point star, shared by Lumina's own window and the Dock tile.</summary>
public static class LogoMark
{
    /// <summary>One definition for the window view and the Dock tile below;
    /// neither wants to draw it twice.</summary>
    public static void Paint(DrawingContext dc, Rect r, Color accent)
    {
        // Corner radius is 28% of the width on both axes, so a 100-wide rect gets 28-unit corners.
        dc.DrawRectangle(new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Look.Lighten(accent, 1.35), 0),
                new GradientStop(Look.Darken(accent, 1.5), 1),
            },
        }, null, r, r.Width * 0.28, r.Width * 0.28);

        double cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2, k = r.Width * 0.27;
        // Each quadratic curve runs between two tips and uses the centre as its control point,
        // which bows every side inward. For a 100-wide rect, k is 27, so the tips sit 27 units
        // from the centre.
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            var c = new Point(cx, cy);
            g.BeginFigure(new Point(cx, cy - k), true);
            g.QuadraticBezierTo(c, new Point(cx + k, cy), true);
            g.QuadraticBezierTo(c, new Point(cx, cy + k), true);
            g.QuadraticBezierTo(c, new Point(cx - k, cy), true);
            g.QuadraticBezierTo(c, new Point(cx, cy - k), true);
            g.EndFigure(true);
        }
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(245, 255, 255, 255)), null, geo);
    }

    public static RenderTargetBitmap Bitmap(int size, Color? color = null)
    {
        var bmp = new RenderTargetBitmap(new PixelSize(size, size));
        using var dc = bmp.CreateDrawingContext();
        // Insets by 4% on each side, so at size 64 the mark spans 2.56 to 61.44 pixels.
        Paint(dc, new Rect(size * 0.04, size * 0.04, size * 0.92, size * 0.92),
            color ?? Look.Accent);
        return bmp;
    }

    public sealed class View : Control
    {
        public override void Render(DrawingContext dc) => Paint(dc, new Rect(Bounds.Size), Look.Accent);
    }
}
