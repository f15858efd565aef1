/*
 * States a pending external command can be in, from deferred to running.
 */
namespace Scribe.Common.Models.ExternalCommands;

public enum ExternalCommandPendingState
{
    Deferred,
    Held,
    Queued,
    Running
}
