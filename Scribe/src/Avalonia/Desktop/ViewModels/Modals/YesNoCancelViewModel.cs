using System.Windows.Input;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Views.Modals;

namespace Scribe.Avalonia.Desktop.ViewModels.Modals;

/// <summary>
/// A question with Yes and No, and Cancel when asked for; the result is true only for Yes.
/// </summary>
public class YesNoCancelViewModel : ModalViewModel<YesNoCancelView>
{
    private bool showNotificationHeader;
    private bool showScribeHeader;

    public YesNoCancelViewModel(ShellViewModel? parent, string header, string message, bool isCancelVisible) : base(parent)
    {
        Header = header;
        Message = message;
        IsCancelVisible = isCancelVisible;
        YesCommand = ReactiveCommand.Create(() => Close(true));
        NoCommand = ReactiveCommand.Create(() => Close(false));
        CancelCommand = ReactiveCommand.Create(Cancel);
    }

    public override bool AutoFitHeight => true;

    public ICommand CancelCommand { get; }

    public string Header { get; }

    public bool IsCancelVisible { get; }

    public string Message { get; }

    public ICommand NoCommand { get; }

    public bool ShowNotificationHeader
    {
        get => showNotificationHeader;
        private set => this.RaiseAndSetIfChanged(ref showNotificationHeader, value);
    }

    public bool ShowScribeHeader
    {
        get => showScribeHeader;
        private set => this.RaiseAndSetIfChanged(ref showScribeHeader, value);
    }

    public ICommand YesCommand { get; }

    public static YesNoCancelViewModel YesNo(ShellViewModel? parent, string header, string message) =>
        new(parent, header, message, false);

    /// <summary>
    /// Asks the question; the headers show the Scribe logo or a notification sign above it.
    /// </summary>
    public new Task<bool> Show(bool showScribeHeader, bool showNotificationHeader)
    {
        ShowScribeHeader = showScribeHeader;
        ShowNotificationHeader = showNotificationHeader;

        return base.Show();
    }
}
