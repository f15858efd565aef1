/*
 * Backs a radio-style menu item. It reuses the callback-driven checked state of its base but shows
 * a cached radio geometry. Its command can only switch the item on, and it first publishes a
 * telemetry event when one is named.
 */
using System;
using Avalonia.Media;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Extensions;
using Scribe.Common.Events;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels
{
    public class RadioCheckMenuItemViewModel : CheckableMenuItemViewModel
    {
        private static StreamGeometry radioIcon;
        protected override StreamGeometry CheckedIcon
        {
            get
            {
                return radioIcon ?? (radioIcon = StreamGeometryExtensions.GetIcon("RadioIcon"));
            }
        }
        public int IconSize => 10;
        public string TelemetryEvent { get; set; }

        public RadioCheckMenuItemViewModel(IObservable<bool> canCheck = null, bool isHiddenOnInactive = true, string toolTip = null, string toolTipToDisplayWhenDisabled = null)
        : base(null, isHiddenOnInactive, toolTip, toolTipToDisplayWhenDisabled)
        {
            this.TelemetryEvent = null;

            // This replaces the toggle command that the base constructor built with a null
            // canCheck. Clicking an item that is already checked does nothing, so this command
            // never unchecks it.
            this.Command = ReactiveCommand.Create(() =>
            {
                if (!this.IsChecked)
                {
                    if (!string.IsNullOrEmpty(this.TelemetryEvent))
                    {
                        EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent(this.TelemetryEvent, null));
                    }

                    this.IsChecked = true;
                }
            }, canCheck);
        }
    }
}
