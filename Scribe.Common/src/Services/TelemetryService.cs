using System.Collections.Concurrent;
using System.Reflection;
using Scribe.Common.Events;

namespace Scribe.Common.Services;

/// <summary>
/// Turns the telemetry events on the bus into log lines, with the global variables added to each.
/// </summary>
public class TelemetryService : ITelemetryService, IDisposable
{
    private static readonly ConcurrentDictionary<string, byte> PublishedSamples = new();

    private readonly ConcurrentDictionary<string, object> globalVariables = new();

    public TelemetryService()
    {
        EventAggregator.Instance.Subscribe<TelemetryLogEvent>(OnTelemetryLogEvent);
        EventAggregator.Instance.Subscribe<TelemetryLogInteractionEvent>(OnTelemetryLogInteractionEvent);
    }

    /// <summary>
    /// Publishes the event once per sample key in this process, building its data only then, so a
    /// condition that repeats on every screenshot is reported once.
    /// </summary>
    public static void PublishSampled(string name, string sampleKey, Func<Dictionary<string, object>> data)
    {
        if (PublishedSamples.TryAdd($"{name}|{sampleKey}", 0))
        {
            EventAggregator.Instance.Publish(new TelemetryLogEvent(name, data()));
        }
    }

    public void Dispose()
    {
        EventAggregator.Instance.Unsubscribe<TelemetryLogEvent>(OnTelemetryLogEvent);
        EventAggregator.Instance.Unsubscribe<TelemetryLogInteractionEvent>(OnTelemetryLogInteractionEvent);
    }

    /// <summary>
    /// The arguments joined by spaces, with the values of the token parameter (t) hidden.
    /// </summary>
    public string FormatCommandLineArguments(string[] args) =>
        string.Join(" ", (args ?? []).Select(argument => System.Text.RegularExpressions.Regex.Replace(argument, @"([?&]t=)[^&]*", "$1***")));

    public void Log(string message, Dictionary<string, object> data = null, object dataContract = null)
    {
        var properties = new Dictionary<string, object>(globalVariables);

        foreach (var item in data ?? [])
        {
            properties[item.Key] = item.Value;
        }

        foreach (var property in dataContract?.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance) ?? [])
        {
            properties[property.Name] = property.GetValue(dataContract);
        }

        LoggingService.Instance.Information($"Telemetry {message} {string.Join(", ", properties.Select(item => $"{item.Key}={item.Value}"))}");
    }

    public void LogInteraction(string interaction, Dictionary<string, string> data = null) =>
        Log(interaction, data?.ToDictionary(item => item.Key, item => (object)item.Value) ?? [], new { interaction = true });

    public void SetGlobalVariable(string key, object value) => globalVariables[key] = value;

    private void OnTelemetryLogEvent(TelemetryLogEvent e)
    {
        var data = e.Data == null ? new Dictionary<string, object>() : new Dictionary<string, object>(e.Data);

        if (e.Stopwatch != null)
        {
            data["duration_ms"] = e.Stopwatch.Elapsed.TotalMilliseconds;
        }

        Log(e.Message, data);
    }

    private void OnTelemetryLogInteractionEvent(TelemetryLogInteractionEvent e) => LogInteraction(e.Interaction, e.Data);
}
