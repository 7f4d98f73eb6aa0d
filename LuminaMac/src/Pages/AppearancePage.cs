/*
 * Builds the appearance settings page: a row of accent swatches, the popup position, size and
 * opacity, animations, and two startup options. Controls take their starting values from the
 * settings object S and write back through setters. The swatches and sliders call Save themselves
 * on each change. The sliders work in percent and store fractions.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lumina.Core;
using Lumina.Mac.Native;
using Lumina.Mac.Ui;
using Page = Lumina.Mac.Ui.Page;

namespace Lumina.Mac.Pages;

public sealed class AppearancePage : Page
{
    /// <summary>
    /// The fixed accent choices offered as round buttons; clicking one stores that hex string as
    /// the accent.
    /// </summary>
    private static readonly string[] Swatches = ["#7C8CFF", "#0A84FF", "#30D158", "#FF9F0A", "#FF6B7A", "#BF5AF2", "#64D2FF", "#FFD60A"];

    public AppearancePage(MacController ctrl) : base(ctrl, "Appearance", "Make it yours.")
    {
        var swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (string hex in Swatches)
        {
            var swatch = new Button { Width = 26, Height = 26, Padding = new Avalonia.Thickness(0), CornerRadius = new Avalonia.CornerRadius(13), Background = Look.Brush(hex) };
            // foreach gives each iteration its own hex, so each button stores its own colour
            // rather than the last one.
            swatch.Click += (_, _) => { S.Accent = hex; Save(); };
            swatches.Children.Add(swatch);
        }

        Body.Children.Add(new Card()
            .Add(Row("Accent colour", "Used for highlights, toggles and the suggestion dot.", swatches, "", "#7C8CFF"))
            .Add(SegRow("Suggestion position", "Follow the caret, or dock a bar at the bottom of the screen (more reliable in apps that don't report their caret).",
                new[] { ("caret", "By the caret"), ("dock", "Docked") },
                () => S.PopupPosition, v => S.PopupPosition = v, "", "#7C8CFF"))
            .Add(Row("Popup size", "", Slider(80, 140, S.PopupScale * 100, v => S.PopupScale = v / 100), "", "#7C8CFF"))
            .Add(Row("Popup opacity", "", Slider(55, 100, S.PopupOpacity * 100, v => S.PopupOpacity = v / 100), "", "#7C8CFF"))
            .Add(ToggleRow("Animations", "Fades and the pulsing indicator.",
                () => S.Animations, v => S.Animations = v, "", "#7C8CFF")));

        Body.Children.Add(Section("System"));
        // Open at login reads and writes LoginItem instead of S.
        Body.Children.Add(new Card()
            .Add(ToggleRow("Open at login", "Lumina lives in the menu bar.", () => LoginItem.Enabled, v => LoginItem.Set(v), "home", "#30D158"))
            .Add(ToggleRow("Start without opening this window", "", () => S.StartHidden, v => S.StartHidden = v, "", "#7C8CFF")));
    }

    /// <summary>
    /// Builds a 220-wide slider that writes through set and saves on every value change, so
    /// dragging saves repeatedly.
    /// </summary>
    private Slider Slider(double min, double max, double value, Action<double> set)
    {
        // Value is set before the handler is attached, so building the slider does not trigger a
        // write or a save.
        var s = new Slider { Minimum = min, Maximum = max, Value = value, Width = 220 };
        // The scale and opacity setters divide by 100: a setting of 1.2 shows as 120, and dragging
        // to 90 stores 0.9.
        s.ValueChanged += (_, e) => { set(e.NewValue); Save(); };
        return s;
    }
}
