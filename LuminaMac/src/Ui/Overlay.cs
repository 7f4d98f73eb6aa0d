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
        SizeChanged += (_, _) => Place();
    }

    /// <summary>What the glass surface holds.</summary>
    public new Control? Content { get => glass.Child; set => glass.Child = value; }

    PixelPoint at;
    int? docked;

    /// <summary>Shows the overlay with its top-left corner at a screen point, moved in as far as it
    /// takes to keep it whole on the screen.</summary>
    public void ShowAt(PixelPoint point)
    {
        (at, docked) = (point, null);
        Present();
    }

    /// <summary>Shows the overlay centred at the bottom of the primary screen.</summary>
    public void ShowDocked(int fromBottom)
    {
        docked = fromBottom;
        Present();
    }

    void Present()
    {
        Place();
        if (!IsVisible) Show();
        Workspace.OrderFront(this);
    }

    /// <summary>Places the overlay by its size as laid out; it runs again whenever new content
    /// changes that size.</summary>
    void Place()
    {
        // A display may flag no screen as primary (X11 without RandR outputs): its first stands in.
        var screen = (docked == null ? Screens.ScreenFromPoint(at) : null) ?? Screens.Primary ?? Screens.All.FirstOrDefault();
        var area = screen?.WorkingArea ?? new PixelRect(0, 0, 1280, 800);
        var size = PixelSize.FromSize(Bounds.Size, screen?.Scaling ?? 1);
        var p = docked is { } d ? new PixelPoint(area.X + (area.Width - size.Width) / 2, area.Bottom - d - size.Height) : at;
        Position = new PixelPoint(Math.Clamp(p.X, area.X, Math.Max(area.X, area.Right - size.Width)),
            Math.Clamp(p.Y, area.Y, Math.Max(area.Y, area.Bottom - size.Height)));
    }

    public void Dismiss() => Hide();
}
