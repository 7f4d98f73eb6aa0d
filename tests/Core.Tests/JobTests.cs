/*
 * Runs the core text engine end to end through the Env harness, which gives each test a settings
 * file, a Store on a temp database, a loaded Lexicon and a Tracker. Env.Type feeds each character
 * to Tracker.OnChar and applies the Outcome. A key that isn't swallowed is appended to the field
 * text. A swallowed key with an Edit removes Backspaces characters, then adds the edit's text and
 * trailing part. Backspace and Tab go through OnBackspace and OnAccept the same way, so env.Text
 * is what the field would hold, and the assertions compare it with what the Store recorded.
 */
using System.Text.Json.Nodes;
using Lumina.Core;

namespace Lumina.Core.Tests;

/// <summary>One test per job of issue 2, through Tracker(settings, store, lexicon) as the app joins them.</summary>
public class JobTests
{
    [Fact]
    public void Autocorrect_fixes_on_space_and_backspace_undoes()
    {
        using var env = new Env();
        // The fix on space happens with Aggressiveness still at its default Off; the backspace
        // right after it restores the typed word without the space, and each step is counted once.
        Assert.Equal("Off", env.S.Aggressiveness);                 // out of the box
        env.Type("we saw teh ");
        Assert.Equal("we saw the ", env.Text);
        env.Backspace();
        Assert.Equal("we saw teh", env.Text);
        Assert.Equal(1, env.Store.Stat("fixes"));
        Assert.Equal(1, env.Store.Stat("undos"));

        // Absorbed text is neither fixed nor learned: fixes stays at 1 and "end" gets no count.
        env.T.Absorb("so teh end. it is");                        // text the field holds already is taken as it stands
        Assert.Equal("so teh end. it is", env.T.Line);
        Assert.Equal((1, 0), (env.Store.Stat("fixes"), env.Store.WordCount("end")));
    }

    [Fact]
    public void Word_is_kept_after_RejectThreshold_undos()
    {
        using var env = new Env(s => s.RejectThreshold = 2);
        // Each backspace straight after a fix counts as an undo; retyping the space fixes again,
        // so the second undo reaches the threshold of 2 and the word is left alone from then on.
        env.Type("teh ").Backspace();                             // first undo: observing
        Assert.False(env.Store.IsKept("teh"));
        env.Type(" ").Backspace();                                // second undo: kept
        Assert.True(env.Store.IsKept("teh"));
        env.Type(" and teh ");
        Assert.Equal("teh and teh ", env.Text);
    }

    [Fact]
    public void Standalone_i_becomes_I()
    {
        using var env = new Env();
        env.Type("so i think i'm late ");
        Assert.Equal("so I think I'm late ", env.Text);
    }

    [Fact]
    public void User_shortcut_expands_and_counts()
    {
        using var env = new Env();
        env.Store.SetRule("omw", "On my way", "user");
        env.Type("omw now ");
        Assert.Equal("On my way now ", env.Text);
        var rule = env.Store.GetRule("omw")!;
        Assert.Equal(1, rule.Applied);
        // Applied counts the expansion; Kept counts it because typing went on instead of undoing
        // it.
        Assert.Equal(1, rule.Kept);                               // typing on kept it

        env.Store.SetRule("brb", "Be right back.", "user");
        // The backspace restores "brb", and the next space expands it again.
        env.Type("brb ").Backspace().Type(" ");                   // undone, then taken again
        Assert.Equal("On my way now Be right back. ", env.Text);
    }

    [Fact]
    public void Manual_correction_seen_twice_becomes_a_learned_rule()
    {
        // With Autocorrect off, only the learning path can change the text. Backspace(6) takes
        // "recieve " (8 characters) back to "re", and "ceive " completes "receive ".
        using var env = new Env(s => { s.Autocorrect = false; s.LearnCorrections = true; });
        for (int i = 0; i < 2; i++)
            env.Type("recieve ").Backspace(6).Type("ceive ");    // reopen "recieve", retype the end
        Assert.Equal("receive receive ", env.Text);
        Assert.Equal("learned", env.Store.GetRule("recieve")!.Source);
        Assert.Contains("learned_rule", env.Events);
        env.Type("recieve ");
        Assert.Equal("receive receive receive ", env.Text);
    }

    [Fact]
    public void Sentence_start_is_capitalised()
    {
        using var env = new Env();
        env.Type("hello there. how are you? fine");
        Assert.Equal("hello there. How are you? Fine", env.Text);
        // The backspace leaves "Fine."; the retyped space makes "ok" a sentence start again.
        env.Type(". ").Backspace().Type(" ok. ");                // the space after a sentence taken back and typed again
        Assert.Equal("hello there. How are you? Fine. Ok. ", env.Text);

        using var edited = new Env();
        edited.Type("I saw an car. ");
        Assert.NotNull(edited.T.MakeSpanEdit(6, "an", "a"));     // a fix in the finished sentence
        edited.Type("Ok");
        Assert.Equal(("Ok", 13), edited.T.Sentence());
    }

