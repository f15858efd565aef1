/*
 * Backs a menu item whose checked state is kept by an outside callback rather than a field.
 * Calling the callback with null reads the state, and calling it with a bool writes it. The icon
 * follows that state and shows a cached check-mark geometry only while the item is checked. The
 * command toggles the state whenever the optional canCheck observable allows.
 */
using System;
using Avalonia.Media;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Extensions;

namespace Scribe.Avalonia.Desktop.ViewModels
{
    public class CheckableMenuItemViewModel : MenuItemViewModel
    {
        /// <summary>
        /// Shared by all instances and loaded on first use through CheckedIcon.
        /// </summary>
        private static StreamGeometry checkMarkIcon;
        private Func<bool?, bool> isCheckedCallback;
        protected virtual StreamGeometry CheckedIcon
        {
            get
            {
                return checkMarkIcon ?? (checkMarkIcon = StreamGeometryExtensions.GetIcon("CheckMarkIcon"));
            }
        }
        public override StreamGeometry IconPath
        {
            get
            {
                if (!this.IsChecked)
                {
                    return null;
                }

                return this.CheckedIcon;
            }
        }
        public bool IsChecked
        {
            // With no callback set, the item reads as unchecked.
            get => this.IsCheckedCallback?.Invoke(null) ?? false;
            set
            {
                // An unchanged value skips both the callback write and the notification.
                var raiseEvent = value != this.IsChecked;
                if (!raiseEvent)
                {
                    return;
                }

                this.IsCheckedCallback?.Invoke(value);
                // Only IconPath is notified here, because IsChecked raises no change event of its
                // own.
                this.RaisePropertyChanged(nameof(IconPath));
            }
        }
        public Func<bool?, bool> IsCheckedCallback
        {
            get => this.isCheckedCallback;
            set => this.RaiseAndSetIfChanged(ref this.isCheckedCallback, value);
        }

        public CheckableMenuItemViewModel(IObservable<bool> canCheck = null, bool isHiddenOnInactive = true, string toolTip = null, string toolTipToDisplayWhenDisabled = null)
        : base(isHiddenOnInactive, toolTip, toolTipToDisplayWhenDisabled)
        {
            this.Command = ReactiveCommand.Create(() => this.IsChecked = !this.IsChecked, canCheck);
        }
    }
}
