/*
 * Kinds of recorded actions: mouse click or move, keyboard, instruction and scroll.
 */
namespace Scribe.Common.Models.WebAPI.Scribe.Actions;

public enum ActionKind
{
    MouseClickAction,
    KeyboardCombinationAction,
    KeyboardSequenceAction,
    InstructionAction,
    ScrollAction,
    MouseMoveAction,
}
