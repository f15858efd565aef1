/*
 * Picks a control template for each mini-capture item: Match accepts any
 * IMiniCaptureControlViewModel, and Build then tests the item's concrete type (and, for buttons,
 * IsPrimary) to choose one of four settable templates, returning null when the chosen template is
 * unset.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using ReactiveUI;
using Scribe.Avalonia.Desktop.ViewModels.MiniCaptureControls;

namespace Scribe.Avalonia.Desktop;

public class MiniCaptureControlTemplateSelector : IDataTemplate, ITemplate<object, Control>
{
    public IDataTemplate DefaultButtonTemplate { get; set; }

    public IDataTemplate MicrophoneButtonTemplate { get; set; }

    public IDataTemplate PrimaryButtonTemplate { get; set; }

    public IDataTemplate SeparatorTemplate { get; set; }

    public bool Match(object? data) => data is IMiniCaptureControlViewModel;

    Control ITemplate<object, Control>.Build(object data)
    {
        // Checks run in this order, so separator and microphone items get their own templates
        // before the general button test.
        if (data is MiniCaptureSeparator)
            return SeparatorTemplate?.Build(data);

        if (data is MicrophoneMiniCaptureButtonViewModel)
            return MicrophoneButtonTemplate?.Build(data);

        if (data is MiniCaptureButtonViewModel buttonViewModel)
        {
            var template = buttonViewModel.IsPrimary
                ? PrimaryButtonTemplate
                : DefaultButtonTemplate;

            return template?.Build(data);
        }

        return null;
    }
}
