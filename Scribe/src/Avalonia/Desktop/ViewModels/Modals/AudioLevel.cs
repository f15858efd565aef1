/*
 * Holds one observable flag for whether audio is present, notifying ReactiveUI bindings when it
 * changes.
 */
using ReactiveUI;

namespace Scribe.Avalonia.Desktop.ViewModels.Modals;

public class AudioLevel : ViewModelBase
{
    private bool hasAudio;
    public bool HasAudio
    {
        get => hasAudio;
        set
        {
            // Setting the same value returns early, so no change notification is raised.
            if (hasAudio == value) return;
            hasAudio = value;
            this.RaisePropertyChanged(nameof(HasAudio));
        }
    }
}
