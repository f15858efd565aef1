using System.Text.Json;
using System.Text.Json.Serialization;
using Scribe.Core.Remote;
using Scribe.Core.Summaries;
using Scribe.Core.Transcription;

namespace Scribe.Core;

public sealed class ScribeSettings
{
    public string UserName { get; set; } = DefaultUserName();

    /// <summary>
    /// Login name cut at the first non-letter and cased, so a domain prefix and separators
    /// do not leak into meeting titles and labels.
    /// </summary>
    private static string DefaultUserName()
    {
        // Keeps only the leading run of letters, so a name that begins with a digit or separator
        // yields an empty string and falls back to "Me".
        var letters = new string(Environment.UserName.TakeWhile(char.IsLetter).ToArray());
        // Example: "jSMITH2" becomes "Jsmith".
        return letters.Length == 0 ? "Me" : char.ToUpperInvariant(letters[0]) + letters[1..].ToLowerInvariant();
    }

    public string ServerUrl { get; set; } = "http://203.0.113.10:5180";

    /// <summary>
    /// Protected on disk through <see cref="SecretStore"/>; the plaintext accessor beside it
    /// is never serialized.
    /// </summary>
    public string? ServerKeyProtected { get; set; }

    /// <summary>
    /// JsonIgnore keeps the plaintext out of settings.json; only the protected form is written.
    /// </summary>
    [JsonIgnore]
    public string? ServerKey
    {
        get => SecretStore.Unprotect(ServerKeyProtected);
        // Empty or null clears the stored value instead of protecting an empty string.
        set => ServerKeyProtected = string.IsNullOrEmpty(value) ? null : SecretStore.Protect(value);
    }

    public bool FallBackToLocal { get; set; } = true;
    public string MeetingsRoot { get; set; } = ScribePaths.DefaultMeetingsRoot;
    public TranscriptionEngine Engine { get; set; } = TranscriptionEngine.Parakeet;
    public string WhisperModel { get; set; } = "large-v3-turbo-q5_0";
    public string Language { get; set; } = "en";

    public LlmProviderKind LlmProvider { get; set; } = LlmProviderKind.LmStudio;
    public string LlmModel { get; set; } = "google/gemma-4-31b-qat";
    public string LmStudioUrl { get; set; } = "http://localhost:1234";
    public string OllamaUrl { get; set; } = "http://localhost:11434";
    public int ContextTokens { get; set; } = 32768;
    public string Template { get; set; } = "General";

    public bool DetectMeetings { get; set; } = true;

    /// <summary>Off: manual start only. On: meetings start by themselves.</summary>
    public bool AutoStart { get; set; }

    public bool SaveAudio { get; set; } = true;

    /// <summary>Capture device ids; <see langword="null"/> = the system defaults.</summary>
    public string? MicrophoneId { get; set; }
    public string? OutputId { get; set; }

    /// <summary>Optional seq sink. Key protected like <see cref="ServerKey"/>.</summary>
    public string? SeqUrl { get; set; }
    public string? SeqApiKeyProtected { get; set; }

    /// <summary>
    /// Same scheme as ServerKey: only the protected form is persisted.
    /// </summary>
    [JsonIgnore]
    public string? SeqApiKey
    {
        get => SecretStore.Unprotect(SeqApiKeyProtected);
        set => SeqApiKeyProtected = string.IsNullOrEmpty(value) ? null : SecretStore.Protect(value);
    }

    /// <summary>
    /// Snapshot for the log's startup line. The keys themselves are left out; only whether
    /// one is saved is recorded.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Describe() => new Dictionary<string, object?>
    {
        ["Engine"] = Engine.ToString(),
        ["WhisperModel"] = WhisperModel,
        ["Language"] = Language,
        ["LlmProvider"] = LlmProvider.ToString(),
        ["LlmModel"] = LlmModel,
        ["ContextTokens"] = ContextTokens,
        ["Template"] = Template,
        ["ServerUrl"] = ServerUrl,
        ["ServerKeySaved"] = ServerKeyProtected is not null,
        ["FallBackToLocal"] = FallBackToLocal,
        ["LmStudioUrl"] = LmStudioUrl,
        ["OllamaUrl"] = OllamaUrl,
        ["MeetingsRoot"] = MeetingsRoot,
        ["DetectMeetings"] = DetectMeetings,
        ["AutoStart"] = AutoStart,
        ["SaveAudio"] = SaveAudio,
        ["Microphone"] = MicrophoneId is null ? "default" : "chosen",
        ["Output"] = OutputId is null ? "default" : "chosen",
        ["SeqUrl"] = SeqUrl,
        ["SeqKeySaved"] = SeqApiKeyProtected is not null,
    };

    /// <summary>
    /// Enums are written as names, so reordering enum members does not change what saved files
    /// mean.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// First-run defaults, adapted to this machine: with no local model assets the server
    /// becomes the active engine, and with no local LM Studio the server becomes the summary
    /// model. Never applied once a settings.json exists, so a deliberate choice is never
    /// overridden.
    /// </summary>
    public static ScribeSettings FirstRun()
    {
        var s = new ScribeSettings();
        // Parakeet assets missing on first run means the server transcribes by default.
        if (!TranscriberFactory.IsInstalled(TranscriptionEngine.Parakeet))
            s.Engine = TranscriptionEngine.Server;
        // The LM Studio executable being absent is taken as no local summary model, so both
        // provider and model switch together.
        if (!File.Exists(LmStudioProvider.LmsPath))
        {
            s.LlmProvider = LlmProviderKind.Server;
            // the broker's resident summary model
            s.LlmModel = "ministral-3:8b";
        }
        return s;
    }

    /// <summary>
    /// A settings.json that existed but did not parse does NOT silently become first-run
    /// defaults: the reason is surfaced to the log instead; the file on disk is left
    /// untouched until the user saves.
    /// </summary>
    [JsonIgnore]
    public string? LoadError { get; private set; }

    public static ScribeSettings Load()
    {
        try
        {
            // A missing file and a file that deserializes to JSON null are handled differently:
            // the first gets machine-adapted defaults, the second plain constructor defaults.
            if (File.Exists(ScribePaths.SettingsFile))
                return JsonSerializer.Deserialize<ScribeSettings>(File.ReadAllText(ScribePaths.SettingsFile), Json) ?? new();
        }
        catch (JsonException e)
        {
            // Only JsonException is caught; IO errors such as a locked file propagate to the
            // caller.
            var defaults = FirstRun();
            defaults.LoadError = $"Unreadable {ScribePaths.SettingsFile} ({e.Message}); using first-run defaults.";
            return defaults;
        }
        return FirstRun();
    }

    public void Save()
    {
        // AppData may not exist yet on first save, including under a SCRIBE_HOME override.
        Directory.CreateDirectory(ScribePaths.AppData);
        File.WriteAllText(ScribePaths.SettingsFile, JsonSerializer.Serialize(this, Json));
    }
}
