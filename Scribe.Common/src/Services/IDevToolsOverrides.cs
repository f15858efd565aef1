/*
 * Contract for developer tool overrides of client control settings, feature flags and visibility
 * mode. Most properties are nullable booleans, so each can hold true, false or no value.
 */
using Scribe.Common.Models;
using Scribe.Common.Models.ClientConfig;

namespace Scribe.Common.Services;

public interface IDevToolsOverrides
{
    bool HasFlagOverrides { get; }
    bool IsActive { get; }
    ClientControlOverrideConfig ClientControl { get; set; }
    bool? IsDeploymentCentralized { get; set; }
    bool? IsDesktopWhitescreenFixEnabled { get; set; }
    bool? IsDxgiScreenCaptureEnabled { get; set; }
    bool? IsIgnoreWindowsFallbackEnabled { get; set; }
    bool? IsInputHookDedicatedThreadEnabled { get; set; }
    bool? IsKeepAliveEnabled { get; set; }
    string? LaunchDarklyEnvironment { get; set; }

    bool? IsMultiLingualVoiceTranscriptionEnabled { get; set; }

    /// <summary>
    /// These agentic capture overrides mix negative names such as NotAvailable and NotOptedIn with
    /// positive ones, so check each name before reading true as allowing the feature.
    /// </summary>
    bool? IsAgenticCaptureNotAvailable { get; set; }
    bool? IsAgenticCaptureNotOptedIn { get; set; }
    bool? IsAgenticCaptureUserEnabled { get; set; }
    bool? IsAgenticCaptureUserInformed { get; set; }
    bool? IsAgenticCaptureVisible { get; set; }
    VisibilityMode? VisibilityMode { get; set; }

    void Reset();
    void ResetFlags();
}
