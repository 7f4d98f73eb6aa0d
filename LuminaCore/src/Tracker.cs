/*
 * Follows committed keystrokes in an in-memory copy of the current line and returns an Outcome
 * telling the platform which key to swallow and which Edit to deliver. OnChar sends letters,
 * digits and inner apostrophes to OnWordChar and everything else to OnBoundary. At a boundary,
 * DecideFix may correct the finished word, Learn records it, sentence starts are tracked and a
 * next-word view may be offered. OnBackspace can undo the last fix or reopen the last committed
 * word, which feeds rejection counts and manual-correction learning in the Store. Seq rises with
 * every text change, so suggestions computed against an older Seq are refused, and most public
 * members take Gate while private helpers assume it is held.
 */
namespace Lumina.Core;

using System.Text.RegularExpressions;

/// <summary>
/// The keystroke state machine. Pure logic — no I/O, no threads — so it's fully testable.
///
/// Events: OnChar (committed text arrives), OnBackspace (user deletes),
/// OnWordCtrlBackspace, OnAccept (insert suggestion), OnDismiss (Esc).
///
/// It returns an <see cref="Outcome"/> so the platform layer can decide how to actually
/// deliver keystrokes to the other app. One gate lock makes it safe to call from several threads.
/// </summary>
public sealed class Tracker
{
    /// <summary>
    /// A word is auto-corrected only when the boundary character typed after it is one of these. A
    /// word ended by any other character, such as '-', is left as typed.
    /// </summary>
    private const string FixBoundary = " \t\n.,;:!?)]}\"”’";
    private const string SentenceEnd = ".!?";
    /// <summary>Characters that may precede the current word inside one typed run.</summary>
    private const string WordStartOkPrefix = "\"'“‘([{<*_";
    /// <summary>
    /// When Line grows past 1600 characters, Append drops enough from the front to leave 1400, so
    /// it does not trim again on every keystroke. Example: length 1601 gives cut = 1601 - 1600 +
    /// 200 = 201.
    /// </summary>
    private const int LineCap = 1600;

    private readonly Settings s;
    private readonly Store store;
    private readonly Lexicon lex;

    /// <summary>An auto-correction awaiting confirmation (kept when the user keeps typing).</summary>
    private Fix? lastFix;
    /// <summary>The last committed word, kept so Backspace can reopen it.</summary>
    private Commit? lastCommit;
    /// <summary>Set while editing a reopened word; what it was before edits (original casing).</summary>
    private string? reopened;

    /// <summary>
    /// Receives an event kind ("fix", "learned_rule", "sentence_end", "undo", "accept",
    /// "grammar_fix") and its named values. It is a no-op when none is supplied.
    /// </summary>
    public System.Action<string, Dictionary<string, object?>> Notify { get; set; }
    /// <summary>
    /// Count of characters dropped from the front of Line. Adding it to an index in Line gives the
    /// absolute offset used by AbsLen, Sentence and MakeSpanEdit.
    /// </summary>
    public int Trimmed { get; private set; }
    /// <summary>
    /// Index in Line where the sentence being typed begins. Every path that shortens or rewrites
    /// Line pulls it back inside the line or shifts it.
    /// </summary>
    public int SentStart { get; private set; }
    /// <summary>
    /// Becomes true after a sentence end or Enter and stays true until a word is committed.
    /// OnWordChar copies it into wordWasSentenceStart when a new word begins.
    /// </summary>
    public bool SentenceStart { get; private set; }
    public View? View { get; private set; }
    /// <summary>
    /// Stamp of the current text state. SetLineSuggestion and SetFixSuggestion accept a suggestion
    /// only when it carries this exact value.
    /// </summary>
    public int Seq { get; private set; }
    /// <summary>
    /// Public, so callers can hold it across several calls as one step.
    /// </summary>
    public readonly System.Threading.Lock Gate = new();
    /// <summary>
    /// Letters, digits and inner apostrophes of the word being typed. It is empty between words.
    /// </summary>
    public string Word { get; private set; } = "";
    /// <summary>The current non-whitespace run — may span an apostrophe and hold earlier chars.</summary>
    public string Token { get; private set; } = "";
    public string Line { get; private set; } = "";
    /// <summary>
    /// Lowercased previous two words of the current sentence, used as n-gram context. They are
    /// cleared at a sentence end or Enter.
    /// </summary>
    public string Prev1 { get; private set; } = "";
    public string Prev2 { get; private set; } = "";
    /// <summary>
    /// Whether the current word began at a sentence start. Canon and the proper-noun guard in
    /// DecideFix read it.
    /// </summary>
    private bool wordWasSentenceStart;
    /// <summary>Set while Absorb replays text the field already holds: nothing is fixed,
    /// capitalised or learned then.</summary>
    private bool absorbing;

