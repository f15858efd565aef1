using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Media;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Extensions;

namespace Scribe.Avalonia.Desktop.ViewModels;

/// <summary>
/// Base of the view models: change notification, one validation error per property for the views,
/// and the toasts shown by the window whose view model this is.
/// </summary>
public class ViewModelBase : ReactiveObject, INotifyDataErrorInfo
{
    private readonly Dictionary<string, string> errors = [];

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public bool HasErrors => errors.Count > 0;

    /// <summary>
    /// True when the window of this view model shows its toasts.
    /// </summary>
    public virtual bool IsToastable => false;

    public ObservableCollection<ToastViewModel> Toasts { get; } = [];

    public IEnumerable GetErrors(string? propertyName) =>
        propertyName != null && errors.TryGetValue(propertyName, out var error) ? new[] { error } : Array.Empty<string>();

    /// <summary>
    /// Shows the toast here; its dismiss command removes it again. Brushes and icon the toast
    /// leaves unset follow its user interface type.
    /// </summary>
    public void AddToast(ToastViewModel toast)
    {
        if (Toasts.Contains(toast))
        {
            return;
        }

        var keys = toast.UserInterfaceType.GetNoticeResourceKeys();

        toast.Container = this;
        toast.BackgroundBrush ??= FindBrush(keys.Background);
        toast.BorderBrush ??= FindBrush(keys.Border);
        toast.TitleBrush ??= FindBrush(keys.Title);
        toast.ForegroundBrush ??= FindBrush("TextDefaultBrush");
        toast.IconBrush ??= toast.TitleBrush;
        toast.IconData ??= StreamGeometryExtensions.GetIcon(keys.Icon);
        Toasts.Add(toast);
    }

    public void RemoveToast(ToastViewModel toast) => Toasts.Remove(toast);

    /// <summary>
    /// Replaces the property's error.
    /// </summary>
    protected void AddError(string propertyName, string error)
    {
        errors[propertyName] = error;
        OnErrorsChanged(propertyName);
    }

    protected void RemoveError(string propertyName)
    {
        if (errors.Remove(propertyName))
        {
            OnErrorsChanged(propertyName);
        }
    }

    private static IBrush? FindBrush(string key) =>
        global::Avalonia.Application.Current == null ? null : ResourceExtensions.FindResource<IBrush>(key);

    private void OnErrorsChanged(string propertyName)
    {
        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        this.RaisePropertyChanged(nameof(HasErrors));
    }
}
