/*
 * Confirms pausing agentic capture. The view shows a translated warning, PauseIndefinitelyCommand
 * closes with true, and CancelCommand closes with false. An optional owner window replaces the
 * parent's Shell as the dialog's owner.
 */
#region

using Avalonia.Controls;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Avalonia.Desktop.Views.Modals;
using System.Windows.Input;

#endregion

namespace Scribe.Avalonia.Desktop.ViewModels.Modals;

public class PauseAgenticCaptureViewModel : ModalViewModel<PauseAgenticCaptureView>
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
    public ICommand PauseIndefinitelyCommand { get; }

    public string Message
    {
        get
        {
            // The English sentence serves as the translation key, and the null-forgiving operator
            // assumes a translation or fallback is always returned.
            return TranslationService.Instance.GetTranslatedValue("This may affect your team's insights and recommendations.")!;
        }
    }

    #endregion

    public PauseAgenticCaptureViewModel(ShellViewModel parent, Window? owner = null) : base(parent, owner)
    {
        // Each command passes an explicit result to Close, so the value returned by Show always
        // reflects the button that was used, even if Success was set earlier.
        CancelCommand = ReactiveCommand.Create(() => Close(false));
        PauseIndefinitelyCommand = ReactiveCommand.Create(() => Close(true));
    }
}
