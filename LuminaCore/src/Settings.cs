/*
 * Holds every user tunable with its default value and persists it as snake_case JSON. Load and
 * Save do not name fields one by one. Both work from the same reflected list of public writable
 * properties that lack JsonIgnore, and the same naming policy, so keys written by Save are the
 * keys Load looks for. Load starts from a fresh default instance and overwrites only the fields
 * whose JSON value has the expected kind. Save serializes the whole object with shared options to
 * a temp file and then moves it over the target. When no path was given, both use
 * Paths.SettingsPath().
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lumina.Core;

/// <summary>All user tunables, persisted as JSON in the per-user dir.</summary>
public sealed class Settings
{
    public bool Enabled { get; set; } = true;
    public bool Suggestions { get; set; } = true;
    public bool NextWord { get; set; } = true;
    public bool PhraseMemory { get; set; } = true;
    public int MinChars { get; set; } = 2;
    public int MaxCandidates { get; set; } = 5;
    public string AcceptKey { get; set; } = "tab";
    public string NextChoiceKey { get; set; } = "down";
    public string PrevChoiceKey { get; set; } = "up";
    public string PickModifier { get; set; } = "ctrl";
    public string DismissKey { get; set; } = "esc";

    public bool VoiceTyping { get; set; }
    public string VoiceKey { get; set; } = "altgr";
    public string VoiceMicrophone { get; set; } = "";
    public string OfflineGraceUntil { get; set; } = "";

    public bool SpaceAfterAccept { get; set; } = true;
    /// <summary>
    /// When the file holds a languages array, Load replaces this whole list rather than merging
    /// with the default.
    /// </summary>
    public List<string> Languages { get; set; } = ["en"];
    public bool MixedSafe { get; set; }
    public bool Autocorrect { get; set; } = true;
    public string Aggressiveness { get; set; } = "Off";

    public bool AutoCapitalize { get; set; } = true;
    public bool FixStandaloneI { get; set; } = true;
    public bool BackspaceUndo { get; set; } = true;

    public bool Learn { get; set; } = true;
    public int LearnThreshold { get; set; } = 3;
    public int RejectThreshold { get; set; } = 6;
    public bool LearnCorrections { get; set; }

    public bool Grammar { get; set; } = true;
    public bool GrammarOnSentenceEnd { get; set; }
    public bool GrammarBadge { get; set; } = true;
    public bool GrammarInline { get; set; } = true;
    /// <summary>
    /// A grammar_categories object in the file replaces this whole dictionary, so categories absent
    /// from the file are missing afterwards rather than falling back to these defaults.
    /// </summary>
    public Dictionary<string, bool> GrammarCategories { get; set; } = new()
    {
        ["agreement"] = true, ["determiners"] = true, ["of-verbs"] = true,
        ["tense"] = true, ["prepositions"] = true, ["plurals"] = true,
        ["style"] = false,
    };

    public string GrammarHotkey { get; set; } = "ctrl+g";
    public string PauseHotkey { get; set; } = "";
    public string RewriteHotkey { get; set; } = "";
    public string SummarizeHotkey { get; set; } = "";
    public string AiSource { get; set; } = "lumina";
    public bool LlmEnabled { get; set; }
    public string LlmEndpoint { get; set; } = "http://localhost:11434/v1";
    public string LlmModel { get; set; } = "llama3.2";
    public string LlmApiKey { get; set; } = "";
    public bool LlmLineSuggestions { get; set; }
    public bool LlmRewrite { get; set; }

    /// <summary>
    /// The spread gives each instance its own list, so editing one instance's exclusions leaves the
    /// static default arrays and other instances unchanged.
    /// </summary>
    public List<string> ExcludedApps { get; set; } = [.. DefaultExcludedApps];
    public List<string> ExcludedSites { get; set; } = [];
    public List<string> TitleKeywords { get; set; } = [.. DefaultPrivateKeywords];
    public bool IgnorePrivateWindows { get; set; } = true;
    public bool IgnorePasswordFields { get; set; } = true;
    public bool SkipShortFields { get; set; }

    public string Accent { get; set; } = "#8b5cf6";
    public string PopupPosition { get; set; } = "caret";
    public double PopupScale { get; set; } = 1.0;
    public double PopupOpacity { get; set; } = 0.93;
    public bool GlassBlur { get; set; } = true;
    public bool Animations { get; set; } = true;

    public bool StartWithWindows { get; set; }
    public bool StartHidden { get; set; }
    public bool Onboarded { get; set; }

    public string AccountEmail { get; set; } = "";
    public int TypingGameBestWpm { get; set; }

    /// <summary>
    /// Excluded from both the JSON and the reflected property list, so Load never sets it from file
    /// contents; null makes Save fall back to Paths.SettingsPath().
    /// </summary>
    [JsonIgnore] public string? FilePath { get; set; }

    public static readonly string[] DefaultExcludedApps =
    [
        "cmd.exe", "powershell.exe", "pwsh.exe", "WindowsTerminal.exe", "conhost.exe",
        "KeePass.exe", "KeePassXC.exe", "1Password.exe", "Bitwarden.exe", "LastPass.exe",
        "mstsc.exe", "vmware.exe", "VirtualBoxVM.exe",
    ];
    public static readonly string[] DefaultPrivateKeywords =
    [
        "InPrivate", "Incognito", "Private Browsing", "Private Window", "(Private)",
        "Sign in", "Log in", "Login", "Password",
    ];

    /// <summary>
    /// The lock is static, so it orders Save calls from every instance in this process, even saves
    /// to different paths.
    /// </summary>
    private static readonly Lock SaveLock = new();
    /// <summary>
    /// Shared by Save and by TryRead's list and dictionary branch, so both directions use the same
    /// naming and converters.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        // Settings under snake_case names (enabled, min_chars, ...).
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
        // Unescaped so URL endpoints stay readable.
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        // Whole doubles are written as "9.0" like Python's json.dumps.
        Converters = { new PythonFloatConverter() },
    };

    /// <summary>double whole values serialize as "9.0", matching Python's json.dumps.</summary>
    private sealed class PythonFloatConverter : JsonConverter<double>
    {
        /// <summary>
        /// Reading is plain, so both 9 and 9.0 in the file load as 9.
        /// </summary>
        public override double Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o) =>
            reader.GetDouble();
        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions o)
        {
            // Examples: 9 is written as 9.0 and 1.0 as 1.0, while 0.93 falls through to the
            // default writer. Infinity, NaN and magnitudes at or above 1e15 also skip the "0.0"
            // format.
            if (double.IsFinite(value) && value == Math.Floor(value) && Math.Abs(value) < 1e15)
                writer.WriteRawValue(value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), false);
            else
                writer.WriteNumberValue(value);
        }
    }

    /// <summary>settings' public read-write properties, reflected generically so adding a
    /// tunable is one property, no load/save edits.</summary>
    private static readonly PropertyInfo[] Properties = typeof(Settings)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanWrite && p.GetCustomAttribute<JsonIgnoreAttribute>() == null)
        .ToArray();

    /// <summary>
    /// Examples: MinChars becomes min_chars and LlmApiKey becomes llm_api_key, the same names the
    /// serializer emits on Save.
    /// </summary>
    public static string JsonName(PropertyInfo p) => JsonNamingPolicy.SnakeCaseLower.ConvertName(p.Name);

    /// <summary>Atomic (temp file then move) and lock-guarded.</summary>
    public void Save()
    {
        using var _ = SaveLock.EnterScope();
        var path = FilePath ?? Paths.SettingsPath();
        // settings.json becomes settings.tmp in the same folder. If the write throws, the existing
        // settings file is left as it was.
        var tmp = Path.ChangeExtension(path, ".tmp");
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Tolerant field-by-field load: valid known keys only, wrong types dropped,
    /// unknown keys ignored. A missing/corrupt file yields defaults.</summary>
    public static Settings Load(string? path = null)
    {
        // Keeping the caller's path, possibly null, lets a later Save write back to the same file.
        var s = new Settings { FilePath = path };
        JsonDocument doc;
        // Only I/O, access and JSON parse failures are caught; any other exception propagates to
        // the caller.
        try { doc = JsonDocument.Parse(File.ReadAllText(path ?? Paths.SettingsPath())); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return s;
        }
        using (doc)
        {
            // A root that is an array or a scalar yields all defaults.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return s;
            foreach (var f in Properties)
            {
                // Each property is looked up by its exact snake_case key and read independently,
                // so one bad value only leaves that field at its default.
                if (doc.RootElement.TryGetProperty(JsonName(f), out var v)
                    && TryRead(v, f.PropertyType, out var val))
                    f.SetValue(s, val);
            }
        }
        return s;
    }

    /// <summary>Type-strict field read (array for list fields, object otherwise);
    /// wrong types are dropped and keep the default.</summary>
    private static bool TryRead(JsonElement v, Type t, out object? value)
    {
        value = null;
        if (t == typeof(bool))
        {
            if (v.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
            value = v.GetBoolean();
        }
        else if (t == typeof(int))
        {
            // TryGetInt32 rejects fractions such as 2.5 and numbers outside the Int32 range, so
            // those keep the default.
            if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var n)) return false;
            value = n;
        }
        else if (t == typeof(double))
        {
            if (v.ValueKind != JsonValueKind.Number) return false;
            // Any JSON number is accepted here, including integers such as 1.
            value = v.GetDouble();
        }
        else if (t == typeof(string))
        {
            if (v.ValueKind != JsonValueKind.String) return false;
            value = v.GetString();
        }
        else
        {
            // Every other property type is expected to be a JSON object, which here covers the
            // dictionary of grammar categories.
            var kind = t == typeof(List<string>) ? JsonValueKind.Array : JsonValueKind.Object;
            if (v.ValueKind != kind) return false;
            // A wrong element type inside the collection, such as a string among the category
            // flags, throws here and drops the whole field.
            try { value = JsonSerializer.Deserialize(v, t, Json); }
            catch (JsonException) { return false; }
        }
        // A read that produced no value reports failure, so SetValue is never called with null.
        return value is not null;
    }

    /// <summary>
    /// Values are the live property values keyed by JSON name; lists and dictionaries are the same
    /// instances the object holds.
    /// </summary>
    public Dictionary<string, object?> ToDict() => Properties.ToDictionary(JsonName, p => p.GetValue(this));
}
