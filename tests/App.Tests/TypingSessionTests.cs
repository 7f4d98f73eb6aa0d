using System.Reflection;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Lumina.App.Game;
using Lumina.Mac.Pages;
using Lumina.Tests;

namespace Lumina.App.Tests;

/// <summary>The typing-practice session: a game from first key to result, and the rules behind its numbers.</summary>
public class TypingSessionTests
{
    /// <summary>Types text one key every <paramref name="step"/> seconds from <paramref name="t"/>; returns the next time.</summary>
    private static double Keys(TypingSession s, string text, double t, double step = 1)
    {
        foreach (char c in text) { s.Type(c, t); t += step; }
        return t;
    }

    private static TypingSession Words(params string[] words) => new(new GameConfig(GameMode.Words, words.Length, false, false), words.ToList(), _ => throw new InvalidOperationException("only a Time test asks for words"));

    [Fact]
    public void WordsTestRunsFromFirstKeyToResult()
    {
        var s = Words("the", "cat", "sat");
        Assert.False(s.Started);
        Assert.Equal((0.0, 0.0), s.Speeds(50));
        s.Type(' ', 99);                      // a space before any letter moves nothing and starts no clock
        Assert.False(s.Started);

        Keys(s, "the cat sa", 100, 0.5);      // first key at 100: the clock starts there
        Assert.True(s.Started);
        Assert.False(s.Finished);
        Assert.Equal(2, s.Current);
        Assert.Equal(new[] { "the", "cat", "sa" }, s.Typed);
        Assert.Equal(4.5, s.Clock(104.5), 6);

        s.Type('t', 105);                     // the last word typed correctly ends the test
        Assert.True(s.Finished);
        Assert.Equal(3, s.Current);
        s.Type('x', 106);                     // keys after the end are dropped
        s.Backspace(true);

        GameResult r = s.Result(200);         // the result is taken at the end, not when asked
        Assert.Equal(5, r.Seconds, 6);
        Assert.Equal((9, 0, 0, 0), (r.Correct, r.Incorrect, r.Extra, r.Missed));
        Assert.Equal(11 / 5.0 * 60 / 5, r.Wpm, 6);   // 9 letters and 2 spaces, all right, in 5 s
        Assert.Equal(r.Wpm, r.Raw, 6);
        Assert.Equal(100, r.Accuracy, 6);
        Assert.Equal(5, r.Samples.Count);     // one a second
        Assert.Equal(new double[] { 1, 2, 3, 4, 5 }, r.Samples.Select(p => p.T));
        Assert.Equal(11 * 12, r.Samples.Sum(p => p.Gross), 6);  // every key lands in some second, the last one too
        Assert.InRange(r.Consistency, 0, 100);
    }

    [Fact]
    public void TimeTestAsksForMoreWordsAndEndsWhenItsSecondsRunOut()
    {
        int asked = 0;
        var s = new TypingSession(new GameConfig(GameMode.Time, 15, false, false), Enumerable.Repeat("go", 50).ToList(),
            n => { asked++; Assert.True(n > 0); return Enumerable.Repeat("go", n).ToList(); });
        Assert.Equal(15, s.Clock(0));         // all of it left before the first key

        double t = 0;
        for (int i = 0; i < 45; i++) t = Keys(s, "go ", t, 0.1);
        Assert.True(asked > 0);
        Assert.True(s.Words.Count - s.Current > 30, "words stay ahead of the cursor");
        Assert.Equal(45, s.Current);
        Assert.Equal(10, s.Clock(5), 6);

        s.Tick(14.9);
        Assert.False(s.Finished);
        s.Type('g', 15.2);                    // too late: the test ends and the key is dropped
        Assert.True(s.Finished);
        Assert.Equal("", s.Typed[s.Current]);
        Assert.Equal(0, s.Clock(20));

        GameResult r = s.Result(30);
        Assert.Equal(15, r.Seconds, 6);
        Assert.Equal(15, r.Samples.Count);
        Assert.Equal(135 / 5.0 * 60 / 15, r.Wpm, 6);  // 90 letters and 45 spaces over the 15 s
        Assert.Equal(100, r.Accuracy, 6);
    }

    [Fact]
    public void WpmCountsCorrectCharactersRawCountsAllKeysAccuracyCountsKeystrokes()
    {
        var s = Words("abc", "def");
        Keys(s, "axc def", 0);                // x is wrong, so is the space after the wrong word
        Assert.True(s.Finished);
        GameResult r = s.Result(6);
        Assert.Equal((5, 1, 0, 0), (r.Correct, r.Incorrect, r.Extra, r.Missed));
        Assert.Equal(5 / 5.0 * 60 / 6, r.Wpm, 6);
        Assert.Equal(7 / 5.0 * 60 / 6, r.Raw, 6);
        Assert.Equal(100.0 * 5 / 7, r.Accuracy, 6);
        Assert.Equal((r.Wpm, r.Raw), s.Speeds(99));
    }

