using System.Diagnostics;
using Scribe.Common.Models.ExternalCommands;
using Scribe.Common.Models.WebAPI.Scribe.Actions;
using Scribe.Common.Services;

namespace Scribe.Common.Events;

// Payloads for the EventAggregator, which dispatches by exact type.

/// <summary>
/// Published after the first successful sign-in of a session and after every later token fetch.
/// </summary>
public class AuthenticatedEvent;

/// <summary>
/// Published when a change to the agentic-capture user settings is stored.
/// </summary>
public class AgenticCaptureSettingChangedEvent(string? property = null)
{
    public string? Property { get; } = property;
}

/// <summary>
/// Published by the background capture when it keeps a screenshot.
/// </summary>
public class AgenticScreenshotCapturedEvent(byte[] screenshot, ActionKind kind, string description, string applicationBundle)
{
    public string ApplicationBundle { get; } = applicationBundle;
    public string Description { get; } = description;
    public ActionKind Kind { get; } = kind;
    public byte[] Screenshot { get; } = screenshot;
}

/// <summary>
/// One buffer of 16 kHz mono PCM16 microphone audio for the recording session it belongs to.
/// </summary>
public class AudioCaptureEvent
{
    public byte[] Buffer { get; init; } = [];
    public Guid SessionID { get; init; }

    public AudioCaptureEvent() { }

    public AudioCaptureEvent(Guid sessionID, byte[] buffer)
    {
        SessionID = sessionID;
        Buffer = buffer;
    }
}

public class AudioMutedChangedEvent(bool isMuted)
{
    public bool IsMuted { get; } = isMuted;
}

/// <summary>
/// Published when a capture in progress can no longer go on, for example after a sign-out.
/// </summary>
public class CanNoLongerRecordEvent(string? reason = null)
{
    public string? Reason { get; } = reason;
}

/// <summary>
/// Property is the name of the resolved ApplicationState value that changed.
/// </summary>
public class ApplicationStateChangedEvent(string property)
{
    public string Property { get; } = property;
}

public class ClientControlResolverChangedEvent(string propertyName)
{
    public string PropertyName { get; } = propertyName;
}

public class DiagnosticsLoggingStateChangedEvent(bool isLogging)
{
    public bool IsLogging { get; } = isLogging;
}

public class EnterpriseSettingsChangedEvent;

/// <summary>
/// A run start carries no result; every later stage of the request carries its result.
/// </summary>
public class ExternalCommandEvent(ExternalCommand command, ExternalCommandResult? result)
{
    public ExternalCommand Command { get; } = command;
    public string Name => Command.Name;
    public ExternalCommandResult? Result { get; } = result;
}

public class ExternalCommandReceivedEvent(ExternalCommand command)
{
    public ExternalCommand Command { get; } = command;
}

/// <summary>
/// Property is the name of the flag property that changed on the flag manager.
/// </summary>
public class FlagChangedEvent(string property)
{
    public string Property { get; } = property;
}

public class ManualScribeCaptureStateChangedEvent(ScribeCaptureState old, ScribeCaptureState @new)
{
    public ScribeCaptureState New { get; } = @new;
    public ScribeCaptureState Old { get; } = old;
}

public class RecordingBoundaryWindowEvent(bool isVisible)
{
    public bool IsVisible { get; } = isVisible;
}

public class SessionLogStartedEvent;

/// <summary>
/// Name is the name of the Settings property that changed.
/// </summary>
public class SettingChangedEvent(string name)
{
    public string Name { get; } = name;
}

/// <summary>
/// A telemetry event; a stopwatch, when given, adds its elapsed time as duration_ms.
/// </summary>
public class TelemetryLogEvent(string eventName, Dictionary<string, object>? data = null, Stopwatch? stopwatch = null)
{
    public Dictionary<string, object>? Data { get; } = data;
    public string Message { get; } = eventName;
    public Stopwatch? Stopwatch { get; } = stopwatch;
}

/// <summary>
/// An analytics interaction, such as a click.
/// </summary>
public class TelemetryLogInteractionEvent(string interaction, Dictionary<string, string>? data = null)
{
    public Dictionary<string, string>? Data { get; } = data;
    public string Interaction { get; } = interaction;
}
