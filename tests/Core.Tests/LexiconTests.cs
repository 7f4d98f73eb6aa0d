/*
 * Exercises Lexicon, which combines a ranked word list with the per-user counts, pins, blocks and
 * keeps held in a store, across loading, autocorrection at each aggressiveness level, known and
 * foreign checks, spelling suggestions, prefix completion, next-word and phrase prediction, and
 * case matching. Each test builds its own Env and disposes it at the end, so counts bumped in one
 * test do not carry into another. Env exposes the settings S, the Store and the Lexicon Lex, plus
 * a Type helper whose outcome is read back through Text and Offered.
 */
using System.Diagnostics;
using Lumina.Core;

namespace Lumina.Core.Tests;

/// <summary>The Lexicon rules of issue 2 that a fault would break.</summary>
public class LexiconTests
{
    [Fact]
    public void Word_list_loads_with_rank_counts_and_Ready_is_always_set()
    {
        using var env = new Env();
        Assert.True(env.Lex.Ready.IsSet);
        // The list holds exactly 20000 entries, and a higher Freq value means a more common word,
        // so "the" outranks "receive"; words with apostrophes such as "don't" are loaded too.
        Assert.Equal(20000, env.Lex.Freq.Count);
        Assert.True(env.Lex.Freq["the"] > env.Lex.Freq["receive"]);
        Assert.True(env.Lex.Freq.ContainsKey("don't"));

        // The file does not exist, yet Ready must still be set: Freq stays empty and Correct
        // returns null instead of throwing.
        var missing = new Lexicon(env.S, env.Store, Path.Combine(env.Dir, "none.txt"));
        Assert.True(missing.Ready.Wait(5000));                    // a caller waiting on Ready is released
        Assert.Empty(missing.Freq);
        Assert.Null(missing.Correct("teh", "", null));
    }

    [Theory]
    [InlineData("teh", "the")]
    [InlineData("recieve", "receive")]
    [InlineData("Teh", "The")]
    [InlineData("TEH", "THE")]
    [InlineData("wierd", "weird")]
    public void Correct_takes_the_best_word_one_edit_away(string typed, string expected)
    {
        using var env = new Env();
        // Swapped letters ("teh", "recieve", "wierd") count as one edit, and the result takes the
        // typed word's case.
        Assert.Equal(expected, env.Lex.Correct(typed, "", null));
    }

    [Theory]
    [InlineData("the")]        // a list word
    [InlineData("teh2")]       // a digit
    [InlineData("teh's")]      // an apostrophe
    [InlineData("x")]          // a single letter
    public void Correct_leaves_known_and_special_words(string typed)
    {
        using var env = new Env();
        // Null means the word is left alone.
        Assert.Null(env.Lex.Correct(typed, "", null));
    }

    [Fact]
    public void A_kept_word_is_never_corrected()
    {
        using var env = new Env();
        // Keeping a word stops Correct, and the Type path leaves it unchanged after the space as
        // well.
        env.Store.KeepAsTyped("teh");
        Assert.Null(env.Lex.Correct("teh", "", null));
        env.Type("teh ");
        Assert.Equal("teh ", env.Text);
    }

    [Fact]
    public void A_blocked_word_is_never_offered()
    {
        using var env = new Env();
        // Blocking has to reach every output path; blocking "that" empties NextWords even though
        // the pair good then that was counted.
        env.Store.Block("the");
        env.Store.Block("that");
        env.Store.BumpNgram("", "good", "that");
        Assert.NotEqual("the", env.Lex.Correct("teh", "", null));
        Assert.DoesNotContain("the", env.Lex.SuggestSpelling("teh", "", 4));
        Assert.DoesNotContain("the", env.Lex.Complete("th", "", "", 10).Select(c => c.Word));
        Assert.Empty(env.Lex.NextWords("good", "", 3));
        env.Type("th");
        Assert.DoesNotContain("the", env.Offered);
    }

    [Theory]
    [InlineData("Off")]
    [InlineData("balanced")]
    [InlineData("anything")]
    public void Off_and_unknown_levels_correct_as_balanced(string level)
    {
        // The callback sets the level before the Lexicon is used; "Off" and unrecognised strings
        // act like balanced: one edit only, and a close call is still decided.
        using var env = new Env(s => s.Aggressiveness = level);
        Assert.Equal("the", env.Lex.Correct("teh", "", null));
        Assert.Equal("last", env.Lex.Correct("tast", "", null));  // close call: balanced still picks
        Assert.Null(env.Lex.Correct("definatly", "", null));      // two edits away
    }

