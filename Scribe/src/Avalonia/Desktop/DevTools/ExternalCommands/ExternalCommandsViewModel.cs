/*
 * Keeps the Dev Tools list of pending and past external commands. The constructor subscribes to
 * both command events and loads from ExternalCommandService. Each event posts a full reload to the
 * UI thread. Update places pending items before history, newest first, and Filter narrows that
 * list into Commands according to ShowPending and ShowHistory. Dispose removes both subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Models.ExternalCommands;
using Scribe.Common.Services;
using ReactiveUI;

namespace Scribe.Avalonia.Desktop.DevTools.ExternalCommands;

public class ExternalCommandsViewModel : ReactiveObject, IDisposable
{
  /// <summary>
  /// Holds the unfiltered merge, so toggling a filter re-runs Filter without reloading from the
  /// service.
  /// </summary>
  private IReadOnlyList<ExternalCommandItem> allCommands = [];
  private IReadOnlyList<ExternalCommandItem> commands = [];
  private bool showHistory = true;
  private bool showPending = true;

  public IReadOnlyList<ExternalCommandItem> Commands
  {
    get => commands;
    private set => this.RaiseAndSetIfChanged(ref commands, value);
  }

  public bool ShowHistory
  {
    get => showHistory;
    set
    {
      this.RaiseAndSetIfChanged(ref showHistory, value);
      Filter();
    }
  }

  public bool ShowPending
  {
    get => showPending;
    set
    {
      this.RaiseAndSetIfChanged(ref showPending, value);
      Filter();
    }
  }

  public ExternalCommandsViewModel()
  {
    EventAggregator.Instance.Subscribe<ExternalCommandEvent>(OnExternalCommandEvent);
    EventAggregator.Instance.Subscribe<ExternalCommandReceivedEvent>(OnExternalCommandReceivedEvent);
    Refresh();
  }

  public void Dispose()
  {
    EventAggregator.Instance.Unsubscribe<ExternalCommandEvent>(OnExternalCommandEvent);
    EventAggregator.Instance.Unsubscribe<ExternalCommandReceivedEvent>(OnExternalCommandReceivedEvent);
  }

  internal void Update(
    IEnumerable<ExternalCommandHistoryEntry> history,
    IReadOnlyList<ExternalCommandPendingEntry> pending
  )
  {
    // A history entry whose id is also pending is dropped, so each command shows once, as pending.
    HashSet<string> pendingIds = pending.Select(i => i.Command.Id).ToHashSet();

    IEnumerable<ExternalCommandItem> pendingItems = pending
      .OrderByDescending(i => i.Command.RequestedAt)
      .Select(ExternalCommandItem.FromPending);

    IEnumerable<ExternalCommandItem> historyItems = history
      .Where(i => !pendingIds.Contains(i.Command.Id))
      .OrderByDescending(i => i.StartedAt)
      .Select(ExternalCommandItem.FromHistory);

    allCommands = [.. pendingItems.Concat(historyItems)];
    Filter();
  }

  /// <summary>
  /// Each item follows exactly one toggle, chosen by IsPending.
  /// </summary>
  private void Filter() => Commands = [.. allCommands.Where(i => i.IsPending ? ShowPending : ShowHistory)];

  private void Refresh()
  {
    IExternalCommandService service = ApplicationManager.ExternalCommandService;
    // With no service, both lists are empty and the view shows nothing.
    Update(service?.GetHistory() ?? [], service?.GetPendingCommands() ?? []);
  }

  /// <summary>
  /// Post queues Refresh on the UI thread, because Commands is bound to the view and the event may
  /// be raised elsewhere.
  /// </summary>
  private void OnExternalCommandEvent(ExternalCommandEvent e) => Dispatcher.UIThread.Post(Refresh);
  private void OnExternalCommandReceivedEvent(ExternalCommandReceivedEvent e) => Dispatcher.UIThread.Post(Refresh);
}
