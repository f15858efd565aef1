using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Scribe.Common.Models.ExternalCommands;
using Scribe.Common.Services;

namespace Scribe.Common.Utilities;

/// <summary>
/// This class contains utility methods for external commands.
/// </summary>
public static class ExternalCommandUtilities
{
    /// <summary>
    /// These URL hosts are used to start the recording via a web browser.
    /// </summary>
    private static readonly Dictionary<string, string> DeepLinkCommands = new()
    {
        { "continue-recording", "continue-recording" },
        { "refresh-entitlements", "refresh-entitlements" },
        { "start", "start" },
        { "update-application", "update-application" }
    };
    
    /// <summary>
    /// These are the parameters that can be provided in the URL to change the application's settings.
    /// </summary>
    private static readonly string[] SettingParameters =
    [
        "agenticcaptureurl",
        "authurl",
        "backendurl",
        "frontendurl",
        "t",
        "taskId"
    ];
    
    /// <summary>
    /// This method returns every valid command in a remote command flag's value, skipping (and logging) the rest.
    /// An unreadable flag value or entry logs a warning instead of causing an error.
    /// </summary>
    public static List<ExternalCommand> GetFlagCommands(string flagValue, DateTime? now = null)
    {
        // Passing now lets callers fix the clock for the expiry checks; otherwise the current UTC
        // time is used.
        var currentTime = now ?? DateTime.UtcNow;
        var commands = new List<ExternalCommand>();

        // A null or empty flag returns an empty list without logging anything.
        if (string.IsNullOrEmpty(flagValue))
        {
            return commands;
        }

        try
        {
            // Malformed text makes Parse throw a JsonException, which the catch below handles. The
            // using statement disposes the document's pooled memory.
            using var document = JsonDocument.Parse(flagValue);
            var root = document.RootElement;

            // A non-object root or a missing "requests" key counts as no commands and is not
            // logged, unlike the non-array case below.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("requests", out var requests))
            {
                return commands;
            }

            if (requests.ValueKind != JsonValueKind.Array)
            {
                // Throwing sends this case to the catch, so it is logged as a warning rather than
                // silently ignored.
                throw new JsonException("requests is not a list");
            }

            foreach (var entry in requests.EnumerateArray())
            {
                // Each entry is judged on its own, so one bad entry is logged at debug level and
                // the rest still load.
                if (TryGetFlagCommand(entry, currentTime, out var command, out var skipReason))
                {
                    commands.Add(command);
                }
                else
                {
                    LoggingService.Instance.Debug($"Skipped an external command from the flag: {skipReason}.");
                }
            }
        }
        catch (JsonException exception)
        {
            // Both parsing and the requests type check fail before any entry is added, so in those
            // cases the returned list is empty.
            LoggingService.Instance.Warning("Failed to read the external commands flag.", exception: exception);
        }

        return commands;
    }

    /// <summary>
    /// The purpose of this method is to create a command based on the command line arguments provided to the
    /// application. In the case of an invalid argument, the `out` parameter named `command` is not changed.
    /// </summary>
    /// <param name="arguments">The arguments to the application.</param>
    /// <param name="command">The result command, if none exists, is `command` is null.</param>
    /// <returns>True if an command was found to create given the command line arguments, otherwise false.</returns>
    public static bool TryGetCommand(string[] arguments, out ExternalCommand command)
    {
        // Setting this first means every false return leaves command null.
        command = null;

        if (arguments == null || arguments.Length == 0)
        {
            return false;
        }

        // handle the old scheme in {app name}://terminate and create a valid command
        if (arguments[0].ToLower() == "terminate")
        {
            command = new ExternalCommand("terminate", DateTime.UtcNow);
            return true;
        }

        // find the argument that starts with the scheme name; the first is the only one
        var scribeURL = arguments.FirstOrDefault(i => i.StartsWith("selvorio://"));

        // if a command was not found, return false
        if (string.IsNullOrEmpty(scribeURL))
        {
            // StartsWith is case-sensitive here, so only arguments with the exact lowercase prefix
            // are found, and any later matching arguments are ignored.
            return false;
        }

        // extract the command from the URL
        var commandHost = UrlUtilities.ExtractPath(scribeURL);

        // extract the query parameters
        var queryParameters = UrlUtilities.ExtractQueryParameters(scribeURL);

        // special handling for the update command's silent parameter
        if (commandHost == "update-application")
        {
            // Presence alone counts, so "?silent" and "?silent=false" both become "true".
            if (UrlUtilities.HasQueryParameter(scribeURL, "silent"))
            {
                queryParameters["silent"] = "true"; // always "true", even if "true" was not provided
            }
        }

        // define settings while removing them from the query parameters
        var settingParameters = new Dictionary<string, string>();

        // Matching keys are moved rather than copied. For example, "?backendurl=x&foo=1" gives the
        // settings {backendurl: x} and the parameters {foo: 1}.
        foreach (string parameter in SettingParameters.Where(queryParameters.ContainsKey))
        {
            settingParameters[parameter] = queryParameters[parameter];
            queryParameters.Remove(parameter);
        }

        // determine the name of the command
        string commandName = commandHost != null && DeepLinkCommands.TryGetValue(commandHost, out var name)
            ? name
            : "start";

        // create the command
        command = new ExternalCommand(commandName, DateTime.UtcNow, JsonSerializer.Serialize(queryParameters))
        {
            SettingParameters = settingParameters
        };

        return true;
    }

