/*
 * Backs a dev-tools configuration panel that edits the app tags used to whitelist applications and
 * toggles developer overrides of the background-capture state. AppTags wraps the tags stored in
 * Settings.Instance.AgenticCaptureSettings. Every local add or remove rewrites the whole stored
 * list through PushTagsToSettings, which first switches off preference syncing on the upload
 * service, while settings-change events rebuild the local list from storage. Override setters
 * write into ApplicationManager.DevToolsOverrides and then invoke the owner-supplied callback, and
 * Reset clears them all and turns syncing back on. The constructor loads stored tags before adding
 * defaults so the duplicate check sees them.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Models.WebAPI.UserData;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.DevTools.Configurations;

public class WorkflowMappingViewModel : ReactiveObject, IDisposable
{
    /// <summary>
    /// Invoked after every override write and at the end of Reset.
    /// </summary>
    private readonly System.Action _onOverride;
    private string newTagDomain = string.Empty;
    private string newTagName = string.Empty;
    private string newTagPattern = string.Empty;

    #region Properties

    public ObservableCollection<AppTagItem> AppTags { get; } = new();

    /// <summary>
    /// For the two "Not" flags the override stores true or null, so unchecking removes the override
    /// instead of forcing false; the getter reads the override directly and treats null as false.
    /// </summary>
    public bool IsAgenticCaptureNotAvailable
    {
        get => ApplicationManager.DevToolsOverrides?.IsAgenticCaptureNotAvailable ?? false;
        set
        {
            if (ApplicationManager.DevToolsOverrides is not null)
            {
                ApplicationManager.DevToolsOverrides.IsAgenticCaptureNotAvailable = value ? true : null;
                _onOverride();
            }
        }
    }

    public bool IsAgenticCaptureNotOptedIn
    {
        get => ApplicationManager.DevToolsOverrides?.IsAgenticCaptureNotOptedIn ?? false;
        set
        {
            if (ApplicationManager.DevToolsOverrides is not null)
            {
                ApplicationManager.DevToolsOverrides.IsAgenticCaptureNotOptedIn = value ? true : null;
                _onOverride();
            }
        }
    }

    /// <summary>
    /// Unlike the "Not" flags, the getter reads ApplicationState rather than the override while the
    /// setter stores the raw value, so unchecking forces false; none of the override setters raise
    /// a change notification, which RefreshOverrides provides.
    /// </summary>
    public bool IsAgenticCaptureVisible
    {
        get => ApplicationState.BackgroundCapture.IsVisible;
        set
        {
            if (ApplicationManager.DevToolsOverrides is not null)
            {
                ApplicationManager.DevToolsOverrides.IsAgenticCaptureVisible = value;
                _onOverride();
            }
        }
    }

    public bool IsBackgroundCaptureEnabled => ApplicationState.ClientControl.IsBackgroundCaptureEnabled;

    public bool IsPaused => ApplicationState.BackgroundCapture.IsPaused;

    /// <summary>
    /// Follows the same pattern as IsAgenticCaptureVisible: it writes true or false into the
    /// override and reads back ApplicationState.
    /// </summary>
    public bool IsUserEnabled
    {
        get => ApplicationState.BackgroundCapture.IsUserEnabled;
        set
        {
            if (ApplicationManager.DevToolsOverrides is not null)
            {
                ApplicationManager.DevToolsOverrides.IsAgenticCaptureUserEnabled = value;
                _onOverride();
            }
        }
    }

    public bool IsUserInformed
    {
        get => ApplicationState.BackgroundCapture.IsUserInformed;
        set
        {
            if (ApplicationManager.DevToolsOverrides is not null)
            {
                ApplicationManager.DevToolsOverrides.IsAgenticCaptureUserInformed = value;
                _onOverride();
            }
        }
    }

    public string NewTagDomain
    {
        get => newTagDomain;
        set => this.RaiseAndSetIfChanged(ref newTagDomain, value);
    }

    public string NewTagName
    {
        get => newTagName;
        set => this.RaiseAndSetIfChanged(ref newTagName, value);
    }

    public string NewTagPattern
    {
        get => newTagPattern;
        set => this.RaiseAndSetIfChanged(ref newTagPattern, value);
    }

    #endregion

    #region Commands

    public ReactiveCommand<Unit, Unit> AddChromeCommand { get; }
    public ReactiveCommand<Unit, Unit> AddEdgeCommand { get; }
    public ReactiveCommand<Unit, Unit> AddTagCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearPauseCommand { get; }
    public ReactiveCommand<Unit, Unit> ResetCommand { get; }

    #endregion

    public WorkflowMappingViewModel(System.Action onOverride)
    {
        _onOverride = onOverride;
        // The Chrome and Edge shortcuts go through QuickAddTag, so each is skipped when any of its
        // patterns is already stored.
        AddChromeCommand = ReactiveCommand.Create(() => QuickAddTag("Google Chrome", "google llc__chrome"));
        AddEdgeCommand = ReactiveCommand.Create(() => QuickAddTag("Edge", "microsoft edge", "msedge.exe", "msedge"));
        // Enabled only when a name is given plus at least one of a pattern or a domain, with
        // whitespace-only values counting as empty.
        AddTagCommand = ReactiveCommand.Create(AddTag,
            this.WhenAnyValue(
                v => v.NewTagName,
                v => v.NewTagPattern,
                v => v.NewTagDomain,
                (n, p, d) => !string.IsNullOrWhiteSpace(n) && (!string.IsNullOrWhiteSpace(p) || !string.IsNullOrWhiteSpace(d))));
        ClearPauseCommand = ReactiveCommand.Create(ClearPause);
        ResetCommand = ReactiveCommand.Create(Reset);

        EventAggregator.Instance.Subscribe<AgenticCaptureSettingChangedEvent>(OnAgenticCaptureSettingChanged);
        EventAggregator.Instance.Subscribe<ApplicationStateChangedEvent>(OnApplicationStateChanged);

        // Loading stored tags first lets the duplicate check see them; in the reverse order, the
        // default push would overwrite the stored list with just the default tag before it was
        // read.
        SyncTagsFromSettings();
        EnsureDefaultTags();
    }

    public void Dispose()
    {
        EventAggregator.Instance.Unsubscribe<AgenticCaptureSettingChangedEvent>(OnAgenticCaptureSettingChanged);
        EventAggregator.Instance.Unsubscribe<ApplicationStateChangedEvent>(OnApplicationStateChanged);
    }

    #region Public Methods

    /// <summary>
    /// Adds the tag without the duplicate check QuickAddTag makes, and stores the pattern exactly
    /// as passed.
    /// </summary>
    public void AddAppTag(string name, string pattern)
    {
        AppTags.Add(new AppTagItem(new AppTag
        {
            ID = Guid.NewGuid(),
            Name = name,
            DesktopPatterns = [pattern]
        }, RemoveTag));
        PushTagsToSettings();
    }

    public void RefreshOverrides()
    {
        // The override setters raise no notifications, so callers use this to make the view
        // re-read all five.
        this.RaisePropertyChanged(nameof(IsAgenticCaptureNotAvailable));
        this.RaisePropertyChanged(nameof(IsAgenticCaptureNotOptedIn));
        this.RaisePropertyChanged(nameof(IsAgenticCaptureVisible));
        this.RaisePropertyChanged(nameof(IsUserEnabled));
        this.RaisePropertyChanged(nameof(IsUserInformed));
    }

    #endregion

    #region Private Methods

    private void AddTag()
    {
        // Only the pattern is lowercased, so "  Slack " becomes "slack" while the name and domain
        // keep their case; blank fields become an empty pattern list or a null domain.
        var domain = NewTagDomain.Trim();
        var pattern = NewTagPattern.Trim().ToLower();
        AppTags.Add(new AppTagItem(new AppTag
        {
            ID = Guid.NewGuid(),
            Name = NewTagName.Trim(),
            DesktopPatterns = string.IsNullOrEmpty(pattern) ? [] : [pattern],
            Domain = string.IsNullOrEmpty(domain) ? null : domain
        }, RemoveTag));
        // Clearing the inputs also disables AddTagCommand until a new name and a pattern or domain
        // are typed.
        NewTagDomain = string.Empty;
        NewTagName = string.Empty;
        NewTagPattern = string.Empty;
        PushTagsToSettings();
    }

    private void ClearPause()
    {
        var settings = Settings.Instance.AgenticCaptureSettings;
        // With no capture settings loaded, there is no pause to clear.
        if (settings is null) return;
        settings.PausedUntil = null;
    }

    private void EnsureDefaultTags()
    {
        // Offers Chrome by default; QuickAddTag skips it when its pattern already exists.
        QuickAddTag("Google Chrome", "google llc__chrome");
    }

    private void OnAgenticCaptureSettingChanged(AgenticCaptureSettingChangedEvent _)
    {
        // A settings change may touch any of these values, so all are re-raised and the tag list
        // is rebuilt from storage, discarding local items that are not stored.
        this.RaisePropertyChanged(nameof(IsUserEnabled));
        this.RaisePropertyChanged(nameof(IsUserInformed));
        this.RaisePropertyChanged(nameof(IsAgenticCaptureVisible));
        this.RaisePropertyChanged(nameof(IsPaused));
        SyncTagsFromSettings();
    }

    private void OnApplicationStateChanged(ApplicationStateChangedEvent e)
    {
        // Maps state property names to the view-model properties that read them; other names are
        // ignored.
        if (e.Property is "IsUserEnabled" or "IsUserInformed")
        {
            this.RaisePropertyChanged(nameof(IsUserEnabled));
            this.RaisePropertyChanged(nameof(IsUserInformed));
        }
        else if (e.Property == "IsEnabled")
        {
            this.RaisePropertyChanged(nameof(IsBackgroundCaptureEnabled));
        }
        else if (e.Property == "IsVisible")
        {
            this.RaisePropertyChanged(nameof(IsAgenticCaptureVisible));
        }
    }

    private void PushTagsToSettings()
    {
        var settings = Settings.Instance.AgenticCaptureSettings;
        // With no capture settings, the change stays only in AppTags.
        if (settings is null) return;
        // Preference syncing on the upload service is switched off before the stored list is
        // replaced, and it stays off until Reset.
        SuppressAgenticCaptureServerSync();
        // The whole stored list is replaced by the current tags in display order.
        settings.AppTags = AppTags.Select(i => i.Tag).ToList();
        LoggingService.Instance.Debug(
            "Dev Tools app tags: " + string.Join("; ", AppTags.Select(i => i.DisplayName)));
    }

    private void QuickAddTag(string name, params string[] patterns)
    {
        // Check for duplicates
        var existing = AppTags.SelectMany(t => t.Tag.DesktopPatterns).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The comparison ignores case, and if any one pattern already belongs to some tag, the
        // whole quick tag is skipped; for example, Edge is not added when a tag already contains
        // "MSEDGE".
        if (patterns.Any(existing.Contains)) return;

        AppTags.Add(new AppTagItem(new AppTag
        {
            ID = Guid.NewGuid(),
            Name = name,
            DesktopPatterns = patterns
        }, RemoveTag));
        PushTagsToSettings();
    }

    /// <summary>
    /// Called back by each AppTagItem; the stored list is rewritten even when the tag was not
    /// found.
    /// </summary>
    private void RemoveTag(AppTag tag)
    {
        var item = AppTags.FirstOrDefault(i => i.Tag == tag);
        if (item is not null)
            AppTags.Remove(item);
        PushTagsToSettings();
    }

    private void Reset()
    {
        // Turns preference syncing back on, undoing what every tag edit switched off.
        if (ApplicationManager.AgenticCaptureUploadService is not null)
            ApplicationManager.AgenticCaptureUploadService.SuppressPreferencesSync = false;
        if (ApplicationManager.DevToolsOverrides is not null)
        {
            ApplicationManager.DevToolsOverrides.IsAgenticCaptureNotOptedIn = null;
            ApplicationManager.DevToolsOverrides.IsAgenticCaptureNotAvailable = null;
            ApplicationManager.DevToolsOverrides.IsAgenticCaptureUserEnabled = null;
            ApplicationManager.DevToolsOverrides.IsAgenticCaptureUserInformed = null;
            ApplicationManager.DevToolsOverrides.IsAgenticCaptureVisible = null;
        }
        // Only these two getters read the overrides directly; the other three read
        // ApplicationState and are not re-raised here.
        this.RaisePropertyChanged(nameof(IsAgenticCaptureNotOptedIn));
        this.RaisePropertyChanged(nameof(IsAgenticCaptureNotAvailable));
        _onOverride();
    }

    private void SuppressAgenticCaptureServerSync()
    {
        if (ApplicationManager.AgenticCaptureUploadService is not null)
            ApplicationManager.AgenticCaptureUploadService.SuppressPreferencesSync = true;
    }

    private void SyncTagsFromSettings()
    {
        // Rebuilds the wrappers from scratch, and a missing settings object or tag list leaves
        // AppTags empty.
        AppTags.Clear();
        var tags = Settings.Instance.AgenticCaptureSettings?.AppTags;
        foreach (var tag in tags ?? Enumerable.Empty<AppTag>())
            AppTags.Add(new AppTagItem(tag, RemoveTag));
    }

    #endregion
}
