using Avalonia.Controls;
using Scribe.Avalonia.Desktop.ViewModels.Modals;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.Services;

/// <summary>
/// Opens the app's windows and dialogs and keeps the list of those open.
/// </summary>
public class DialogService : IDialogService
{
    private readonly List<Window> windows = [];

    public int WindowCount => windows.Count;

    public IReadOnlyList<Window> Windows => windows;

    public bool Show(IWindow window)
    {
        var view = window.GenerateWindow();

        Track(view);
        view.Show();

        return true;
    }

    public Task<bool> ShowModal(IModal modal, bool isNonBlocking = false, bool isCenteredOnScreen = false) =>
        Show((ModalViewModel)modal, false, null, null, isNonBlocking, isCenteredOnScreen);

    public Task<bool> ShowResizeableModal(IModal modal, int? width = null, int? height = null, bool isNonBlocking = false, bool isCenteredOnScreen = false) =>
        Show((ModalViewModel)modal, true, width, height, isNonBlocking, isCenteredOnScreen);

    /// <summary>
    /// Builds the dialog's window around its content at its desired size (or its content's height)
    /// and shows it over its owner, or alone on the screen when the owner is hidden. A blocking
    /// show completes when the dialog closes.
    /// </summary>
    private async Task<bool> Show(ModalViewModel modal, bool isResizeable, int? width, int? height, bool isNonBlocking, bool isCenteredOnScreen)
    {
        var window = modal.GenerateWindow(isResizeable);
        var closed = new TaskCompletionSource<bool>();
        var owner = modal.Owner is { IsVisible: true } visibleOwner ? visibleOwner : null;

        window.DataContext = modal;
        window.Title = string.IsNullOrEmpty(modal.Title) ? "Scribe" : modal.Title;
        window.ModalContent = modal.GenerateContent();
        window.Width = width ?? modal.DesiredSize.Width;

        if (modal.AutoFitHeight && height == null)
        {
            window.SizeToContent = SizeToContent.Height;
        }
        else
        {
            window.Height = height ?? modal.DesiredSize.Height;
        }

        window.WindowStartupLocation = isCenteredOnScreen || owner == null
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.CenterOwner;
        window.Closing += (_, e) => e.Cancel = !modal.CanClose && !modal.ForceClose;
        window.Closed += (_, _) =>
        {
            modal.WindowClosed();
            closed.TrySetResult(modal.Success);
        };
        modal.RequestClose = window.Close;
        Track(window);

        if (owner == null)
        {
            window.Show();
        }
        else if (isNonBlocking)
        {
            window.Show(owner);
        }
        else
        {
            await window.ShowDialog(owner);
        }

        return isNonBlocking ? false : await closed.Task;
    }

    private void Track(Window window)
    {
        windows.Add(window);
        window.Closed += (_, _) => windows.Remove(window);
    }
}
