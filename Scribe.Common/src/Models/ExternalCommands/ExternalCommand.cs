using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Scribe.Common.Models.ExternalCommands;

/// <summary>
/// A request from outside the app for the desktop app to perform work.
/// The payload is opaque here; handlers are responsible for validating and using it.
/// </summary>
public class ExternalCommand
{
    /// <summary>
    /// When the command stops being worth doing, if it has such a limit.
    /// </summary>
    public DateTime? ExpiresAt { get; }

    public string Id { get; }
    public string Name { get; }
    public string? Payload { get; }
    public DateTime RequestedAt { get; }

    /// <summary>
    /// Setting values that accompany this command. Not serialized.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, string> SettingParameters { get; init; }

    /// <summary>
    /// Only name and requestedAt are required; everything else may be left out.
    /// </summary>
    public ExternalCommand(
        string name,
        DateTime requestedAt,
        string? payload = null,
        string? id = null,
        DateTime? expiresAt = null)
    {
        // Null means the command never expires.
        ExpiresAt = expiresAt;
        // Without an id, a new 32-character hex Guid without dashes is generated, such as
        // "3f2b...", so each such call gives a distinct id.
        Id = id ?? Guid.NewGuid().ToString("N");
        Name = name;
        RequestedAt = requestedAt;
        Payload = payload;
    }
}
