using System.Reflection;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.File;

namespace Scribe.Core;

/// <summary>
/// Shared logging setup for the Scribe desktop app and CLI. A rolling production log
/// (<c>logs/&lt;app&gt;-&lt;date&gt;.log</c>, 14 days, 20MB per file) plus, when configured,
/// seq. Seq is always optional.
/// </summary>
public static class ScribeLog
{
    /// <summary>
    /// Prefers the informational version, falls back to the assembly version, and uses "?" when
    /// neither attribute is present, so the enricher always has a value.
    /// </summary>
    public static string Version { get; } =
        typeof(ScribeLog).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(ScribeLog).Assembly.GetName().Version?.ToString()
        ?? "?";

    /// <summary>The configuration (exposed so tests can assert on it).</summary>
    public static LoggerConfiguration CreateConfiguration(string application, string directory, string? seqUrl = null, string? seqApiKey = null)
    {
        // The file sink needs the directory to exist; creating it here also lets tests point at a
        // fresh temp folder.
        Directory.CreateDirectory(directory);

        // Information by default, while Microsoft and HttpClient categories only pass warnings;
        // hosting lifetime messages stay at Information because the override for the narrower
        // prefix wins.
        var config = new LoggerConfiguration()
            .MinimumLevel.Information()
            // ASP.NET Core chatter we have no use for
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.Hosting.Lifetime", LogEventLevel.Information)
            .MinimumLevel.Override("System.Net.Http.HttpClient", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.WithProperty("Application", application)
            .Enrich.WithProperty("SourceContext", application)
            .Enrich.WithProperty("Version", Version)
            .Enrich.WithProperty("MachineName", Environment.MachineName)
            .WriteTo.File(
                Path.Combine(directory, $"{application.ToLowerInvariant()}-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 20L * 1024 * 1024,
                rollOnFileSizeLimit: true,
                shared: true,
                flushToDiskInterval: TimeSpan.FromSeconds(2),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}");
        // Seq is added only for a non-blank URL; a blank API key is passed as null so no empty key
        // header is sent.
        if (!string.IsNullOrWhiteSpace(seqUrl))
            config = config.WriteTo.Seq(
                seqUrl,
                apiKey: string.IsNullOrWhiteSpace(seqApiKey) ? null : seqApiKey,
                bufferBaseFilename: null,
                eventBodyLimitBytes: 256 * 1024,
                queueSizeLimit: 100_000);

        return config;
    }

    /// <summary>
    /// Configure the global Serilog logger and register the exception hooks. Call once at
    /// process start, after settings are loaded.
    /// </summary>
    public static void Configure(string application, ScribeSettings settings)
    {
        // Must run before anything logs through the static Log, or those events go to the silent
        // default logger.
        Log.Logger = CreateConfiguration(application, ScribePaths.Logs, settings.SeqUrl, settings.SeqApiKey).CreateLogger();

        // Hooks are attached after the logger exists so a fatal exception is written to the
        // configured sinks.
        CatchUnhandled();

        Log.Information("{Application} {Version} starting on {OS}, .NET {Runtime}, {Cores} cores; settings {@Settings}",
            application, Version, Environment.OSVersion.VersionString, Environment.Version, Environment.ProcessorCount,
            settings.Describe());
        // A settings parse failure can only be reported now, because settings load before logging
        // is configured.
        if (settings.LoadError is { } loadError)
            Log.Warning("{LoadError}", loadError);
    }

    /// <summary>
    /// Subscribe to the process-level exception hooks. Callable independently of
    /// <see cref="Configure"/>.
    /// </summary>
    public static void CatchUnhandled()
    {
        // On a terminating exception the process exits right after this handler, so buffered file
        // and seq events are flushed here or lost.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Fatal(e.ExceptionObject as Exception, "Unhandled exception (terminating: {Terminating})", e.IsTerminating);
            if (e.IsTerminating)
                Log.CloseAndFlush();
        };
        // Unobserved task exceptions do not end the process, so they are logged as errors rather
        // than fatal.
        TaskScheduler.UnobservedTaskException += (_, e) => Log.Error(e.Exception, "Unobserved task exception");
    }

    /// <summary>
    /// Overrides the application-wide SourceContext enrichment with the type's full name for
    /// per-class filtering.
    /// </summary>
    public static ILogger For(Type type) => Log.ForContext("SourceContext", type.FullName);
    public static ILogger For<T>() => For(typeof(T));
}
