/*
 * Shows a fixed-size macOS accessibility-permissions modal, with at most one open through
 * ShowSingleton, tracked by a static instance under a shared lock. ShowSingleton creates and shows
 * a dialog only when no instance is recorded. The constructor records the new dialog, and both
 * Close and the end of Show clear it. The dialog's command runs a callback supplied by the caller.
 */
using System;
using System.Windows.Input;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Views.Modals.MacOS;
using Scribe.Common.Models;

namespace Scribe.Avalonia.Desktop.ViewModels.Modals.MacOS
{
    public class PermissionsViewModel : ModalViewModel<PermissionsView>
    {
        private static readonly object SyncObject = new object();
        /// <summary>
        /// Non-null while a dialog is open; ShowSingleton calls made during that time return
        /// without showing anything.
        /// </summary>
        private static PermissionsViewModel Instance;

        public override Rectangle DesiredSize { get { return new Rectangle(0, 0, 324, 416); } }

        public Action OpenAccessibilityPermissionsCallback { get; set; }
        public ICommand OpenAccessibilityPermissionsCommand { get; }

        public PermissionsViewModel(ShellViewModel parent) : base(parent)
        {
            OpenAccessibilityPermissionsCommand = ReactiveCommand.Create(() =>
            {
                // With no callback set, running the command does nothing.
                OpenAccessibilityPermissionsCallback?.Invoke();
            });

            // Marks this dialog as the open one, so later ShowSingleton calls skip creating
            // another.
            Instance = this;
        }

        /// <summary>
        /// Clears the singleton so the next ShowSingleton can open a new dialog, and closes this one.
        /// </summary>
        public void Close()
        {
            lock (SyncObject)
            {
                Instance = null;
            }

            base.Close();
        }

        public static void ShowSingleton(ShellViewModel parent, Action openAccessibilityPermissionsCallback)
        {
            lock (SyncObject)
            {
                if (Instance == null)
                {
                    // The show finishes when the dialog closes, however it was closed; the singleton
                    // is cleared then.
                    new PermissionsViewModel(parent)
                    {
                        OpenAccessibilityPermissionsCallback = openAccessibilityPermissionsCallback
                    }.Show().ContinueWith(_ =>
                    {
                        lock (SyncObject)
                        {
                            Instance = null;
                        }
                    });
                }
            }
        }
    }
}
