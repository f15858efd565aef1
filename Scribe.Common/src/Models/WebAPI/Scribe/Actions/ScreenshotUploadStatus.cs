/*
 * Upload state of an action's screenshot: waiting, errored or succeeded.
 */
namespace Scribe.Common.Models.WebAPI.Scribe.Actions;

public enum ScreenshotUploadStatus
{
    Waiting,
    Error,
    Success
}
