/*
 * Confirms discarding a capture. ConfirmCommand closes with true and CancelCommand with false, and
 * an optional owner window can be passed through to the base.
 */
#region

using Avalonia.Controls;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Views.Modals;
using System.Windows.Input;

#endregion

namespace Scribe.Avalonia.Desktop.ViewModels.Modals;

public class DiscardCaptureViewModel : ModalViewModel<DiscardCaptureView>
{
    #region Bindings

    public override bool AutoFitHeight
    {
        get
        {
            return true;
        }
    }

    public ICommand ConfirmCommand { get; }

    public ICommand CancelCommand { get; }

    #endregion

    public DiscardCaptureViewModel(ShellViewModel parent, Window? owner = null) : base(parent, owner)
    {
        // Both commands pass an explicit result, so any earlier Success value is overwritten
        // whichever button is used.
        ConfirmCommand = ReactiveCommand.Create(() => Close(true));
        CancelCommand = ReactiveCommand.Create(() => Close(false));
    }
}
