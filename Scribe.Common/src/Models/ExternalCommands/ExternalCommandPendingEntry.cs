/*
 * Pairs an external command with its pending state; both are set once in the constructor and have
 * no setters.
 */
namespace Scribe.Common.Models.ExternalCommands;

public class ExternalCommandPendingEntry
{
    public ExternalCommand Command { get; }
    public ExternalCommandPendingState State { get; }

    public ExternalCommandPendingEntry(ExternalCommand command, ExternalCommandPendingState state)
    {
        Command = command;
        State = state;
    }
}