    public Tracker(Settings settings, Store store, Lexicon lexicon, System.Action<string, Dictionary<string, object?>>? notify = null)
    {
        s = settings; this.store = store; lex = lexicon;
        Notify = notify ?? ((_, _) => { });
    }

    private void Emit(string kind, params (string K, object? V)[] data)
        => Notify(kind, data.ToDictionary(d => d.K, d => d.V));

    /// <summary>
    /// The Seq bump makes any suggestion still being computed for the old text stale.
    /// </summary>
    public void Reset()
    {
        lock (Gate)
        {
            Word = Token = Line = "";
            Trimmed = SentStart = 0;
            Prev1 = Prev2 = "";
            SentenceStart = false;
            lastFix = null; lastCommit = null; reopened = null;
            SetView(null);
            Seq++;
        }
    }

    /// <summary>Clear all editor state. Returns true if a panel was showing.</summary>
    public bool Invalidate() { lock (Gate) { var had = View != null; Reset(); return had; } }

    /// <summary>
    /// Every path that adds text at the caret without rewriting earlier text goes through here, so
    /// the cap and Seq bump always apply. After a trim, SentStart is shifted by the same cut so it
    /// keeps pointing at the same character.
    /// </summary>
    private void Append(string t)
    {
        Line += t;
        if (Line.Length > LineCap)
        {
            var cut = Line.Length - LineCap + 200;
            Line = Line[cut..];
            Trimmed += cut;
            SentStart = Math.Max(0, SentStart - cut);
        }
        Seq++;
    }

    /// <summary>Set the panel view; returns true if it materially changed.</summary>
    private bool SetView(View? view)
    {
        // Views count as unchanged when both are null or when they share Mode and items. A
        // different Sel or prefix alone reports no change.
        var changed = !(view == null && this.View == null ||
                        view != null && this.View != null && view.Items.SequenceEqual(this.View.Items) && view.Mode == this.View.Mode);
        this.View = view;
        return changed;
    }

    public bool HasSuggestion() => View?.Items is { Count: > 0 };

    /// <summary>Absolute offset of the caret from the start of editor memory.</summary>
    public int AbsLen() => Trimmed + Line.Length;

    /// <summary>
    /// Text from the sentence start to the caret, with its absolute offset.
    /// </summary>
    public (string Text, int Offset) Sentence() => (Line[SentStart..], Trimmed + SentStart);

    /// <summary>
    /// Recognises tokens that look like addresses, paths, handles, URLs or dotted names. Example:
    /// "file.txt" has an inner dot and no final dot, so it is special. "e.g." ends with '.', so it
    /// is not.
    /// </summary>
    private bool TokenIsSpecial()
    {
        var t = Token;
        return t.IndexOfAny(new[] { '@', '/', '\\', '_', '#' }) >= 0
               || t.StartsWith("http") || t.StartsWith("www.")
               || (t.Trim('.').Contains('.') && !t.EndsWith('.'));
    }

    // --- suggestions ---------------------------------------------------------

    private bool Refresh()
    {
        // Prefix completion: the view is cleared unless suggestions are on, the lexicon is ready
        // and a plausible word is in progress.
        if (!s.Suggestions || !lex.Ready.IsSet) return SetView(null);
        var w = Word;
        if (w.Length > 0)
        {
            // Short words, words with digits and special tokens get no completions.
            if (w.Length < s.MinChars || w.Any(char.IsDigit) || TokenIsSpecial()) return SetView(null);
            var cands = lex.Complete(w, Prev1, Prev2, s.MaxCandidates);
            if (cands.Count == 0) return SetView(null);
            return SetView(new View("prefix", cands.Select(c => c.Word).ToList(), 0, w));
        }
        return SetView(null);
    }

