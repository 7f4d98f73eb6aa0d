/*
 * Shows a list of correction issues one at a time on a card: the header carries the category
 * colour, the position and the paging buttons, and the diff shows the struck-out original before
 * the bold replacement. ShowIssues swaps in a new list and clamps the position, while Go steps the
 * position with wrap-around. Both end in Render, which refills every control from the issue at
 * index, or dismisses the card when the list is empty. The action buttons never edit the list
 * themselves. They raise Accept, Ignore, Never or AddWord with the current index, leaving the
 * caller to change the list and call ShowIssues again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Lumina.Core;

namespace Lumina.Mac.Ui;

/// <summary>
/// The correction card. One issue per view, with a diff of the proposed
/// change, a one-line plain-English "why", and — the whole point — a
/// before/after example, so the reader learns the rule instead of clicking
/// through a list. Pages through the issues with ‹ ›.
/// </summary>
public sealed class GrammarCard : Overlay
{
    /// <summary>
    /// Holds the caller's list by reference, not a copy, so the caller's later edits show up on the
    /// next Render.
    /// </summary>
    List<Issue> issues = new();
    /// <summary>
    /// Zero-based position of the shown issue, kept inside the list by ShowIssues and Go and sent
    /// with every action event.
    /// </summary>
    int index;
    /// <summary>
    /// Text that the Accept button sends. Render resets it to the current issue's Replacement, and
    /// the alternative buttons send their own text without touching it.
    /// </summary>
    string chosen = "";

    readonly Ellipse dot = new() { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock cat = new() { FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Look.Brush(Look.TextDim), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock pos = new() { FontSize = 11, Foreground = Look.Brush(Look.TextFaint), VerticalAlignment = VerticalAlignment.Center };
    readonly Button prevB = Small("‹"), nextB = Small("›");

    readonly TextBlock title = new() { FontSize = 19, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) };
    readonly TextBlock diff = new() { FontSize = 15, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock msg  = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Look.Brush(Look.TextDim), Margin = new Thickness(0, 10, 0, 6) };
    readonly WrapPanel alts = new();

    readonly Border  evidence;
    readonly TextBlock why = new() { FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock example = new() { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };

    readonly Button btnAdd = new() { Content = "Add to dictionary", Classes = { "flat" } };
    readonly Button btnNever = new() { Content = "Never flag this", Classes = { "flat" } };

    public event Action<int, string>? Accept;
    public event Action<int>? Ignore, Never, AddWord;

    static Button Small(string t) => new() { Content = t, Classes = { "flat" }, Padding = new Thickness(8, 0), FontSize = 15 };

    public GrammarCard() : base(16)
    {
        var card = new StackPanel { Width = 380, Margin = new Thickness(18, 14, 18, 16) };

        // header
        var head = new DockPanel();
        var close = Small("×"); close.Click += (_, _) => Dismiss();
        // DockPanel places docked children in the order they are added, so the first one (close)
        // sits rightmost. Left to right the header reads category, ‹, position, ›, ×, with the
        // undocked category stack filling the rest.
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(nextB, Dock.Right);
        DockPanel.SetDock(pos, Dock.Right);
        DockPanel.SetDock(prevB, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(nextB);
        head.Children.Add(pos);
        head.Children.Add(prevB);
        head.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { dot, cat } });
        prevB.Click += (_, _) => Go(-1);
        nextB.Click += (_, _) => Go(1);

        // the diff — before struck out, after in bold
        var diffWell = new Border
        {
            Background = new SolidColorBrush(Colors.White, 0.06),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(13, 11),
            Child = diff,
        };

        // examples
        var evBox = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = "WHY  ·  EVIDENCE", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Look.Brush(Look.Info), Margin = new Thickness(0, 0, 0, 4) },
                why, example,
            }
        };
        evidence = new Border
        {
            Background = Look.Brush(Look.Info, .07), BorderBrush = Look.Brush(Look.Info, .16),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 9, 12, 10), Margin = new Thickness(0, 8, 0, 0),
            Child = evBox,
        };

        // footer
        var foot = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var accept = new Button { Content = "Accept", Classes = { "primary" }, Margin = new Thickness(0, 0, 8, 0) };
        // Both values are read at click time, so Accept follows whichever issue Render last
        // showed.
        accept.Click += (_, _) => Accept?.Invoke(index, chosen);
        var ignore = new Button { Content = "Ignore" }; ignore.Click += (_, _) => Ignore?.Invoke(index);
        btnNever.Click += (_, _) => Never?.Invoke(index);
        btnAdd.Click += (_, _) => AddWord?.Invoke(index);
        // Same docking order as the header: Never flag this sits rightmost, Add to dictionary sits
        // left of it, and Accept and Ignore fill the left side.
        DockPanel.SetDock(btnNever, Dock.Right);
        DockPanel.SetDock(btnAdd, Dock.Right);
        foot.Children.Add(btnNever);
        foot.Children.Add(btnAdd);
        foot.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { accept, ignore } });

        card.Children.Add(head);
        card.Children.Add(title);
        card.Children.Add(diffWell);
        card.Children.Add(msg);
        card.Children.Add(alts);
        card.Children.Add(evidence);
        card.Children.Add(foot);
        Content = card;
    }

    public void ShowIssues(List<Issue> list)
    {
        issues = list;
        // Keeps the old position when it still fits and otherwise moves to the last issue. For
        // example, index 4 with a new list of 3 becomes 2. An empty list gives 0, and Render then
        // dismisses the card.
        index = Math.Min(index, Math.Max(0, issues.Count - 1));
        Render();
    }

    void Go(int d)
    {
        if (issues.Count == 0) return;
        // C# % keeps the sign of its left side, so adding Count and taking % again makes the
        // result non-negative. With 3 issues at index 0, Go(-1) gives (-1 % 3 + 3) % 3 = 2, which
        // wraps to the last issue.
        index = ((index + d) % issues.Count + issues.Count) % issues.Count;
        Render();
    }

    static Run R(string t, Color c, bool strike = false, bool bold = false) =>
        new(t)
        {
            Foreground = new SolidColorBrush(c),
            TextDecorations = strike ? TextDecorations.Strikethrough : null,
            FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
        };

    void Render()
    {
        // An empty list closes the card instead of indexing into nothing.
        if (issues.Count == 0) { Dismiss(); return; }
        var x = issues[index];

        // A category missing from GrammarInfo.Categories still gets a label, "Suggestion", and a
        // fixed colour.
        var (catName, catHex) = GrammarInfo.Categories.TryGetValue(x.Category, out var c) ? c : ("Suggestion", "#7C8CFF");
        dot.Fill = Look.Brush(catHex);
        cat.Text = catName.ToUpperInvariant();
        pos.Text = $"{index + 1} of {issues.Count}";
        // With a single issue, paging would only redisplay it, so both arrows are hidden.
        prevB.IsVisible = nextB.IsVisible = issues.Count > 1;

        title.Text = x.Title;
        chosen = x.Replacement;

        diff.Inlines = new InlineCollection
        {
            R(x.CtxBefore, Look.TextFaint),
            R(x.Original.Trim().Length > 0 ? x.Original : "␣", Look.Bad, strike: true),
            R("  →  ", Look.TextFaint),
            x.Replacement == ""
                ? R("(remove)", Look.Good)
                : R(x.Replacement.Trim().Length > 0 ? x.Replacement : "␣", Look.Good, bold: true),
            R(x.CtxAfter, Look.TextFaint),
        };
        msg.Text = x.Message;

        // The why text comes from the issue's rule and stays empty when the rule has no entry.
        why.Text = GrammarInfo.Info.TryGetValue(x.Rule, out var info) ? info.Message : "";
        var (before, after) = x.Example;
        // With an empty example before-text there are no example lines, and the evidence box, why
        // text included, is hidden as well.
        example.Inlines = before.Length == 0
            ? new InlineCollection()
            : new InlineCollection { R("✗ " + before, Look.Bad), new LineBreak(), R("✓ " + after, Look.Good) };
        evidence.IsVisible = before.Length > 0;

        // Buttons from the previous issue are cleared first so they don't pile up across renders.
        alts.Children.Clear();
        // At most three alternatives are shown. Each button accepts with its own text directly and
        // leaves chosen unchanged.
        foreach (var a in x.Alternatives.Take(3))
        {
            var b = new Button { Content = a, Padding = new Thickness(10, 3), Margin = new Thickness(0, 0, 6, 6) };
            b.Click += (_, _) => Accept?.Invoke(index, a);
            alts.Children.Add(b);
        }

        // Exactly one of the two footer extras shows: spelling issues offer Add to dictionary, and
        // every other rule offers Never flag this.
        btnAdd.IsVisible = x.Rule == "spelling";
        btnNever.IsVisible = x.Rule != "spelling";
    }
}
