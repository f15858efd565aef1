/*
 * Confirms starting a capture. StartCapture closes with Success set to true, Cancel closes with
 * false, and the inherited Show returns that flag to the caller.
 */
#region

using ReactiveUI;
using Scribe.Avalonia.Desktop.Views.Modals;
using System.Windows.Input;

#endregion

namespace Scribe.Avalonia.Desktop.ViewModels.Modals;

public class ContinueCaptureViewModel : ModalViewModel<ContinueCaptureView>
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

    public ICommand StartCaptureCommand { get; }

    #endregion

    public ContinueCaptureViewModel(ShellViewModel parent) : base(parent)
    {
        CancelCommand = ReactiveCommand.Create(Cancel);
        StartCaptureCommand = ReactiveCommand.Create(StartCapture);
    }

    private void StartCapture()
    {
        // Setting Success and then calling Close() with no argument has the same effect as
        // Close(true), because a null argument leaves Success unchanged.
        Success = true;
        Close();
    }
}
