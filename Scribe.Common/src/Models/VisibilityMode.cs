/*
 * How visible the application's interface is: normal, minimal or headless.
 */
namespace Scribe.Common.Models;

public enum VisibilityMode
{
    Normal,
    Minimal,
    Headless,
}