    private bool NextView()
    {
        // Next-word prediction needs at least one word of context in the current sentence.
        if (!s.Suggestions || !s.NextWord || Prev1.Length == 0 || !lex.Ready.IsSet) return SetView(null);
        if (s.PhraseMemory)
        {
            var phrase = lex.Phrase(Prev2, Prev1, 4);
            // A remembered phrase is shown only when it has two or more words, joined into a
            // single item.
            if (phrase.Count >= 2) return SetView(new View("phrase", new List<string> { string.Join(" ", phrase) }, 0, ""));
        }
        // At most three next-word candidates are shown, whatever MaxCandidates allows above that.
        var cands = lex.NextWords(Prev1, Prev2, Math.Min(3, s.MaxCandidates));
        if (cands.Count == 0) return SetView(null);
        return SetView(new View("next", cands.Select(c => c.Word).ToList(), 0));
    }

    /// <summary>Cycle the selected suggestion; returns true if the preview line is showing.</summary>
    public bool Cycle(int step = 1)
    {
        lock (Gate)
        {
            if (View != null && View.Items.Count > 1)
            {
                // The double modulo keeps the index non-negative for backward steps. Example: Sel
                // 0, step -1, three items gives (-1 % 3 + 3) % 3 = 2.
                View.Sel = ((View.Sel + step) % View.Items.Count + View.Items.Count) % View.Items.Count;
                return true;
            }
            return false;
        }
    }

    public void Select(int index)
    {
        lock (Gate) if (View != null) View.Sel = Math.Clamp(index, 0, View.Items.Count - 1);
    }

    /// <summary>Offer the continuation of an accepted (multi-word) line as a ghost prediction.</summary>
    public bool SetLineSuggestion(string text, int seq)
    {
        lock (Gate)
        {
            // A line continuation is shown only between words, and only for the text state it was
            // computed against.
            if (seq != Seq || Word.Length > 0 || string.IsNullOrWhiteSpace(text)) return false;
            return SetView(new View("line", new List<string> { text }, 0));
        }
    }

    /// <summary>Offer a one-key grammar fix (Tab applies it through <see cref="View.Fix"/>).</summary>
    public bool SetFixSuggestion(int absStart, string original, string replacement, string color, int seq)
    {
        lock (Gate)
        {
            if (seq != Seq || Word.Length > 0) return false;
            // Unlike SetLineSuggestion, this reports true even when the view did not materially
            // change.
            SetView(new View("fix", new List<string> { replacement }, 0, "",
                new FixOffer(absStart, original, replacement, color)));
            return true;
        }
    }

    // --- learning ------------------------------------------------------------

    /// <summary>
    /// Blind auto-capitalize only changes already-lowercase words, so acronyms and unknown
    /// proper nouns carry through in their natural casing.
    /// </summary>
    private string Canon(string final)
    {
        // Lowercases only a word whose capital comes from its position: first letter upper, the
        // rest lower, and typed at a sentence start. Example: "The" at a sentence start becomes
        // "the", while "NASA" and a mid-sentence "Paris" are kept.
        if (final.ToLowerInvariant() == final) return final;
        if (final[1..] != final[1..].ToLowerInvariant() || !wordWasSentenceStart) return final;
        return final.ToLowerInvariant();
    }

    private void Learn(string final, bool learnable = true)
    {
        // Apostrophes are stripped only at the ends. The rest must be letters once inner
        // apostrophes are ignored, and be at least two characters long.
        var word = final.Trim('\'', '’');
        if (word.Length < 2 || !Py.IsAlpha(word.Replace("'", "").Replace("’", ""))) return;
        var fw = Canon(word);
        var lower = fw.ToLowerInvariant();
        // Storage is skipped when learning is off, for non-learnable words and during Absorb.
        // Prev1 and Prev2 still shift afterwards, so the context stays correct either way.
        if (s.Learn && learnable && !absorbing)
        {
            store.BumpWord(fw, 1);
            store.Inc("words");
            if (Prev1.Length > 0)
            {
                store.BumpNgram("", Prev1, lower);
                if (Prev2.Length > 0) store.BumpNgram(Prev2, Prev1, lower);
            }
        }
        (Prev2, Prev1) = (Prev1, lower);
    }

