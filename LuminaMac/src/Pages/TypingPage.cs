/*
 * Builds the Typing settings page as four sections of cards. Each toggle or segmented row reads
 * and writes one setting through a getter and setter lambda pair. The language rows come from the
 * LangNames and Lexicons tables imported from Romanized. The settings window passed in is used
 * only to jump to its shortcuts page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Lumina.Core;
using Lumina.Mac.Ui;
using Page = Lumina.Mac.Ui.Page;
using static Lumina.Core.Romanized;

namespace Lumina.Mac.Pages;

/// <summary>How suggestions and autocorrect behave, and what Lumina keeps learning.</summary>
public sealed class TypingPage : Page
{
    public TypingPage(MacController ctrl, SettingsWindow window) : base(ctrl, "Typing", "How suggestions and autocorrect behave.")
    {
        Body.Children.Add(Section("Suggestions"));
        var editShortcuts = new Button { Content = "Change shortcuts…" };
        editShortcuts.Classes.Add("flat");
        // The accept key is changed on the shortcuts page rather than here, so this row only opens
        // that page.
        editShortcuts.Click += (_, _) => window.ShowPage("shortcuts");
        // Segmented rows work on strings, so each getter turns the stored number into text with
        // ToString and each setter parses the chosen key back with int.Parse. For example, picking
        // "3" under "Start suggesting after" sets MinChars to 3. Every key offered is a plain
        // digit, so the parse always succeeds.
        Body.Children.Add(new Lumina.Mac.Ui.Page.Card()
            .Add(ToggleRow("Word suggestions", "Show completions while you type a word.",
                () => S.Suggestions, v => S.Suggestions = v, "keyboard", "#7C8CFF"))
            .Add(ToggleRow("Predict the next word", "After a space, suggest what usually comes next.",
                () => S.NextWord, v => S.NextWord = v, "sparkle", "#BF5AF2"))
            .Add(ToggleRow("Phrase memory", "Offer whole phrases you type often (“thanks for your help”).",
                () => S.PhraseMemory, v => S.PhraseMemory = v, "memory", "#64D2FF"))
            .Add(SegRow("Start suggesting after", "Letters typed before the first suggestion appears.",
                new[] { ("1", "1"), ("2", "2"), ("3", "3") }, () => S.MinChars.ToString(),
                v => S.MinChars = int.Parse(v)))
            .Add(SegRow("Choices shown", "How many alternatives the pill displays. Numbered choices can be picked directly.",
                new[] { ("1", "1"), ("2", "2"), ("3", "3"), ("4", "4") }, () => S.MaxCandidates.ToString(),
                v => S.MaxCandidates = int.Parse(v)))
            .Add(Row("Accept with", "The key that inserts the highlighted suggestion.", editShortcuts, "check", "#30D158"))
            .Add(ToggleRow("Add a space after accepting", "Lets you chain Tab, Tab, Tab through a phrase.",
                () => S.SpaceAfterAccept, v => S.SpaceAfterAccept = v)));

        Body.Children.Add(Section("Autocorrect"));
        // The setting stores the first string of each pair, such as "conservative", while the
        // segment shows the second, such as "Careful". A stored value must therefore match one of
        // the three keys to show as selected.
        Body.Children.Add(new Lumina.Mac.Ui.Page.Card()
            .Add(ToggleRow("Autocorrect typos", "Replaces a misspelled word when you press space or punctuation.",
                () => S.Autocorrect, v => S.Autocorrect = v, "check", "#FF9F0A"))
            .Add(SegRow("Confidence", "Careful only fixes obvious typos; Bold fixes more.",
                new[] { ("conservative", "Careful"), ("balanced", "Balanced"), ("aggressive", "Bold") }, () => S.Aggressiveness,
                v => S.Aggressiveness = v))
            .Add(ToggleRow("Delete undoes a correction", "Press Delete once right after a fix to get your spelling back — and Lumina remembers.",
                () => S.BackspaceUndo, v => S.BackspaceUndo = v))
            .Add(ToggleRow("Capitalize sentences", "Start sentences and lines with a capital letter.",
                () => S.AutoCapitalize, v => S.AutoCapitalize = v))
            .Add(ToggleRow("Fix “i” → “I”", "Also handles i'm, i'll, i've and i'd.",
                () => S.FixStandaloneI, v => S.FixStandaloneI = v)));

        Body.Children.Add(Section("Languages you type in English letters"));
        var card = new Lumina.Mac.Ui.Page.Card();
        // Every language in LangNames gets a row, even one with no lexicon entry.
        foreach (var (code, name) in LangNames)
        {
            // The subtitle shows up to five lexicon words as a sample, or is empty when no lexicon
            // exists for the code.
            var sample = Lexicons.TryGetValue(code, out var lex) ? string.Join(", ", lex.Take(5)) : "";
            // The setter removes the code first and adds it back only when switched on. Turning a
            // language on twice never adds it twice, and turning it off removes it even if it was
            // missing.
            card.Add(ToggleRow(name, sample,
                () => S.Languages.Contains(code),
                on => { S.Languages.Remove(code); if (on) S.Languages.Add(code); }));
        }
        // This toggle sits on the same card after the language rows, so it always comes last,
        // whatever LangNames holds.
        card.Add(ToggleRow("Protect these words from autocorrect", "Words from your languages are never “corrected” into English.",
            () => S.MixedSafe, v => S.MixedSafe = v));
        Body.Children.Add(card);

        Body.Children.Add(Section("Learning"));
        // The threshold segments store plain integers, while their labels differ. For example,
        // "3×" stores 3 in LearnThreshold, and "Once" stores 1 in RejectThreshold. LearnThreshold
        // offers no 4, so values jump from 3 to 5.
        Body.Children.Add(new Lumina.Mac.Ui.Page.Card()
            .Add(ToggleRow("Learn from what I type", "Remembers words and phrases (never full text) to personalise suggestions.",
                () => S.Learn, v => S.Learn = v, "memory", "#64D2FF"))
            .Add(ToggleRow("Learn my corrections", "If you fix the same typo by hand twice, it will be fixed automatically from then on.",
                () => S.LearnCorrections, v => S.LearnCorrections = v))
            .Add(SegRow("Treat a new word as known after", "Times you must type an unknown word before it stops being corrected.",
                new[] { ("2", "2×"), ("3", "3×"), ("5", "5×") }, () => S.LearnThreshold.ToString(),
                v => S.LearnThreshold = int.Parse(v)))
            .Add(SegRow("Stop correcting a word after I undo it", "Undos needed before Lumina leaves the word alone.",
                new[] { ("1", "Once"), ("2", "Twice"), ("3", "3×") }, () => S.RejectThreshold.ToString(),
                v => S.RejectThreshold = int.Parse(v))));
    }
}