    [Fact]
    public void Conservative_corrects_only_a_clear_winner()
    {
        using var env = new Env(s => s.Aggressiveness = "conservative");
        Assert.Equal("the", env.Lex.Correct("teh", "", null));
        // With several one-edit candidates of similar weight, conservative returns null instead of
        // choosing.
        Assert.Null(env.Lex.Correct("tast", "", null));           // last, past, fast, test...
    }

    [Fact]
    public void Aggressive_also_looks_two_edits_away()
    {
        using var env = new Env(s => s.Aggressiveness = "aggressive");
        // Aggressive reaches "definitely" at two edits and still gives the one-edit answer for
        // "teh".
        Assert.Equal("definitely", env.Lex.Correct("definatly", "", null));
        Assert.Equal("the", env.Lex.Correct("teh", "", null));
    }

    [Fact]
    public void Correction_ranking_uses_the_pair_and_the_users_counts()
    {
        using var env = new Env();
        // Context and user counts override list rank: three unit then test pairs beat "last" only
        // after "unit", and a personal count of 50 lifts "past" even without context.
        Assert.Equal("last", env.Lex.Correct("tast", "unit", null));
        for (int i = 0; i < 3; i++) env.Store.BumpNgram("", "unit", "test");
        Assert.Equal("test", env.Lex.Correct("tast", "unit", null));
        Assert.Equal("last", env.Lex.Correct("tast", "", null));
        env.Store.BumpWord("past", 50);
        Assert.Equal("past", env.Lex.Correct("tast", "", null));
    }

    [Fact]
    public void Known_means_listed_pinned_or_typed_LearnThreshold_times()
    {
        // With LearnThreshold at 3, two typings of "zorblax" are not enough and the third makes it
        // known.
        using var env = new Env(s => s.LearnThreshold = 3);
        Assert.True(env.Lex.IsKnown("receive"));
        Assert.False(env.Lex.IsKnown("zorblax"));
        env.Type("zorblax zorblax ");
        Assert.False(env.Lex.IsKnown("zorblax"));
        env.Type("zorblax ");
        Assert.True(env.Lex.IsKnown("zorblax"));
        env.Store.PinWord("Quxly");                               // stored as typed, asked in lowercase
        Assert.True(env.Lex.IsKnown("quxly"));
        Assert.Null(env.Lex.Correct("zorblax", "", null));
    }

    [Fact]
    public void Foreign_only_for_enabled_romanized_words_not_in_the_list()
    {
        using var env = new Env();
        // A word is foreign only when its language is enabled and it is not an English list word.
        Assert.False(env.Lex.IsForeign("nahi"));                  // default ["en"]: nothing is foreign
        env.S.Languages = ["en", "hi"];
        Assert.True(env.Lex.IsForeign("nahi"));
        Assert.False(env.Lex.IsForeign("main"));                  // also an English word
        Assert.False(env.Lex.IsForeign("dhanyavadagalu"));        // Kannada, not enabled
    }

    [Fact]
    public void MixedSafe_protects_words_of_an_enabled_language()
    {
        using var env = new Env(s => s.Languages = ["en", "hi"]);
        // Without MixedSafe the romanized word is corrected like any other.
        Assert.Equal("nah", env.Lex.Correct("nahi", "", null));   // MixedSafe off
        env.S.MixedSafe = true;
        Assert.Null(env.Lex.Correct("nahi", "", null));
        env.Type("tum nahi aaoge ");
        Assert.Equal("tum nahi aaoge ", env.Text);
        env.S.Languages = ["en"];
        Assert.Equal("nah", env.Lex.Correct("nahi", "", null));   // language off: no protection
    }

    [Fact]
    public void SuggestSpelling_gives_near_words_best_first()
    {
        using var env = new Env();
        // Up to n suggestions, best first and case-matched; two-edit words appear even at the
        // default level, and n of 0 gives an empty list.
        Assert.Equal(["receive", "relieve"], env.Lex.SuggestSpelling("recieve", "", 2));
        Assert.Equal("Receive", env.Lex.SuggestSpelling("Recieve", "", 1)[0]);
        Assert.Equal(["definitely"], env.Lex.SuggestSpelling("definatly", "", 3));   // two edits
        Assert.Empty(env.Lex.SuggestSpelling("recieve", "", 0));
    }

