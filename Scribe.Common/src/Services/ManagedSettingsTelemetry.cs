/*
 * Builds a flat telemetry dictionary for managed policy settings. Setting values pass through the
 * ApplicationState resolvers, so the snapshot reports the values in effect rather than the raw
 * ones. BuildSnapshot adds base keys first and returns early for a null service or a disabled
 * policy; pause-hour details are added last. IsPendingRestart runs the same resolvers on the
 * applied settings and on those read from the file, so any difference between them is flagged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Scribe.Common.Models;

namespace Scribe.Common.Services;

/// <summary>
/// Produces bounded, non-identifying diagnostics for managed settings.
/// </summary>
internal static class ManagedSettingsTelemetry
{
    /// <summary>
    /// Caps how many pause hours are serialized. With 40 resolved hours, the first 32 are reported,
    /// the count is 40 and truncated is true.
    /// </summary>
    private const int MaxReportedPauseHours = 32;

    /// <summary>
    /// Builds a snapshot with only approved managed settings keys.
    /// </summary>
    internal static Dictionary<string, object> BuildSnapshot(IEnterpriseSettingsService service, string reason)
    {
        var snapshot = new Dictionary<string, object>
        {
            ["managed_settings_schema_version"] = 1,
            ["managed_settings_reason"] = reason
        };

        // A null service still yields the schema version, the reason and an "unavailable" status,
        // with no setting keys.
        if (service is null)
        {
            snapshot["managed_settings_file_status"] = "unavailable";
            return snapshot;
        }

        var settings = service.Settings;
        var pauseHours = ApplicationState.ResolvePauseHours(settings.PauseHours);
        snapshot["managed_settings_file_status"] = service.FileStatus.ToString().ToLowerInvariant();
        snapshot["managed_settings_enabled"] = settings.IsEnabled;
        snapshot["managed_settings_pending_restart"] = IsPendingRestart(settings, service.FileSettings);
        // Reduces the provider to one of three fixed labels, so arbitrary provider strings never
        // reach telemetry. A disabled policy or a blank provider becomes "none", and "Entra" in
        // any casing becomes "entra".
        snapshot["managed_authentication_provider"] = ResolveAuthenticationProvider(settings.IsEnabled, settings.AuthenticationProvider) switch
        {
            null => "none",
            var provider when string.Equals(provider, "entra", StringComparison.OrdinalIgnoreCase) => "entra",
            _ => "other"
        };
        snapshot["managed_is_central_deployment"] = ApplicationState.ResolveDeploymentCentralized(null, settings.IsEnabled, settings.IsDeploymentCentralized);
        snapshot["managed_keep_alive_enabled"] = ApplicationState.ResolveKeepAliveEnabled(null, settings.IsEnabled, settings.IsKeepAliveEnabled);
        snapshot["managed_visibility_mode"] = ApplicationState.ResolveVisibilityMode(null, settings.IsEnabled, settings.VisibilityMode).ToString().ToLowerInvariant();

        // Pause-hour keys appear only when the policy is enabled.
        if (!settings.IsEnabled)
            return snapshot;

        // "default" marks a policy that sets no pause hours, so the resolved list comes from
        // ResolvePauseHours alone.
        snapshot["managed_pause_hours_source"] = settings.PauseHours is null ? "default" : "policy";
        snapshot["managed_pause_hours"] = JsonSerializer.Serialize(pauseHours.Take(MaxReportedPauseHours).ToArray());
        snapshot["managed_pause_hours_count"] = pauseHours.Length;
        snapshot["managed_pause_hours_truncated"] = pauseHours.Length > MaxReportedPauseHours;
        snapshot["managed_pause_allowed"] = pauseHours.Length > 0;
        // A 0 entry anywhere in the full resolved list, not just the truncated part, is reported
        // as indefinite pause being allowed.
        snapshot["managed_indefinite_pause_allowed"] = System.MemoryExtensions.Contains(pauseHours, 0d);

        return snapshot;
    }

    /// <summary>
    /// Returns true when any managed policy file is present or enabled.
    /// </summary>
    internal static bool IsManaged(IEnterpriseSettingsService service)
    {
        // A Missing file together with disabled settings counts as unmanaged. Any other file
        // status counts as managed, even when the settings are disabled.
        return service is not null && (service.Settings.IsEnabled || service.FileStatus != EnterpriseSettingsFileStatus.Missing);
    }

    private static bool AreParametersEqual(Dictionary<string, string> first, Dictionary<string, string> second)
    {
        // Null and empty dictionaries compare equal because both count as 0. Otherwise, every key
        // in first must map to an equal value in second.
        return (first?.Count ?? 0) == (second?.Count ?? 0)
               && (first is null || first.All(item => second.TryGetValue(item.Key, out var value) && value == item.Value));
    }

    private static bool IsPendingRestart(EnterpriseSettings applied, EnterpriseSettings? file)
    {
        // An empty EnterpriseSettings lets the resolvers run when there is no file, and hasFile is
        // passed as the file side's enabled flag.
        var hasFile = file is not null;
        var managed = file ?? new EnterpriseSettings();

        // A difference in enablement, provider (compared case-insensitively), parameters,
        // deployment mode, pause hours or visibility mode reports a pending restart. Keep-alive is
        // not compared.
        return applied.IsEnabled != hasFile
               || !string.Equals(
                   ResolveAuthenticationProvider(applied.IsEnabled, applied.AuthenticationProvider),
                   ResolveAuthenticationProvider(hasFile, managed.AuthenticationProvider),
                   StringComparison.OrdinalIgnoreCase)
               || !AreParametersEqual(applied.AuthenticationProviderParameters, managed.AuthenticationProviderParameters)
               || ApplicationState.ResolveDeploymentCentralized(null, applied.IsEnabled, applied.IsDeploymentCentralized)
                  != ApplicationState.ResolveDeploymentCentralized(null, hasFile, managed.IsDeploymentCentralized)
               || !ApplicationState.ResolvePauseHours(applied.PauseHours).SequenceEqual(ApplicationState.ResolvePauseHours(managed.PauseHours))
               || ApplicationState.ResolveVisibilityMode(null, applied.IsEnabled, applied.VisibilityMode)
                  != ApplicationState.ResolveVisibilityMode(null, hasFile, managed.VisibilityMode);
    }

    private static string? ResolveAuthenticationProvider(bool isEnabled, string? provider)
    {
        // A disabled policy and a whitespace-only provider both resolve to null, so they compare
        // equal.
        return isEnabled && !string.IsNullOrWhiteSpace(provider) ? provider : null;
    }
}
