using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Lumina.Core;
using Lumina.Mac;
using Lumina.Mac.Engine;
using Lumina.Mac.Ui;

namespace Lumina.Tests;

/// <summary>
/// The app as a person uses it on the Playground page: a headless settings window, keys typed into
/// its text box through the keyboard tap, and the text box's text and the overlays asserted.
/// </summary>
public sealed class Playground : IDisposable
{
    public readonly MacController Ctrl;
    public readonly SettingsWindow Window;
    public readonly TextBox Box;
    public Settings S => Ctrl.S;
    public TypingEngine Engine => Ctrl.Engine;
    public string Text => Box.Text ?? "";
    /// <summary>The pill's items when it is on show, otherwise none.</summary>
    public List<string> Offered => Ctrl.Popup.IsVisible ? [.. Ctrl.Popup.View.Items] : [];

    public Playground(Action<Settings>? setup = null)
    {
        TestApp.NewUserDir();
        Ctrl = new MacController();
        setup?.Invoke(Ctrl.S);
        Ctrl.Engine.Locked = false;                 // the real app locks while signed out
        Ctrl.Start();
        Ctrl.Lexicon.Ready.Wait();
        // Headless windows resize at once: a SizeToContent window whose ScrollViewer (scroll bar
        // Auto) loses its content re-measures forever there (not under X11). The card gets a size.
        (Engine.AiCard.SizeToContent, Engine.AiCard.Width, Engine.AiCard.Height) = (SizeToContent.Manual, 480, 420);
        Window = new SettingsWindow(Ctrl);
        Window.Show();
        Window.ShowPage("playground");
        Run();
        Box = Window.GetLogicalDescendants().OfType<TextBox>().First(t => t.PlaceholderText == "Start typing…");
        Box.Focus();
        Run();
    }

    public static void Run() => Dispatcher.UIThread.RunJobs();

    /// <summary>Types text one character at a time, as typed text reaches a window.</summary>
    public Playground Type(string text)
    {
        foreach (var ch in text)
        {
            if (ch == '\n') { Press(PhysicalKey.Enter); continue; }
            Window.KeyTextInput(ch.ToString());
            Run();
        }
        return this;
    }

    /// <summary>Presses and releases a key (QWERTY layout) with modifiers.</summary>
    public Playground Press(PhysicalKey key, RawInputModifiers mods = RawInputModifiers.None)
    {
        Window.KeyPressQwerty(key, mods);
        Run();
        Window.KeyReleaseQwerty(key, mods);
        Run();
        return this;
    }

    /// <summary>Puts text in the box with part of it selected.</summary>
    public void Select(string text, string part)
    {
        Box.Text = text;
        Box.SelectionStart = text.IndexOf(part);
        Box.SelectionEnd = text.IndexOf(part) + part.Length;
    }

    /// <summary>Runs the UI thread until the condition holds (grammar is checked off it), at most
    /// <paramref name="ms"/> milliseconds.</summary>
    public static bool Until(Func<bool> cond, int ms = 5000)
    {
        for (int i = 0; i < ms / 10 && !cond(); i++) { Run(); Thread.Sleep(10); }
        Run();
        return cond();
    }

    /// <summary>Runs the UI thread's jobs until the condition holds (or fails after a while).</summary>
    public static async Task WaitFor(Func<bool> condition, double seconds = 30, string what = "")
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            Run();
            if (condition()) return;
            if (DateTime.UtcNow > until) Assert.Fail($"timed out waiting for {what}");
            await Task.Delay(25);
        }
    }

    /// <summary>Lets the UI thread run for a while.</summary>
    public static Task Idle(double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        return WaitFor(() => DateTime.UtcNow > until, seconds + 5);
    }

    /// <summary>A left click in the middle of a control, through the window that holds it.</summary>
    public static void Click(Control c)
    {
        Run();
        var top = TopLevel.GetTopLevel(c)!;
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), top)!.Value;
        top.MouseDown(p, MouseButton.Left);
        top.MouseUp(p, MouseButton.Left);
        Run();
    }

    /// <summary>Clicks the visible button that shows this text.</summary>
    public static void Click(Window w, string text) =>
        w.GetLogicalDescendants().OfType<Button>().First(b => b.IsVisible && (b.Content as string == text
            || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text))).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>The visible button of an overlay whose caption is <paramref name="caption"/>.</summary>
    public static Button Button(Control root, string caption) =>
        root.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == caption && b.IsEffectivelyVisible);

    /// <summary>Every text a control shows in its text blocks (runs included).</summary>
    public static string Shown(Control root) =>
        string.Join("\n", root.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible)
            .Select(t => t.Inlines is { Count: > 0 } ins ? string.Concat(ins.OfType<Avalonia.Controls.Documents.Run>().Select(r => r.Text)) : t.Text));

    /// <summary>The visible texts of a window, buttons' labels included.</summary>
    public static List<string> Texts(Window w) =>
        w.GetLogicalDescendants().OfType<Control>().Where(c => c.IsVisible && c.GetLogicalAncestors().OfType<Control>().All(a => a.IsVisible))
         .Select(c => c switch { TextBlock t when !t.GetLogicalAncestors().Any(a => a is Button { Content: string }) => t.Text, Button { Content: string s } => s, _ => null })
         .OfType<string>().Where(s => s.Length > 0).ToList();

    /// <summary>The toast on show (MacController keeps it private), or null.</summary>
    public Window? Toast =>
        typeof(MacController).GetField("toast", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Ctrl) as Window is { IsVisible: true } t ? t : null;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LUMINA_MIC_WAV", null);
        Run();
        foreach (var w in new Window?[] { Window, Toast, Ctrl.Popup, Engine.Palette, Engine.AiCard, Engine.Pill, Engine.Badge, Engine.Card }) w?.Close();
        Ctrl.Shutdown();
        Run();
    }
}
