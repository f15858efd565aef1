/*
 * Describes one mini-capture control button. It pairs a command built from a caller-supplied
 * action and availability stream with an icon and a primary flag. Subclasses may replace Command
 * and override IconDisplay.
 */
using System;
using System.Reactive.Concurrency;
using System.Windows.Input;
using ReactiveUI;
using Scribe.Common.Events;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels.MiniCaptureControls;

public class MiniCaptureButtonViewModel : ViewModelBase, IMiniCaptureControlViewModel, IDisposable
{
    public MiniCaptureButtonViewModel()
    {
    }

    public MiniCaptureButtonViewModel(Action execute, IObservable<bool> canExecute, IconDisplay iconDisplay, bool isPrimary = false)
    {
        // The command can run only while canExecute's latest value is true.
        Command = ReactiveCommand.Create(execute, canExecute);
        IconDisplay = iconDisplay;
        IsPrimary = isPrimary;
    }

    public string? AutomationId { get; init; }

    public ICommand? Command { get; protected set; }

    public virtual IconDisplay IconDisplay { get; }

    public bool IsPrimary { get; }

    /// <inheritdoc />
    public virtual void Dispose()
    {
    }
}