    [Fact]
    public void Word_completion_offers_and_accepts()
    {
        using var env = new Env();
        env.Type("tha");
        Assert.Equal("prefix", env.T.View!.Mode);
        Assert.Equal("that", env.Offered[0]);
        Assert.Contains("thanks", env.Offered);
        Assert.True(env.Offered.Count <= env.S.MaxCandidates);
        env.Tab();
        // Accepting inserts the first offer and a trailing space.
        Assert.Equal("that ", env.Text);
    }

    [Fact]
    public void Next_word_is_predicted_after_a_space()
    {
        using var env = new Env();
        env.Type("good morning. good ");
        Assert.Equal("next", env.T.View!.Mode);
        Assert.Equal(["morning"], env.Offered);
        env.Tab();
        // The second "good" is capitalised at its sentence start, and "morning" comes from the
        // pair learned in the first sentence.
        Assert.Equal("good morning. Good morning ", env.Text);
    }

    [Fact]
    public void Phrase_seen_twice_is_offered_whole()
    {
        using var env = new Env();
        env.Type("see you later. see you later. see ");
        Assert.Equal("phrase", env.T.View!.Mode);
        Assert.Equal(["you later"], env.Offered);
        env.Tab();
        Assert.EndsWith(". See you later ", env.Text);
    }

    [Fact]
    public void Words_pairs_and_stats_are_learned_into_the_store()
    {
        using var env = new Env();
        env.Type("hello world. hello world. ");
        // The four words are hello, world, hello, world. The pair is looked up with an empty first
        // context word.
        Assert.Equal(2, env.Store.WordCount("hello"));            // "Hello" at a sentence start counts as "hello"
        Assert.Equal(2, env.Store.NgFor("", "hello")["world"]);
        Assert.Equal(4, env.Store.Stat("words"));
        env.Store.Dispose();
        // Reopening from the same path shows the counts were written. Assigning it to env.Store
        // makes Dispose close the new store.
        var again = env.Store = new Store(env.DbPath);            // it reached the disk
        Assert.Equal(2, again.WordCount("hello"));
        Assert.Equal(2, again.NgFor("", "hello")["world"]);
    }

    [Fact]
    public void Grammar_checker_reports_spelling_and_grammar()
    {
        using var env = new Env();
        var checker = new GrammarChecker(new LexiconForGrammar(env.Lex), new StoreForGrammar(env.Store),
                                         new SettingsForGrammar(env.S));
        var spelling = Assert.Single(checker.Check("We recieve letters every day."));
        Assert.Equal(("spelling", "recieve", "receive"), (spelling.Rule, spelling.Original, spelling.Replacement));
        var their = Assert.Single(checker.Check("I think their going home."));
        Assert.Equal("they're", their.Replacement);
        Assert.Equal("I think they're going home.", GrammarChecker.Apply("I think their going home.", their));
        // "an API" gives no finding, and "a API" is flagged with "an" as the replacement.
        Assert.Empty(checker.Check("We need an API key."));     // read letter by letter: a vowel sound
        Assert.Equal("an", Assert.Single(checker.Check("We need a API key.")).Replacement);
        // Ignoring a rule with its original word removes that finding from later checks.
        env.Store.IgnoreGrammar("spelling", "recieve");
        Assert.Empty(checker.Check("We recieve letters every day."));
    }

    [Fact]
    public void Settings_are_saved_and_loaded()
    {
        using var env = new Env();
        env.S.MinChars = 3;
        env.S.Languages = ["en", "hi"];
        env.S.MixedSafe = true;
        env.S.Aggressiveness = "aggressive";
        env.S.GrammarCategories["style"] = true;
        env.S.Save();
        var back = Settings.Load(env.S.FilePath);
        Assert.Equal(3, back.MinChars);
        Assert.Equal(["en", "hi"], back.Languages);
        Assert.True(back.MixedSafe);
        Assert.Equal("aggressive", back.Aggressiveness);
        Assert.True(back.GrammarCategories["style"]);
        // Equal dictionary sizes show no setting was dropped in the round trip.
        Assert.Equal(env.S.ToDict().Count, back.ToDict().Count);
    }

    [Fact]
    public void Store_export_imports_into_a_fresh_store()
    {
        using var env = new Env();
        env.Store.BumpWord("lumina", 5);
        env.Store.SetRule("omw", "On my way", "user");
        env.Store.Block("thanks");
        env.Type("good morning. ");
        // Parsing the serialized string gives a node that doesn't share anything with the first
        // store.
        var json = JsonNode.Parse(env.Store.ExportJson().ToJsonString())!;

        using var other = new Env();
        other.Store.ImportJson(json);
        Assert.Equal(5, other.Store.WordCount("lumina"));
        Assert.Equal("lumina", other.Lex.Complete("lum", "", "", 5)[0].Word);
        // The blocked word travels with the export and stays out of completions.
        Assert.DoesNotContain("thanks", other.Lex.Complete("tha", "", "", 5).Select(c => c.Word));
        other.Type("omw, good ");
        // The imported user rule expands before the comma, and the imported pair drives the
        // next-word offer.
        Assert.Equal("On my way, good ", other.Text);
        Assert.Equal(["morning"], other.Offered);
    }
}
