/*
 * Pairs a profile name with ReactiveUI commands that pass that name to load and delete callbacks
 * supplied by the creator.
 */
using ReactiveUI;
using System.Reactive;

namespace Scribe.Avalonia.Desktop.DevTools;

public class ProfileItem
{
    public string Name { get; }
    public ReactiveCommand<Unit, Unit> LoadCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteCommand { get; }
    
    public ProfileItem(string name, Action<string> load, Action<string> delete)
    {
        Name = name;
        // Each lambda captures this item's name, so the command always acts on this profile.
        LoadCommand = ReactiveCommand.Create(() => load(name));
        DeleteCommand = ReactiveCommand.Create(() => delete(name));
    }
}
