using System.Collections.Generic;
using System.Threading.Tasks;
using Scribe.Common.Models.ExternalCommands;

namespace Scribe.Common.Services;

/// <summary>
/// Runs external commands registered under one name.
/// </summary>
public interface IExternalCommandHandler
{
    /// <summary>
    /// Runs the command and returns its result, which is the request's result unless a
    /// deferral names work the request must also wait for.
    /// </summary>
    Task<ExternalCommandResult> ExecuteAsync(ExternalCommand command);

    /// <summary>
    /// Decides whether the command may run now. Every request is accepted by default.
    /// </summary>
    /// <param name="command">The request being considered.</param>
    /// <param name="pendingCommands">
    /// The commands already accepted under the same name that have not finished, in the order
    /// they were accepted.
    /// </param>
    public bool ShouldAcceptRequest(ExternalCommand command, IReadOnlyList<ExternalCommand> pendingCommands) => true;
}
