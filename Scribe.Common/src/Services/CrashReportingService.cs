namespace Scribe.Common.Services;

/// <summary>
/// Crash reports through Sentry. Until Initialize succeeds, Capture only logs.
/// </summary>
public class CrashReportingService
{
    public static CrashReportingService Instance { get; } = new();

    private CrashReportingService() { }

    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Sends the exception to Sentry and logs it. False when it could not be queued.
    /// </summary>
    public bool Capture(Exception exception)
    {
        LoggingService.Instance.Error("Crash report.", exception);

        if (!IsInitialized)
        {
            return false;
        }

        try
        {
            return SentrySdk.CaptureException(exception) != Sentry.SentryId.Empty;
        }
        catch (Exception captureException)
        {
            LoggingService.Instance.Warning("Could not send the crash report.", captureException);

            return false;
        }
    }

    /// <summary>
    /// Starts Sentry with the DSN; an unusable DSN is logged and leaves reporting off.
    /// </summary>
    public void Initialize(string dsn)
    {
        try
        {
            SentrySdk.Init(options =>
            {
                options.Dsn = dsn;
                options.Release = $"{SystemService.Instance.ApplicationCodeName}@{SystemService.Instance.ApplicationVersion}";
                options.AutoSessionTracking = true;
            });
            IsInitialized = SentrySdk.IsEnabled;
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("Crash reporting could not start.", exception);
            IsInitialized = false;
        }
    }
}
