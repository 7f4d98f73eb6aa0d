/*
 * Headless UI tests that drive the app the way a user would on its Playground page. Most tests
 * build a fresh Playground, type characters and press keys through its window, then check the
 * box's text and caret, the pill, the store's counters, and the grammar session, badge and card.
 * Grammar checks finish off the UI thread, so those tests poll with Playground.Until before
 * asserting. The last group calls TypingEngine.Matches and TypingEngine.Shift directly, without a
 * window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lumina.Core;
using Lumina.Mac;
using Lumina.Mac.Engine;
using Lumina.Mac.Native;
using Lumina.Mac.Ui;

namespace Lumina.Tests;


public class EngineTests
{
    /// <summary>
    /// Shorthand for the Control modifier. With default settings these tests use it both as the
    /// pick modifier and for the grammar shortcut.
    /// </summary>
    private static readonly RawInputModifiers Ctrl = RawInputModifiers.Control;

    // --- the jobs ------------------------------------------------------------

    [AvaloniaFact]
    public void Autocorrect_fixes_on_space()
    {
        // Disposing closes every overlay and shuts the controller down, and each Playground starts
        // in a new user directory, so no learned state leaks between tests.
        using var p = new Playground();
        p.Type("i think teh ");
        // The fixes fire on the space: "i" becomes "I" and "teh" becomes "the", and the space
        // itself is kept.
        Assert.Equal("I think the ", p.Text);
        // After the replacement the caret has to sit at the end of the new text, not where the
        // old, differently sized word ended.
        Assert.Equal(p.Text.Length, p.Box.CaretIndex);
        // The counter goes up once per fix, so two corrections give 2.
        Assert.Equal(2, p.Ctrl.Store.Stat("fixes"));                // "i" and "teh"
    }

    [AvaloniaFact]
    public void Backspace_right_after_a_fix_undoes_it_and_RejectThreshold_undos_keep_the_word()
    {
        // With a threshold of 2, a word is kept only after its fix has been undone twice.
        using var p = new Playground(s => s.RejectThreshold = 2);
        p.Type("i think teh ").Press(PhysicalKey.Backspace);
        Assert.Equal("I think teh", p.Text);
        // One undo is below the threshold, so the word is not kept yet.
        Assert.False(p.Ctrl.Store.IsKept("teh"));
        p.Type(" ");                                                // fixed again, undone again: kept
        Assert.Equal("I think the ", p.Text);
        p.Press(PhysicalKey.Backspace);
        Assert.Equal("I think teh", p.Text);
        // The second undo reaches the threshold, so "teh" is now kept.
        Assert.True(p.Ctrl.Store.IsKept("teh"));
        p.Type(" and teh ");
        // A kept word is left alone on later spaces.
        Assert.Equal("I think teh and teh ", p.Text);
    }

    [AvaloniaFact]
    public void Typing_a_prefix_shows_the_pill_and_the_accept_key_inserts_the_choice()
    {
        using var p = new Playground();
        p.Type("tha");
        Assert.True(p.Ctrl.Popup.IsVisible);
        Assert.Equal("prefix", p.Ctrl.Popup.View.Mode);
        // The candidates are ordered, and "that" comes before "thanks" for this prefix.
        Assert.Equal("that", p.Offered[0]);
        Assert.Contains("thanks", p.Offered);
        p.Press(PhysicalKey.Tab);                                   // swallowed: focus stays in the box
        // Accepting inserts the whole choice plus a trailing space.
        Assert.Equal("that ", p.Text);
        Assert.True(p.Box.IsFocused);
        Assert.Equal(1, p.Ctrl.Store.Stat("accepts"));
    }

    [AvaloniaFact]
    public void Choice_keys_cycle_the_pill()
    {
        using var p = new Playground();
        p.Type("tha");
        var items = p.Offered;
        p.Press(PhysicalKey.ArrowDown).Press(PhysicalKey.ArrowDown);
        // Sel is zero-based and starts at 0, so two downs give 2 and one up brings it back to 1.
        Assert.Equal(2, p.Ctrl.Popup.View.Sel);
        p.Press(PhysicalKey.ArrowUp);
        Assert.Equal(1, p.Ctrl.Popup.View.Sel);
        Assert.Equal("tha", p.Text);                                // the arrows never reached the box
        p.Press(PhysicalKey.Tab);
        // The choice at Sel 1 is what Tab inserts.
        Assert.Equal(items[1] + " ", p.Text);
    }

    [AvaloniaFact]
    public void Pick_modifier_and_a_number_pick_that_choice()
    {
        using var p = new Playground();
        p.Type("tha");
        var items = p.Offered;
        // Pick numbers are one-based: Ctrl+3 inserts items[2].
        p.Press(PhysicalKey.Digit3, Ctrl);
        Assert.Equal(items[2] + " ", p.Text);
        p.Type("tha").Press(PhysicalKey.Digit2);                    // no modifier: typed text, not a pick
        // Press sends only key down and up, with no text input, so nothing is typed. The plain
        // digit does not consume the pill, and it stays on show.
        Assert.True(p.Ctrl.Popup.IsVisible);
    }

    [AvaloniaFact]
    public void With_the_pick_modifier_Off_digits_are_typed()
    {
        // An empty pick modifier turns number picks off.
        using var p = new Playground(s => s.PickModifier = "");
        p.Type("tha");
        // The bare key press neither picks nor types. Only the text input "2" reaches the box,
        // which gives "tha2".
        p.Press(PhysicalKey.Digit2).Type("2");
        Assert.Equal("tha2", p.Text);
    }

    [AvaloniaFact]
    public void A_click_on_the_pill_inserts_that_choice()
    {
        using var p = new Playground();
        p.Type("tha");
        var first = p.Offered[0];
        // Lets the pill finish laying out before the click lands at a fixed point in its own
        // coordinates.
        Playground.Run();
        p.Ctrl.Popup.MouseDown(new Point(20, 20), MouseButton.Left);    // on the first candidate
        p.Ctrl.Popup.MouseUp(new Point(20, 20), MouseButton.Left);
        Playground.Run();
        Assert.Equal(first + " ", p.Text);
        // After a mouse pick, focus goes back to the text box.
        Assert.True(p.Box.IsFocused);
    }

    [AvaloniaFact]
    public void The_dismiss_key_hides_the_pill()
    {
        using var p = new Playground();
        p.Type("tha").Press(PhysicalKey.Escape);
        Assert.False(p.Ctrl.Popup.IsVisible);
        Assert.False(p.Ctrl.Tracker.HasSuggestion());
        // After dismissing, the word goes on as typed, so "t " completes "that" with no offer and
        // no fix.
        p.Type("t ");                                                // typing goes on as typed
        Assert.Equal("that ", p.Text);
    }

    [AvaloniaFact]
    public void A_space_after_learned_words_offers_the_next_word()
    {
        using var p = new Playground();
        // The first sentence teaches "good" followed by "morning". The second "good " then offers
        // that next word.
        p.Type("good morning. good ");
        Assert.True(p.Ctrl.Popup.IsVisible);
        Assert.Equal("next", p.Ctrl.Popup.View.Mode);
        Assert.Equal(["morning"], p.Offered);
        p.Press(PhysicalKey.Tab);
        // The word that starts a sentence is capitalized, and the accepted word gets a trailing
        // space.
        Assert.Equal("good morning. Good morning ", p.Text);
    }

    [AvaloniaFact]
    public void A_phrase_typed_twice_is_offered_whole()
    {
        using var p = new Playground();
        // A phrase seen twice is offered as its whole remainder after its first word.
        p.Type("see you later. see you later. see ");
        Assert.Equal("phrase", p.Ctrl.Popup.View.Mode);
        Assert.Equal(["you later"], p.Offered);
        p.Press(PhysicalKey.Tab);
        Assert.EndsWith(". See you later ", p.Text);
    }

    [AvaloniaFact]
    public void A_memory_shortcut_expands()
    {
        using var p = new Playground();
        // The rule is added with the source "user" before any typing.
        p.Ctrl.Store.SetRule("omw", "On my way", "user");
        p.Type("omw ");
        // The expansion replaces the shortcut on the space and keeps the space.
        Assert.Equal("On my way ", p.Text);
    }

    [AvaloniaFact]
    public void Grammar_at_a_sentence_end_offers_the_fix_by_the_text_and_shows_the_badge()
    {
        using var p = new Playground();
        p.Type("I think their going home. ");
        // Grammar runs off the UI thread once ". " ends the sentence, so the test waits for the
        // session to appear.
        Assert.True(Playground.Until(() => p.Engine.Session != null));
        var issue = Assert.Single(p.Engine.Session!.Issues);
        // The issue keeps both the original word and its replacement.
        Assert.Equal(("their", "they're"), (issue.Original, issue.Replacement));
        Assert.True(p.Ctrl.Popup.IsVisible);
        Assert.Equal("fix", p.Ctrl.Popup.View.Mode);
        Assert.Equal(["they're"], p.Offered);
        Assert.True(p.Engine.Badge.IsVisible);
        // The badge shows first. The card opens only when the badge is clicked.
        Assert.False(p.Engine.Card.IsVisible);

        // Tab takes the inline fix, which also removes the issue from the session and hides the
        // badge.
        p.Press(PhysicalKey.Tab);
        Assert.Equal("I think they're going home. ", p.Text);
        Assert.Empty(p.Engine.Session.Issues);                       // the fix took the issue off
        Assert.False(p.Engine.Badge.IsVisible);
        Assert.False(p.Ctrl.Popup.IsVisible);
    }

    /// <summary>Types the sentence, waits for its grammar, and opens the card from the badge.</summary>
    private static GrammarCard OpenCard(Playground p, string sentence)
    {
        p.Type(sentence);
        Assert.True(Playground.Until(() => p.Engine.Badge.IsVisible));
        // The badge's content is the control that takes the click. Click routes it through the
        // badge's own window.
        Playground.Click((Control)p.Engine.Badge.Content!);
        Assert.True(p.Engine.Card.IsVisible);
        // Opening the card hides the badge.
        Assert.False(p.Engine.Badge.IsVisible);
        return p.Engine.Card;
    }

    [AvaloniaFact]
    public void The_card_shows_the_issue_and_Accept_applies_it()
    {
        using var p = new Playground();
        var card = OpenCard(p, "I think their going home. ");
        // Shown joins every visible text block with newlines, so each Contains below can match any
        // one of them.
        var shown = Playground.Shown(card);
        Assert.Contains("their / there / they're", shown);         // title
        Assert.Contains(GrammarInfo.Info["their"].Message, shown);  // why
        Assert.Contains("✓ They're going home.", shown);            // example

        // Button requires exactly one visible button with that caption and throws otherwise.
        Playground.Click(Playground.Button(card, "Accept"));
        Assert.Equal("I think they're going home. ", p.Text);
        Assert.False(card.IsVisible);
        Assert.Empty(p.Engine.Session!.Issues);
        // Applying the issue from the card also withdraws the matching inline offer.
        Assert.False(p.Ctrl.Popup.IsVisible);                        // the inline offer went with it
    }

    [AvaloniaFact]
    public void Ignore_drops_the_issue_and_leaves_the_text()
    {
        using var p = new Playground();
        var card = OpenCard(p, "I think their going home. ");
        Playground.Click(Playground.Button(card, "Ignore"));
        Assert.Equal("I think their going home. ", p.Text);
        Assert.False(card.IsVisible);
        Assert.Empty(p.Engine.Session!.Issues);
        Assert.False(p.Ctrl.Popup.IsVisible);                        // no inline offer of it either
        // Ignore touches only the session, so the store does not mute the pair.
        Assert.False(p.Ctrl.Store.IsGrammarIgnored("their", "their")); // only this once
    }

    [AvaloniaFact]
    public void Never_flag_this_mutes_the_issue()
    {
        using var p = new Playground();
        var card = OpenCard(p, "I think their going home. ");
        Playground.Click(Playground.Button(card, "Never flag this"));
        Assert.False(card.IsVisible);
        Assert.True(p.Ctrl.Store.IsGrammarIgnored("their", "their"));
        // Once muted, the same sentence checks clean.
        Assert.Empty(p.Ctrl.Grammar.Check("I think their going home."));
    }

    [AvaloniaFact]
    public void Add_to_dictionary_pins_the_word()
    {
        // Autocorrect is off, so the test does not depend on whether autocorrect would touch the
        // unknown word.
        using var p = new Playground(s => s.Autocorrect = false);
        var card = OpenCard(p, "We saw blorft today. ");
        Assert.Equal("spelling", p.Engine.Session!.Issues[0].Rule);
        Playground.Click(Playground.Button(card, "Add to dictionary"));
        Assert.False(card.IsVisible);
        Assert.True(p.Ctrl.Store.IsPinned("blorft"));
        Assert.True(p.Ctrl.Lexicon.IsKnown("blorft"));
        // After pinning, the word is in both the store and the lexicon, and the sentence checks
        // clean.
        Assert.Empty(p.Ctrl.Grammar.Check("We saw blorft today."));
    }

    [AvaloniaFact]
    public void The_grammar_shortcut_checks_the_selection_and_opens_the_card()
    {
        using var p = new Playground();
        // Setting Text directly bypasses the key tap, so the tracker learns nothing from it.
        p.Box.Text = "Their going to recieve it. Bye";
        p.Box.SelectionStart = 0;
        p.Box.SelectionEnd = "Their going to recieve it.".Length;
        p.Press(PhysicalKey.G, Ctrl);
        Assert.True(Playground.Until(() => p.Engine.Card.IsVisible));
        // A check started from the shortcut runs in "clipboard" mode over the selected text only.
        Assert.Equal("clipboard", p.Engine.Session!.Mode);
        // Two issues are found: "Their" and "recieve". " Bye" lies outside the selection.
        Assert.Equal(2, p.Engine.Session.Issues.Count);

        Playground.Click(Playground.Button(p.Engine.Card, "Accept"));
        // The first Accept fixes "Their" and leaves the text after the selection alone.
        Assert.Equal("They're going to recieve it. Bye", p.Text);
        // The card's line for the remaining issue already shows the fixed text, so its context
        // follows the edit.
        Assert.StartsWith("They're going to recieve", Playground.Shown(p.Engine.Card).Split('\n').First(t => t.Contains("recieve")));
        Playground.Click(Playground.Button(p.Engine.Card, "Accept"));
        Assert.Equal("They're going to receive it. Bye", p.Text);
        // The card closes once its last issue is applied.
        Assert.False(p.Engine.Card.IsVisible);
    }

    [AvaloniaFact]
    public void The_grammar_shortcut_with_nothing_selected_opens_no_card()
    {
        using var p = new Playground();
        p.Type("I think so");
        p.Press(PhysicalKey.G, Ctrl);
        // The condition never holds, so this always waits the full 300 ms, and the result is
        // ignored.
        Playground.Until(() => false, 300);              // give a check the time to come back
        Assert.False(p.Engine.Card.IsVisible);
        Assert.Null(p.Engine.Session);
        // The shortcut is swallowed even when nothing is selected, so no "g" reaches the box.
        Assert.Equal("I think so", p.Text);                         // the shortcut was swallowed
    }

    [AvaloniaFact]
    public void The_pause_shortcut_pauses_and_resumes()
    {
        using var p = new Playground(s => s.PauseHotkey = "shift+control+p");
        int changed = 0;
        p.Ctrl.Changed += () => changed++;
        // "i" is typed before the pause. Pausing raises Changed exactly once.
        p.Type("i").Press(PhysicalKey.P, Ctrl | RawInputModifiers.Shift);
        Assert.True(p.Engine.Paused);
        Assert.Equal(1, changed);                                   // the tray follows Changed
        p.Type("t teh tha");
        // While paused, the fix and the capital on the space are skipped: "i" and "teh" stay, and
        // "tha" gets no pill.
        Assert.Equal("it teh tha", p.Text);
        Assert.False(p.Ctrl.Popup.IsVisible);

        // The pause shortcut is still matched while paused, so it can resume.
        p.Press(PhysicalKey.P, Ctrl | RawInputModifiers.Shift);     // acts while paused
        Assert.False(p.Engine.Paused);
        Assert.Equal(2, changed);
        p.Type(" teh ");                                            // what was typed while paused is not touched
        // Only the "teh" typed after resuming is fixed. The earlier text stays as it was.
        Assert.Equal("it teh tha the ", p.Text);
    }

    [AvaloniaFact]
    public void An_excluded_app_gets_no_help()
    {
        // The app named "Lumina" is the one hosting the Playground, so excluding it turns all help
        // off there.
        using var p = new Playground(s => s.ExcludedApps.Add("Lumina"));
        p.Type("i think teh tha");
        Assert.Equal("i think teh tha", p.Text);
        Assert.False(p.Ctrl.Popup.IsVisible);
        // The context decides whether help is allowed, before any typing is handled.
        Assert.False(p.Ctrl.Ctxt.Cur.Allowed);
    }

    [AvaloniaFact]
    public void A_password_box_gets_no_help()
    {
        using var p = new Playground();
        // Setting a password character makes the context treat the box as a password field.
        p.Box.PasswordChar = '•';
        p.Type("i think teh tha");
        Assert.Equal("i think teh tha", p.Text);
        Assert.False(p.Ctrl.Popup.IsVisible);
        Assert.Equal("password field", p.Ctrl.Ctxt.Cur.Reason);
    }

    [AvaloniaFact]
    public void Nothing_works_while_locked()
    {
        using var p = new Playground();
        // The constructor unlocks the engine, so the test locks it again here.
        p.Engine.Locked = true;
        p.Type("i think teh tha");
        Assert.Equal("i think teh tha", p.Text);
        Assert.False(p.Ctrl.Popup.IsVisible);
        p.Type(". ");
        Playground.Until(() => false, 300);              // give a check the time to come back
        Assert.Null(p.Engine.Session);
        // The zero word count shows that nothing was learned while locked.
        Assert.Equal(0, p.Ctrl.Store.Stat("words"));                // nothing learned either
    }

    // --- the rules a fault would break ---------------------------------------

    [Theory]
    [InlineData("ctrl+g", "g", "ctrl", true)]
    [InlineData("shift+ctrl+g", "g", "ctrl+shift", true)]      // modifiers in any order
    [InlineData("Control + Shift + G", "g", "ctrl+shift", true)] // aliases, case and spaces
    [InlineData("cmd+opt+k", "k", "alt+cmd", true)]
    [InlineData("meta+escape", "esc", "cmd", true)]
    [InlineData("tab", "tab", "", true)]
    [InlineData("ctrl+g", "g", "", false)]                      // a missing modifier
    [InlineData("ctrl+g", "g", "ctrl+shift", false)]            // an extra modifier
    [InlineData("g", "g", "ctrl", false)]
    [InlineData("ctrl+g", "h", "ctrl", false)]
    [InlineData("", "", "", false)]                             // an empty spec is off
    [InlineData("ctrl+", "", "ctrl", false)]
    public void Matches_compares_the_key_and_the_whole_set_of_modifiers(string spec, string key, string mods, bool expected) =>
        Assert.Equal(expected, TypingEngine.Matches(spec, new KeyEvent("down", key, mods)));

    [AvaloniaFact]
    public void The_tap_spells_modifiers_in_the_order_Matches_expects()
    {
        // The spec lists the modifiers in one order. Matches ignores that order and compares the
        // key with the full set.
        using var p = new Playground(s => s.PauseHotkey = "cmd+shift+alt+ctrl+f5");
        // This calls KeyPress directly with all four raw modifiers, so the tap has to name every
        // one of them in the form Matches compares.
        p.Window.KeyPress(Key.F5, RawInputModifiers.Meta | RawInputModifiers.Shift | RawInputModifiers.Alt | Ctrl, PhysicalKey.F5, null);
        // KeyPress does not run the dispatcher itself, unlike Press.
        Playground.Run();
        Assert.True(p.Engine.Paused);
    }

    [AvaloniaFact]
    public void A_change_of_context_invalidates_the_tracker()
    {
        using var p = new Playground();
        p.Type("tha");
        Assert.True(p.Ctrl.Popup.IsVisible);
        // A new window title counts as a new context, which resets the tracker.
        p.Window.Title = "Another window";
        p.Type("n");
        // Only the character typed after the change is in the tracker's word.
        Assert.Equal("n", p.Ctrl.Tracker.Word);                     // "tha" was forgotten
        Assert.False(p.Ctrl.Popup.IsVisible);
        p.Type(" i");
        // "than" gets no fix, and "i" is not capitalized yet because no space follows it.
        Assert.Equal("than i", p.Text);
    }

    [AvaloniaFact]
    public void A_caret_move_invalidates_the_tracker()
    {
        using var p = new Playground();
        p.Type("say tha");
        // Without a pill to drive, the arrow reaches the box. The caret moves from 7 to 6, between
        // "th" and "a".
        p.Press(PhysicalKey.ArrowLeft);                             // passes to the box
        Assert.False(p.Ctrl.Popup.IsVisible);
        Assert.Equal(6, p.Box.CaretIndex);
        // Any caret move clears the tracked line.
        Assert.Equal("", p.Ctrl.Tracker.Line);
        p.Type(" ");                                                // no fix of a word it did not see
        // The space lands at index 6, splitting the word, and nothing is corrected.
        Assert.Equal("say th a", p.Text);
    }

    [AvaloniaFact]
    public void Leaving_the_playground_turns_the_engine_off_in_Luminas_own_windows()
    {
        using var p = new Playground();
        p.Type("tha");
        // Clicks the sidebar button labelled "Typing", which leaves the Playground page.
        Playground.Click(p.Window.GetLogicalDescendants().OfType<Button>().First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Typing")));
        Assert.Equal("typing", p.Window.Current);
        Assert.False(p.Ctrl.Popup.IsVisible);                        // the click in the sidebar hid it
        p.Type("t");
        // Off the Playground page, the app's own windows get no help, and the context gives that
        // as its reason.
        Assert.Equal("Lumina's own windows", p.Ctrl.Ctxt.Cur.Reason);
        Assert.False(p.Ctrl.Popup.IsVisible);
        // Keys typed there are not seen, so the tracker stays empty.
        Assert.Equal("", p.Ctrl.Tracker.Line);                      // keys it does not see leave it knowing nothing
    }

    [Fact]
    public void Shift_moves_only_the_issues_after_the_fix_and_their_context_follows_the_text()
    {
        var issues = new List<Issue> { new() { Start = 0, End = 2 }, new() { Start = 3, End = 5 }, new() { Start = 23, End = 26 } };
        // "go" at index 3 became "goes", a growth of 2. Issues that start after 3 move by 2, so 23
        // to 26 becomes 25 to 28. The issues at 0 and at 3 keep their ranges.
        TypingEngine.Shift(issues, 3, 2, "He goes to work and they was late.");        // "go" → "goes"
        Assert.Equal([(0, 2), (3, 5), (25, 28)], issues.Select(x => (x.Start, x.End)));
        // Context is rebuilt from the new text. In this example it is cut to 22 characters, and an
        // ellipsis marks where the text was cut.
        Assert.Equal(("…goes to work and they ", " late."), (issues[2].CtxBefore, issues[2].CtxAfter));
        // An issue that did not move still gets its after-context rebuilt, and now sees "goes".
        Assert.Equal(" goes to work and they…", issues[0].CtxAfter);
    }

    [AvaloniaFact]
    public void Accepting_an_issue_on_the_card_shifts_the_later_ones()
    {
        using var p = new Playground(s => s.Autocorrect = false);
        var card = OpenCard(p, "I think their going to recieve it. ");
        // "their" starts at 8 and "recieve" at 23.
        Assert.Equal([8, 23], p.Engine.Session!.Issues.Select(x => x.Start));
        Playground.Click(Playground.Button(card, "Accept"));
        Assert.Equal("I think they're going to recieve it. ", p.Text);
        // "their" to "they're" adds 2 characters, so the remaining issue moves from 23 to 25.
        Assert.Equal(25, Assert.Single(p.Engine.Session.Issues).Start);
        Playground.Click(Playground.Button(card, "Accept"));
        Assert.Equal("I think they're going to receive it. ", p.Text);
        Assert.False(card.IsVisible);
    }

    [AvaloniaFact]
    public void Taking_the_inline_fix_shifts_the_issues_on_the_card()
    {
        using var p = new Playground(s => s.Autocorrect = false);
        p.Type("I think their going to recieve it. ");
        Assert.True(Playground.Until(() => p.Ctrl.Popup.IsVisible));
        p.Press(PhysicalKey.Tab);
        Assert.Equal("I think they're going to recieve it. ", p.Text);
        // Taking the fix inline shifts the session's remaining issue the same way the card's
        // Accept does.
        Assert.Equal(25, Assert.Single(p.Engine.Session!.Issues).Start);
        Playground.Click((Control)p.Engine.Badge.Content!);
        Playground.Click(Playground.Button(p.Engine.Card, "Accept"));
        Assert.Equal("I think they're going to receive it. ", p.Text);
    }
}
