/*
 * Asks whether a pending task should be used. IgnoreTask and UseTask both close with success true,
 * but IgnoreTask first clears the task ID in the shared Settings instance. Cancel closes with
 * false.
 */
#region

using ReactiveUI;
using Scribe.Avalonia.Desktop.Views.Modals;
using Scribe.Common.Models;
using System.Windows.Input;

#endregion

namespace Scribe.Avalonia.Desktop.ViewModels.Modals;

public class ConfirmTaskViewModel : ModalViewModel<ConfirmTaskView>
{
    #region Bindings

    public override bool AutoFitHeight
    {
        get
        {
            return true;
        }
    }

    public ICommand CancelCommand { get; }

    public ICommand IgnoreTaskCommand { get; }

    public ICommand UseTaskCommand { get; }

    #endregion

    public ConfirmTaskViewModel(ShellViewModel parent) : base(parent)
    {
        CancelCommand = ReactiveCommand.Create(Cancel);
        IgnoreTaskCommand = ReactiveCommand.Create(IgnoreTask);
        UseTaskCommand = ReactiveCommand.Create(UseTask);
    }

    private void IgnoreTask()
    {
        // Clearing the ID before closing means a true result from this path leaves no task
        // selected, which is the only difference from UseTask.
        Settings.Instance.TaskID = null;

        Close(true);
    }

    private void UseTask()
    {
        Close(true);
    }
}
