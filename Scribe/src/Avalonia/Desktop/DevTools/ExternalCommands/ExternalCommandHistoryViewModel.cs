/*
 * Keeps a capped, newest-first list of external command history items for the dev tools view.
 * Events from the shared event aggregator are posted to the UI thread. Each one is then matched to
 * an existing item by name and command and either updated in place or inserted at the top. Dispose
 * unsubscribes the handler from the singleton aggregator.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Scribe.Common.Events;
using Scribe.Common.Services;
using ReactiveUI;
using Avalonia.Threading;

namespace Scribe.Avalonia.Desktop.DevTools.ExternalCommands;

/// <summary>
/// View model for viewing external command history.
/// </summary>
public class ExternalCommandHistoryViewModel : ReactiveObject, IDisposable
{
    private const int MaxCommands = 200;
    
    public ObservableCollection<ExternalCommandHistoryItem> Commands { get; } = new();
    public ReactiveCommand<Unit, Unit> ClearCommandsCommand { get; }

    public ExternalCommandHistoryViewModel()
    {
        ClearCommandsCommand = ReactiveCommand.Create(Commands.Clear);
        
        // Subscribe to external command events.
        EventAggregator.Instance.Subscribe<ExternalCommandEvent>(OnExternalCommandEvent);
    }

    /// <summary>
    /// Cleans up resources when the view model is disposed.
    /// </summary>
    public void Dispose()
    {
        EventAggregator.Instance.Unsubscribe<ExternalCommandEvent>(OnExternalCommandEvent);
    }

    internal void AddOrUpdateCommand(ExternalCommandEvent e)
    {
        // An item matches only when both name and command match, with the command compared by ==,
        // so a later event for the same command updates its row instead of adding a new one.
        var existing = Commands.FirstOrDefault(i => i.Name == e.Name && i.Command == e.Command);

        if (existing == null)
        {
            existing = new ExternalCommandHistoryItem(e.Name, e.Command);
            Commands.Insert(0, existing);
            // Drops the oldest entries from the end after each insert so the list never exceeds
            // 200; inserting a 201st item removes the last one.
            while (Commands.Count > MaxCommands)
                Commands.RemoveAt(Commands.Count - 1);
        }
        
        // New items are updated as well, so they get their first Status from this same event.
        existing.Update(e.Result);
    }

    private void OnExternalCommandEvent(ExternalCommandEvent e)
    {
        // The handler can run on whichever thread publishes the event, so the change to the bound
        // collection is posted to the UI thread.
        Dispatcher.UIThread.Post(() => AddOrUpdateCommand(e));
    }
}
