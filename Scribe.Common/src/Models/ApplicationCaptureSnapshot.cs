namespace Scribe.Common.Models;

/// <summary>
/// The application the capture last saw in the foreground.
/// </summary>
public record ApplicationCaptureSnapshot(string ApplicationBundle, string ApplicationName);
