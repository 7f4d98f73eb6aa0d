using Avalonia.Threading;
using Lumina.Core;
using Lumina.Mac.Engine;
using Lumina.Mac.Ui;

namespace Lumina.Mac;

/// <summary>
/// Owns the settings, the store, the account and the typing engine; every page and the tray reach
/// them through here.
/// </summary>
public sealed class MacController
{
    public Settings S { get; } = Settings.Load();
    public Store Store { get; }
    public MacAccount Account { get; }
    public AiClient Ai { get; }
    public Lexicon Lexicon { get; }
    public Tracker Tracker { get; }
    public GrammarChecker Grammar { get; }
    public ContextWatcher Ctxt { get; }
    public TypingEngine Engine { get; }
    public SuggestionPopup Popup { get; } = new();
    public event Action? Changed;

    private Toast? toast;

    public MacController()
    {
        Store = new Store();
        Account = new MacAccount(S);
        Ai = new AiClient(S, () => Account.Token ?? "");
        Lexicon = new Lexicon(S, Store);
        Tracker = new Tracker(S, Store, Lexicon);
        Grammar = new GrammarChecker(new LexiconForGrammar(Lexicon), new StoreForGrammar(Store), new SettingsForGrammar(S));
        Ctxt = new ContextWatcher(S);
        Engine = new TypingEngine(this);
    }

    public void Start()
    {
        ApplySettings();
        Engine.Restart();
    }

    public void Shutdown()
    {
        Engine.Stop();
        Store.Close();
    }

    /// <summary>Re-applies the saved settings to the look, the popup and the engine.</summary>
    public void ApplySettings()
    {
        Look.ApplyAccent(S.Accent);
        Popup.Configure(S.Accent, S.PopupScale, S.AcceptKey);
        Popup.Opacity = S.PopupOpacity;
        Changed?.Invoke();
    }

    public void OnHotkey(string name)
    {
        if (name != "pause") return;
        Engine.Paused = !Engine.Paused;
        ShowToast(Engine.Paused ? "Lumina paused" : "Lumina resumed", "", "info");
        Changed?.Invoke();
    }

    /// <summary>A short glass message at the bottom of the screen; <paramref name="icon"/> is its icon.</summary>
    public void ShowToast(string message, string sub = "", string icon = "", string accent = "#7C8CFF", int ms = 2200)
    {
        Dispatcher.UIThread.Post(() =>
        {
            toast ??= new Toast();
            toast.ShowMessage(message, sub, icon, accent, ms);
            toast.ShowDocked(120);
        });
    }

    public Dictionary<string, int> Stats() =>
        new[] { "words", "saved", "fixes", "accepts" }.ToDictionary(k => k, Store.Stat);
}