    [Fact]
    public void Complete_ranks_pinned_then_personal_then_frequency()
    {
        using var env = new Env(s => s.LearnThreshold = 2);
        // Completions keep the typed case: "Tha" gives capitalised words and "THA" gives all caps.
        Assert.Equal(["that", "thank", "than"], env.Lex.Complete("tha", "", "", 3).Select(c => c.Word));
        Assert.Equal(["That", "Thank"], env.Lex.Complete("Tha", "", "", 2).Select(c => c.Word));
        Assert.Equal(["THAT"], env.Lex.Complete("THA", "", "", 1).Select(c => c.Word));
        Assert.DoesNotContain("tha", env.Lex.Complete("th", "", "", 50).Select(c => c.Word));

        // The order traced here is pinned first, then counts after the previous word, then
        // personal counts at or above LearnThreshold, then list frequency.
        env.Store.BumpWord("thaw", 1);                            // typed once: over plain frequency
        Assert.Equal("thaw", env.Lex.Complete("tha", "", "", 3)[0].Word);
        env.Store.BumpNgram("", "big", "thanks");                 // after "big": the pair wins
        env.Store.BumpNgram("", "big", "thanks");
        Assert.Equal("thanks", env.Lex.Complete("tha", "big", "", 3)[0].Word);
        env.Store.PinWord("thanksgiving");                        // pinned beats all
        Assert.Equal("thanksgiving", env.Lex.Complete("tha", "big", "", 3)[0].Word);

        // With LearnThreshold at 2, one bump hides "Thalassa"; the second shows it first, in its
        // stored case.
        env.Store.BumpWord("Thalassa", 1);                        // user word below LearnThreshold
        Assert.DoesNotContain("Thalassa", env.Lex.Complete("thal", "", "", 5).Select(c => c.Word));
        env.Store.BumpWord("Thalassa", 1);
        Assert.Equal("Thalassa", env.Lex.Complete("thal", "", "", 5)[0].Word);
    }

    [Fact]
    public void NextWords_prefers_the_two_word_context()
    {
        using var env = new Env();
        env.Store.BumpNgram("", "of", "course");
        env.Store.BumpNgram("", "of", "course");
        env.Store.BumpNgram("", "of", "the");
        env.Store.BumpNgram("one", "of", "these");
        // Pair counts give course (2) before the (1); with "one" before "of", the three-word count
        // puts "these" ahead of them, and the limit trims the rest.
        Assert.Equal(["course", "the"], env.Lex.NextWords("of", "", 3).Select(c => c.Word));
        Assert.Equal(["these", "course", "the"], env.Lex.NextWords("of", "one", 3).Select(c => c.Word));
        Assert.Single(env.Lex.NextWords("of", "one", 1));
    }

    [Fact]
    public void Phrase_follows_words_seen_at_least_twice()
    {
        using var env = new Env();
        // Phrase chains words that followed at least twice: after "thank" come you (3), so (2),
        // much (2), and the chain stops short of the limit of 4 because "much" is followed by
        // nothing counted twice.
        env.Type("thank you so much. thank you so much. thank you very ");
        Assert.Equal(["you", "so", "much"], env.Lex.Phrase("", "thank", 4));
        Assert.Equal(["you"], env.Lex.Phrase("", "thank", 1));
        Assert.Equal(["much"], env.Lex.Phrase("you", "so", 4));
        Assert.Empty(env.Lex.Phrase("you", "very", 4));           // seen once
    }

    /// <summary>
    /// Lowercase typing keeps the stored form, a leading capital capitalises, all caps of two or
    /// more letters uppercases, a single capital "T" counts as a leading capital, and stored mixed
    /// case such as "iPhone" is kept.
    /// </summary>
    [Theory]
    [InlineData("teh", "the", "the")]
    [InlineData("Teh", "the", "The")]
    [InlineData("TEH", "the", "THE")]
    [InlineData("T", "the", "The")]
    [InlineData("omw", "On my way", "On my way")]
    [InlineData("iphne", "iPhone", "iPhone")]
    public void MatchCase_follows_the_typed_word(string typed, string word, string expected)
        => Assert.Equal(expected, Lexicon.MatchCase(typed, word));

    [Fact]
    public void Correct_and_Complete_are_fast_enough_per_keystroke()
    {
        using var env = new Env();
        // Two hundred personal words sharing the "wor" prefix give Complete real candidates to
        // rank.
        for (int i = 0; i < 200; i++) env.Store.BumpWord("word" + i, 5);
        var sw = Stopwatch.StartNew();
        for (int i = 0; i < 1000; i++)
        {
            env.Lex.Complete(i % 2 == 0 ? "th" : "wor", "of", "one", 5);
            env.Lex.Correct(i % 2 == 0 ? "teh" : "recieve", "the", null);
        }
        // The limit works out to about 3 ms for each Complete and Correct pair.
        Assert.True(sw.ElapsedMilliseconds < 3000, $"1000 keystrokes took {sw.ElapsedMilliseconds} ms");
    }
}
