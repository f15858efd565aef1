using System.Windows.Input;
using Avalonia.Controls;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Avalonia.Desktop.Views.Modals;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels.Modals;

/// <summary>
/// Tells that the recording reached the step limit and will be finished; closing it in any way
/// finishes the recording.
/// </summary>
public class StepLimitReachedViewModel : ModalViewModel<StepLimitReachedView>
{
    public StepLimitReachedViewModel(ShellViewModel parent, Window? owner = null) : base(parent, owner)
    {
        ConfirmCommand = ReactiveCommand.Create(() => Close(true));
    }

    public override bool AutoFitHeight => true;

    public ICommand ConfirmCommand { get; }

    public string Message => string.Format(
        TranslationService.Instance.GetTranslatedValue("A Scribe can have up to {0} steps. This one is finished now and will be uploaded."),
        IScribeCaptureService.MaximumScreenshots);
}
