/*
 * Base class for settings pages, plus static builders for rows, toggles, segmented pickers, key
 * caps, link buttons and cards. A subclass passes the shared controller and header text to the
 * constructor, then appends cards to Body, which sits inside a vertical scroller. Toggle and
 * segmented rows write through the setter they were given and then call Save. Save persists
 * Settings and asks the controller to apply them again, so each click takes effect at once.
 * Refresh is an empty hook that subclasses may override.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lumina.Core;
using Lumina.Mac.Native;

namespace Lumina.Mac.Ui;

/// <summary>
/// Shared chrome for settings pages: header, scroll surface, and the row/card
/// primitives. Every control change saves and re-applies through the controller.
/// </summary>
public abstract class Page : UserControl
{
    protected readonly MacController Ctrl;
    protected readonly StackPanel Body;
    /// <summary>
    /// Read through Ctrl on each access, so it always returns the Settings object the controller
    /// currently holds.
    /// </summary>
    protected Settings S => Ctrl.S;

    protected Page(MacController ctrl, string title, string subtitle)
    {
        Ctrl = ctrl;
        Body = new StackPanel { Margin = new Thickness(34, 26, 34, 34) };

        Body.Children.Add(new TextBlock { Text = title, Classes = { "h1" } });
        Body.Children.Add(new TextBlock { Text = subtitle, Classes = { "dim" }, FontSize = 13.5, Margin = new Thickness(0, 4, 0, 6) });

        Content = new ScrollViewer { Content = Body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    public virtual void Refresh() { }

    /// <summary>
    /// Persists first, then applies again. ToggleRow and SegRow call it after every change.
    /// </summary>
    protected void Save()
    {
        S.Save();
        Ctrl.ApplySettings();
    }

    // ---- primitives ------------------------------------------------------

    protected static TextBlock Section(string text) =>
        new() { Text = text.ToUpperInvariant(), Classes = { "section" } };

    protected static TextBlock Hint(string text) =>
        new() { Text = text, Classes = { "dim" }, FontSize = 12.5, Margin = new Thickness(4, 8, 4, 0) };

    /// <summary>One row inside a card: optional icon, title, description, control.</summary>
    protected static Grid Row(string title, string desc = "", Control? control = null, string icon = "",
        string color = "#7C8CFF")
    {
        var g = new Grid { Margin = new Thickness(14, 11), MinHeight = 34 };
        // The columns are icon chip, stretching text, and control. With no icon, the Auto column 0
        // is empty and takes no width.
        g.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");

        if (icon.Length > 0)
        {
            var chip = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 12, 0),
                Background = Look.Brush(color, 0.9), VerticalAlignment = VerticalAlignment.Center,
                Child = Look.Icon(icon, 16, Brushes.White),
            };
            g.Children.Add(chip);
        }

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeight.Medium });
        if (desc.Length > 0)
            texts.Children.Add(new TextBlock { Text = desc, Classes = { "dim" }, FontSize = 12.5, Margin = new Thickness(0, 2, 12, 0) });
        Grid.SetColumn(texts, 1);
        g.Children.Add(texts);

        if (control != null)
        {
            // Overrides any vertical alignment and column the caller set on the control.
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 2);
            g.Children.Add(control);
        }
        return g;
    }

    protected Grid ToggleRow(string title, string desc, Func<bool> get, Action<bool> set,
        string icon = "", string color = "#7C8CFF")
    {
        // IsChecked is set from get() before the handler is attached, so the initial value does
        // not trigger a save.
        var sw = new ToggleSwitch { IsChecked = get(), OnContent = null, OffContent = null };
        // A null IsChecked is treated as false.
        sw.IsCheckedChanged += (_, _) => { set(sw.IsChecked == true); Save(); };
        return Row(title, desc, sw, icon, color);
    }

    /// <summary>
    /// Wraps set so each pick also saves. Segmented on its own only calls set, so code that uses it
    /// directly must persist the value itself.
    /// </summary>
    protected Grid SegRow(string title, string desc, (string value, string label)[] options,
        Func<string> get, Action<string> set, string icon = "", string color = "#7C8CFF") =>
        Row(title, desc, Segmented(options, get, v => { set(v); Save(); }), icon, color);

    /// <summary>A pill segmented control — richer than a ComboBox for a handful of options.</summary>
    protected static Control Segmented((string value, string label)[] options, Func<string> get, Action<string> set)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var track = new Border
        {
            Background = new SolidColorBrush(Colors.White, 0.07), CornerRadius = new CornerRadius(9),
            Padding = new Thickness(2), Child = panel,
        };

        // Reads get() again instead of tracking the clicked button, so the highlight shows the
        // stored value. If no option matches that value, no button is highlighted.
        void Render()
        {
            var current = get();
            foreach (var child in panel.Children)
            {
                if (child is not Button b) continue;
                // Tag holds the option value. The cast relies on every Button in the panel coming
                // from the loop below.
                bool on = (string)b.Tag! == current;
                b.Background = on ? new SolidColorBrush(Look.Accent) : Brushes.Transparent;
                b.Foreground = on ? Brushes.White : Look.Brush(Look.TextDim);
            }
        }

        foreach (var (value, label) in options)
        {
            var b = new Button
            {
                Content = label, Tag = value, Padding = new Thickness(12, 5),
                BorderThickness = new Thickness(0), FontSize = 12.5,
            };
            // set runs before Render so that Render sees the new value.
            b.Click += (_, _) => { set(value); Render(); };
            panel.Children.Add(b);
        }
        // The initial pass highlights the current value before the control is shown.
        Render();
        return track;
    }

    /// <summary>
    /// Shows a hotkey spec, formatted by HotkeySpec.FormatMac, inside a key-cap style box.
    /// </summary>
    protected static Control Caps(string spec) => new Border
    {
        Background = new SolidColorBrush(Colors.White, 0.10), CornerRadius = new CornerRadius(7), Padding = new Thickness(10, 4),
        Child = new TextBlock { Text = HotkeySpec.FormatMac(spec), FontWeight = FontWeight.SemiBold },
    };

    protected static Button LinkButton(string text, string url)
    {
        var b = new Button { Content = text, Classes = { "flat" } };
        b.Click += (_, _) => Workspace.Open(url);
        return b;
    }

    /// <summary>Groups rows into the standard rounded surface.</summary>
    protected sealed class Card : Border
    {
        readonly StackPanel rows = new();

        public Card()
        {
            Background = Look.Brush(Look.Surface);
            BorderBrush = Look.Brush(Look.Hairline);
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(14);
            Padding = new Thickness(4);
            Child = rows;
        }

        public Card Add(Control row)
        {
            // Adds a hairline divider before every row except the first, so three rows get two
            // dividers.
            if (rows.Children.Count > 0)
                rows.Children.Add(new Border
                {
                    Height = 1, Background = Look.Brush(Look.Hairline), Margin = new Thickness(14, 0),
                });
            rows.Children.Add(row);
            // Returns the card so that Add calls can be chained.
            return this;
        }
    }
}
