/*
 * Draws a 34-unit ring with a number centred inside it. SetCount stores the count and the parsed
 * colour on the inner Ring and asks for a repaint. Any pointer press on the control raises
 * Clicked, which carries no arguments.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Lumina.Mac.Ui;

/// <summary>A ring with a count. Clicking it raises <see cref="Clicked"/>.</summary>
public sealed class Badge : Overlay
{
    readonly Ring ring = new() { Width = 34, Height = 34 };

    public event Action? Clicked;

    public Badge()
        : base(17)
    {
        Content = ring;
        Cursor = new Cursor(StandardCursorType.Hand);
        PointerPressed += (_, _) => Clicked?.Invoke();
    }

    public void SetCount(int n, string color)
    {
        // Count is set before the colour is parsed, so if Color.Parse throws, the new count is
        // kept but no repaint is requested.
        ring.Count = n;
        ring.Color = Color.Parse(color);
        ring.InvalidateVisual();
    }

    sealed class Ring : Control
    {
        public int Count;
        public Color Color = Look.Bad;

        public override void Render(DrawingContext dc)
        {
            // The ring is centred in Bounds; radius 12.5 plus half the 2.4 pen gives 13.7, which
            // stays inside the 34×34 box.
            var c = new Point(Bounds.Width / 2, Bounds.Height / 2);
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color), 2.4), c, 12.5, 12.5);
            var t = new FormattedText(
                Count.ToString(),
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, weight: FontWeight.Bold),
                13,
                Brushes.White);
            // Subtracting half the text's width and height centres the number on the ring's centre
            // point.
            dc.DrawText(t, new Point(c.X - t.Width / 2, c.Y - t.Height / 2));
        }
    }
}
