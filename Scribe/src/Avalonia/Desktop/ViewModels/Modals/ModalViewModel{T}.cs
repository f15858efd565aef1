/*
 * Generic dialog base tied to a view type T. GenerateContent builds a T and sets this view model
 * as its DataContext, Show passes the modal to the application's dialog service and returns the
 * result, and Dispose closes the modal.
 */
#region

using Avalonia.Controls;
using ReactiveUI;
using Scribe.Avalonia.Desktop.ViewModels.Modals;
using Scribe.Common;
using Scribe.Common.Services;
using System;
using System.Threading.Tasks;

#endregion

namespace Scribe.Avalonia.Desktop.ViewModels.Modals;

public abstract class ModalViewModel<T> : ModalViewModel, IDisposable where T : UserControl
{
    protected ModalViewModel(ShellViewModel? parent, Window? owner = null) : base(parent, owner)
    {
    }

    public virtual void Dispose()
    {
        Close();
    }

    public override Control GenerateContent()
    {
        // T must have a public parameterless constructor, otherwise Activator.CreateInstance
        // throws at runtime.
        T view = Activator.CreateInstance<T>();
        view.DataContext = this;
        return view;
    }

    public virtual async Task<bool> Show(bool isNonBlocking = false, bool isCenteredOnScreen = false)
    {
        await ApplicationManager.DialogService?.ShowModal(this, isNonBlocking, isCenteredOnScreen)!;

        // In non-blocking mode the result comes from SuccessTask, which WindowClosed completes. In
        // blocking mode Success is read as soon as ShowModal's task finishes.
        return isNonBlocking ? await SuccessTask.Task! : await Task.FromResult(Success);
    }
}
