using System.Text.Json.Nodes;
using Scribe.Common.Events;
using Scribe.Common.Models.AssemblyAi.Responses;
using Scribe.Common.Models.Capture;
using Scribe.Common.Models.WebAPI.Scribe.Actions;
using Scribe.Common.Services;
using ScribeModel = Scribe.Common.Models.WebAPI.Scribe.Scribe;

namespace Scribe.Common.Tests;

public class ScribeModelTests : TestBase
{
    [Fact]
    public async Task GuideMergesTypingSkipsOwnStepsAndIsNamedAfterTheMostUsedApp()
    {
        await SignInAsync();
        var microphone = new Microphone();
        ApplicationManager.AudioCaptureService = microphone;
        // Posted as task_id.
        Models.Settings.Instance.TaskID = "task-1";
        var scribe = new ScribeModel(null);

        // Words added before any step attach to the first step.
        scribe.TemporaryAction.AddWords([new TranscriptionWord { Text = "first", Start = 0, End = 100 }]);
        scribe.AddAction(Click("chrome", 1));
        scribe.AddAction(Typing("ab", 2, "Search"));
        scribe.AddAction(Typing("cd", 3, "Search"));
        // A step with the Scribe label is removed by PrepareForPosting.
        scribe.AddAction(new MouseAction { ApplicationName = "Scribe", ContainsScribeLabel = true, StartTimestamp = 4, EndTimestamp = 4 });
        microphone.IsMuted = true;
        // Words that arrive while muted are not attached to the next step.
        scribe.TemporaryAction.AddWords([new TranscriptionWord { Text = "muted" }]);
        scribe.AddAction(Click("Chrome", 5));
        scribe.AddAction(Click("notepad", 6));
        scribe.AddAction(Typing("x", 7, "Notes"));

        Assert.Equal("first", Assert.Single(scribe.Actions[0].Words).Text);
        Assert.Empty(scribe.Actions[4].Words);
        // The two typing steps in the same window form one sequence, "abcd", before posting.
        Assert.Equal("abcd", string.Concat(scribe.GetSequenceEndingWith((KeyboardSequenceAction)scribe.Actions[2])!.KeyboardEvents.Select(i => i.AsText)));

        scribe.PrepareForPosting();

        // "chrome" and "Chrome" count as one app used twice, against Notepad's once.
        Assert.Equal("Chrome Workflow", scribe.Name);
        Assert.Equal([ActionKind.MouseClickAction, ActionKind.KeyboardSequenceAction, ActionKind.MouseClickAction, ActionKind.MouseClickAction, ActionKind.KeyboardSequenceAction], scribe.Actions.Select(i => i.Kind));
        // The merged typing step spans the timestamps of both parts.
        Assert.Equal((2, 3), (scribe.Actions[1].StartTimestamp, scribe.Actions[1].EndTimestamp));

        Assert.True((await ApplicationManager.ScribeWebAPIService!.PostScribe(scribe)).IsSuccessful);
        var posted = Backend.State.Received["scribes"].Last();
        Assert.Equal("task-1", (string)posted["task_id"]!);
        Assert.Equal("KeyboardSequenceAction", (string)posted["actions"]![1]!["kind"]!);
        Assert.Equal(4, posted["actions"]![1]!["keyboard_events"]!.AsArray().Count);
        Assert.Equal(scribe.ID, Extensions.JsonExtensions.Deserialize<ScribeModel>(posted.ToJsonString())!.ID);
    }

    [Fact]
    public void RemovingStepsAndEndingUploads()
    {
        ApplicationManager.AudioCaptureService = new Microphone();
        var scribe = new ScribeModel("Guide");
        scribe.AddAction(new MouseAction { StartTimestamp = 100, EndTimestamp = 200, Screenshot = "a" });
        scribe.AddAction(new MouseAction { StartTimestamp = 300, EndTimestamp = 400, Screenshot = "b" });
        scribe.AddAction(new MouseAction { StartTimestamp = 500, EndTimestamp = 600 });
        var aborted = new List<string>();
        EventAggregator.Instance.Subscribe<TelemetryLogEvent>(e => aborted.Add(e.Message));

        // The timestamp passed decides whether the last step is removed: kept at 1200, removed at
        // 1000.
        scribe.RemoveLastAction(1200);
        Assert.Equal(3, scribe.ActionCount);
        scribe.RemoveLastAction(1000);
        Assert.Equal(2, scribe.ActionCount);
        scribe.Actions[0].ResetScreenshot(ScreenshotUploadStatus.Success);
        // One of the two remaining steps has uploaded, giving 0.5.
        Assert.Equal(0.5f, scribe.ScreenshotUploadPercentage);

        // Pending uploads are marked Error, and one telemetry event reports the abort.
        scribe.TerminateAllScreenshotUploads();

        Assert.True(scribe.AreAllScreenshotUploadsTerminated);
        Assert.Equal(ScreenshotUploadStatus.Error, scribe.Actions[1].ScreenshotUploadStatus);
        Assert.Equal(["screenshot_upload_aborted"], aborted);
        scribe.RemoveAction(0, 250);
        Assert.Equal("b", Assert.Single(scribe.Actions).Screenshot);
    }

    [Fact]
    public void PasswordTypingIsNeverSentAndEnumsUseTheirWireNames()
    {
        var typing = Typing("secret", 1, "Password");
        typing.IsPassword = true;
        var action = new Models.AgenticCaptureWebAPI.Actions.AgenticCaptureKeyboardSequenceAction(typing);

        // Keys typed into a password field are never copied.
        Assert.Empty(action.Keys);
        Assert.Equal("\"right\"", Extensions.JsonExtensions.Serialize(MouseButton.Right, false));
        Assert.Equal("\"one_step\"", Extensions.JsonExtensions.Serialize(Models.LivePreviewState.OneStep, false));
        Assert.Equal(Models.AssemblyAi.MessageType.Termination, Extensions.JsonExtensions.Deserialize<TranscriptionResponse>("""{"type":"Termination","audio_duration_seconds":3}""").MessageType);
    }

    private static MouseAction Click(string application, long timestamp) =>
        new() { ApplicationName = application, StartTimestamp = timestamp, EndTimestamp = timestamp, Position = new Models.Point(1, 2) };

    private static KeyboardSequenceAction Typing(string text, long timestamp, string window) => new()
    {
        ApplicationBundle = "app",
        WindowName = window,
        StartTimestamp = timestamp,
        EndTimestamp = timestamp,
        KeyboardEvents = text.Select(i => new KeyboardEvent { Key = i.ToString().ToUpperInvariant(), Text = i.ToString() }).ToList()
    };

    private sealed class Microphone : IAudioCaptureService
    {
        public bool IsCapturing => true;
        public bool IsMuted { get; set; }
        public bool IsPaused => false;
        public void Mute() => IsMuted = true;
        public void Pause() { }
        public void Resume() { }
        public void Start(Guid sessionID) { }
        public void Stop() { }
        public void Unmute() => IsMuted = false;
    }
}
