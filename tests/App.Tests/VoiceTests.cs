using System.Diagnostics;
using Avalonia.Controls.Shapes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using static Lumina.Tests.Playground;

namespace Lumina.Tests;

/// <summary>Issue 7: hold the voice key, talk, release — through the engine on the Playground page,
/// the stand-in microphone playing a clip made here and the stand-in server transcribing it.</summary>
public class VoiceTests(StandIn server)
{
    /// <summary>A short spoken clip, 16 kHz mono 16-bit, made with espeak-ng and sox.</summary>
    static readonly Lazy<string> Clip = new(() =>
    {
        var dir = Directory.CreateTempSubdirectory("lumina-voice").FullName;
        Run("espeak-ng", "-w", $"{dir}/said.wav", "hello world, this is a test");
        Run("sox", $"{dir}/said.wav", "-r", "16000", "-c", "1", "-b", "16", $"{dir}/clip.wav");
        return $"{dir}/clip.wav";
    });

    static void Run(string exe, params string[] args)
    {
        using var p = Process.Start(exe, args);
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{exe} failed");
    }

    /// <summary>The Playground with voice typing on its default key, Right Alt, and the microphone
    /// playing the clip (or none).</summary>
    static Playground Voice(string? mic)
    {
        Environment.SetEnvironmentVariable("LUMINA_MIC_WAV", mic);
        return new(s => s.VoiceTyping = true);
    }

    /// <summary>Right Alt goes down with the Alt flag set, as X11 reports it.</summary>
    static Task Hold(Playground p, double seconds)
    {
        p.Window.KeyPressQwerty(PhysicalKey.AltRight, RawInputModifiers.Alt);
        return Idle(seconds);
    }

    static void Release(Playground p) => p.Window.KeyReleaseQwerty(PhysicalKey.AltRight, RawInputModifiers.Alt);

    [AvaloniaFact]
    public async Task Holding_the_voice_key_types_what_was_said()
    {
        using var p = Voice(Clip.Value);
        await server.SignInNewAsync(p.Ctrl.Account, "pro");
        var pill = p.Ctrl.Engine.Pill;

        await Hold(p, 0.1);
        Assert.True(pill.IsVisible);
        Assert.Contains("Release to type · Esc cancels", Texts(pill));
        await WaitFor(() => Texts(pill).Contains("0:02"), 10, "two seconds of talking");
        Assert.Contains(pill.GetLogicalDescendants().OfType<Rectangle>(), bar => bar.Height > 3);   // the level moves

        Release(p);
        Assert.Contains("Transcribing…", Texts(pill));
        await WaitFor(() => !pill.IsVisible, 60, "the transcript");
        Assert.Null(p.Toast);
        Assert.Matches(@"^\S.* $", p.Box.Text);                 // some words, typed at the caret
    }

    [AvaloniaFact]
    public async Task A_tap_or_esc_sends_nothing_and_a_free_account_is_refused()
    {
        using var p = Voice(Clip.Value);
        await server.SignInNewAsync(p.Ctrl.Account);          // free: anything sent comes back refused
        var pill = p.Ctrl.Engine.Pill;

        p.Press(PhysicalKey.AltRight, RawInputModifiers.Alt); // a quick tap
        Assert.False(pill.IsVisible);

        await Hold(p, 0.8);
        p.Press(PhysicalKey.Escape);                          // cancel while holding
        Assert.False(pill.IsVisible);
        Release(p);
        await Idle(1);
        Assert.Null(p.Toast);
        Assert.Equal("", p.Box.Text ?? "");

        await Hold(p, 0.8);
        Release(p);
        await WaitFor(() => p.Toast is not null, 20, "the refusal");
        Assert.Contains("Voice typing is part of Pro.", Texts(p.Toast!));
        Assert.False(pill.IsVisible);
    }

    [AvaloniaFact]
    public async Task Without_a_microphone_the_key_says_so()
    {
        using var p = Voice(null);
        p.Press(PhysicalKey.AltRight, RawInputModifiers.Alt);
        await WaitFor(() => p.Toast is not null, 5, "the toast");
        Assert.Contains("Microphone unavailable", Texts(p.Toast!));
        Assert.False(p.Ctrl.Engine.Pill.IsVisible);
    }
}
