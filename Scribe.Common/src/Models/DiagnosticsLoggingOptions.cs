/*
 * Bit flags that select diagnostics logging categories; combine them with |, and All sets all five
 * bits, value 31.
 */
using System;

namespace Scribe.Common.Models;

[Flags]
public enum DiagnosticsLoggingOptions
{
    None = 0,
    Resources = 1 << 0,
    StateTransitions = 1 << 1,
    ApiStats = 1 << 2,
    Capture = 1 << 3,
    System = 1 << 4,

    All = Resources | StateTransitions | ApiStats | Capture | System,
}
