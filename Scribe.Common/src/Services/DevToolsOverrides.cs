using System.Runtime.CompilerServices;
using Scribe.Common.Extensions;
using Scribe.Common.Models;
using Scribe.Common.Models.ClientConfig;

namespace Scribe.Common.Services;

/// <summary>
/// The Dev Tools overrides in force. A change to the ApplicationManager's instance makes
/// ApplicationState resolve again and publish what changed; changes inside ClientControl take
/// effect when ApplicationState.Refresh is called.
/// </summary>
public class DevToolsOverrides : IDevToolsOverrides
{
    private ClientControlOverrideConfig clientControl = new();
    private bool? isAgenticCaptureNotAvailable;
    private bool? isAgenticCaptureNotOptedIn;
    private bool? isAgenticCaptureUserEnabled;
    private bool? isAgenticCaptureUserInformed;
    private bool? isAgenticCaptureVisible;
    private bool? isDeploymentCentralized;
    private bool? isDesktopWhitescreenFixEnabled;
    private bool? isDxgiScreenCaptureEnabled;
    private bool? isIgnoreWindowsFallbackEnabled;
    private bool? isInputHookDedicatedThreadEnabled;
    private bool? isKeepAliveEnabled;
    private bool? isMultiLingualVoiceTranscriptionEnabled;
    private string? launchDarklyEnvironment;
    private VisibilityMode? visibilityMode;

    /// <summary>
    /// Set while a file is read, so the setters don't announce the values they receive.
    /// </summary>
    public static bool IsDeserializing { get; set; }

    public ClientControlOverrideConfig ClientControl { get => clientControl; set => Set(ref clientControl, value ?? new()); }

    [JsonIgnore]
    public bool HasFlagOverrides =>
        IsDesktopWhitescreenFixEnabled != null || IsDxgiScreenCaptureEnabled != null || IsIgnoreWindowsFallbackEnabled != null ||
        IsInputHookDedicatedThreadEnabled != null || IsMultiLingualVoiceTranscriptionEnabled != null;

    /// <summary>
    /// True when any override is set.
    /// </summary>
    [JsonIgnore]
    public bool IsActive =>
        HasFlagOverrides || IsDeploymentCentralized != null || IsKeepAliveEnabled != null || LaunchDarklyEnvironment != null ||
        IsAgenticCaptureNotAvailable != null || IsAgenticCaptureNotOptedIn != null || IsAgenticCaptureUserEnabled != null ||
        IsAgenticCaptureUserInformed != null || IsAgenticCaptureVisible != null || VisibilityMode != null ||
        ClientControl.Serialize(false) != new ClientControlOverrideConfig().Serialize(false);

    public bool? IsAgenticCaptureNotAvailable { get => isAgenticCaptureNotAvailable; set => Set(ref isAgenticCaptureNotAvailable, value); }
    public bool? IsAgenticCaptureNotOptedIn { get => isAgenticCaptureNotOptedIn; set => Set(ref isAgenticCaptureNotOptedIn, value); }
    public bool? IsAgenticCaptureUserEnabled { get => isAgenticCaptureUserEnabled; set => Set(ref isAgenticCaptureUserEnabled, value); }
    public bool? IsAgenticCaptureUserInformed { get => isAgenticCaptureUserInformed; set => Set(ref isAgenticCaptureUserInformed, value); }
    public bool? IsAgenticCaptureVisible { get => isAgenticCaptureVisible; set => Set(ref isAgenticCaptureVisible, value); }
    public bool? IsDeploymentCentralized { get => isDeploymentCentralized; set => Set(ref isDeploymentCentralized, value); }
    public bool? IsDesktopWhitescreenFixEnabled { get => isDesktopWhitescreenFixEnabled; set => Set(ref isDesktopWhitescreenFixEnabled, value); }
    public bool? IsDxgiScreenCaptureEnabled { get => isDxgiScreenCaptureEnabled; set => Set(ref isDxgiScreenCaptureEnabled, value); }
    public bool? IsIgnoreWindowsFallbackEnabled { get => isIgnoreWindowsFallbackEnabled; set => Set(ref isIgnoreWindowsFallbackEnabled, value); }
    public bool? IsInputHookDedicatedThreadEnabled { get => isInputHookDedicatedThreadEnabled; set => Set(ref isInputHookDedicatedThreadEnabled, value); }
    public bool? IsKeepAliveEnabled { get => isKeepAliveEnabled; set => Set(ref isKeepAliveEnabled, value); }
    public bool? IsMultiLingualVoiceTranscriptionEnabled { get => isMultiLingualVoiceTranscriptionEnabled; set => Set(ref isMultiLingualVoiceTranscriptionEnabled, value); }
    public string? LaunchDarklyEnvironment { get => launchDarklyEnvironment; set => Set(ref launchDarklyEnvironment, value); }
    public VisibilityMode? VisibilityMode { get => visibilityMode; set => Set(ref visibilityMode, value); }

    public void Reset()
    {
        ResetFlags();
        ClientControl = new();
        IsAgenticCaptureNotAvailable = null;
        IsAgenticCaptureNotOptedIn = null;
        IsAgenticCaptureUserEnabled = null;
        IsAgenticCaptureUserInformed = null;
        IsAgenticCaptureVisible = null;
        IsDeploymentCentralized = null;
        IsKeepAliveEnabled = null;
        LaunchDarklyEnvironment = null;
        VisibilityMode = null;
    }

    public void ResetFlags()
    {
        IsDesktopWhitescreenFixEnabled = null;
        IsDxgiScreenCaptureEnabled = null;
        IsIgnoreWindowsFallbackEnabled = null;
        IsInputHookDedicatedThreadEnabled = null;
        IsMultiLingualVoiceTranscriptionEnabled = null;
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;

        if (!IsDeserializing && ReferenceEquals(ApplicationManager.DevToolsOverrides, this))
        {
            ApplicationState.Refresh();
        }
    }
}