    /// <summary>
    /// Runs when a word reopened by Backspace is committed in a different form without an auto-fix.
    /// The typed form must be unknown, the new form known, and the two close. Example: "teh" to
    /// "the" has distance 2 with the same first letter, so it counts.
    /// </summary>
    private void LearnManualFix(string typedBefore, string final)
    {
        if (!s.LearnCorrections || !s.Learn) return;
        var typed = typedBefore.ToLowerInvariant();
        var finalLow = final.ToLowerInvariant();
        if (typed == finalLow || typed.Length < 3 || lex.IsKnown(typed) || !lex.IsKnown(finalLow)) return;
        int d = EditDistance(typed, finalLow);
        // Up to three edits are allowed, but only two when the first letters differ.
        if (d > 3 || (typed[0] != finalLow[0] && d > 2)) return;

        var rule = store.GetRule(typed) ?? store.SetRule(typed, finalLow, "pending", true);
        if (rule.Source is "user" or "keep") return;
        // A different correction target for the same typo restarts the count.
        if (rule.Corrected != finalLow) { rule.Corrected = finalLow; rule.Kept = 0; }
        rule.Kept++;
        // Once the same correction has been confirmed twice (Kept reaches 2), a pending rule
        // becomes a learned rule that DecideFix applies.
        if (rule.Kept >= 2 && rule.Source == "pending")
        {
            rule.Source = "learned";
            Emit("learned_rule", ("original", typed), ("corrected", finalLow));
        }
        store.SaveRule(rule);
    }

