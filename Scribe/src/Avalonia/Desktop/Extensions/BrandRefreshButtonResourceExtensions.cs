/*
 * Points the shared primary-button brush keys at either the Brand Refresh brushes or the default
 * theme brushes, depending on a feature flag. Each bind refreshes the resources at once. Only the
 * first bind for an application also subscribes to flag changes and theme-variant changes, and
 * both re-run the refresh on the UI thread. Values are resolved for the current theme variant and
 * copied into application.Resources, so they must be copied again whenever the variant changes. A
 * source key that cannot be found leaves its target key unchanged.
 */
#nullable enable

using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Styling;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Services;
using System.Collections.Generic;

namespace Scribe.Avalonia.Desktop.Extensions;

/// <summary>
/// Maps shared button theme resources to the Brand Refresh colors when enabled.
/// </summary>
public static class BrandRefreshButtonResourceExtensions
{
    /// <summary>
    /// Tracks applications that already have handlers, so repeated binds refresh the resources
    /// without subscribing twice.
    /// </summary>
    private static readonly HashSet<global::Avalonia.Application> BoundApplications = new();
    private const string Slate100Color = "Slate100Color";
    private const string Slate200Color = "Slate200Color";
    private const string Slate700Color = "Slate700Color";
    private const string Slate800Color = "Slate800Color";

    /// <summary>
    /// Counts as disabled when the flag service is null, because a null compared with true is
    /// false.
    /// </summary>
    private static bool IsBrandRefreshEnabled =>
        ApplicationManager.LaunchDarklyFlagManagerService?.IsBrandRefreshMay2026Enabled == true;

    /// <summary>
    /// Binds button resources to the active Brand Refresh state.
    /// </summary>
    public static void BindBrandRefreshButtonResources(this global::Avalonia.Application application)
    {
        if (application == null)
        {
            return;
        }

        RefreshButtonResources(application);

        // The refresh runs before this check, so calling bind again still reapplies the current
        // values.
        if (!BoundApplications.Add(application))
        {
            return;
        }

        EventAggregator.Instance.Subscribe<FlagChangedEvent>(args =>
        {
            // Compares property-name strings; nameof yields only the member name, not the full
            // path.
            if (args.Property != nameof(ApplicationManager.LaunchDarklyFlagManagerService.IsBrandRefreshMay2026Enabled))
            {
                return;
            }

            // Queues the refresh on the UI thread instead of touching resources in the event
            // callback.
            Dispatcher.UIThread.InvokeAsync(() => RefreshButtonResources(application));
        });

        application.ActualThemeVariantChanged += (_, _) =>
            Dispatcher.UIThread.InvokeAsync(() => RefreshButtonResources(application));
    }

    private static void RefreshButtonResources(global::Avalonia.Application application)
    {
        if (IsBrandRefreshEnabled)
        {
            SetBrushResource(application, "PrimaryButtonBackgroundBrush", "TextDefaultBrush");
            SetBrushResource(application, "PrimaryButtonForegroundBrush", "BackgroundSurfaceDefaultBrush");
            SetBrushResource(application, "PrimaryButtonBorderBrush", "BorderDefaultBrush");
            // Hover and pressed use slate shades picked by theme: 100 and 200 in dark, 800 and 700
            // in light.
            var isDark = application.ActualThemeVariant == ThemeVariant.Dark;
            SetColorBrushResource(application, "PrimaryButtonHoverBackgroundBrush", isDark ? Slate100Color : Slate800Color);
            SetColorBrushResource(application, "PrimaryButtonPressedBackgroundBrush", isDark ? Slate200Color : Slate700Color);
            return;
        }

        SetBrushResource(application, "PrimaryButtonBackgroundBrush", "BackgroundElementPrimaryBrush");
        SetBrushResource(application, "PrimaryButtonForegroundBrush", "TextOnElementBrush");
        SetBrushResource(application, "PrimaryButtonBorderBrush", "BorderDimBrush");
        SetBrushResource(application, "PrimaryButtonHoverBackgroundBrush", "BackgroundElementPrimaryLighterBrush");
        SetBrushResource(application, "PrimaryButtonPressedBackgroundBrush", "BackgroundElementPrimaryDarkerBrush");
    }

    private static void SetBrushResource(global::Avalonia.Application application, string targetKey, string sourceKey)
    {
        // Stores the resolved object rather than a dynamic reference, so it stays fixed until the
        // next refresh.
        if (application.TryGetResource(sourceKey, application.ActualThemeVariant, out var value))
        {
            application.Resources[targetKey] = value;
        }
    }

    private static void SetColorBrushResource(global::Avalonia.Application application, string targetKey, string sourceKey)
    {
        // Wraps only Color values in a new brush; a missing key or a value of another type is
        // ignored.
        if (application.TryGetResource(sourceKey, application.ActualThemeVariant, out var value) &&
            value is Color color)
        {
            application.Resources[targetKey] = new SolidColorBrush(color);
        }
    }
}
