/*
 * Request to show a yes/no/cancel modal with a required header and message, plus optional help
 * text and help action that may be null.
 */
using System;

namespace Scribe.Common.Events;

public class YesNoCancelModalRequestEvent
{
    public string Header { get; }
    public string Message { get; }

    public string? Help { get; }
    public Action? HelpAction { get; }

    public YesNoCancelModalRequestEvent(string header, string message, string? help, Action? helpAction)
    {
        Header = header;
        Message = message;
        Help = help;
        HelpAction = helpAction;
    }
}
