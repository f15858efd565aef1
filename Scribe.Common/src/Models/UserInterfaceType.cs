/*
 * Visual style of a user interface message; Default is the zero value.
 */
namespace Scribe.Common.Models;

public enum UserInterfaceType
{
    Default,
    Info,
    Warning,
    Error,
    Success,
}
