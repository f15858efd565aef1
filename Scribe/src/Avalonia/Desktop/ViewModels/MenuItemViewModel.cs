/*
 * Holds the bindable state of one menu entry: its text, icon, child entries, and a command whose
 * CanExecute drives either visibility or enabled state. The isHiddenOnInactive flag decides which
 * one. When the flag is set, an unavailable command hides the item and IsEnabled stays true. When
 * it is clear, the item stays visible but disabled and shows the disabled tooltip. IsVisible,
 * IsEnabled and ToolTip are computed rather than stored, so the Command setter moves the
 * CanExecuteChanged subscription to each new command to keep their change notifications coming.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Avalonia.Media;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Extensions;

namespace Scribe.Avalonia.Desktop.ViewModels
{
    public class MenuItemViewModel : ViewModelBase
    {
        private IList<MenuItemViewModel> children = [ ];
        private ICommand command;
        private object commandParameter;
        private StreamGeometry iconPath;
        private readonly bool isHiddenOnInactive;
        private bool isExpanded;
        private string text;
        private string toolTip;
        private readonly string toolTipToDisplayWhenDisabled;
        public string AutomationId { get; init; }
        public IList<MenuItemViewModel> Children
        {
            get => this.children;
            set => this.RaiseAndSetIfChanged(ref children, value);
        }
        public ICommand Command
        {
            get => this.command;
            set
            {
                // Returning early stops the handler from being detached and re-attached to the
                // same command.
                if (this.command == value)
                {
                    return;
                }

                // Detaching from the old command first stops it from raising notifications for
                // this item after it is replaced.
                if (this.command != null)
                {
                    this.command.CanExecuteChanged -= this.OnCommandCanExecuteChanged;
                }

                this.RaiseAndSetIfChanged(ref this.command, value);
                
                if (this.command != null)
                {
                    this.command.CanExecuteChanged += this.OnCommandCanExecuteChanged;
                }
            }

        }
        public object CommandParameter
        {
            get => this.commandParameter;
            set => this.RaiseAndSetIfChanged(ref this.commandParameter, value);
        }
        public string Header    // alias for Text
        {
            get => this.Text;
        }
        public virtual StreamGeometry IconPath
        {
            get => this.iconPath;
            set => this.RaiseAndSetIfChanged(ref this.iconPath, value);
        }
        public bool IsEnabled
        {
            get
            {
                if (this.isHiddenOnInactive)
                {
                    return true;
                }
                // CanExecute is asked with a null parameter, not CommandParameter, and an item
                // with no command counts as enabled.
                return (this.Command?.CanExecute(null)).GetValueOrDefault(true);
            }
        }
        public bool IsExpanded
        {
            get => this.isExpanded;
            set => this.RaiseAndSetIfChanged(ref this.isExpanded, value);
        }
        public bool IsVisible      // a quasi-alias for IsEnabled
        {
            get
            {
                if (!isHiddenOnInactive)
                {
                    return true;
                }
                // For example, with isHiddenOnInactive true and a command whose CanExecute returns
                // false, IsVisible is false while IsEnabled is true.
                return (this.Command?.CanExecute(null)).GetValueOrDefault(true);
            }
        }
        public string Text
        {
            get => this.text;
            set
            {
                if (this.text == value)
                {
                    return;
                }

                this.text = value;
                // Both names are raised because Header only forwards Text and has no setter to
                // notify on its own.
                this.RaisePropertyChanged("Header");
                this.RaisePropertyChanged("Text");
            }
        }
        public string ToolTip
        {
            get
            {
                // Because this depends on IsEnabled, the disabled tooltip is never returned when
                // isHiddenOnInactive is set.
                if (!this.IsEnabled)
                {
                    return this.toolTipToDisplayWhenDisabled;
                }
                return this.toolTip;
            }
        }

        public MenuItemViewModel(bool isHiddenOnInactive = true, string toolTip = null, string toolTipToDisplayWhenDisabled = null)
        {
            this.isHiddenOnInactive = isHiddenOnInactive;
            this.toolTip = toolTip;
            this.toolTipToDisplayWhenDisabled = toolTipToDisplayWhenDisabled;
        }

        /// <summary>
        /// A separator is marked by the text "-" and has no command, so it is always visible and
        /// enabled.
        /// </summary>
        public static MenuItemViewModel Separator()
        {
            return new MenuItemViewModel()
            {
                Text = "-",
            };
        }

        /// <summary>
        /// The three properties raised here are the ones computed from CanExecute. Overrides can
        /// add more notifications.
        /// </summary>
        protected virtual void OnCommandCanExecuteChanged(object sender, System.EventArgs e)
        {
            this.RaisePropertyChanged(nameof(IsVisible));
            this.RaisePropertyChanged(nameof(IsEnabled));
            this.RaisePropertyChanged(nameof(ToolTip));
        }
    }
}
