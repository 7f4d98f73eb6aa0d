/*
 * Draws a row of candidate strings from a View, followed by a box showing the accept-key label.
 * SetView measures each item with the same fonts Render uses, stores one hit rectangle per item
 * and sizes the control; Render then draws into those rectangles. Pointer moves track a hover
 * index. A press raises Chosen with the item's index, or with the selected index when it lands on
 * the key box. Configure changes Scale and KeyLabel, which SetView measures with, so the layout
 * only follows after the next SetView.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Lumina.Core;

namespace Lumina.Mac.Ui;

/// <summary>
/// The pill — one cursor-anchored row holding the candidates, with a number badge (`1`–`9`) on the
/// first nine items when there is more than one, and a right-side key badge showing the bound
/// accept key.
/// </summary>
public sealed class SuggestionPopup : Overlay
{
    readonly PillView pill = new();

    public View View => pill.View;
    public event Action<int>? Chosen;

    public SuggestionPopup()
        : base(12)
    {
        Content = pill;
        // Re-raises the inner view's Chosen on this overlay, so callers subscribe here rather than
        // to the private PillView.
        pill.Chosen += i => Chosen?.Invoke(i);
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    public void Configure(string accent, double scale, string acceptKey)
    {
        pill.Accent = Color.Parse(accent);
        pill.Scale = scale;
        pill.KeyLabel = HotkeySpec.FormatMac(acceptKey);
    }

    public void SetView(View view) => pill.SetView(view);

    sealed class PillView : Control
    {
        public View View = null!;
        public Color Accent = Color.Parse("#7C8CFF");
        public double Scale = 1.0;
        public string KeyLabel = "Tab";
        /// <summary>
        /// Hit and layout rectangles in control coordinates, built by SetView. Fix mode has a
        /// single entry; otherwise there is one per item, and Render indexes them by item index.
        /// </summary>
        readonly List<Rect> rects = [];
        Rect keyRect;
        /// <summary>
        /// -1 means no item is under the pointer.
        /// </summary>
        int hover = -1;
        /// <summary>
        /// Width reserved for the number badge in front of each item; it is 0 when the view has one
        /// item or none.
        /// </summary>
        double numW;
        public event Action<int>? Chosen;

        public PillView()
        {
            PointerMoved += (_, e) =>
            {
                // A repaint is requested only when the hovered index actually changes, not on
                // every move.
                var i = IndexAt(e.GetPosition(this));
                if (i != hover)
                {
                    hover = i;
                    InvalidateVisual();
                }
            };
            PointerExited += (_, _) =>
            {
                hover = -1;
                InvalidateVisual();
            };
            PointerPressed += (_, e) =>
            {
                var p = e.GetPosition(this);
                var i = IndexAt(p);
                // In fix mode the only rectangle is index 0. A press on the key box passes
                // View.Sel, or 0 when no view has been set.
                if (i >= 0)
                    Chosen?.Invoke(i);
                else if (keyRect.Contains(p))
                    Chosen?.Invoke(View?.Sel ?? 0);
            };
        }

        FormattedText Fmt(string text, double size, FontWeight weight, Color color, bool strike = false)
        {
            // Point size is size × Scale × 1.333; for example, Main text at scale 1 is 10.8 ×
            // 1.333 ≈ 14.4.
            var ft = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, weight: weight),
                size * Scale * 1.333,
                new SolidColorBrush(color));
            if (strike)
                ft.SetTextDecorations(TextDecorations.Strikethrough);
            return ft;
        }

        FormattedText Main(string t, Color c) => Fmt(t, 10.8, FontWeight.SemiBold, c);
        FormattedText Alt(string t, Color c, bool strike = false) => Fmt(t, 10.2, FontWeight.Regular, c, strike);
        FormattedText KeyF(string t, Color c) => Fmt(t, 8.6, FontWeight.SemiBold, c);

        // cut texts longer than N characters, ellipsising only when actually cut.
        static string Shorten(string t, int n) => t.Length > n ? t.Substring(0, n - 2) + "…" : t;

        (string orig, string repl) FixTexts()
        {
            var fx = View.Fix;
            var rep = fx.Replacement.Trim();
            // With n = 40, a 50-character text becomes its first 38 characters plus "…". A
            // replacement that is empty after trimming is shown as the word "delete".
            return (Shorten(fx.Original.Trim(), 40), rep.Length > 0 ? Shorten(rep, 40) : "delete");
        }

        public void SetView(View view)
        {
            View = view;
            var s = Scale;
            double edge = 14 * s, itemSpacing = 18 * s;
            // Text starts after the left edge plus room for the mode dot; at scale 1 that is 34
            // for next, phrase or line modes and 18 otherwise.
            var x = edge + (view.Mode is "next" or "phrase" or "line" ? 20 * s : 4 * s);
            rects.Clear();
            // The badge column is sized from the glyph "9" plus 5·s, so every badge from 1 to 9
            // fits the same width.
            numW = view.Items.Count > 1 ? KeyF("9", Colors.White).WidthIncludingTrailingWhitespace + 5 * s : 0;
            if (view.Mode == "fix")
            {
                var (o, r) = FixTexts();
                // Width is the original, arrow and replacement widths measured in the fonts Render
                // uses, plus 6·s padding on each side.
                var w = Alt(o, Colors.White).WidthIncludingTrailingWhitespace + Alt(" → ", Colors.White).WidthIncludingTrailingWhitespace + Main(r, Colors.White).WidthIncludingTrailingWhitespace + 12 * s;
                rects.Add(new Rect(x - 6 * s, 5 * s, w, 30 * s));
                // Each rectangle is widened by 6·s on both sides; advancing by w + itemSpacing − 12·s
                // leaves a gap of itemSpacing − 12·s between neighbours, which is 6 at scale 1.
                x += w + itemSpacing - 12 * s;
            }
            else
                for (var i = 0; i < view.Items.Count; i++)
                {
                    var t = Shorten(view.Items[i], 90);
                    // The selected item is measured in the bolder Main font and the rest in Alt,
                    // so a change of Sel needs a new SetView for widths to match what Render
                    // draws.
                    var w = (i == view.Sel ? Main(t, Colors.White) : Alt(t, Colors.White)).WidthIncludingTrailingWhitespace + 12 * s + numW;
                    rects.Add(new Rect(x - 6 * s, 5 * s, w, 30 * s));
                    x += w + itemSpacing - 12 * s;
                }
            var kw = KeyF(KeyLabel, Colors.White).WidthIncludingTrailingWhitespace + 16 * s;
            // The key box begins 2·s past the last item's advance. The control's width ends one
            // edge margin beyond it.
            keyRect = new Rect(x + 2 * s, 9 * s, kw, 22 * s);
            Width = keyRect.Right + edge;
            Height = 40 * s;
            InvalidateVisual();
        }

        int IndexAt(Point p)
        {
            // The first rectangle that contains the point wins; -1 means the point hits no item.
            for (var i = 0; i < rects.Count; i++)
                if (rects[i].Contains(p))
                    return i;
            return -1;
        }

        /// <summary>
        /// Places text at the rectangle's left edge, centred vertically within its height.
        /// </summary>
        static void DrawLeft(DrawingContext dc, FormattedText ft, Rect r) =>
            dc.DrawText(ft, new Point(r.Left, r.Top + (r.Height - ft.Height) / 2));

        public override void Render(DrawingContext dc)
        {
            var v = View;
            // Nothing is drawn until SetView has supplied a view.
            if (v == null)
                return;
            var s = Scale;
            // Falls back to the intended 40·s height before layout has assigned bounds.
            var h = Bounds.Height > 0 ? Bounds.Height : 40 * s;
            // A transparent brush is still hit-tested, so presses and moves over gaps between
            // items reach the pointer handlers.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, Bounds.Width, h)); // click target
            var itemColor = Color.FromArgb(160, 235, 235, 245);
            var altColor = Color.FromArgb(120, 235, 235, 245);

            if (v.Mode == "fix")
            {
                // In fix mode the dot takes the fix's own colour instead of the accent.
                dc.DrawEllipse(new SolidColorBrush(Color.Parse(v.Fix.Color)), null, new Point(12 * s, h / 2), 3.2 * s, 3.2 * s);
                var (o, r) = FixTexts();
                var a = rects[0];
                if (hover == 0)
                    dc.DrawRectangle(new SolidColorBrush(Colors.White, 0.08), null, a, 8 * s, 8 * s);
                var tx = a.Left + 6 * s;
                foreach (var ft in new[] { Alt(o, altColor, true), Alt(" → ", altColor), Main(r, Color.FromArgb(245, 255, 255, 255)) })
                {
                    // The extra 2 units of rectangle width keep the trailing glyph from being
                    // clipped; the advance uses the exact width.
                    DrawLeft(dc, ft, new Rect(tx, a.Top, ft.WidthIncludingTrailingWhitespace + 2, a.Height));
                    tx += ft.WidthIncludingTrailingWhitespace;
                }
            }
            else
            {
                dc.DrawEllipse(
                    new SolidColorBrush((v.Mode is "next" or "phrase" or "line") ? Look.Lighten(Accent, 1.3) : Accent),
                    null,
                    new Point(12 * s, h / 2),
                    3.2 * s,
                    3.2 * s);
                for (var i = 0; i < v.Items.Count; i++)
                {
                    var rc = rects[i];
                    // The selected item never gets the hover highlight.
                    if (i == hover && i != v.Sel)
                        dc.DrawRectangle(new SolidColorBrush(Colors.White, 0.08), null, rc, 8 * s, 8 * s);
                    var t = Shorten(v.Items[i], 90);
                    // Item text starts after the padding and the badge column, matching the widths
                    // measured in SetView.
                    var tr = new Rect(rc.Left + 6 * s + numW, rc.Top, rc.Width, rc.Height);
                    // Only the first nine items get a number, which is brighter on the selected
                    // one.
                    if (numW > 0 && i < 9)
                        DrawLeft(dc, KeyF((i + 1).ToString(), Color.FromArgb((byte)(i == v.Sel ? 150 : 95), 235, 235, 245)), new Rect(rc.Left + 6 * s, rc.Top, numW, rc.Height));
                    if (i == v.Sel)
                    {
                        // In prefix mode, if the selected item starts with Prefix ignoring case,
                        // that many leading characters are drawn dimmed in the item's own casing.
                        // With Prefix "hel" and item "Hello", "Hel" is dim and "lo" is bright.
                        var p = v.Mode == "prefix" && t.StartsWith(v.Prefix, StringComparison.OrdinalIgnoreCase) ? v.Prefix.Length : 0;
                        if (p > 0)
                        {
                            var pft = Main(t.Substring(0, p), altColor);
                            DrawLeft(dc, pft, tr);
                            tr = new Rect(tr.X + pft.WidthIncludingTrailingWhitespace, tr.Y, tr.Width, tr.Height);
                            t = t.Substring(p);
                        }
                        DrawLeft(dc, Main(t, Color.FromArgb(245, 255, 255, 255)), tr);
                    }
                    else
                        DrawLeft(dc, Alt(t, itemColor), tr);
                }
            }

            // The key box is drawn in every mode, with a faint fill and outline and rounded
            // corners.
            dc.DrawRectangle(new SolidColorBrush(Colors.White, 0.086), new Pen(new SolidColorBrush(Colors.White, 0.235)), keyRect, 6 * s, 6 * s);
            var k = KeyF(KeyLabel, Color.FromArgb(200, 235, 235, 245));
            dc.DrawText(k, new Point(keyRect.Left + (keyRect.Width - k.Width) / 2, keyRect.Top + (keyRect.Height - k.Height) / 2));
        }
    }
}
