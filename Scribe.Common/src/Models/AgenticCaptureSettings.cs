using System.Runtime.CompilerServices;
using Scribe.Common.Events;
using Scribe.Common.Models.WebAPI.UserData;
using Scribe.Common.Services;

namespace Scribe.Common.Models;

/// <summary>
/// The user's workflow-mapping (agentic capture) choices, stored with the Settings. Each change is
/// saved and published as AgenticCaptureSettingChangedEvent.
/// </summary>
public class AgenticCaptureSettings
{
    private List<AppTag> appTags = [];
    private bool isUserEnabled = true;
    private bool isUserInformed;
    private DateTime? pausedUntil;
    private int pauseOption;

    /// <summary>
    /// The approved applications; assign a new list to store a change.
    /// </summary>
    [JsonPropertyName("app_tags")]
    public List<AppTag> AppTags
    {
        get => appTags;
        set => Set(ref appTags, value ?? []);
    }

    /// <summary>
    /// False once the user has turned capture off.
    /// </summary>
    [JsonPropertyName("is_user_enabled")]
    public bool IsUserEnabled
    {
        get => isUserEnabled;
        set => Set(ref isUserEnabled, value);
    }

    /// <summary>
    /// True once the user has been told that workflow mapping runs.
    /// </summary>
    [JsonPropertyName("is_user_informed")]
    public bool IsUserInformed
    {
        get => isUserInformed;
        set => Set(ref isUserInformed, value);
    }

    /// <summary>
    /// The end of a timed pause, in local time; null when not paused.
    /// </summary>
    [JsonPropertyName("paused_until")]
    public DateTime? PausedUntil
    {
        get => pausedUntil;
        set => Set(ref pausedUntil, value);
    }

    [JsonPropertyName("pause_option")]
    public int PauseOption
    {
        get => pauseOption;
        set => Set(ref pauseOption, value);
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string property = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;

        // Values read from the settings file are not changes.
        if (Settings.IsLoading)
        {
            return;
        }

        Settings.Instance.Save();
        EventAggregator.Instance.Publish(new AgenticCaptureSettingChangedEvent(property));
    }
}
