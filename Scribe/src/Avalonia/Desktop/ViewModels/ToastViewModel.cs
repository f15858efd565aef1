/*
 * Holds the state a toast notification binds to: its content, brushes and icon, each raising
 * ReactiveUI change notifications, plus a dismiss command that calls RemoveToast on its Container,
 * if one is set. Setting Duration arms a DispatcherTimer on the UI thread. When the timer ticks,
 * the toast runs its own dismiss command and clears Duration, which stops and drops the timer.
 * Dispose clears Duration before setting IsDisposed, so any tick that still arrives does nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using Scribe.Common.Models;

namespace Scribe.Avalonia.Desktop.ViewModels;

public class ToastViewModel : ReactiveObject, IDisposable
{
    private IReadOnlyList<ToastAction> actions = Array.Empty<ToastAction>();
    private IBrush backgroundBrush = default!;
    private IBrush borderBrush = default!;
    private ICommand dismissCommand = default!;
    private TimeSpan? duration;
    private object? footer;
    private IBrush foregroundBrush = default!;
    private IBrush iconBrush = default!;
    private StreamGeometry iconData = default!;
    private bool isDismissable;
    private object? message;
    private string? title;
    private IBrush titleBrush = default!;
    /// <summary>
    /// Created only when a duration is first applied, and set back to null whenever Duration
    /// becomes null.
    /// </summary>
    private DispatcherTimer? Timer;

    public ToastViewModel(
        bool isIconVisible = true)
    {
        // Only this constructor marks the toast as custom; UserInterfaceType keeps its default
        // value here.
        IsCustomToast = true;
        IsDismissable = true;
        IsIconVisible = isIconVisible;
        
        DismissCommand = ReactiveCommand.Create(
            () =>
            {
                Container?.RemoveToast(this);
            });
    }

    public ToastViewModel(
        UserInterfaceType userInterfaceType,
        bool isIconVisible = true)
    {
        UserInterfaceType = userInterfaceType;
        IsDismissable = true;
        // The icon shows only for a non-default interface type and when the caller allows it, so
        // the default type always hides it, even if isIconVisible is true.
        IsIconVisible = UserInterfaceType != default(UserInterfaceType) && isIconVisible;
        
        DismissCommand = ReactiveCommand.Create(
            () =>
            {
                Container?.RemoveToast(this);
            });
    }

    public IReadOnlyList<ToastAction> Actions
    {
        get => actions;
        set
        {
            this.RaiseAndSetIfChanged(ref actions, value);
            
            // Notify that HasActions has changed
            this.RaisePropertyChanged(nameof(HasActions));
        }
    }
    
    public IBrush BackgroundBrush
    {
        get => backgroundBrush;
        set => this.RaiseAndSetIfChanged(ref backgroundBrush, value);
    }

    public IBrush BorderBrush
    {
        get => borderBrush;
        set => this.RaiseAndSetIfChanged(ref borderBrush, value);
    }
    
    public ViewModelBase? Container { get; set; }

    public ICommand DismissCommand
    {
        get => dismissCommand;
        set => this.RaiseAndSetIfChanged(ref dismissCommand, value);
    }

    public TimeSpan? Duration
    {
        get => duration;
        set
        {
            // No change notification is raised here. Assigning the same value is ignored, so it
            // does not restart a running countdown.
            if (duration != value)
            {
                duration = value;
                ApplyDurationToTimer();
            }
        }
    }

    public object? Footer
    {
        get => footer;
        set => this.RaiseAndSetIfChanged(ref footer, value);
    }

    public IBrush ForegroundBrush
    {
        get => foregroundBrush;
        set => this.RaiseAndSetIfChanged(ref foregroundBrush, value);
    }

    /// <summary>
    /// Indicates whether the toast has any actions defined
    /// </summary>
    public bool HasActions => actions?.Count > 0;

    public IBrush IconBrush
    {
        get => iconBrush;
        set => this.RaiseAndSetIfChanged(ref iconBrush, value);
    }

    public StreamGeometry IconData
    {
        get => iconData;
        set => this.RaiseAndSetIfChanged(ref iconData, value);
    }

    public bool IsCustomToast { get; }

    public bool IsDismissable
    {
        get => isDismissable;
        set => this.RaiseAndSetIfChanged(ref isDismissable, value);
    }

    public bool IsIconVisible { get; }

    public object? Message
    {
        get => message;
        set => this.RaiseAndSetIfChanged(ref message, value);
    }

    public string? Title
    {
        get => title;
        set => this.RaiseAndSetIfChanged(ref title, value);
    }

    public IBrush TitleBrush
    {
        get => titleBrush;
        set => this.RaiseAndSetIfChanged(ref titleBrush, value);
    }

    public UserInterfaceType UserInterfaceType { get; }
    
    internal bool IsDisposed { get; private set; }

    /// <inheritdoc />
    public virtual void Dispose()
    {
        // Clearing Duration stops and detaches the timer before the disposed flag is set.
        Duration = null;

        IsDisposed = true;
    }

    private void ApplyDurationToTimer()
    {
        // Ensure timer operations happen on the UI thread
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Re-runs the whole method on the UI thread, where it reads the duration current at
            // that moment, so the latest assigned value is the one applied.
            Dispatcher.UIThread.Post(ApplyDurationToTimer);
            return;
        }

        if (duration.HasValue)
        {
            // Set or update the timer interval
            Timer?.Stop();

            // Detaching before the handler is attached again keeps exactly one subscription.
            // Otherwise each change of duration would add another handler, and one tick would
            // dismiss the toast several times.
            if (Timer is not null) 
                Timer.Tick -= OnTimerTick;
            else
                Timer = new DispatcherTimer();

            // Because the timer was stopped first, a new value such as five seconds starts a full
            // five-second countdown from now rather than continuing the old one.
            Timer.Interval = duration.Value;
            Timer.Tick += OnTimerTick;
            Timer.Start();
        }
        else
        {
            // Make sure the timer doesn't fire
            Timer?.Stop();

            if (Timer is not null) 
                Timer.Tick -= OnTimerTick;

            Timer = null;
        }
    }
    
    /// <summary>
    /// Handles a single expiry. Setting Duration to null afterwards stops the timer, so the toast
    /// is not dismissed again after each further interval.
    /// </summary>
    private void OnTimerTick(
        object? sender,
        EventArgs e)
    {
        // Double-check our disposal flag on UI thread
        if (IsDisposed)
        {
            // A tick that arrives after Dispose is ignored.
            return;
        }

        // Dismiss the toast when the timer expires
        DismissCommand?.Execute(null);

        // Clear the duration after execution
        Duration = null;
    }
}
