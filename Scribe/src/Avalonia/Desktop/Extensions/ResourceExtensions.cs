/*
 * Looks up typed resources by key across the application and its shell, and builds the resource
 * keys that notices use. FindResource searches in a fixed order: the application's resources, then
 * the App shell's own resources and its dictionary for the current theme, then the application's
 * dictionary for the current theme, then a themed lookup on the application's resources. It
 * returns the first value that is a T, skipping values of other types, and gives null if none is
 * found.
 */
using Avalonia;
using Avalonia.Controls;
using Scribe.Common.Models;

namespace Scribe.Avalonia.Desktop.Extensions;

public static class ResourceExtensions
{
    public static T? FindResource<T>(string key) where T : class
    {
        // Application.Current is dereferenced directly, so this throws if called before the
        // application exists.
        Application.Current!.Resources.TryGetValue(key, out var value);
        if (value != null)
            if (value is T item)
                return item;

        // The shell is searched only when the current application is an App whose Shell is set;
        // otherwise the search moves on to the application's theme dictionary.
        var shell = (Application.Current as App)?.Shell;
        if (shell != null)
        {
            shell.Resources.TryGetValue(key, out value);
            if (value != null)
                if (value is T item)
                    return item;
            if (shell.Resources.ThemeDictionaries.TryGetValue(shell.ActualThemeVariant, out var shellThemeDictionary))
                if (shellThemeDictionary.TryGetResource(key, shell.ActualThemeVariant, out value) && value != null)
                    if (value is T item)
                        return item;
        }

        if (Application.Current.Resources.ThemeDictionaries.TryGetValue(Application.Current.ActualThemeVariant, out var applicationThemeDictionary))
            if (applicationThemeDictionary.TryGetResource(key, Application.Current.ActualThemeVariant, out value) && value != null)
                if (value is T item)
                    return item;

        if (Application.Current.Resources.TryGetResource(key, Application.Current.ActualThemeVariant, out value) && value != null)
            if (value is T item)
                return item;
        return null;
    }

    /// <summary>
    /// The resources of a notice (a banner or a toast) in the colours of its user interface type,
    /// neutral for Default: its background, border, title and icon brushes and its icon.
    /// </summary>
    public static (string Background, string Border, string Title, string Icon) GetNoticeResourceKeys(this UserInterfaceType type)
    {
        // For Success, kind is "Success", giving BackgroundSurfaceSuccessBrush,
        // BorderSuccessBrush, TextSuccessStrongBrush and CheckMarkIcon; for Default, kind is null,
        // giving BackgroundSurfaceNeutralBrush, BorderDefaultBrush, TextDefaultBrush and
        // ExclamationMarkIcon.
        var kind = type == UserInterfaceType.Default ? null : type.ToString();

        return ($"BackgroundSurface{kind ?? "Neutral"}Brush",
            kind == null ? "BorderDefaultBrush" : $"Border{kind}Brush",
            kind == null ? "TextDefaultBrush" : $"Text{kind}StrongBrush",
            type == UserInterfaceType.Success ? "CheckMarkIcon" : "ExclamationMarkIcon");
    }
}
