/*
 * Builds a small pop-up menu of AI tasks, with one flat button per entry in AiClient.Labels
 * showing that entry's icon and name. Clicking a button only raises Picked with the entry's task,
 * and the subscriber decides what runs.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lumina.Core;

namespace Lumina.Mac.Ui;

public sealed class AiPalette : Overlay
{
    public event Action<AiTask>? Picked;

    public AiPalette() : base(14)
    {
        var panel = new StackPanel { Margin = new Thickness(8), Width = 250 };

        panel.Children.Add(new TextBlock
        {
            Text = "LUMINA AI",
            FontSize = 10.5,
            FontWeight = FontWeight.Bold,
            Foreground = Look.Brush(Look.Pro),
            Margin = new Thickness(10, 4, 0, 6),
        });

        // Rows follow the order in which AiClient.Labels enumerates. Each icon name passes through
        // MapIcon, so any name outside its four known glyphs draws the sparkle.
        foreach (var (task, (name, icon)) in AiClient.Labels)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            row.Children.Add(Look.Icon(MapIcon(icon), 15, Look.Brush(Look.Pro), 1.8));
            row.Children.Add(new TextBlock { Text = name, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center });

            var b = new Button { Content = row, Classes = { "flat" }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 8) };
            // The lambda captures this iteration's own task variable, so each button reports its
            // own row's task. With no subscriber, a click does nothing.
            b.Click += (_, _) => Picked?.Invoke(task);
            panel.Children.Add(b);
        }

        Content = panel;
    }

    // Icon names without a glyph of ours draw the sparkle.
    static string MapIcon(string icon) => icon switch
    {
        "summary" => "summary",
        "check" => "check",
        "edit" => "edit",
        "person" => "person",
        _ => "sparkle",
    };
}
