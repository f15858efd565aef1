namespace Scribe.Common.Models.ClientConfig;

/// <summary>
/// Client-control values from the control plane (the flag "desktop_client_control") or from Dev
/// Tools. Null leaves the value to the next source; times are in the unit each name gives.
/// </summary>
public class ClientControlConfig
{
    [JsonPropertyName("action_capturing_buffering_time_ms")]
    public int? ActionCapturingBufferingTime { get; set; }

    [JsonPropertyName("action_retainment_period_ms")]
    public int? ActionRetainmentPeriod { get; set; }

    [JsonPropertyName("address_bar_search_depth")]
    public int? AddressBarSearchDepth { get; set; }

    [JsonPropertyName("agentic_capture_heartbeat_frequency_minutes")]
    public int? AgenticCaptureHeartbeatFrequency { get; set; }

    [JsonPropertyName("agentic_capture_upload_backoff_initial_delay_seconds")]
    public int? AgenticCaptureUploadBackoffInitialDelay { get; set; }

    [JsonPropertyName("agentic_capture_upload_backoff_max_delay_seconds")]
    public int? AgenticCaptureUploadBackoffMaxDelay { get; set; }

    /// <summary>
    /// 0 turns bundling off.
    /// </summary>
    [JsonPropertyName("agentic_capture_upload_max_actions_per_bundle")]
    public int? AgenticCaptureUploadMaxActionsPerBundle { get; set; }

    [JsonPropertyName("agentic_capture_upload_max_actions_per_payload")]
    public int? AgenticCaptureUploadMaxActionsPerPayload { get; set; }

    [JsonPropertyName("agentic_capture_upload_max_disk_queue_size")]
    public int? AgenticCaptureUploadMaxDiskQueueSize { get; set; }

    [JsonPropertyName("agentic_capture_upload_max_queue_age_minutes")]
    public int? AgenticCaptureUploadMaxQueueAge { get; set; }

    [JsonPropertyName("agentic_capture_upload_max_queue_size")]
    public int? AgenticCaptureUploadMaxQueueSize { get; set; }

    [JsonPropertyName("agentic_capture_upload_user_preferences_frequency_minutes")]
    public int? AgenticCaptureUploadUserPreferencesFrequency { get; set; }

    [JsonPropertyName("covered_window_capture_timeout_ms")]
    public int? CoveredWindowCaptureTimeout { get; set; }

    [JsonPropertyName("diagnostics")]
    public DiagnosticsConfig Diagnostics { get; set; } = new();

    [JsonPropertyName("downscaled_height")]
    public int? DownscaledHeight { get; set; }

    [JsonPropertyName("downscaled_width")]
    public int? DownscaledWidth { get; set; }

    [JsonPropertyName("mouse_move_action_throttle_ms")]
    public int? MouseMoveActionThrottle { get; set; }

    [JsonPropertyName("screenshot_quality")]
    public int? ScreenshotQuality { get; set; }

    [JsonPropertyName("scroll_action_throttle_ms")]
    public int? ScrollActionThrottle { get; set; }

    [JsonPropertyName("token_refresh_interval_minutes")]
    public int? TokenRefreshInterval { get; set; }
}

public class DiagnosticsConfig
{
    /// <summary>
    /// 0 turns diagnostics logging off.
    /// </summary>
    [JsonPropertyName("cadence_seconds")]
    public int? CadenceSeconds { get; set; }

    [JsonPropertyName("max_session_bytes")]
    public long? MaxSessionBytes { get; set; }

    /// <summary>
    /// Unix seconds of the latest support-report request.
    /// </summary>
    [JsonPropertyName("report_requested_at")]
    public long? ReportRequestedAt { get; set; }

    [JsonPropertyName("streams")]
    public DiagnosticsLoggingOptions? Streams { get; set; }
}

/// <summary>
/// Client control with the switches, which Dev Tools can also override.
/// </summary>
public class ClientControlOverrideConfig : ClientControlConfig
{
    [JsonPropertyName("is_agentic_capture_heartbeat_enabled")]
    public bool? IsAgenticCaptureHeartbeatEnabled { get; set; }

    [JsonPropertyName("is_asset_information_enabled")]
    public bool? IsAssetInformationEnabled { get; set; }

    [JsonPropertyName("is_background_capture_enabled")]
    public bool? IsBackgroundCaptureEnabled { get; set; }

    [JsonPropertyName("is_capped_address_bar_search_enabled")]
    public bool? IsCappedAddressBarSearchEnabled { get; set; }

    [JsonPropertyName("is_covered_window_capture_enabled")]
    public bool? IsCoveredWindowCaptureEnabled { get; set; }

    [JsonPropertyName("is_mouse_move_action_enabled")]
    public bool? IsMouseMoveActionEnabled { get; set; }

    [JsonPropertyName("is_scroll_action_enabled")]
    public bool? IsScrollActionEnabled { get; set; }

    [JsonPropertyName("is_user_preference_frequency_check_enabled")]
    public bool? IsUserPreferenceFrequencyCheckEnabled { get; set; }
}
