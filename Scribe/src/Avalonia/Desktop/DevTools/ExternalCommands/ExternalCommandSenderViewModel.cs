/*
 * Builds test external commands in Dev Tools and sends them in one of two shapes. With
 * IsFlagCommand off, Message is a deep link made from the selected command, the continue-recording
 * ids and the single-tenant URLs, and Send passes it to the process communication service. With it
 * on, Message is a JSON "requests" list made from the command id, an expiry taken from
 * ExpiresInMinutes and the merged parameters. Send runs that JSON through
 * ExternalCommandUtilities.GetFlagCommands and publishes each command it returns. Each editable
 * property also raises a change for Message, so the preview follows every edit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Text.Json;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Models.ExternalCommands;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Services;
using Scribe.Common.Utilities;
using ReactiveUI;

namespace Scribe.Avalonia.Desktop.DevTools.ExternalCommands;

public class ExternalCommandSenderViewModel : ReactiveObject
{
  /// <summary>
  /// Keyed by the same strings as Commands; SelectedCommandDescription gets null for any command
  /// missing here.
  /// </summary>
  private static readonly Dictionary<string, string> Descriptions = new()
  {
    ["continue-recording"] = "Sent by the web app to continue recording a Scribe. Brings the app forward and offers to continue it, recording new steps before the step recordBeforeActionId names, when given. Both are GUIDs. Shows nothing without a valid scribeId, while recording, or when the visibility mode hides launch UI.",
    ["refresh-entitlements"] = "Sent by the web app after onboarding or a plan change. Refreshes the token and account data, then sends the heartbeat so the backend sees the new plan. Signed out, it waits and runs once someone signs in.",
    ["start"] = "Sent by the browser after sign-in, and run for any link path the app does not recognise. Refreshes the token and account data. A real link carries the refresh token (t) that signs the app in; this one does not, so it only refreshes an existing session.",
    ["terminate"] = "Sent as a bare launch argument rather than a link, by another process that needs the app closed. Shuts the app down, Dev Tools included."
  };
  /// <summary>
  /// These literal strings are compared directly in IsContinueRecording, BuildMessage and the
  /// setters below, so a renamed entry would stop matching them.
  /// </summary>
  public IReadOnlyList<string> Commands { get; } = ["continue-recording", "refresh-entitlements", "start", "terminate"];
  /// <summary>
  /// Starts with a fresh id, so a flag command can be sent without first pressing the new-id
  /// button.
  /// </summary>
  private string commandId = CreateCommandId();
  /// <summary>
  /// Kept as text so the box can hold anything; GetExpiresAt turns non-integer text into a null
  /// expiry.
  /// </summary>
  private string expiresInMinutes = "60";
  private bool isFlagCommand;
  private string parameters;
  private string recordBeforeActionId;
  private string scribeId;
  private string selectedCommand = "start";
  private string sendResult;
  /// <summary>
  /// Indented so the previewed flag value is readable.
  /// </summary>
  private static readonly JsonSerializerOptions FlagValueOptions = new() { WriteIndented = true };
  public string CommandId
  {
    get => commandId;
    set
    {
      this.RaiseAndSetIfChanged(ref commandId, value);
      this.RaisePropertyChanged(nameof(Message));
    }
  }

  public string ExpiresInMinutes
  {
    get => expiresInMinutes;
    set
    {
      this.RaiseAndSetIfChanged(ref expiresInMinutes, value);
      this.RaisePropertyChanged(nameof(Message));
    }
  }
  public bool IsContinueRecording => SelectedCommand == "continue-recording";

  public bool IsFlagCommand
  {
    get => isFlagCommand;
    set
    {
      this.RaiseAndSetIfChanged(ref isFlagCommand, value);
      this.RaisePropertyChanged(nameof(Message));
      // Clears the outcome of the last flag send, since it no longer matches the message being
      // shown.
      SendResult = null;
    }
  }
  /// <summary>
  /// Recomputed on every read; in flag mode the expiry uses the current time, so Send computes its
  /// own value rather than reusing this preview.
  /// </summary>
  public string Message => !IsFlagCommand
          ? BuildMessage(SelectedCommand, ScribeId, RecordBeforeActionId, Settings.Instance.SingleTenantUrls)
          : BuildFlagValue(SelectedCommand, CommandId, GetExpiresAt(DateTime.UtcNow), GetParameters());
  public string Parameters
  {
    get => parameters;
    set
    {
      this.RaiseAndSetIfChanged(ref parameters, value);
      this.RaisePropertyChanged(nameof(Message));
    }
  }
  public string RecordBeforeActionId
  {
    get => recordBeforeActionId;
    set
    {
      this.RaiseAndSetIfChanged(ref recordBeforeActionId, value);
      this.RaisePropertyChanged(nameof(Message));
    }
  }
  public string ScribeId
  {
    get => scribeId;
    set
    {
      this.RaiseAndSetIfChanged(ref scribeId, value);
      this.RaisePropertyChanged(nameof(Message));
    }
  }
  public string SelectedCommand
  {
    get => selectedCommand;
    set
    {
      // IsContinueRecording and SelectedCommandDescription derive from this value, so both are
      // raised as well.
      this.RaiseAndSetIfChanged(ref selectedCommand, value);
      this.RaisePropertyChanged(nameof(IsContinueRecording));
      this.RaisePropertyChanged(nameof(Message));
      this.RaisePropertyChanged(nameof(SelectedCommandDescription));
    }
  }
  public string SelectedCommandDescription => Descriptions.GetValueOrDefault(SelectedCommand);
  public string SendResult
  {
    get => sendResult;
    private set => this.RaiseAndSetIfChanged(ref sendResult, value);
  }
  public ReactiveCommand<Unit, Unit> NewCommandIdCommand { get; }
  public ReactiveCommand<Unit, Unit> SendCommand { get; }

  public ExternalCommandSenderViewModel()
  {
    NewCommandIdCommand = ReactiveCommand.Create(() => { CommandId = CreateCommandId(); });
    SendCommand = ReactiveCommand.Create(Send);
  }

  /// <summary>
  /// Blank parameter values are dropped and later duplicates overwrite earlier ones, so a
  /// Parameters line "scribeId=x" replaces the field value. A blank id becomes JSON null, and a
  /// null expiry is written as null rather than left out.
  /// </summary>
  internal static string BuildFlagValue(
          string command,
          string id,
          DateTime? expiresAt,
          IEnumerable<(string param, string value)> parameters
  )
  {
    Dictionary<string, string> renderedParameters = [];
    foreach ((string param, string value) in parameters.Where(i => !string.IsNullOrWhiteSpace(i.value)))
      renderedParameters[param] = value.Trim();

    // expires_at uses the round-trip "O" format; because the time comes from UtcNow, the string
    // ends in "Z".
    Dictionary<string, object> line = new()
    {
      ["id"] = string.IsNullOrWhiteSpace(id) ? null : id.Trim(),
      ["name"] = command,
      ["expires_at"] = expiresAt?.ToString("O", CultureInfo.InvariantCulture),
      ["parameters"] = renderedParameters
    };

    // Wrapped as the flag's "requests" list, which the flag parser reads, even for a single one.
    return JsonSerializer.Serialize(new { requests = new[] { line } }, FlagValueOptions);
  }

  internal static string BuildMessage(
    string command,
    string scribeId,
    string recordBeforeActionId,
    SingleTenantUrls singleTenantUrls
  )
  {
    // terminate is sent as the bare word, with no scheme and no parameters.
    if (command == "terminate") return command;

    List<(string param, string value)> parameters = [];
    if (command == "continue-recording")
    {
      parameters.Add(("scribeId", scribeId));
      parameters.Add(("recordBeforeActionId", recordBeforeActionId));
    }

    // The URL parameters go on every other command; a null singleTenantUrls or a blank URL yields
    // null or blank values, and the filter below drops those.
    parameters.Add(("backendurl", singleTenantUrls?.BackendUrl));
    parameters.Add(("frontendurl", singleTenantUrls?.FrontendUrl));
    parameters.Add(("agenticcaptureurl", singleTenantUrls?.AgenticCaptureUrl));
    parameters.Add(("authurl", singleTenantUrls?.AuthUrl));

    // Values are trimmed and then escaped, so a scribeId of " a b " becomes "scribeId=a%20b".
    string query = string.Join("&",
      parameters.Where(i => !string.IsNullOrWhiteSpace(i.value))
        .Select(i => $"{i.param}={Uri.EscapeDataString(i.value.Trim())}")
    );

    // The receiver reads the command from the link's host: selvorio://start?….
    return $"{DeepLinks.Scheme}{command}{(query.Length == 0 ? string.Empty : "?" + query)}";
  }

  /// <summary>
  /// Each line is split at its first '=' only, so "a=b=c" gives ("a", "b=c"). Lines with no '=' or
  /// a blank key are skipped, and Trim removes the '\r' left by CRLF text.
  /// </summary>
  internal static IEnumerable<(string param, string value)> ParseParameters(string text) =>
    (text ?? string.Empty)
    .Split('\n')
    .Select(i => i.Split('=', 2))
    .Where(i => i.Length == 2 && !string.IsNullOrWhiteSpace(i[0]))
    .Select(i => (i[0].Trim(), i[1].Trim()));

  /// <summary>
  /// The "N" format is 32 hex digits with no hyphens; the first 8 are kept, giving an id such as
  /// "devtools-1a2b3c4d".
  /// </summary>
  private static string CreateCommandId() => $"devtools-{Guid.NewGuid().ToString("N")[..8]}";

  /// <summary>
  /// The default for DateTime? is null, so the expiry is written as null; a negative number gives a
  /// time in the past.
  /// </summary>
  private DateTime? GetExpiresAt(DateTime now) => int.TryParse(ExpiresInMinutes, NumberStyles.Integer, CultureInfo.InvariantCulture, out int minutes)
    ? now.AddMinutes(minutes)
    : default;

  private IEnumerable<(string param, string value)> GetParameters()
  {
    // The field ids come first so that matching lines in Parameters, which come later, overwrite
    // them in BuildFlagValue.
    IEnumerable<(string param, string value)> commandParameters = !IsContinueRecording
      ? []
      : [
        ("scribeId", ScribeId),
        ("recordBeforeActionId", RecordBeforeActionId)
      ];

    return commandParameters.Concat(ParseParameters(Parameters));
  }

  private void Send()
  {
    if (!IsFlagCommand)
    {
      // Link mode sets no SendResult; when the service is null, nothing is sent.
      ApplicationManager.ProcessCommunicationService?.Send(Message);
      return;
    }

    // One timestamp serves both the expiry and the parser's check, so the two agree.
    DateTime now = DateTime.UtcNow;
    List<ExternalCommand> commands = ExternalCommandUtilities.GetFlagCommands(
      BuildFlagValue(SelectedCommand, CommandId, GetExpiresAt(now), GetParameters()),
      now
    );

    foreach (ExternalCommand command in commands)
      EventAggregator.Instance.Publish(new ExternalCommandReceivedEvent(command));

    // An empty list means the parser rejected the request, so nothing was published.
    SendResult = commands.Count > 0
      ? $"Raised at {now.ToLocalTime():T}."
      : "Skipped by the flag parser; the session log says why.";
  }
}
