/*
 * Wraps one AppTag for a list row. DisplayName joins the tag's name, its desktop patterns and any
 * non-empty URL patterns into one line. RemoveCommand passes the captured tag back to the owner's
 * callback, which does the removal.
 */
using System;
using System.Linq;
using System.Reactive;
using Avalonia.Controls;
using ReactiveUI;
using Scribe.Common.Models.WebAPI.UserData;

namespace Scribe.Avalonia.Desktop.DevTools.Configurations
{
    /// <summary>
    /// One configured app tag, with a button that removes it through the given callback.
    /// </summary>
    public class AppTagItem
    {
        public AppTagItem(AppTag tag, Action<AppTag> onRemove)
        {
            Tag = tag;
            RemoveCommand = ReactiveCommand.Create(() => onRemove(tag));
        }

        public string DisplayName
        {
            get
            {
                // Merges the domain, the root domain URL and the multi-root URLs (null counts as
                // none), then drops null or empty entries. For example, Domain "a.com" with
                // RootDomainUrl null and no multi-root URLs gives just "a.com".
                string[] urlPatterns = new[] { Tag.Domain, Tag.RootDomainUrl }
                    .Concat(Tag.MultiRootDomainUrls ?? Array.Empty<string>())
                    .Where(i => !string.IsNullOrEmpty(i))
                    .ToArray();

                string patterns = string.Join(", ", Tag.DesktopPatterns);
                // With no URL patterns the url segment is left out entirely, so the row ends after
                // the desktop patterns.
                string urlRow = urlPatterns.Any()
                    ? $"  ·  url: {string.Join(", ", urlPatterns)}"
                    : string.Empty;

                return $"{Tag.Name}  —  {patterns}{urlRow}";
            }
        }

        public ReactiveCommand<Unit, Unit> RemoveCommand { get; }
        public AppTag Tag { get; }
    }
}
