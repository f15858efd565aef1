using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Scribe.Common.Models;

/// <summary>
/// Raises PropertyChanged for properties set through RaiseAndSetIfChanged.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected T RaiseAndSetIfChanged<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return value;
        }

        field = value;
        RaisePropertyChanged(propertyName);

        return value;
    }
}
