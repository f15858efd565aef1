using System;
using System.Threading.Tasks;
using Scribe.Common.Models.WebAPI.Scribe.Actions;

namespace Scribe.Common.Services;

/// <summary>
/// An interface representing a screenshot upload service.
/// </summary>
public interface IScreenshotUploadService : IDisposable
{
    /// <summary>
    /// Constants and the static field are shared by every implementation through the interface.
    /// </summary>
    const int MaximumRetries = 200;

    /// <summary>
    /// The sleep threshold, five seconds.
    /// </summary>
    static TimeSpan SleepThreshold = TimeSpan.FromSeconds(5);

    Models.WebAPI.Scribe.Scribe Scribe { get; set; }

    /// <summary>
    /// Removes the absorbed screenshots the purged Scribe had captured, whether a concurrent connected drain had already
    /// uploaded them or not.
    /// </summary>
    Task PurgeTemporaryStorage(Guid purgedScribeID);

    /// <summary>
    /// Takes over uploading for the given Scribe.
    /// </summary>
    Task Resume(Models.WebAPI.Scribe.Scribe scribe);

    void Retry(byte[] screenshot, ScribeAction action, Guid scribeID);

    void Terminate();

    /// <summary>
    /// Uploads a screenshot, or absorbs it to disk during the offline tolerance window. The action is mutated to carry
    /// the resulting asset ID.
    /// </summary>
    Task Upload(byte[] screenshot, ScribeAction action);
}
