namespace Scribe.Common;

/// <summary>
/// Fixed configuration of the app. The *Url values are read once from the environment variables
/// named beside them and stay null, or at their default, when those are unset.
/// </summary>
public static class Configuration
{
    /// <summary>
    /// How long external commands stay in the history, and the furthest a flag command may expire.
    /// </summary>
    public static TimeSpan ExternalCommandHistoryRetentionPeriod { get; } = TimeSpan.FromDays(7);

    /// <summary>
    /// The address checked for internet access (SCRIBE_INTERNET_CHECK_URL).
    /// </summary>
    public static string InternetCheckUrl { get; set; } = Environment.GetEnvironmentVariable("SCRIBE_INTERNET_CHECK_URL") ?? "https://api.ipify.org/?format=json";

    public static bool IsSentryEnabled { get; } = Environment.GetEnvironmentVariable("SCRIBE_SENTRY_DISABLED") == null;

    /// <summary>
    /// The daily stretch in which keep-alive does not relaunch the app. It must not cross midnight.
    /// </summary>
    public static TimeSpan KeepAliveQuietWindowStart { get; } = TimeSpan.FromHours(1);

    public static TimeSpan KeepAliveQuietWindowEnd { get; } = TimeSpan.FromHours(5);

    /// <summary>
    /// The rest of the day, from the end of the quiet window to its next start.
    /// </summary>
    public static TimeSpan KeepAliveActiveWindowDuration => TimeSpan.FromDays(1) - (KeepAliveQuietWindowEnd - KeepAliveQuietWindowStart);

    /// <summary>
    /// The address checked for access to screenshot storage (SCRIBE_STORAGE_CHECK_URL).
    /// </summary>
    public static string StorageCheckUrl { get; set; } = Environment.GetEnvironmentVariable("SCRIBE_STORAGE_CHECK_URL") ?? "https://s3.amazonaws.com/";

    /// <summary>
    /// Replaces scheme, host, port and path of the streaming-transcription websocket, keeping its
    /// query (SCRIBE_TRANSCRIPTION_URL); null uses the service's own address.
    /// </summary>
    public static string? TranscriptionUrl { get; set; } = Environment.GetEnvironmentVariable("SCRIBE_TRANSCRIPTION_URL");
}