    /// <summary>
    /// Levenshtein distance kept in two rolling rows, where each cell takes the cheapest of delete,
    /// insert and substitute. Example: "teh" against "the" gives 2.
    /// </summary>
    public static int EditDistance(string a, string b)
    {
        if (a == b) return 0;
        var prev = Enumerable.Range(0, b.Length + 1).ToArray();
        for (int i = 1; i <= a.Length; i++)
        {
            var cur = new int[b.Length + 1];
            cur[0] = i;
            for (int j = 1; j <= b.Length; j++)
                cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1),
                                  prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            prev = cur;
        }
        return prev[^1];
    }

    // --- the word-boundary decision ------------------------------------------

    /// <summary>Return the Fix to apply at a word boundary, or null. Order matters.</summary>
    private Fix? DecideFix(string word, string boundary)
    {
        // No fixes while replaying text, after a boundary outside FixBoundary, or for an empty
        // word.
        if (absorbing || !FixBoundary.Contains(boundary) || word.Length == 0) return null;
        // ctx is whatever the token holds before this word. Example: token "(teh" gives "(", which
        // is allowed, while "x-teh" gives "x-", which blocks the fix because 'x' is not an allowed
        // prefix.
        var ctx = Token.EndsWith(word) ? Token[..^word.Length] : "";
        if (ctx.Length > 0 && !ctx.All(c => WordStartOkPrefix.Contains(c))) return null;
        // Words with digits or a trailing apostrophe are never corrected.
        if (word.Any(char.IsDigit) || word.EndsWith('\'') || word.EndsWith('’')) return null;

        var lw = word.ToLowerInvariant();

        // 1) explicit rules
        var rule = store.GetRule(lw);
        if (rule != null)
        {
            if (rule.Source == "keep") return null;
            if (rule.Source is "user" or "learned" && rule.Enabled && rule.Corrected.Length > 0)
            {
                // Learned rules, all-lowercase words and capitalised words follow the typed
                // casing. Other user-rule cases insert the stored correction exactly.
                var corrected = rule.Source == "learned" || Py.IsLower(word) || char.IsUpper(word[0])
                    ? Lexicon.MatchCase(word, rule.Corrected) : rule.Corrected;
                if (corrected != word) return new Fix(word, corrected, boundary, "rule");
            }
        }

        // 2) standalone i
        if (s.FixStandaloneI && (lw is "i" or "i'm" or "i'll" or "i've" or "i'd") && word[0] == 'i')
            return new Fix(word, "I" + word[1..], boundary, "cap-i");

        // 3) autocorrect
        if (!s.Autocorrect) return null;
        // All-caps words and words with capitals after the first letter are left alone.
        if (word.Length > 1 && Py.IsUpper(word)) return null;
        if (word[1..] != word[1..].ToLowerInvariant()) return null;
        // A capitalised word that did not start a sentence is treated as a name and not
        // spell-corrected.
        if (char.IsUpper(word[0]) && !wordWasSentenceStart) return null;   // proper-noun guard
        var fixedw = lex.Correct(word, Prev1, null);
        if (fixedw != null && fixedw != word) return new Fix(word, fixedw, boundary, "spell");
        return null;
    }

    /// <summary>Feed one char of committed text. Returns what the platform should do.</summary>
    public Outcome OnChar(char ch)
    {
        lock (Gate)
        {
            var o = new Outcome();
            // An apostrophe joins a word only once the word has started, so a leading quote is a
            // boundary.
            bool wordChar = char.IsLetterOrDigit(ch) || ((ch == '\'' || ch == '’') && Word.Length > 0);
            return wordChar ? OnWordChar(ch, o) : OnBoundary(ch, o);
        }
    }

    private Outcome OnWordChar(char ch, Outcome o)
    {
        if (Word.Length == 0)
        {
            wordWasSentenceStart = SentenceStart;
            // The lowercase key is swallowed and its uppercase form is typed instead. Edit(0, ...)
            // deletes nothing first.
            if (s.AutoCapitalize && SentenceStart && !absorbing && char.IsLetter(ch) && char.IsLower(ch))
            {
                ch = char.ToUpperInvariant(ch);
                o.Swallow = true;
                o.Edit = new Edit(0, ch.ToString(), "");
            }
        }
        // Typing on after a fix confirms it. For a rule fix this records a kept use.
        if (lastFix != null) ConfirmFix();
        Word += ch; Token += ch;
        Append(ch.ToString());
        o.Changed = Refresh();
        return o;
    }

    private void ConfirmFix()
    {
        var f = lastFix!;
        lastFix = null;
        // A kept rule earned a keeper.
        if (f.Kind == "rule") store.TouchRule(f.Original.ToLowerInvariant(), applied: 0, kept: 1);
    }

    private Outcome OnBoundary(char ch, Outcome o)
    {
        var boundary = ch.ToString();
        var word = Word;
        // Decided before any state changes, so DecideFix sees the Token and sentence-start flag of
        // the word just finished.
        var fix = DecideFix(word, boundary);
        var outWord = fix?.Corrected ?? word;

        // Confirm a pending fix if the user is continuing after it (not Enter/Tab).
        if (lastFix != null && (word.Length > 0 || ch == '\n')) ConfirmFix();

        bool hadWord = word.Length > 0;
        if (hadWord)
        {
            var reopenedOriginal = reopened;
            var reopenedKey = reopened?.ToLowerInvariant();
            // A manual correction is learned only when a reopened word is committed in a different
            // form (ignoring case) and no auto-fix fired this time.
            if (reopenedOriginal != null && reopenedKey != outWord.ToLowerInvariant() && fix == null)
                LearnManualFix(reopenedOriginal, outWord);
            // Keeps what Backspace needs to reopen this word: the final form, its boundary, token,
            // context and the word as typed.
            lastCommit = new Commit(outWord, boundary, Token, Prev1, Prev2, wordWasSentenceStart, word);
            Learn(outWord);
            reopened = null;
        }
        else { lastCommit = null; reopened = null; }

        if (fix != null)
        {
            o.Swallow = true;
            // The Edit deletes the typed word and types the correction. The boundary is appended
            // to the typed text, except for Tab and Enter, where it goes into the Edit's third
            // argument.
            o.Edit = new Edit(word.Length, fix.Corrected, ch == '\t' || ch == '\n' ? boundary : "");
            if (ch != '\t' && ch != '\n') o.Edit.Text += boundary;
            lastFix = fix;
            store.Inc("fixes");
            if (fix.Kind == "rule") store.TouchRule(fix.Original.ToLowerInvariant(), applied: 1);
            Emit("fix", ("original", fix.Original), ("corrected", fix.Corrected));
            // Line still holds the word as typed, so it is swapped for the correction before the
            // boundary is appended.
            Line = Line[..^word.Length] + outWord;
            Seq++;
        }
        Append(boundary);
        Word = "";
        // Only whitespace ends a token. Punctuation extends it, which is what lets TokenIsSpecial
        // see "a.b" or "x@y".
        Token = (ch == '\t' || ch == '\n' || ch == ' ') ? "" : Token + ch;

        bool sentenceEnds = false;
        if (ch == '\t' || ch == '\n' || ch == ' ')
        {
            sentenceEnds = EndsSentence();
            if (sentenceEnds || ch == '\n')
            {
                // The sentence text excludes the whitespace just typed. Enter also starts a new
                // sentence but emits no sentence_end.
                var text = Line[SentStart..^1];
                int off = Trimmed + SentStart;
                SentenceStart = true;
                SentStart = Line.Length;
                Prev1 = Prev2 = "";
                if (sentenceEnds) Emit("sentence_end", ("text", text), ("offset", off), ("seq", Seq));
            }
            else if (hadWord) SentenceStart = false;
        }
        else if (hadWord) SentenceStart = false;

        // A space right after a word with history: offer the likely next word (robot finish the
        // sentence). Anything that interrupts — more letters, punctuation, Enter — falls back to
        // prefix completion, and a suggestion never carries across a word boundary.
        if (ch == ' ' && Prev1.Length > 0 && !sentenceEnds) o.Changed = NextView() || o.Changed;
        else o.Changed = SetView(null) || o.Changed;
        return o;
    }

    private bool EndsSentence()
    {
        // Line's last character is the whitespace just appended, and closing quotes and brackets
        // are skipped. Example: "Hello." ends a sentence, but "Wait..", a single letter such as
        // "U.S." and words listed in GrammarInfo.Abbrev do not.
        var body = Line[..^1].TrimEnd('"', '\'', ')', ']', '”', '’');
        if (body.Length == 0 || !SentenceEnd.Contains(body[^1])) return false;
        if (body.EndsWith("..")) return false;
        var m = TrailingWordDot.Match(body);
        if (m.Success)
        {
            var lw = m.Groups[1].Value.ToLowerInvariant();
            if (GrammarInfo.Abbrev.Contains(lw) || lw.Length == 1) return false;
        }
        return true;
    }

    // --- editing-back path ---------------------------------------------------

    public Outcome OnBackspace()
    {
        lock (Gate)
        {
            var o = new Outcome();
            var f = lastFix;
            // Undo applies only while Line still ends with the correction plus its boundary, so
            // the first Backspace right after a fix restores the typed word.
            if (f != null && s.BackspaceUndo && Line.EndsWith(f.Corrected + f.Boundary))
            {
                int span = f.Corrected.Length + f.Boundary.Length;
                o.Swallow = true;
                o.Edit = new Edit(span, f.Original, "");
                // The boundary is dropped along with the correction, and Word is set to the
                // original so the user is editing it again.
                Line = Line[..^span] + f.Original;
                SentStart = Math.Min(SentStart, Line.Length);
                Seq++;
                Word = f.Original;
                Token = lastCommit?.Token ?? f.Original;
                if (lastCommit != null) { (Prev1, Prev2) = (lastCommit.Prev1, lastCommit.Prev2); wordWasSentenceStart = lastCommit.SentenceStart; }
                reopened = null; lastFix = null; lastCommit = null;
                Reject(f);
                o.Changed = Refresh();
                return o;
            }
            // Any other Backspace forgets the pending fix, so it can no longer be undone or
            // confirmed.
            lastFix = null;

            if (Word.Length > 0)
            {
                Word = Word[..^1];
                Token = Token[..^1];
                Line = Line[..^1];
                Seq++;
                o.Changed = Refresh();
            }
            else if (lastCommit != null && Line.EndsWith(lastCommit.Boundary) && lastCommit.Boundary != "\n")
            {
                var c = lastCommit;
                Word = c.Final; Token = c.Token;
                Line = Line[..^1];
                Seq++;
                (Prev1, Prev2) = (c.Prev1, c.Prev2);
                wordWasSentenceStart = c.SentenceStart;
                // Remembering the form before editing lets the next boundary detect a manual
                // correction.
                reopened = c.Final; lastCommit = null;
                SentenceStart = false;
                o.Changed = Refresh();
            }
            else
            {
                // With no word or commit to restore, one character is dropped from Line and Token,
                // and the view is hidden.
                if (Line.Length > 0) Line = Line[..^1];
                Seq++;
                if (Token.Length > 0) Token = Token[..^1];
                o.Changed = SetView(null);
            }
            // A sentence end deleted again (the space after "Hello.") takes the sentence start back
            // inside the line.
            SentStart = Math.Min(SentStart, Line.Length);
            return o;
        }
    }

    /// <summary>
    /// Rejecting a user rule only counts the rejection. Otherwise an "observing" rule is created if
    /// needed, and once its Rejected count reaches RejectThreshold (at least 1), the word is kept
    /// as typed from then on.
    /// </summary>
    private void Reject(Fix fix)
    {
        var key = fix.Original.ToLowerInvariant();
        var rule = store.GetRule(key);
        if (rule is { Source: "user" })
        {
            store.TouchRule(key, rejected: 1);
            Emit("undo", ("original", fix.Original), ("corrected", fix.Corrected), ("kept_rule", true));
            return;
        }
        rule ??= store.SetRule(key, fix.Corrected, "observing", true);
        store.TouchRule(key, rejected: 1);
        if (rule.Rejected >= Math.Max(1, s.RejectThreshold)) store.KeepAsTyped(key);
        store.Inc("undos");
        Emit("undo", ("original", fix.Original), ("corrected", fix.Corrected), ("kept_rule", false));
    }

    public void OnWordCtrlBackspace()
    {
        lock (Gate)
        {
            // Drops the word in progress, or, between words, only the trailing spaces. Line is
            // trimmed without changing Trimmed.
            Line = Word.Length > 0 ? Line[..^Word.Length] : Line.TrimEnd(' ');
            SentStart = Math.Min(SentStart, Line.Length);
            Word = Token = "";
            lastFix = null; lastCommit = null; reopened = null;
            SetView(null);
            Seq++;
        }
    }

    // --- accepting -----------------------------------------------------------

    /// <summary>The user accepted the selected suggestion (Tab): insert it.</summary>
    public Outcome OnAccept()
    {
        lock (Gate)
        {
            var o = new Outcome();
            var v = View;
            if (v == null || v.Items.Count == 0) return o;
            o.Swallow = true;

            // A grammar fix goes through MakeSpanEdit. If that returns null, the key is still
            // swallowed and the view cleared, but no grammar_fix is emitted.
            if (v.Mode == "fix" && v.Fix is { } f)
            {
                o.Edit = MakeSpanEdit(f.AbsStart, f.Original, f.Replacement);
                SetView(null);
                o.Changed = true;
                if (o.Edit != null)
                    Emit("grammar_fix", ("start", f.AbsStart), ("original", f.Original),
                         ("replacement", f.Replacement), ("seq", Seq));
                return o;
            }

            var chosen = v.Items[v.Sel];
            int saved;
            if (v.Mode == "prefix")
            {
                var typed = Word;
                // A completion that extends the typed prefix types only the rest. Otherwise the
                // typed word is deleted and retyped. Example: "hel" to "hello" gives Edit(0, "lo")
                // and saved = 2.
                o.Edit = chosen.StartsWith(typed) ? new Edit(0, chosen[typed.Length..]) : new Edit(typed.Length, chosen);
                saved = Math.Max(0, chosen.Length - typed.Length);
                if (s.SpaceAfterAccept) o.Edit.Text += " ";
                Line = Line[..^typed.Length] + chosen + (s.SpaceAfterAccept ? " " : "");
                Seq++;
                // Context is captured before Learn shifts it, so a later Backspace can restore it.
                var pw = (Prev1, Prev2);
                Learn(chosen);
                lastCommit = new Commit(chosen, " ", chosen, pw.Prev1, pw.Prev2, wordWasSentenceStart, chosen);
                Token = s.SpaceAfterAccept ? "" : chosen;
                Word = s.SpaceAfterAccept ? "" : chosen;
            }
            else
            {
                // Splitting with an empty separator array splits on whitespace, so runs of spaces
                // collapse.
                var parts = chosen.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
                var text = string.Join(" ", parts);
                saved = text.Length;
                if (v.Mode == "line")
                {
                    // A line continuation is inserted verbatim. Its words advance context but are
                    // not stored (learnable false).
                    o.Edit = new Edit(0, chosen);
                    Line += chosen;
                    Seq++;
                    Word = "";
                    Token = "";
                    foreach (var p in parts) Learn(p.Trim('.', ',', '!', '?', ';', ':'), false);
                }
                else
                {
                    // Next-word and phrase items are typed normalised and go through Append, so
                    // the line cap applies. Each word is learned.
                    o.Edit = new Edit(0, text + (s.SpaceAfterAccept ? " " : ""));
                    Append(o.Edit.Text);
                    foreach (var p in parts) Learn(p);
                    Word = "";
                    Token = "";
                }
                lastCommit = null;
            }
            lastFix = null; reopened = null; SentenceStart = false;
            store.Inc("accepts");
            store.Inc("saved", saved);
            Emit("accept", ("text", chosen), ("saved", saved));

            switch (v.Mode)
            {
                // After a word accepted with a trailing space, that word becomes context for the
                // next prediction.
                case "prefix" or "next" or "phrase" when s.SpaceAfterAccept:
                    NextView(); break;   // accepted word becomes context
                default:
                    SetView(null); break;
            }
            o.Changed = true;
            return o;
        }
    }

    /// <summary>Seed the tracker with committed text (e.g. selected text being replaced).</summary>
    public void Absorb(string text)
    {
        lock (Gate)
        {
            // Reset first, then the replay rebuilds Line, Token and context. The absorbing flag
            // suppresses fixes, capitalisation and storage, and the finally block clears it even
            // if replay throws.
            Reset();
            absorbing = true;
            try { foreach (var ch in text) OnChar(ch); }
            finally { absorbing = false; }
            SetView(null);
        }
    }

    public bool OnDismiss()
    {
        lock (Gate) return SetView(null);
    }

    /// <summary>Hide a bad suggestion forever and pull others that extend the current prefix.</summary>
    public void RejectSuggestionWord(string word)
    {
        // Both the lowercased and the given casing are blocked, then completions are recomputed
        // for the current prefix.
        store.Block(word.ToLowerInvariant());
        store.Block(word);
        lock (Gate) Refresh();
    }

    /// <summary>
    /// Offset-safe span replacement for the assist overlay (spelling, grammar, AI edits).
    /// It asserts the original text still sits at its offset and retypes the rest of the line
    /// from there, so the precomputed caret offsets stay consistent.
    /// Returns the delete-then-type edit to deliver, or null to skip.
    /// </summary>
    public Edit? MakeSpanEdit(int absStart, string original, string replacement)
    {
        lock (Gate)
        {
            // The span must still lie within the kept part of Line and match the expected
            // original, or the edit is skipped.
            int rel = absStart - Trimmed;
            if (rel < 0 || rel + original.Length > Line.Length) return null;
            if (Line.Substring(rel, original.Length) != original) return null;
            var tail = Line[rel..];
            // Spans whose rest of the line crosses a line break are skipped, because retyping
            // would cross lines.
            if (tail.Contains('\n') || tail.Contains('\r')) return null;
            var newTail = replacement + tail[original.Length..];
            Line = Line[..rel] + newTail;
            // A fix in a finished sentence moves the start of the one being typed with the text.
            if (rel < SentStart) SentStart = Math.Max(rel, SentStart + replacement.Length - original.Length);
            Seq++;
            Word = "";
            Token = "";
            lastFix = null;
            lastCommit = null;
            SetView(null);
            // Deletes everything from the span to the caret and retypes it with the replacement,
            // which assumes the caret sits at the end of Line.
            return new Edit(tail.Length, newTail, "");
        }
    }

    /// <summary>
    /// Captures the run of ASCII letters right before a final dot, for the abbreviation and
    /// single-letter checks.
    /// </summary>
    private static readonly Regex TrailingWordDot = new(@"([A-Za-z]+)\.$", RegexOptions.Compiled);
}