    /// <summary>
    /// Creates a command from a flag's command entry. A command with a problem that means it can't be run logs the reason in skipReason,
    /// so one bad command doesn't stop the rest.
    /// </summary>
    private static bool TryGetFlagCommand(JsonElement entry, DateTime now, out ExternalCommand command, out string skipReason)
    {
        // Both out values are reset, so a failure leaves command null and a success leaves
        // skipReason null.
        command = null;
        skipReason = null;

        if (entry.ValueKind != JsonValueKind.Object)
        {
            skipReason = "the entry is not an object";
            return false;
        }

        // The id is checked first so that every later skip reason can name the entry.
        var id = GetString(entry, "id");

        if (string.IsNullOrEmpty(id))
        {
            skipReason = "it has no id";
            return false;
        }

        var name = GetString(entry, "name");

        if (string.IsNullOrEmpty(name))
        {
            skipReason = $"{id} has no name";
            return false;
        }

        var expiresText = GetString(entry, "expires_at");

        // A missing value makes TryParse fail. A time with no offset is read as UTC, and one with
        // an offset is converted, so 10:00+02:00 becomes 08:00 UTC and compares correctly with
        // now.
        if (!DateTime.TryParse(expiresText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var expiresAt))
        {
            skipReason = $"{id} has no valid expires_at";
            return false;
        }
        
        // The expiry must be strictly after now; an entry expiring exactly now is skipped.
        if (expiresAt <= now)
        {
            skipReason = $"{id} expired at {expiresAt:O}";
            return false;
        }

        // Expiries later than now plus the retention period are also rejected.
        if (expiresAt > now + Configuration.ExternalCommandHistoryRetentionPeriod)
        {
            skipReason = $"{id} expires at {expiresAt:O}, more than {Configuration.ExternalCommandHistoryRetentionPeriod.TotalDays} days out";
            return false;
        }

        var parameters = new Dictionary<string, string>();

        // Missing or null parameters leave the dictionary empty, which serializes to "{}".
        if (entry.TryGetProperty("parameters", out var parametersElement) && parametersElement.ValueKind != JsonValueKind.Null)
        {
            if (parametersElement.ValueKind != JsonValueKind.Object)
            {
                skipReason = $"{id} has parameters that are not an object";
                return false;
            }

            foreach (var property in parametersElement.EnumerateObject())
            {
                // Non-string values keep their raw JSON text, so 5 becomes "5", true becomes
                // "true", and a nested object keeps its JSON.
                parameters[property.Name] = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()
                    : property.Value.GetRawText();
            }
        }

        // The command's time is the evaluation time now, while expiresAt is stored separately.
        command = new ExternalCommand(name, now, JsonSerializer.Serialize(parameters), id, expiresAt);
        return true;
    }

    private static string GetString(JsonElement element, string property)
    {
        // A missing or non-string property counts as absent, so a numeric id like 42 makes the
        // entry be skipped.
        if (!element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }
}
