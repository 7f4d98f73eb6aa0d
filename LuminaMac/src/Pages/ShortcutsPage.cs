/*
 * Settings page that rebinds keyboard shortcuts and picks the voice-typing microphone. Each
 * binding gets a recorder button; clicking it starts recording and locks the engine. The
 * tunnelling key handler then turns the next non-modifier key press into a spec such as
 * "ctrl+alt+g". Check validates that spec against every other binding and a set of system-owned
 * combinations before it is saved. Refresh redraws every label and warning from the stored
 * settings.
 */
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Runtime.InteropServices;
using Avalonia.Threading;
using Lumina.Core;
using Lumina.Mac.Native;
using Lumina.Mac.Ui;
using Lumina.Mac.Voice;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lumina.Mac.Pages;

/// <summary>
/// Keyboard shortcuts — every hotkey has a live recorder. Clash detection spans local
/// shortcuts AND the global ones: a key press can only do one thing.
/// </summary>
public sealed class ShortcutsPage : Ui.Page {
    // macOS and the usual apps already own these; a capture created here silently loses.
    static readonly HashSet<string> Common = new() {
        "cmd+c", "cmd+v", "cmd+x", "cmd+z", "cmd+a", "cmd+s", "cmd+q", "cmd+w", "cmd+tab",
        "cmd+space", "ctrl+space", "cmd+h", "cmd+m", "cmd+f", "cmd+n", "cmd+t", "cmd+p", "cmd+o",
        "shift+cmd+z"
    };
    /// <summary>
    /// Tokens for keys that are not letters, digits or F-keys. A key missing here yields null from
    /// KeyName, so bare modifiers are ignored.
    /// </summary>
    static readonly Dictionary<Key, string> Names = new() {
        [Key.Tab] = "tab", [Key.Space] = "space", [Key.Enter] = "enter", [Key.Up] = "up", [Key.Down] = "down", [Key.Left] = "left", [Key.Right] = "right",
        [Key.Home] = "home", [Key.End] = "end", [Key.PageUp] = "pageup", [Key.PageDown] = "pagedown", [Key.Delete] = "delete",
        [Key.OemMinus] = "-", [Key.OemPlus] = "=", [Key.OemOpenBrackets] = "[", [Key.OemCloseBrackets] = "]", [Key.OemPipe] = "\\", [Key.Oem1] = ";",
        [Key.OemQuotes] = "'", [Key.OemComma] = ",", [Key.OemPeriod] = ".", [Key.OemQuestion] = "/", [Key.OemTilde] = "`"
    };

    /// <summary>
    /// Get and Set read and write one setting. Default is what the reset-all button, the ↺ button
    /// and Backspace write back. Global requires at least one modifier.
    /// </summary>
    sealed record Binding(string Title, string Desc, Func<string> Get, Action<string> Set, string Default, bool Global) {
        public Button? Recorder { get; set; }
        /// <summary>
        /// Hidden until Show receives non-empty text.
        /// </summary>
        public TextBlock Warning { get; } = new() { FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false, Margin = new Thickness(14, 0, 14, 8) };
    }
    /// <summary>
    /// Filled by Add in constructor order; used for clash lookup, Refresh and reset-all.
    /// </summary>
    readonly List<Binding> bindings = new();
    /// <summary>
    /// The binding waiting for keys, or null when idle; OnKey does nothing while this is null.
    /// </summary>
    Binding? recording;
    /// <summary>
    /// Engine.Locked as it was before recording began, put back by StopRecording.
    /// </summary>
    bool wasLocked;