    [Fact]
    public void BackspaceEditsOnlyTheCurrentWordAndDeletedKeysStillCount()
    {
        var s = Words("one", "two");
        double t = Keys(s, "one ", 0);
        s.Backspace(false);                   // nothing typed in this word: the last word stays as it was
        Assert.Equal(new[] { "one", "" }, s.Typed);
        t = Keys(s, "tx", t);
        s.Backspace(false);
        Assert.Equal("t", s.Typed[1]);
        t = Keys(s, "zz", t);
        s.Backspace(true);                    // ⌥⌫ deletes the whole word
        Assert.Equal("", s.Typed[1]);
        Keys(s, "two", t);
        Assert.True(s.Finished);

        GameResult r = s.Result(10);
        Assert.Equal((6, 0, 0, 0), (r.Correct, r.Incorrect, r.Extra, r.Missed));
        Assert.Equal(11 / 5.0 * 60 / 10, r.Raw, 6);  // 11 keys, deleted ones too
        Assert.Equal(7 / 5.0 * 60 / 10, r.Wpm, 6);   // 6 letters and 1 space
        Assert.Equal(100.0 * 8 / 11, r.Accuracy, 6); // x, z, z were wrong
    }

    [Fact]
    public void ExtraAndMissedCharactersAndSpaceOnTheLastWord()
    {
        var s = Words("cat", "dog", "end");
        double t = Keys(s, "cats  d", 0);     // the second space, on an empty word, is ignored
        Assert.Equal(1, s.Current);
        Assert.Equal((4, 0, 1, 0), s.CharCounts());   // the current word's missing letters are not missed yet
        t = Keys(s, " en", t);
        Assert.Equal((6, 0, 1, 2), s.CharCounts());
        Assert.False(s.Finished);
        s.Type(' ', t);                       // a space on the last word ends the test with what it has
        Assert.True(s.Finished);
        Assert.Equal((6, 0, 1, 3), s.CharCounts());
    }

    [Fact]
    public void SamplesAndConsistencyComeFromTheSpeedOfEachSecond()
    {
        var s = new TypingSession(new GameConfig(GameMode.Time, 4, false, false), new List<string> { "abcdefghij" });
        foreach ((char c, double t) in new[] { ('a', 0.0), ('b', 0.5), ('c', 1.0), ('d', 2.0), ('X', 2.5), ('f', 3.0) })
            s.Type(c, 100 + t);
        s.Tick(104);
        Assert.True(s.Finished);
        GameResult r = s.Result(104);
        Assert.Equal(new double[] { 24, 12, 24, 12 }, r.Samples.Select(p => p.Gross));
        Assert.Equal(new[] { 0, 0, 1, 0 }, r.Samples.Select(p => p.Wrong));
        Assert.Equal(2 / 5.0 * 60 / 1, r.Samples[0].Wpm, 6);
        Assert.Equal(100 - 100 * 6 / 18.0, r.Consistency, 6);  // 100 less the coefficient of variation

        var burst = new TypingSession(new GameConfig(GameMode.Time, 5, false, false), new List<string> { "abcdefghij" });
        Keys(burst, "abcde", 0, 0.1);
        burst.Tick(5);
        Assert.Equal(0, burst.Result(5).Consistency);  // never below zero
    }

    [Fact]
    public void ConfigKeysTellEveryConfigurationApart()
    {
        var cfg = new GameConfig(Enum.Parse<GameMode>("mywords", true), 25, false, false);
        Assert.Equal(GameMode.MyWords, cfg.Mode);
        var all = new[] { cfg, cfg with { Amount = 50 }, cfg with { Mode = GameMode.Words }, cfg with { Punctuation = true }, cfg with { Numbers = true }, cfg with { Punctuation = true, Numbers = true } };
        Assert.Equal(all.Length, all.Select(c => c.Key).Distinct().Count());
        Assert.Equal(cfg.Key, new GameConfig(GameMode.MyWords, 25, false, false).Key);
        Assert.Contains("30", new GameConfig(GameMode.Time, 30, false, false).Label);
    }

    [AvaloniaFact]
    public void Enter_or_Tab_on_the_results_starts_a_new_test_that_takes_typing_at_once()
    {
        using var p = new Playground();
        p.Window.ShowPage("game");
        Playground.Run();
        var page = p.Window.GetLogicalDescendants().OfType<TypingGamePage>().Single();
        TypingSession Session() => (TypingSession)typeof(TypingGamePage).GetField("session", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(page)!;
        Playground.Click(p.Window, "Words");
        Playground.Click(p.Window, "10");

        foreach (var key in new[] { PhysicalKey.Enter, PhysicalKey.Tab })
        {
            var done = Session();
            p.Type(string.Join(" ", done.Words));
            Assert.Contains("↩ next    Tab retry", Playground.Texts(p.Window));
            p.Press(key);
            Assert.NotSame(done, Session());
            if (key == PhysicalKey.Tab) Assert.Equal(done.Words, Session().Words);   // "Tab retry": the same words
            Assert.DoesNotContain("↩ next    Tab retry", Playground.Texts(p.Window));
            p.Type(Session().Words[0][..1]);                  // no click needed: the new test takes the key
            Assert.True(Session().Started);
        }
    }
}
