using System;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Scribe.Common;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels.Windows;

public abstract class WindowViewModel : ViewModelBase, IWindow, IDisposable
{
    /// <summary>
    /// Implementations are expected to leave the window closed and detached; the generic subclass
    /// also sets IsClosing first.
    /// </summary>
    public abstract void Close();

    public abstract Window GenerateWindow();

    public event EventHandler WindowClosed;

    private Window window;

    protected bool IsOpen => Window != null;

    public bool IsClosing { get; protected set; }

    /// <summary>
    /// A boolean indicating whether the window is visible or not.
    /// </summary>
    public bool IsVisible => Window?.IsVisible ?? false;

    /// <summary>
    /// A boolean indicating whether the window has been closed before.
    /// </summary>
    public bool IsWindowClosed { get; private set; }

    /// <summary>
    /// The window associated with this dialog.
    /// Setting the window automatically attached the appropriate events to this object's public API.
    /// </summary>
    public Window Window
    {
        get => window;
        protected set
        {
            // Assigning the same window again returns early, so handlers are never attached twice
            // and IsWindowClosed is not reset.
            if (window == value)
            {
                return;
            }

            // Detach from the previous window so its later Closing or Closed events no longer
            // reach this object.
            if (window != null)
            {
                window.Closing -= OnWindowClosing;
                window.Closed -= OnWindowClosed;
            }

            window = value;
            // A newly assigned window counts as not yet closed; clearing it (as Dispose does after
            // the close) keeps the flag.
            IsWindowClosed = value == null && IsWindowClosed;

            if (window != null)
            {
                window.Closing += OnWindowClosing;
                window.Closed += OnWindowClosed;
            }
        }
    }

    /// <summary>
    /// Detaches the current window's events and clears Window, which makes IsOpen false so a later
    /// Show goes through the dialog service again.
    /// </summary>
    public virtual void Dispose()
    {
        Window = null;
    }

    protected virtual void OnWindowClosed(object sender, EventArgs e)
    {
        IsWindowClosed = true;

        // Subscribers are notified before Dispose, so Window is still set while they run.
        WindowClosed?.Invoke(this, e);
        Dispose();
    }
    protected virtual void OnWindowClosing(object sender, WindowClosingEventArgs e) { }
}

public abstract class WindowViewModel<T> : WindowViewModel
    where T : Window, new()
{
    public override void Close()
    {
        // Set before closing so the Closing and Closed handlers can tell this close was requested
        // in code.
        IsClosing = true;

        // This line MUST trigger OnWindowClosing and OnWindowClosed.
        Window?.Close();

        // If the close already ran OnWindowClosed, Window is null here; this covers a window still
        // attached after Close returns.
        if (Window != null)
        {
            Window.DataContext = null;
            Window = null;
        }
    }

    public override Window GenerateWindow()
    {
        // Each call creates a new window and detaches any previous one; the old window itself is
        // left as it is.
        Window = new T();
        Window.DataContext = this;

        return Window;
    }

    public virtual void Hide()
    {
        Window?.Hide();
    }

    /// <summary>
    /// Attempts to show the window.
    /// <para />
    /// The window will only be opened if it is not currently open.
    /// </summary>
    /// <returns>
    /// Returns whether the window was opened or not.
    /// True if the window was opened. False if the ApplicationManager is disabled or the window was already open.
    /// </returns>
    public virtual bool Show()
    {
        // An open but hidden window is shown again, yet the result stays false because nothing new
        // was opened.
        if (IsOpen)
        {
            if (!IsVisible)
            {
                Window.Show();
            }

            return false;
        }

        return ApplicationManager.DialogService?.Show(this) ?? false;
    }
}
