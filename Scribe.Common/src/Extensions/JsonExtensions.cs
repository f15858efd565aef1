using System.Text.Json;
using Scribe.Common.Services;

namespace Scribe.Common.Extensions;

/// <summary>
/// System.Text.Json with the app's options: enums as their names (or JsonStringEnumMemberName),
/// property names matched without regard to case.
/// </summary>
public static class JsonExtensions
{
    internal static readonly JsonSerializerOptions Options = Create(false);
    internal static readonly JsonSerializerOptions IndentedOptions = Create(true);

    /// <summary>
    /// Reads JSON as T. When tolerant, text that does not parse as T gives default and a debug
    /// log; otherwise it throws.
    /// </summary>
    public static T Deserialize<T>(this string json, bool isTolerant = true)
    {
        if (!isTolerant)
        {
            return JsonSerializer.Deserialize<T>(json, Options)!;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json, Options)!;
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or ArgumentException)
        {
            LoggingService.Instance.Debug($"Could not read JSON as {typeof(T).Name}.", exception);

            return default!;
        }
    }

    /// <summary>
    /// Writes the value as JSON of its runtime type, indented unless told otherwise.
    /// </summary>
    public static string Serialize(this object value, bool isIndented = true) =>
        JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), isIndented ? IndentedOptions : Options);

    private static JsonSerializerOptions Create(bool isIndented)
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = isIndented,
        };
        options.Converters.Add(new JsonStringEnumConverter());

        return options;
    }
}
