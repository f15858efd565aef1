using Scribe.Core.Summaries;
using Serilog;
using Xunit;

namespace Scribe.Core.Tests;

public class SettingsTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with no settings file, as on
    /// a first run.
    /// </summary>
    public SettingsTests()
    {
        _ = TestEnv.Server; // installs the lms stand-in, which first-run defaults look for
        Directory.CreateDirectory(ScribePaths.AppData);
        File.Delete(ScribePaths.SettingsFile);
    }

    [Fact]
    public void FirstRunAdaptsToTheMachineAndSavedChoicesLoadBack()
    {
        var first = ScribeSettings.Load();
        // No Parakeet model here: the server transcribes; LM Studio's lms is installed: it summarises.
        Assert.Equal(TranscriptionEngine.Server, first.Engine);
        Assert.Equal(LlmProviderKind.LmStudio, first.LlmProvider);
        Assert.Null(first.LoadError);

        first.UserName = "Sam";
        first.LlmProvider = LlmProviderKind.Ollama;
        first.Template = "Stand-up";
        first.Save();

        Assert.Contains("\"LlmProvider\": \"Ollama\"", File.ReadAllText(ScribePaths.SettingsFile));
        var loaded = ScribeSettings.Load();
        Assert.Equal(("Sam", LlmProviderKind.Ollama, "Stand-up"), (loaded.UserName, loaded.LlmProvider, loaded.Template));
    }

    [Fact]
    public void AnUnreadableFileFallsBackToDefaultsAndSaysSoInTheLog()
    {
        // Truncated JSON.
        File.WriteAllText(ScribePaths.SettingsFile, "{ \"UserName\": ");

        var settings = ScribeSettings.Load();
        ScribeLog.Configure("Scribe", settings);
        // Flushing closes the log, so the warning is on disk before it is read.
        Log.CloseAndFlush();

        Assert.StartsWith("Unreadable " + ScribePaths.SettingsFile, settings.LoadError);
        Assert.Equal(TranscriptionEngine.Server, settings.Engine);
        // An unreadable file is left exactly as it was, not overwritten with defaults.
        Assert.Equal("{ \"UserName\": ", File.ReadAllText(ScribePaths.SettingsFile));
        var log = Directory.GetFiles(ScribePaths.Logs, "scribe-*.log").Single();
        // ReadWrite sharing lets the file open even if the logger still holds it.
        using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        Assert.Contains("[WRN] Scribe: Unreadable", reader.ReadToEnd());
    }

    [Fact]
    public void AFileHoldingNullGivesPlainDefaultsNotFirstRunOnes()
    {
        // JSON null is a readable file, so no load error is reported. First-run detection is also
        // skipped, leaving the type's own default engine.
        File.WriteAllText(ScribePaths.SettingsFile, "null");

        var settings = ScribeSettings.Load();

        Assert.Equal(TranscriptionEngine.Parakeet, settings.Engine);
        Assert.Null(settings.LoadError);
    }
}
