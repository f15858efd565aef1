/*
 * Turns a chosen engine into an ITranscriber and reports whether an engine's local files are
 * present. Create resolves the engine through CreateEngine, then logs the choice, adding the
 * fallback status when the result is a FallbackTranscriber. For the server engine, the remote
 * transcriber is wrapped together with an optional local Parakeet fallback.
 */
using Scribe.Core.Remote;
using Serilog;

namespace Scribe.Core.Transcription;

/// <summary>Builds the configured transcription engine, upgraded by the server when configured.</summary>
public static class TranscriberFactory
{
    /// <summary>
    /// Installation is judged by one marker on disk: Parakeet's tokens.txt, the Whisper model file
    /// (large-v3-turbo-q5_0 when no settings are given), or node_modules in the Voz sidecar folder.
    /// The server needs nothing local, and any other engine counts as not installed.
    /// </summary>
    public static bool IsInstalled(TranscriptionEngine engine, ScribeSettings? settings = null)
        => engine switch
        {
            TranscriptionEngine.Parakeet => File.Exists(Path.Combine(ScribePaths.ParakeetDir, "tokens.txt")),
            TranscriptionEngine.Whisper => File.Exists(ScribePaths.WhisperModel(settings?.WhisperModel ?? "large-v3-turbo-q5_0")),
            TranscriptionEngine.Voz => ScribePaths.VozSidecarDir() is { } dir
                && Directory.Exists(Path.Combine(dir, "node_modules")),
            TranscriptionEngine.Server => true,
            _ => false,
        };

    /// <summary>
    /// Uses the engine chosen in settings, with no notices sink.
    /// </summary>
    public static ITranscriber Create(ScribeSettings settings)
        => Create(settings.Engine, settings);

    public static ITranscriber Create(TranscriptionEngine engine, ScribeSettings settings,
        IProgress<string>? notices = null)
    {
        var transcriber = CreateEngine(engine, settings, notices);

        ScribeLog.For(typeof(TranscriberFactory)).Information(
            "Transcription engine {Engine}: {Transcriber}{Fallback}",
            engine.ToString(), transcriber.Name,
            transcriber is FallbackTranscriber f
                ? f.HasFallback ? ", local Parakeet if the server fails" : ", no local fallback"
                : "");
        return transcriber;
    }

    private static ITranscriber CreateEngine(TranscriptionEngine engine, ScribeSettings settings,
        IProgress<string>? notices)
    {
        switch (engine)
        {
            case TranscriptionEngine.Whisper:
                return new WhisperTranscriber(ScribePaths.WhisperModel(settings.WhisperModel), settings.Language);

            case TranscriptionEngine.Parakeet:
                return new ParakeetTranscriber(ScribePaths.ParakeetDir, 8);

            case TranscriptionEngine.Voz:
                return new VozTranscriber();

            case TranscriptionEngine.Server:
                // A missing key throws before any remote transcriber is built.
                var serverKey = settings.ServerKey
                    ?? throw new InvalidOperationException("Set the Scribe server key in Settings.");

                // The fallback is a factory, so Parakeet is built only when it is invoked. It
                // exists only when fallback is enabled and the same tokens.txt that IsInstalled
                // checks is present.
                Func<ITranscriber>? fallback =
                    settings.FallBackToLocal && File.Exists(Path.Combine(ScribePaths.ParakeetDir, "tokens.txt"))
                    ? () => new ParakeetTranscriber(ScribePaths.ParakeetDir, 8)
                    : null;

                return new FallbackTranscriber(new RemoteTranscriber(settings.ServerUrl, serverKey), fallback, notices);

            // Any engine value not handled above throws.
            default:
                throw new ArgumentOutOfRangeException(nameof(engine));
        }
    }
}
