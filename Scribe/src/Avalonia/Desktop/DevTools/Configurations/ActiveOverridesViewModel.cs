/*
 * Shows the Dev Tools override state and lets the user clear or save it. It reports whether
 * overrides are active in memory (through ApplicationManager.DevToolsOverrides), whether a saved
 * copy exists (through DevToolsOverrideStore) and whether that copy loads on launch. Every
 * property getter reads its state again each time instead of caching it, so the class never
 * notices outside changes on its own. Clearing, saving and toggling auto-load all finish by
 * calling Refresh, which raises change notifications for all five derived properties. The
 * constructor's callback runs only after a clear.
 */
using System;
using System.Reactive;
using System.Windows.Input;
using Avalonia.Controls;
using ReactiveUI;
using Scribe.Common;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.DevTools.Configurations
{
    /// <summary>
    /// Shows whether Dev Tools overrides are active and lets the user clear them.
    /// </summary>
    public class ActiveOverridesViewModel : ReactiveObject
    {
        private readonly Action onCleared;

        public ActiveOverridesViewModel(Action onCleared)
        {
            this.onCleared = onCleared;
            ClearOverridesCommand = ReactiveCommand.Create(ClearOverrides);
            SaveCurrentOverridesCommand = ReactiveCommand.Create(SaveCurrentOverrides);
        }

        /// <summary>
        /// True when there is anything to clear, in memory or on disk. For example, overrides that
        /// were saved but are not active still enable clearing.
        /// </summary>
        public bool CanClearOverrides => HasActiveOverrides || HasSavedOverrides;

        /// <summary>
        /// A missing overrides object counts as inactive instead of throwing.
        /// </summary>
        public bool HasActiveOverrides => ApplicationManager.DevToolsOverrides?.IsActive ?? false;

        public bool HasSavedOverrides => DevToolsOverrideStore.Exists();

        /// <summary>
        /// Whether the saved overrides get applied when the app is next launched.
        /// </summary>
        public bool IsAutoLoadEnabled
        {
            get => DevToolsOverrideStore.IsAutoLoadEnabled();
            set
            {
                // An unchanged value skips both the store write and the five change notifications.
                if (value == DevToolsOverrideStore.IsAutoLoadEnabled())
                    return;

                DevToolsOverrideStore.SetAutoLoad(value);
                Refresh();
            }
        }

        /// <summary>
        /// Plain-language note about what relaunch will do.
        /// </summary>
        public string SavedOverridesStatus
        {
            get
            {
                if (!HasSavedOverrides)
                    return "Nothing saved. Dev Tools changes are discarded when the app closes.";

                // Both saved states end with the store path on a second line, so the user can find
                // the file.
                return IsAutoLoadEnabled
                    ? "Saved and applied on launch.\n" + DevToolsOverrideStore.Path
                    : "Saved but not applied on launch.\n" + DevToolsOverrideStore.Path;
            }
        }

        public ICommand ClearOverridesCommand { get; }

        public ICommand SaveCurrentOverridesCommand { get; }

        public void Refresh()
        {
            this.RaisePropertyChanged(nameof(CanClearOverrides));
            this.RaisePropertyChanged(nameof(HasActiveOverrides));
            this.RaisePropertyChanged(nameof(HasSavedOverrides));
            this.RaisePropertyChanged(nameof(IsAutoLoadEnabled));
            this.RaisePropertyChanged(nameof(SavedOverridesStatus));
        }

        /// <summary>
        /// Resets the in-memory overrides before deleting the saved copy and refreshes before
        /// calling back, so the bound UI already shows both gone when the owner reacts.
        /// </summary>
        private void ClearOverrides()
        {
            ApplicationManager.DevToolsOverrides?.Reset();
            DevToolsOverrideStore.Clear();
            Refresh();
            onCleared?.Invoke();
        }

        private void SaveCurrentOverrides()
        {
            DevToolsOverrideStore.Save(ApplicationManager.DevToolsOverrides);
            // The store write is not observed anywhere, so without this HasSavedOverrides,
            // CanClearOverrides and the status text would stay stale.
            Refresh();
        }
    }
}
