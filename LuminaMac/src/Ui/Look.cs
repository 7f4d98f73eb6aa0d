/*
 * Holds the shared palette, brush helpers, an icon table and the default control styles. Accent is
 * the one colour that changes at run time. ApplyAccent replaces it and rewrites application
 * resources, so anything bound through DynamicResource to LuminaAccent follows at once. Code that
 * reads Accent directly sees the new value only on its next read. Lighten and Darken derive the
 * shaded accents used by ApplyAccent and by LogoMark.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;

namespace Lumina.Mac.Ui;

/// <summary>Colours and icon language, shared by every window.</summary>
public static class Look
{
    /// <summary>
    /// Private setter: only ApplyAccent changes it, and that needs Application.Current to exist.
    /// </summary>
    public static Color Accent { get; private set; } = Color.Parse("#7C8CFF");

    public static readonly Color Text = Color.Parse("#F2F2F7");
    /// <summary>
    /// These are ARGB, so alpha comes first: 158 of 255 is about 62% opaque, and 97 is about 38%.
    /// </summary>
    public static readonly Color TextDim = Color.FromArgb(158, 235, 235, 245);
    public static readonly Color TextFaint = Color.FromArgb(97, 235, 235, 245);
    /// <summary>
    /// Low-alpha white, used for divider lines and faint fills over the dark glass.
    /// </summary>
    public static readonly Color Hairline = Color.FromArgb(23, 255, 255, 255);
    public static readonly Color Surface = Color.FromArgb(14, 255, 255, 255);
    public static readonly Color Good = Color.Parse("#32D74B");
    public static readonly Color Warn = Color.Parse("#FFB340");
    public static readonly Color Bad = Color.Parse("#FF6B7A");
    public static readonly Color Info = Color.Parse("#64D2FF");
    public static readonly Color Pro = Color.Parse("#BF5AF2");

    /// <summary>
    /// Scales the colour's own alpha rather than replacing it, truncating to a byte. For example,
    /// TextDim (alpha 158) at 0.5 gives 79. Every call returns a new brush.
    /// </summary>
    public static IBrush Brush(Color c, double alpha = 1) =>
        new SolidColorBrush(Color.FromArgb((byte)(c.A * alpha), c.R, c.G, c.B));

    /// <summary>
    /// Color.Parse throws if the string is not a colour it accepts.
    /// </summary>
    public static IBrush Brush(string hex, double alpha = 1) => Brush(Color.Parse(hex), alpha);

    /// <summary>
    /// Each value is path data for a 24-unit square, matching the Canvas in Icon. Values are parsed
    /// again on every Icon call, not cached.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Icons = new Dictionary<string, string>
    {
        ["home"] = "M3 11l9-7 9 7v9a1 1 0 0 1-1 1h-5v-6h-6v6H4a1 1 0 0 1-1-1z",
        ["play"] = "M7 5l12 7-12 7z",
        ["game"] = "M6 9h12a4 4 0 0 1 0 8c-1.5 0-2.3-1-3-2H9c-.7 1-1.5 2-3 2a4 4 0 0 1 0-8z M8 11v3 M6.5 12.5h3 M16 12h.01 M18 14h.01",
        ["keyboard"] = "M3 7h18a1 1 0 0 1 1 1v8a1 1 0 0 1-1 1H3a1 1 0 0 1-1-1V8a1 1 0 0 1 1-1z M6 10.5h.01 M10 10.5h.01 M14 10.5h.01 M18 10.5h.01 M7.5 14h9",
        ["edit"] = "M4 20h4L19 9l-4-4L4 16z M14 6l4 4",
        ["command"] = "M9 6a3 3 0 1 0-3 3h12a3 3 0 1 0-3-3v12a3 3 0 1 0 3-3H6a3 3 0 1 0 3 3z",
        ["grammar"] = "M4 6h12 M4 10h9 M4 14h5 M12 16.5l3 3l6-7",
        ["ai"] = "M12 3l1.8 5.2L19 10l-5.2 1.8L12 17l-1.8-5.2L5 10l5.2-1.8z M19 16l.8 2.2L22 19l-2.2.8L19 22l-.8-2.2L16 19l2.2-.8z",
        ["sparkle"] = "M12 3l1.8 5.2L19 10l-5.2 1.8L12 17l-1.8-5.2L5 10l5.2-1.8z",
        ["key"] = "M14.5 9.5a4 4 0 1 1-1.2 2.8 M13.3 12.3L4 21.5 M7 18.5l2 2 M9.5 16l2 2 M16.5 7.5h.01",
        ["memory"] = "M4 6h16v12H4z M8 6v12 M12 10h5 M12 14h5",
        ["shield"] = "M12 3l8 3v6c0 5-3.5 8-8 9-4.5-1-8-4-8-9V6z",
        ["person"] = "M12 12a4 4 0 1 0 0-8 4 4 0 0 0 0 8z M4 21a8 8 0 0 1 16 0",
        ["palette"] = "M12 3a9 9 0 1 0 0 18c1 0 1.5-.8 1.5-1.5 0-1.2-1-1.5-1-2.5 0-.8.7-1.5 1.5-1.5H17a4 4 0 0 0 4-4c0-4.7-4-8.5-9-8.5z M7.5 11h.01 M10.5 7.5h.01 M15 7.5h.01",
        ["info"] = "M12 21a9 9 0 1 0 0-18 9 9 0 0 0 0 18z M12 11v6 M12 7.5h.01",
        ["mic"] = "M12 15a3 3 0 0 0 3-3V6a3 3 0 0 0-6 0v6a3 3 0 0 0 3 3z M6 11a6 6 0 0 0 12 0 M12 17v4",
        ["check"] = "M5 12l5 5L20 7",
        ["close"] = "M6 6l12 12 M18 6L6 18",
        ["mail"] = "M3 6h18a1 1 0 0 1 1 1v10a1 1 0 0 1-1 1H3a1 1 0 0 1-1-1V7a1 1 0 0 1 1-1z M2.5 7.5L12 14l9.5-6.5",
        ["lock"] = "M6 11h12a1 1 0 0 1 1 1v7a1 1 0 0 1-1 1H6a1 1 0 0 1-1-1v-7a1 1 0 0 1 1-1z M8 11V8a4 4 0 0 1 8 0v3 M12 15v2",
        ["cloud"] = "M7 18h10a4 4 0 0 0 .5-8A6 6 0 0 0 6 9.5 4.3 4.3 0 0 0 7 18z",
        ["globe"] = "M12 21a9 9 0 1 0 0-18 9 9 0 0 0 0 18z M3 12h18 M12 3a14 14 0 0 1 0 18 M12 3a14 14 0 0 0 0 18",
        ["undo"] = "M9 14L4 9l5-5 M4 9h11a5 5 0 0 1 0 10h-3",
        ["pause"] = "M8 5v14 M16 5v14",
        ["copy"] = "M9 9h11v11H9z M5 15V4h11",
        ["summary"] = "M5 6h14 M5 10h14 M5 14h9 M5 18h6",
        ["trophy"] = "M8 4h8v5a4 4 0 0 1-8 0z M8 6H4a3 3 0 0 0 4 4 M16 6h4a3 3 0 0 1-4 4 M12 13v4 M8 20h8",
        ["timer"] = "M12 21a8 8 0 1 0 0-16 8 8 0 0 0 0 16z M12 9v4l2 2 M10 2h4",
        ["refresh"] = "M20 11a8 8 0 1 0-2.3 5.7 M20 4v7h-7",
        ["chevron"] = "M6 9l6 6 6-6",
        ["delete"] = "M5 7h14 M10 7V4h4v3 M7 7l1 13h8l1-13",
        ["add"] = "M12 5v14 M5 12h14",
    };

    /// <summary>
    /// Draws the path at its native 24-unit size on a Canvas and lets the Viewbox scale it to the
    /// requested size. Stroke thickness is therefore in 24-unit terms, so at size 12 a 1.8 stroke
    /// renders as 0.9.
    /// </summary>
    public static Control Icon(string name, double size = 16, IBrush? brush = null, double thickness = 1.8) =>
        new Viewbox
        {
            Width = size,
            Height = size,
            Child = new Canvas
            {
                Width = 24,
                Height = 24,
                Children =
                {
                    new Avalonia.Controls.Shapes.Path
                    {
                        // Unknown names fall back to the sparkle entry instead of throwing.
                        Data = Avalonia.Media.Geometry.Parse(Icons.GetValueOrDefault(name, Icons["sparkle"])),
                        Stroke = brush ?? Brush(Text),
                        StrokeThickness = thickness,
                        StrokeLineCap = PenLineCap.Round,
                        StrokeJoin = PenLineJoin.Round,
                    },
                },
            },
        };

    /// <summary>
    /// Sets Accent first, then overwrites the Fluent theme's system accent keys with three lighter
    /// and three darker steps, plus the two Lumina brushes. DynamicResource consumers repaint from
    /// these resources. The null-forgiving operator means a missing application surfaces as a
    /// NullReferenceException. A bad hex string throws before any resource is touched.
    /// </summary>
    public static void ApplyAccent(string hex)
    {
        Accent = Color.Parse(hex);
        var res = Application.Current!.Resources;
        res["SystemAccentColor"] = Accent;
        res["SystemAccentColorLight1"] = Lighten(Accent, 1.15);
        res["SystemAccentColorLight2"] = Lighten(Accent, 1.30);
        res["SystemAccentColorLight3"] = Lighten(Accent, 1.45);
        res["SystemAccentColorDark1"] = Darken(Accent, 1.15);
        res["SystemAccentColorDark2"] = Darken(Accent, 1.30);
        res["SystemAccentColorDark3"] = Darken(Accent, 1.45);
        res["LuminaAccent"] = new SolidColorBrush(Accent);
        res["LuminaAccentSoft"] = new SolidColorBrush(Accent, 0.35);
    }

    /// <summary>
    /// Multiplies each channel and clamps at 255. With factor 1.35, a channel of 200 becomes 270
    /// and clamps to 255, while 100 becomes 135. FromRgb yields an opaque colour, so any alpha in c
    /// is dropped.
    /// </summary>
    public static Color Lighten(Color c, double f) =>
        Color.FromRgb((byte)Math.Min(255, c.R * f), (byte)Math.Min(255, c.G * f), (byte)Math.Min(255, c.B * f));

    /// <summary>
    /// Divides each channel and truncates, so a factor of 1 or more stays in range: 124 / 1.5 gives
    /// 82. Like Lighten, the result is opaque.
    /// </summary>
    public static Color Darken(Color c, double f) =>
        Color.FromRgb((byte)(c.R / f), (byte)(c.G / f), (byte)(c.B / f));

    /// <summary>
    /// Three dark stops along the diagonal share one alpha, so the caller sets how see-through the
    /// surface is. SettingsWindow passes 242.
    /// </summary>
    public static IBrush GlassFill(byte alpha = 246) => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.FromArgb(alpha, 40, 40, 50), 0),
            new GradientStop(Color.FromArgb(alpha, 26, 26, 33), 0.45),
            new GradientStop(Color.FromArgb(alpha, 20, 20, 26), 1),
        },
    };

    /// <summary>The light rim every glass surface catches.</summary>
    public static IBrush Rim => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.FromArgb(70, 255, 255, 255), 0),
            new GradientStop(Color.FromArgb(22, 255, 255, 255), 1),
        },
    };

    /// <summary>
    /// Builds a new Styles collection on each call. The base Button style sets shape, padding and
    /// weight, and the class styles layer colour on top, so a primary button still gets the rounded
    /// corners. Primary reads LuminaAccent through DynamicResource and repaints when ApplyAccent
    /// replaces that brush. Every other brush here is fixed when the styles are created.
    /// </summary>
    public static Styles Styles() => new()
    {
        new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 7)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
            },
        },
        new Style(x => x.OfType<Button>().Class("primary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("LuminaAccent")),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
            },
        },
        new Style(x => x.OfType<Button>().Class("flat"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, Brush(TextDim)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            },
        },
        new Style(x => x.OfType<Button>().Class("danger"))
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, Brush(Bad)) },
        },
        new Style(x => x.OfType<TextBlock>().Class("dim"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Brush(TextDim)),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            },
        },
        new Style(x => x.OfType<TextBlock>().Class("section"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Brush(TextFaint)),
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(Layoutable.MarginProperty, new Thickness(4, 18, 0, 8)),
            },
        },
        new Style(x => x.OfType<TextBlock>().Class("h1"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 26d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            },
        },
    };
}
