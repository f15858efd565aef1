namespace Scribe.Core;

public static class ScribePaths
{
    // Overrides exist so an isolated instance can run beside an installed one.
    public static string AppData { get; } = Environment.GetEnvironmentVariable("SCRIBE_HOME")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Scribe");
    /// <summary>
    /// SCRIBE_MODELS overrides only the model folder; otherwise models sit under AppData, including
    /// a SCRIBE_HOME override.
    /// </summary>
    public static string Models { get; } = Environment.GetEnvironmentVariable("SCRIBE_MODELS")
        ?? Path.Combine(AppData, "models");
    /// <summary>
    /// Settings and logs always follow AppData, so an isolated home gets its own settings and logs.
    /// </summary>
    public static string SettingsFile { get; } = Path.Combine(AppData, "settings.json");
    public static string Logs { get; } = Path.Combine(AppData, "logs");

    public static string SileroVad => Path.Combine(Models, "silero_vad.onnx");

    public static string ParakeetDir => Path.Combine(Models, "sherpa-onnx-nemo-parakeet-tdt-0.6b-v3-int8");

    /// <summary>The local whisper model path (<c>Models/ggml-&lt;name&gt;.bin</c>).</summary>
    public static string WhisperModel(string name) => Path.Combine(Models, $"ggml-{name}.bin");

    /// <summary>
    /// The native voice sidecar directory: beside the running assembly, else walk up from it
    /// looking for <c>tools/voz-sidecar</c> with the runner in it.
    /// </summary>
    public static string? VozSidecarDir()
    {
        // A sidecar copied beside the build output wins; after it, every ancestor directory is
        // tried from nearest to the file system root.
        var candidates = new List<string> { Path.Combine(AppContext.BaseDirectory, "voz-sidecar") };
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            candidates.Add(Path.Combine(dir.FullName, "tools", "voz-sidecar"));
        // A folder counts only when sidecar.mjs is in it; null when no candidate has it.
        return candidates.FirstOrDefault(d => File.Exists(Path.Combine(d, "sidecar.mjs")));
    }

    public static string DefaultMeetingsRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Scribe");
}
