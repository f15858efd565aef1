using System.Diagnostics;
using System.Runtime.CompilerServices;
using MeetingServers;
using Scribe.Core.Audio;
using Xunit;

// The library keeps its paths and settings in process-wide state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scribe.Core.Tests;

/// <summary>
/// Where the tests run: a fresh Scribe home and user profile under a temp folder, the Silero model
/// where the build fetched it, and one stand-in server (Scribe server, Ollama, LM Studio) with the
/// lms stand-in installed where LM Studio puts it.
/// </summary>
internal static class TestEnv
{
    public const string Key = "test-key";

    public static string Root { get; } = Directory.CreateTempSubdirectory("scribe-tests-").FullName;

    [ModuleInitializer]
    internal static void Init()
    {
        // Read before HOME moves: the models folder the build filled is the user's own.
        var models = Environment.GetEnvironmentVariable("SCRIBE_MODELS")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Scribe", "models");
        Environment.SetEnvironmentVariable("SCRIBE_MODELS", models);
        Environment.SetEnvironmentVariable("SCRIBE_HOME", Path.Combine(Root, "appdata"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "user"));
    }

    private static readonly Lazy<MeetingServer> LazyServer = new(() =>
    {
        var server = new MeetingServer(Key);
        server.Start();
        Lms.Install(Environment.GetEnvironmentVariable("HOME")!, server.Url);
        return server;
    });

    public static MeetingServer Server => LazyServer.Value;

    public static string Url => Server.Url.ToString().TrimEnd('/');

    /// <summary>Settings pointing every server at the stand-in and meetings at a new folder.</summary>
    public static ScribeSettings Settings() => new()
    {
        UserName = "Alex",
        ServerUrl = Url,
        OllamaUrl = Url,
        LmStudioUrl = Url,
        MeetingsRoot = NewFolder("meetings"),
    };

    public static string NewFolder(string name) => Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    /// <summary>Speech from espeak-ng, as the 22.05 kHz WAV it writes.</summary>
    public static string SpeakWav(string text, string? path = null)
    {
        path ??= Path.Combine(NewFolder("audio"), "speech.wav");
        Run("espeak-ng", "-w", path, text);
        return path;
    }

    /// <summary>Speech at 16 kHz mono, read back through the library.</summary>
    public static float[] Speak(string text) => AudioFile.Read16kMono(SpeakWav(text));

    public static void Run(string tool, params string[] args)
    {
        var info = new ProcessStartInfo(tool) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        var error = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{tool} failed: {error.Result}");
    }
}

/// <summary>Records reports at once, where <see cref="Progress{T}"/> would post them later.</summary>
internal sealed class SyncProgress(List<string> into) : IProgress<string>
{
    public void Report(string value) => into.Add(value);
}
