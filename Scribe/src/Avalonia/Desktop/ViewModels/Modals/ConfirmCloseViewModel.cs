/*
 * Backs the dialog shown when the user tries to quit during a capture. The view binds to the
 * translated warning text and two commands, and each command closes the modal with a result: true
 * from ConfirmCloseCommand, false from ContinueCaptureCommand.
 */
#region

using Avalonia.Controls;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Avalonia.Desktop.Views.Modals;
using System.Windows.Input;

#endregion

namespace Scribe.Avalonia.Desktop.ViewModels.Modals;

public class ConfirmCloseViewModel : ModalViewModel<ConfirmCloseView>
{
    #region Bindings

    public override bool AutoFitHeight
    {
        get
        {
            return true;
        }
    }

    public ICommand ConfirmCloseCommand { get; }

    public ICommand ContinueCaptureCommand { get; }

    public string Message
    {
        get
        {
            // The English sentence is itself the lookup key, and the null-forgiving operator
            // assumes the service returns a value for it.
            return TranslationService.Instance.GetTranslatedValue("You're in the middle of capturing a Scribe. Quitting the Scribe app will stop your capture.")!;
        }
    }

    #endregion

    public ConfirmCloseViewModel(ShellViewModel parent, Window? owner = null) : base(parent, owner)
    {
        // Close(bool) records Success before requesting the close, so Show reports the choice the
        // user made.
        ConfirmCloseCommand = ReactiveCommand.Create(() => Close(true));
        ContinueCaptureCommand = ReactiveCommand.Create(() => Close(false));
    }
}