    public ShortcutsPage(MacController ctrl) : base(ctrl, "Shortcuts", "Click a shortcut, then press the keys you want. Backspace restores the default, Esc cancels.") {
        Body.Children.Add(Section("Suggestions"));
        var sugg = new Card();
        sugg.Add(Add(new Binding("Accept", "Insert the highlighted suggestion or grammar fix.", () => S.AcceptKey, v => S.AcceptKey = v, "tab", false)));
        sugg.Add(Add(new Binding("Next choice", "Move the highlight to the next suggestion.", () => S.NextChoiceKey, v => S.NextChoiceKey = v, "ctrl+down", false)));
        sugg.Add(Add(new Binding("Previous choice", "Move the highlight back.", () => S.PrevChoiceKey, v => S.PrevChoiceKey = v, "ctrl+up", false)));
        sugg.Add(Add(new Binding("Dismiss", "Hide the suggestion.", () => S.DismissKey, v => S.DismissKey = v, "esc", false)));
        // The "" choice stores an empty modifier, which the row labels Off.
        sugg.Add(SegRow("Pick a numbered choice", "Hold this and press 1…9.", new[] { ("alt", "⌥ 1…9"), ("ctrl", "⌃ 1…9"), ("ctrl+alt", "⌃⌥ 1…9"), ("", "Off") }, () => S.PickModifier, v => S.PickModifier = v));
        Body.Children.Add(sugg);

        Body.Children.Add(Section("Actions"));
        var act = new Card();
        act.Add(Add(new Binding("Check grammar", "Select text anywhere and review it in a card.", () => S.GrammarHotkey, v => S.GrammarHotkey = v, "ctrl+alt+g", true)));
        act.Add(Add(new Binding("Lumina AI actions", "Fix, improve, shorten or change the tone of the selection.", () => S.RewriteHotkey, v => S.RewriteHotkey = v, "ctrl+alt+r", true)));
        act.Add(Add(new Binding("Summarize", "A short summary of the selected text.", () => S.SummarizeHotkey, v => S.SummarizeHotkey = v, "ctrl+alt+s", true)));
        act.Add(Add(new Binding("Pause / resume Lumina", "Works everywhere, even while paused.", () => S.PauseHotkey, v => S.PauseHotkey = v, "ctrl+alt+p", true)));
        Body.Children.Add(act);

        Body.Children.Add(Section("Voice typing  ·  Pro"));
        var voice = new Card();
        voice.Add(ToggleRow("Voice typing", "Hold the key, talk, release — your words are typed where the cursor is. English and Indian languages.", () => S.VoiceTyping, v => S.VoiceTyping = v, "mic", "#BF5AF2"));
        voice.Add(Add(new Binding("Hold to talk", "Keep these keys pressed while you speak; Esc cancels.", () => S.VoiceKey, v => S.VoiceKey = v, "alt+space", true)));
        voice.Add(MicrophoneRow());
        Body.Children.Add(voice);

        var reset = new Button { Content = "Reset all to defaults", Margin = new Thickness(0, 16, 0, 0) };
        // Writes every default plus PickModifier "alt", then saves once and redraws.
        reset.Click += (_, _) => { foreach (var b in bindings) b.Set(b.Default); S.PickModifier = "alt"; Save(); Refresh(); };
        Body.Children.Add(reset);

        // Tunnel routing lets the page see key presses before the focused recorder button does.
        // Marking them handled keeps Space or Enter from clicking the button.
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel, handledEventsToo: false);
        // Ends any active recording so the engine lock is restored when the page goes away.
        DetachedFromVisualTree += (_, _) => StopRecording();
    }

    /// <summary>
    /// Registers the binding and returns its row: the recorder and ↺ on one line, with the warning
    /// text underneath.
    /// </summary>
    Control Add(Binding b) {
        b.Recorder = new Button { MinWidth = 120, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        b.Recorder.Click += (_, _) => StartRecording(b);
        var clear = new Button { Content = "↺", Classes = { "flat" }, Padding = new Thickness(8, 4) };
        ToolTip.SetTip(clear, "Reset to default");
        clear.Click += (_, _) => { b.Set(b.Default); Save(); Refresh(); };
        bindings.Add(b);
        var stack = new StackPanel();
        stack.Children.Add(Row(b.Title, b.Desc, new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4, Children = { b.Recorder, clear } }));
        stack.Children.Add(b.Warning);
        return stack;
    }

    /// <summary>
    /// StopRecording runs first so switching straight from one recorder to another restores the
    /// lock before it is sampled. Otherwise wasLocked would capture the true set by the previous
    /// recording, and the engine would stay locked.
    /// </summary>
    void StartRecording(Binding b) {
        StopRecording();
        recording = b;
        wasLocked = Ctrl.Engine.Locked;
        Ctrl.Engine.Locked = true;          // don't act on text while keys are being re-bound
        b.Recorder!.Content = "Press keys…";
        b.Recorder.Focus();
    }
    /// <summary>
    /// A no-op when idle. Refresh replaces "Press keys…" with the stored shortcut.
    /// </summary>
    void StopRecording() {
        if (recording == null) return;
        recording = null;
        Ctrl.Engine.Locked = wasLocked;
        Refresh();
    }

    /// <summary>
    /// Letters, digits and F-keys come from enum offsets. For example, Key.D7 gives "7" and Key.F3
    /// gives "f" + (2 + 1) = "f3". This relies on those Key ranges being contiguous.
    /// </summary>
    static string? KeyName(Key k) {
        if (k >= Key.A && k <= Key.Z) return ((char)('a' + (k - Key.A))).ToString();
        if (k >= Key.D0 && k <= Key.D9) return ((char)('0' + (k - Key.D0))).ToString();
        if (k >= Key.F1 && k <= Key.F20) return "f" + (k - Key.F1 + 1);
        return Names.GetValueOrDefault(k);
    }

    void OnKey(object? sender, KeyEventArgs e) {
        if (recording is not { } b) return;
        // Every key is swallowed while recording, including ignored modifier presses.
        e.Handled = true;
        if (e.Key == Key.Escape) { StopRecording(); return; }
        // Backspace writes the default without running Check.
        if (e.Key == Key.Back) { b.Set(b.Default); Save(); StopRecording(); return; }
        var key = KeyName(e.Key);
        if (key == null) return;                                   // bare modifiers — keep waiting
        var parts = new List<string>();
        // Modifiers are always emitted in the order ctrl, alt, shift, cmd. For example, ⌘⇧K
        // becomes "shift+cmd+k".
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) parts.Add("ctrl");
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt)) parts.Add("alt");
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) parts.Add("shift");
        if (e.KeyModifiers.HasFlag(KeyModifiers.Meta)) parts.Add("cmd");
        var spec = string.Join("+", [.. parts, key]);
        var (block, note) = Check(b, spec);
        // A refused spec leaves recording active so another combination can be tried. A soft note
        // does not stop the save; it shows up through the Refresh in StopRecording.
        if (block != null) { Show(b.Warning, block, Look.Bad); return; }
        b.Set(spec); Save(); StopRecording();
    }

    /// <summary>A hard refusal, a softer note, or nothing. Same regardless of which field asks.</summary>
    (string? block, string? note) Check(Binding b, string spec) {
        // An empty key means the shortcut is unset.
        var (mods, key) = HotkeySpec.Parse(spec);
        if (key.Length == 0) return (null, null);                  // not set: nothing to refuse or note
        if (b.Global && mods.Length == 0) return ("Global shortcuts need at least one modifier (⌃, ⌥, ⇧ or ⌘).", null);
        // Compares parsed (mods, key) tuples, so local and global bindings clash alike. In
        // Refresh, both sides of a clash show the warning, each naming the other.
        var clash = bindings.FirstOrDefault(o => o != b && HotkeySpec.Parse(o.Get()) == (mods, key));
        if (clash != null) return ($"Already used by “{clash.Title}”.", null);
        // Rebuilds the combination for the Common lookup, e.g. mods "shift+cmd" and key "z" give
        // "shift+cmd+z".
        var combo = mods.Length > 0 ? mods + "+" + key : key;
        if (Common.Contains(combo)) return (null, "macOS or most apps already use this combination — it will stop working there while Lumina runs.");
        // Only shift alone matches; "ctrl+shift" does not.
        if (b.Global && mods == "shift") return (null, "Shift plus a key types a character — consider adding ⌃ or ⌥.");
        return (null, null);
    }

    /// <summary>
    /// Null or empty text hides the warning.
    /// </summary>
    static void Show(TextBlock t, string text, Color c) { t.Text = text; t.Foreground = Look.Brush(c); t.IsVisible = !string.IsNullOrEmpty(text); }

    public override void Refresh() {
        foreach (var b in bindings) {
            var spec = b.Get();
            // An unset or unformattable spec shows "None".
            b.Recorder!.Content = HotkeySpec.FormatMac(spec) is { Length: > 0 } shown ? shown : "None";
            var (block, note) = Check(b, spec);
            // When Check returns neither a refusal nor a note, Show gets null and hides the
            // warning.
            Show(b.Warning, block ?? note!, block != null ? Look.Bad : Look.Warn);
        }
    }

    /// <summary>The microphone used for voice typing. Testable without committing to it,
    /// so the user knows the level moves before they rely on anything.</summary>
    Control MicrophoneRow() {
        // "System default" is a sentinel stored as an empty string. A saved device no longer in
        // the list falls back to it.
        var picker = new ComboBox { MinWidth = 220 };
        picker.Items.Add("System default");
        foreach (var name in MacVoiceRecorder.Devices()) picker.Items.Add(name);
        picker.SelectedItem = S.VoiceMicrophone.Length > 0 && picker.Items.Contains(S.VoiceMicrophone) ? S.VoiceMicrophone : "System default";
        picker.SelectionChanged += (_, _) => { S.VoiceMicrophone = picker.SelectedItem is string s && s != "System default" ? s : ""; Save(); };

        // The fill width runs from 0 to 120, matching the meter's width.
        var fill = new Border { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Width = 0, Background = new SolidColorBrush(Look.Accent) };
        var meter = new Border { Width = 120, Height = 6, CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(Colors.White, .12), Child = fill, Margin = new Thickness(10, 0), VerticalAlignment = VerticalAlignment.Center };

        var rec = new Voice.MacVoiceRecorder();
        float level = 0;
        // Keeps the peak level reported since the last tick.
        rec.Level += l => level = Math.Max(level, l);
        var test = new Button { Content = "Test" };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        timer.Tick += (_, _) => {
            // A square-root curve scaled by 1.5 and capped at 1. For example, a level of 0.04
            // gives 0.2 × 1.5 = 0.3, which is 36 px; any level at or above about 0.44 fills the
            // bar. Each 60 ms tick then decays the peak to 40%.
            fill.Width = Math.Min(1, Math.Sqrt(level) * 1.5) * 120;
            level *= .4f;
            if (rec.Elapsed > TimeSpan.FromSeconds(6)) Stop();           // a test runs six seconds at most
        };
        // Shared by the toggle, the timeout and page detach. It also empties the bar and resets
        // the label.
        void Stop() { timer.Stop(); rec.Stop(false); fill.Width = 0; test.Content = "Test"; }
        test.Click += (_, _) => {
            // The button toggles: a second click while recording stops the test.
            if (rec.Recording) { Stop(); return; }
            try { rec.Start(S.VoiceMicrophone); test.Content = "Stop"; timer.Start(); }
            catch (Exception x) when (x is InvalidOperationException or PortAudioSharp.PortAudioException or DllNotFoundException) {
                Ctrl.ShowToast("Microphone unavailable", "allow it in System Settings → Privacy & Security", icon: "info", accent: "#FFB340");
            }
        };
        // Leaving the page while testing must not leave the microphone — or the orange dot — on.
        DetachedFromVisualTree += (_, _) => Stop();

        var privacy = new Button { Content = "Privacy settings…", Classes = { "flat" } };
        // Opens the Microphone pane under Privacy & Security in System Settings.
        privacy.Click += (_, _) => Workspace.Open("x-apple.systempreferences:com.apple.preference.security?Privacy_Microphone");
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Children = { picker, meter, test, privacy } };
        return Row("Microphone", "Talk while testing — the bar should move. Nothing is recorded or sent.", buttons);
    }
}
