using System;
using System.Reactive.Concurrency;
using ReactiveUI;
using Scribe.Common.Events;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels.MiniCaptureControls;

/// <summary>
/// A button that runs one of two functions according to its current state and shows the icon for
/// that state.
/// </summary>
public class ToggleableMiniCaptureButtonViewModel : MiniCaptureButtonViewModel
{
    private bool isToggledOn;

    /// <summary>
    ///     Initializes a new instance of the <see cref="ToggleableMiniCaptureButtonViewModel" /> class. Configures the
    ///     instance to execute the provided functions when toggled and sets the initial toggle state.
    /// </summary>
    /// <param name="executeWhenOn">The function to execute when the instance is set to on.</param>
    /// <param name="executeWhenOff">The function to execute when the instance is set to off.</param>
    /// <param name="iconWhenOn">The icon to use when toggled on.</param>
    /// <param name="iconWhenOff">The icon to use when toggled off.</param>
    /// <param name="isToggledOn">The initial toggle state.</param>
    /// <param name="setToggleDuringExecute">
    ///     Determines whether the toggle state is flipped after the functions execute successfully.
    ///     Defaults to <see langword="true" />.
    /// </param>
    /// <param name="telemetryEventWhenOn">The optional telemetry event to emit when toggled on.</param>
    /// <param name="telemetryEventWhenOff">The optional telemetry event to emit when toggled off.</param>
    public ToggleableMiniCaptureButtonViewModel(
        Func<bool> executeWhenOn,
        Func<bool> executeWhenOff,
        IconDisplay iconWhenOn,
        IconDisplay iconWhenOff,
        bool isToggledOn,
        bool setToggleDuringExecute = true,
        string? telemetryEventWhenOn = null,
        string? telemetryEventWhenOff = null)
    {
        this.iconWhenOn = iconWhenOn;
        this.iconWhenOff = iconWhenOff;

        // Set before Command exists, so the initial state never runs either function; it only
        // raises a change for IconDisplay.
        IsToggledOn = isToggledOn;
        Command = ReactiveCommand.Create(() =>
        {
            // Execute the functions
            if (IsToggledOn)
            {
                // The telemetry event is published before the function runs, so it is logged even
                // when the function fails.
                if (!string.IsNullOrEmpty(telemetryEventWhenOn))
                {
                    EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent(telemetryEventWhenOn));
                }

                // A false result returns early and leaves the state unchanged, so the next press
                // retries the same function.
                if (!executeWhenOn())
                {
                    return;
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(telemetryEventWhenOff))
                {
                    EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent(telemetryEventWhenOff));
                }

                if (!executeWhenOff())
                {
                    return;
                }
            }

            // Update the toggled state as appropriate
            if (setToggleDuringExecute)
            {
                IsToggledOn = !IsToggledOn;
            }
        });
    }

    public bool IsToggledOn
    {
        get => isToggledOn;

        set
        {
            // Assigning the same value raises no notification.
            if (isToggledOn == value)
            {
                return;
            }

            isToggledOn = value;
            OnIsToggledOnChanged();
        }
    }

    /// <summary>
    /// Computed on each read, so bindings refresh only through the PropertyChanged raised in
    /// OnIsToggledOnChanged.
    /// </summary>
    public override IconDisplay IconDisplay => IsToggledOn ? iconWhenOn : iconWhenOff;

    private readonly IconDisplay iconWhenOn;
    private readonly IconDisplay iconWhenOff;

    /// <summary>
    /// Overrides should call the base method, or the icon stops updating.
    /// </summary>
    protected virtual void OnIsToggledOnChanged()
    {
        this.RaisePropertyChanged(nameof(IconDisplay));
    }
}
