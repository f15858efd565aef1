using Scribe.Common.Models.WebAPI.Scribe.Actions;

namespace Scribe.Common.Services;

/// <summary>
/// Uploads each step's screenshot as it is taken, one at a time in order: the web API names where
/// to put it, the bytes are PUT there and the step then carries the stored screenshot's address.
/// Until then the bytes wait on disk beside the unfinished Scribe, so a Scribe continued after a
/// restart uploads them then.
/// </summary>
public class ScreenshotUploadService : IScreenshotUploadService
{
    private readonly object syncObject = new();
    private CancellationTokenSource cancellation = new();
    private Task queue = Task.CompletedTask;

    /// <summary>
    /// The wait before the first retry; it doubles with each further one up to SleepThreshold.
    /// </summary>
    internal TimeSpan RetryDelay { get; set; } = TimeSpan.FromMilliseconds(500);

    public Models.WebAPI.Scribe.Scribe Scribe { get; set; }

    public void Dispose() => Terminate();

    /// <summary>
    /// The file that holds a screenshot until it is uploaded.
    /// </summary>
    internal static string GetPath(Guid scribeID, string screenshotID) =>
        Path.Combine(ManualScribeCaptureService.TemporaryStoragePath, scribeID.ToString(), screenshotID + ".png");

    public Task PurgeTemporaryStorage(Guid purgedScribeID)
    {
        var folder = Path.Combine(ManualScribeCaptureService.TemporaryStoragePath, purgedScribeID.ToString());

        foreach (var file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.png") : [])
        {
            SystemService.Instance.DeleteFile(file);
        }

        return Task.CompletedTask;
    }

    public Task Resume(Models.WebAPI.Scribe.Scribe scribe)
    {
        Scribe = scribe;

        return Task.WhenAll(scribe.Actions.Where(i => i.IsUploadWaiting && i.RawScreenshot != null).Select(i => Enqueue(i.RawScreenshot!, i, scribe.ID)).ToList());
    }

    public void Retry(byte[] screenshot, ScribeAction action, Guid scribeID)
    {
        action.ResetScreenshot(ScreenshotUploadStatus.Waiting);
        _ = Enqueue(screenshot, action, scribeID);
    }

    /// <summary>
    /// Ends the uploads under way and those waiting; their steps keep their bytes for a retry.
    /// </summary>
    public void Terminate()
    {
        lock (syncObject)
        {
            cancellation.Cancel();
            cancellation = new CancellationTokenSource();
        }
    }

    public Task Upload(byte[] screenshot, ScribeAction action)
    {
        var scribeID = Scribe?.ID ?? Guid.Empty;

        try
        {
            var path = GetPath(scribeID, action.Screenshot!);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, screenshot);
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("Could not keep the screenshot on disk until it is uploaded.", exception);
        }

        return Enqueue(screenshot, action, scribeID);
    }

    private Task Enqueue(byte[] screenshot, ScribeAction action, Guid scribeID)
    {
        lock (syncObject)
        {
            var token = cancellation.Token;

            return queue = queue.ContinueWith(_ => UploadAsync(screenshot, action, scribeID, token), TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>
    /// Tries until the screenshot is stored, the error is one that trying again cannot mend, the
    /// retries run out or the uploads are terminated; the step's status tells which.
    /// </summary>
    private async Task UploadAsync(byte[] screenshot, ScribeAction action, Guid scribeID, CancellationToken token)
    {
        var screenshotID = action.Screenshot!;

        for (var attempt = 0; !token.IsCancellationRequested && action.ScreenshotUploadStatus == ScreenshotUploadStatus.Waiting; attempt++)
        {
            var api = ApplicationManager.ScribeWebAPIService;
            var location = api == null ? null : await api.FetchScreenshotUrl();
            var result = location?.IsSuccessful == true ? await api!.UploadScreenshot(location.Value.UploadUrl, screenshot) : null;

            if (result?.IsSuccessful == true)
            {
                action.Screenshot = location!.Value.InternalUrl;
                action.ResetScreenshot(ScreenshotUploadStatus.Success);
                SystemService.Instance.DeleteFile(GetPath(scribeID, screenshotID));

                return;
            }

            var error = result?.Error ?? location?.Error;

            if (error?.IsRetryable != true || attempt + 1 >= IScreenshotUploadService.MaximumRetries)
            {
                LoggingService.Instance.Warning($"The screenshot of the step at {action.EndTimestamp} was not uploaded: {error?.Details ?? "no web API"}");
                action.ResetScreenshot(ScreenshotUploadStatus.Error);

                return;
            }

            var delay = RetryDelay * Math.Pow(2, Math.Min(attempt, 10));
            await Task.Delay(delay < IScreenshotUploadService.SleepThreshold ? delay : IScreenshotUploadService.SleepThreshold, token).ContinueWith(_ => { }, TaskScheduler.Default);
        }
    }
}
