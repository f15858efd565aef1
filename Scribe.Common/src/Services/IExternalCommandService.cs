using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Scribe.Common.Models.ExternalCommands;

namespace Scribe.Common.Services;

/// <summary>
/// Queues commands from outside the app and runs them through handlers registered by name.
/// </summary>
public interface IExternalCommandService : IDisposable
{
  Task<ExternalCommandResult> Enqueue(ExternalCommand command);
  
  IReadOnlyList<ExternalCommandHistoryEntry> GetHistory();

  IReadOnlyList<ExternalCommandPendingEntry> GetPendingCommands();
  
  /// <summary>
  /// Registers a command by name and a lambda to use to create an instance of the handler.
  /// </summary>
  void Register(string name, Func<IExternalCommandHandler> createHandler);
  
  /// <summary>
  /// Registers a command by name with a direct execute delegate; the optional predicate sees the
  /// incoming command and the pending commands and decides whether to accept it.
  /// </summary>
  void Register(string name, Func<ExternalCommand, Task<ExternalCommandResult>> execute, Func<ExternalCommand, IReadOnlyList<ExternalCommand>, bool> shouldAcceptRequest = null);
  
  /// <summary>
  /// The given action is called with each command before it runs.
  /// </summary>
  void SetBeforeRun(Action<ExternalCommand> beforeRun);
}
