using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Lumina.Mac.Native;

namespace Lumina.Mac.Ui;

/// <summary>
/// Base of the floating glass windows: borderless, topmost, never taking focus from the app being
/// typed in, sized to its content and shown at a screen point.
/// </summary>
public abstract class Overlay : Window
{
    readonly Border glass;

    protected Overlay(double cornerRadius)
    {
        glass = new Border
        {
            Background = Look.GlassFill(), BorderBrush = Look.Rim, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(cornerRadius), ClipToBounds = true,
        };
        base.Content = glass;
        WindowDecorations = WindowDecorations.None;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        CanResize = false;
        Focusable = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        // Nothing inside takes focus either: a click on a card's button would otherwise move the
        // keyboard focus off the text box being typed in, and the fix it applies would go nowhere.
        Styles.Add(new Style(x => x.Is<InputElement>()) { Setters = { new Setter(FocusableProperty, false) } });
    }

    /// <summary>What the glass surface holds.</summary>
    public new Control? Content { get => glass.Child; set => glass.Child = value; }

    /// <summary>Shows the overlay with its top-left corner at a screen point.</summary>
    public void ShowAt(PixelPoint point)
    {
        Position = point;
        if (!IsVisible) Show();
        Workspace.OrderFront(this);
    }

    /// <summary>Shows the overlay centred at the bottom of the primary screen.</summary>
    public void ShowDocked(int fromBottom)
    {
        Measure(Size.Infinity);
        var area = Screens.Primary?.WorkingArea ?? new PixelRect(0, 0, 1280, 800);
        var scale = Screens.Primary?.Scaling ?? 1;
        ShowAt(new PixelPoint(area.X + (area.Width - (int)(DesiredSize.Width * scale)) / 2,
            area.Bottom - fromBottom - (int)(DesiredSize.Height * scale)));
    }

    public void Dismiss() => Hide();
}
