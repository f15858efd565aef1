/*
 * Offers to resume a saved capture. ContinueCapture closes with Success set to true, and Cancel
 * closes with false, which the inherited Show then reports.
 */
using ReactiveUI;
using Scribe.Avalonia.Desktop.Views.Modals;
using System.Windows.Input;

namespace Scribe.Avalonia.Desktop.ViewModels.Modals;

public class ContinueSavedScribeViewModel : ModalViewModel<ContinueSavedScribeView>
{
    public override bool AutoFitHeight
    {
        get
        {
            return true;
        }
    }

    public ICommand CancelCommand { get; }

    public ICommand ContinueCaptureCommand { get; }

    public ContinueSavedScribeViewModel(ShellViewModel parent) : base(parent)
    {
        CancelCommand = ReactiveCommand.Create(Cancel);
        ContinueCaptureCommand = ReactiveCommand.Create(ContinueCapture);
    }

    private void ContinueCapture()
    {
        // Close() with no argument keeps the true just assigned, because Close only overwrites
        // Success when it is given a value.
        Success = true;
        Close();
    }
}
