/*
 * Base for dialog view models. A subclass picks its result by calling Close or Cancel, which
 * record Success and invoke RequestClose, a callback assigned from outside to shut the window.
 * When the window has closed, WindowClosed completes SuccessTask with the recorded Success, so
 * anyone awaiting that task gets the result only after the window is gone. Size and chrome hints
 * are virtual defaults for subclasses to override. GenerateWindow creates the ModalWindow that
 * hosts the content and keeps a reference to it.
 */
#region

using Avalonia.Controls;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Windows;
using Scribe.Common;
using Scribe.Common.Models;
using Scribe.Common.Services;
using System;
using System.Threading.Tasks;

#endregion

namespace Scribe.Avalonia.Desktop.ViewModels.Modals;

public abstract class ModalViewModel : ParentViewModel, IModal
{
    #region Properties

    private TaskCompletionSource<bool>? successTask;

    #endregion

    #region Bindings

    /// <summary>
    /// Created lazily on first access, so WindowClosed and an awaiting caller end up using the same
    /// instance whichever of them touches it first.
    /// </summary>
    protected TaskCompletionSource<bool> SuccessTask
    {
        get
        {
            return successTask ??= new TaskCompletionSource<bool>();
        }
    }

    public virtual bool AutoFitHeight
    {
        get
        {
            return false;
        }
    }

    public virtual bool CanClose
    {
        get
        {
            return true;
        }
    }

    public virtual Rectangle DesiredSize
    {
        get
        {
            return new Rectangle(0, 0, 324, 528);
        }
    }

    public override bool IsToastable
    {
        get
        {
            return true;
        }
    }

    public Action? RequestClose { get; set; }

    public virtual string Title
    {
        get
        {
            return string.Empty;
        }
    }

    #endregion

    protected internal bool ForceClose { get; set; }

    protected internal bool Success { get; set; }

    public Window Owner { get; }

    public ModalWindow? ModalWindow { get; private set; }

    protected ModalViewModel(ShellViewModel? parent, Window? owner) : base(parent)
    {
        // An explicitly passed owner window takes precedence over the parent's Shell.
        Owner = owner ?? parent?.Shell!;
    }

    public void Cancel()
    {
        Close(false);
    }

    public void Close(bool? success = null)
    {
        // Set on every Close call before RequestClose runs, so it is already true while the close
        // request is being handled.
        ForceClose = true;

        // A null argument leaves an earlier Success in place. For example, Success = true followed
        // by Close() still reports true, while Close(false) overwrites it.
        if (success is not null)
        {
            Success = success.Value;
        }

        // With no RequestClose handler assigned, this only updates state and no window closes.
        RequestClose?.Invoke();
    }

    public abstract Control GenerateContent();

    public ModalWindow GenerateWindow(bool isResizeable)
    {
        // A non-resizable window also loses minimize and maximize, and the new window replaces any
        // earlier one stored in ModalWindow.
        ModalWindow = !isResizeable
            ? new ModalWindow { IsResizeable = false, CanMinimize = false, CanMaximize = false }
            : new ModalWindow { IsResizeable = true };

        return ModalWindow;
    }

    public void WindowClosed()
    {
        // TrySetResult leaves an already completed task unchanged, so a repeated WindowClosed call
        // has no effect.
        _ = SuccessTask.TrySetResult(Success);
    }
}
