/*
 * Records a meeting live, shows its transcript as it grows, keeps free-form notes, and streams an
 * LLM summary of the transcript and notes into the Summary tab. Recording, import and summarising
 * share `_busy`, `_session`, `_meeting` and one cached transcriber keyed by its engine, so the
 * transcriber built for a recording is reused by an import or a later recording. Session callbacks
 * go through `Dispatcher.BeginInvoke` before they touch `_rows` or any control. `_loading`
 * silences the change handlers while the code fills controls itself. Closing only hides the
 * window; `ShutdownAsync` is the path that stops and really closes.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Scribe.Core;
using Scribe.Core.Audio;
using Scribe.Core.Bench;
using Scribe.Core.Meetings;
using Scribe.Core.Remote;
using Scribe.Core.Summaries;
using Scribe.Core.Transcription;

namespace Scribe.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Resolved from Serilog's static `Log` on every access, so it follows whatever logger is
    /// configured at that moment.
    /// </summary>
    static Serilog.ILogger Log => Serilog.Log.ForContext<MainWindow>();

    readonly ScribeSettings _settings;
    /// <summary>
    /// Bound as `TranscriptList`'s items source and kept ordered by `Stamp` through `AddRow`; it is
    /// changed only on the UI thread.
    /// </summary>
    readonly ObservableCollection<SegmentRow> _rows = [];
    /// <summary>
    /// Ticks every 100 ms, and only while recording, to refresh the two level bars and the elapsed
    /// clock.
    /// </summary>
    readonly DispatcherTimer _meters;
    /// <summary>
    /// One-second debounce for notes: every edit restarts it, and `SaveNotes` stops it.
    /// </summary>
    readonly DispatcherTimer _notesSave;
    readonly Brush _meBrush, _themBrush;

    /// <summary>
    /// Kept across recordings and imports, and rebuilt by `GetTranscriberAsync` only when the
    /// engine setting no longer matches `_transcriberEngine`.
    /// </summary>
    ITranscriber? _transcriber;
    TranscriptionEngine? _transcriberEngine;      // engine _transcriber was built for
    LiveTranscriptionSession? _session;
    Meeting? _meeting;
    MeetingApp? _detectedApp;
    CancellationTokenSource? _summaryCts;
    /// <summary>
    /// `_loading` makes the change handlers return early while code sets controls. `_busy` stops
    /// start, stop and import from overlapping across their awaits. `_shuttingDown` lets
    /// `OnClosing` allow a real close.
    /// </summary>
    bool _loading, _shuttingDown, _busy;

    /// <summary>Raised true/false as a recording starts and stops.</summary>
    public event Action<bool>? RecordingChanged;
    /// <summary>
    /// `_session` is assigned before `StartAsync` is awaited, so this is already true while a start
    /// is still in progress. It is reset to null if that start fails.
    /// </summary>
    public bool IsRecording => _session is not null;

    public MainWindow(ScribeSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        Icon = TrayIcon.WindowIcon;
        _meBrush = (Brush)FindResource("Accent");
        _themBrush = (Brush)FindResource("Them");
        TranscriptList.ItemsSource = _rows;

        // Assigning `SelectedItem` and `Text` below raises change events; with `_loading` set they
        // cannot save half-filled settings back.
        _loading = true;
        UserNameBox.Text = settings.UserName;
        FillDevices(MicBox, AudioChannel.Microphone, settings.MicrophoneId);
        FillDevices(OutputBox, AudioChannel.System, settings.OutputId);
        ServerUrlBox.Text = settings.ServerUrl;
        ServerState.Text = settings.ServerKeyProtected is null ? "No key saved." : "Key saved.";
        // Only engines that are installed are offered, plus the configured one, so the saved
        // choice is always in the list and can be selected.
        EngineBox.ItemsSource = Enum.GetValues<TranscriptionEngine>()
            .Where(e => e == settings.Engine || TranscriberFactory.IsInstalled(e, settings)).ToList();
        EngineBox.SelectedItem = settings.Engine;
        DetectBox.IsChecked = settings.DetectMeetings;
        AutoStartBox.IsChecked = settings.AutoStart;
        SaveAudioBox.IsChecked = settings.SaveAudio;
        TemplateBox.ItemsSource = NoteTemplate.All.Select(t => t.Name).ToList();
        TemplateBox.SelectedItem = NoteTemplate.Find(settings.Template).Name;
        // Holds just the current model until `LoadModelsAsync` replaces the list once the window
        // has loaded.
        ModelBox.ItemsSource = new List<string> { CurrentModelSpec };
        ModelBox.SelectedIndex = 0;
        _loading = false;

        _meters = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _meters.Tick += (_, _) => UpdateMeters();
        _notesSave = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0) };
        _notesSave.Tick += (_, _) => SaveNotes();
        RefreshMeetingList();

        Loaded += async (_, _) =>
        {
            // First-run prompt, shown when no key is saved but either transcription or summaries
            // are set to use the server.
            if (_settings.ServerKeyProtected is null && (settings.Engine == TranscriptionEngine.Server
                || settings.LlmProvider == LlmProviderKind.Server))
            {
                SettingsExpander.IsExpanded = true;
                Status("First run: paste the Scribe server key under Settings > Scribe server, then press Test.");
                ServerKeyBox.Focus();
            }
            // Listing models queries every provider, so it runs after the window appears rather
            // than holding up the constructor.
            await LoadModelsAsync();
        };
        Closing += OnClosing;
    }

    /// <summary>
    /// Must match the `ModelSpec.ToString()` strings that `LoadModelsAsync` builds; otherwise the
    /// current model is not found there and gets inserted as an extra entry.
    /// </summary>
    string CurrentModelSpec => ModelSpec.Prefix(_settings.LlmProvider) + ":" + _settings.LlmModel;

    static void FillDevices(ComboBox box, AudioChannel channel, string? selectedId)
    {
        // The null Id stands for the Windows default device. If listing fails, this is the only
        // entry, and it is also the fallback when the saved Id is no longer listed.
        var items = new List<DeviceItem> { new(null, "Windows default") };
        try { items.AddRange(AudioCaptureSource.Devices(channel).Select(d => new DeviceItem(d.Id, d.Name))); }
        catch (Exception e) { Log.Warning(e, "Listing {Channel} devices failed", channel.ToString()); }
        box.ItemsSource = items;
        box.SelectedItem = items.FirstOrDefault(i => i.Id == selectedId) ?? items[0];
    }

    // ----- Recording ------------------------------------------------------------------

    public Task ToggleRecordingAsync() => IsRecording ? StopRecordingAsync() : StartRecordingAsync(null);

    /// <summary>Called by the meeting detector; ignored if already recording.</summary>
    public Task StartFromDetectionAsync(MeetingApp app) =>
        IsRecording ? Task.CompletedTask : StartRecordingAsync(app);

    /// <summary>
    /// A manual recording leaves `_detectedApp` null, so the keys differ for any app with a
    /// non-null key and that recording keeps running. A different app ending does not stop it
    /// either.
    /// </summary>
    public async Task OnMeetingEndedAsync(MeetingApp app)
    {
        if (!IsRecording || _detectedApp?.RegistryKey != app.RegistryKey) return;
        await StopRecordingAsync();
        Status($"{app.Name} meeting ended; transcript saved. Press Summarise for notes.");
    }

    async Task StartRecordingAsync(MeetingApp? app)
    {
        // A second start request while one is in progress is dropped, not queued.
        if (_busy) return;
        _busy = true;
        RecordButton.IsEnabled = false;
        try
        {
            // The open meeting is reused only if its transcript is still empty, for example a note
            // typed before pressing Start. Title: if no meeting is open and `TitleBox` holds
            // "Standup", that text is used. Otherwise the detected app's window title is used,
            // then "<app> meeting", then "Meeting".
            if (_meeting is null || _meeting.LoadTranscript().Count > 0)
            {
                // Fresh recording: new meeting (also when the open one has a transcript already).
                var title = TitleBox.Text is { Length: > 0 } t && t != "Untitled meeting" && _meeting is null
                    ? t
                    : app is not null ? (MeetingDetector.GuessWindowTitle(app) is { Length: > 0 } w ? w : $"{app.Name} meeting") : "Meeting";
                // The previous meeting's notes are saved to it before `_meeting` is replaced.
                // Notes typed while no meeting was open carry into the new meeting instead.
                if (_meeting is not null) SaveNotes();
                var notes = _meeting is null ? NotesBox.Text : "";
                _meeting = Meeting.Create(_settings.MeetingsRoot, title, app?.Name);
                _meeting.Notes = notes;
                ShowMeeting(_meeting);
            }
            // Set even when an existing meeting is reused, so `OnMeetingEndedAsync` can match the
            // app that triggered this recording.
            _detectedApp = app;
            Log.Information("Starting recording {Folder} ({Trigger})", _meeting!.Folder,
                app is null ? "manual" : $"{app.Name} detected");

            var transcriber = await GetTranscriberAsync();
            // Audio goes into the meeting folder only when `SaveAudio` is on; a null folder means
            // no audio is kept.
            _session = new LiveTranscriptionSession(transcriber, _settings.SaveAudio ? _meeting.Folder : null)
            { MicrophoneId = _settings.MicrophoneId, OutputId = _settings.OutputId };
            // Captured locally so the handlers keep writing to this recording's meeting even if
            // `_meeting` changes later.
            var meeting = _meeting;
            _session.SegmentAdded += s =>
            {
                // The segment is saved to the meeting on whichever thread raised the event, before
                // the UI row is queued. Persisting therefore does not wait for the dispatcher.
                meeting.AppendSegment(s);
                Dispatcher.BeginInvoke(() => AddRow(s));
            };
            // Rows are matched by segment Id; a removal for a row that is not shown does nothing.
            _session.SegmentRemoved += s => Dispatcher.BeginInvoke(() =>
            {
                if (_rows.FirstOrDefault(r => r.Id == s.Id) is { } row) _rows.Remove(row);
            });
            // Each channel has its own partial line. Empty text clears it rather than leaving a
            // bare "Name: ".
            _session.PartialUpdated += (ch, text) => Dispatcher.BeginInvoke(() =>
                (ch == AudioChannel.Microphone ? MePartial : ThemPartial).Text =
                    text.Length == 0 ? "" : $"{Speaker(ch)}: {text}");
            _session.Error += e => Dispatcher.BeginInvoke(() => Status(e));
            // `Progress<string>` created on the UI thread posts its reports back to that thread,
            // so `Status` can be passed directly.
            await _session.StartAsync(new Progress<string>(Status));

            _meeting.Info.Engine = transcriber.Name;
            _meeting.SaveInfo();
            _meters.Start();
            RecordButton.Content = "■  Stop";
            RecordButton.Background = (Brush)FindResource("Danger");
            // Switching meetings, starting a new note and importing are all blocked while the
            // session writes into `_meeting`.
            MeetingList.IsEnabled = NewButton.IsEnabled = ImportButton.IsEnabled = false;
            Status($"Recording ({string.Join(", ", _session.Devices.Select(d => $"{Speaker(d.Channel)}: {d.Device}"))}) with {transcriber.Name}");
            RecordingChanged?.Invoke(true);
        }
        catch (Exception e)
        {
            // A partly started session is disposed and cleared so that `IsRecording` reads false
            // again. A meeting created above stays open.
            if (_session is not null) await _session.DisposeAsync();
            _session = null;
            Log.Error(e, "Could not start recording");
            Status("Could not start: " + e.Message);
        }
        finally
        {
            RecordButton.IsEnabled = true;
            _busy = false;
        }
    }

    async Task StopRecordingAsync()
    {
        // Also returns while a start is still running, so a stop pressed during start-up is
        // dropped.
        if (_session is null || _busy) return;
        _busy = true;
        RecordButton.IsEnabled = false;
        Status("Finishing transcription...");
        try
        {
            // Wait for the final in-flight utterance so nothing is lost when the app closes.
            var segments = await _session.StopAsync();
            await _session.DisposeAsync();
            _session = null;
            _meters.Stop();
            MeLevel.Value = ThemLevel.Value = 0;
            MePartial.Text = ThemPartial.Text = "";

            if (_meeting is not null)
            {
                // The segments returned by `StopAsync` are saved, and the rows are reloaded from
                // the same list so the view matches the saved transcript.
                _meeting.SaveTranscript(segments, _settings.UserName);
                _meeting.Info.Ended = DateTime.Now;
                _meeting.SaveInfo();
                LoadRows(segments);
                // Not awaited; the status and UI carry on while compression runs.
                _ = Task.Run(_meeting.CompressAudio);   // compress the audio in the background
            }
            // Only the Whisper engine is released here; other engines stay cached for the next
            // recording.
            if (_transcriberEngine == TranscriptionEngine.Whisper)
                await ReleaseTranscriberAsync();        // free the model while we summarise
            // If no meeting is open, the folder part prints as empty.
            Status($"Stopped. {segments.Count} utterances saved to {_meeting?.Folder}");
        }
        catch (Exception e)
        {
            Log.Error(e, "Stopping the recording failed");
            Status("Stop failed: " + e.Message);
        }
        finally
        {
            // The button and list are restored whether or not stopping succeeded, so the user can
            // try again.
            RecordButton.Content = "●  Start";
            RecordButton.Background = (Brush)FindResource("Accent");
            RecordButton.IsEnabled = true;
            MeetingList.IsEnabled = NewButton.IsEnabled = ImportButton.IsEnabled = true;
            _busy = false;
            RefreshMeetingList();
            RecordingChanged?.Invoke(false);
        }
    }

    /// <summary>
    /// Cache hit when the engine is unchanged. Otherwise the old transcriber is disposed first,
    /// then a new one is built. Its progress is marshalled explicitly, because it can report from
    /// any thread.
    /// </summary>
    async Task<ITranscriber> GetTranscriberAsync()
    {
        if (_transcriber is not null && _transcriberEngine == _settings.Engine) return _transcriber;
        await ReleaseTranscriberAsync();
        _transcriber = TranscriberFactory.Create(_settings.Engine, _settings,
            new Progress<string>(msg => Dispatcher.BeginInvoke(() => Status(msg))));
        _transcriberEngine = _settings.Engine;
        return _transcriber;
    }

    async Task ReleaseTranscriberAsync()
    {
        if (_transcriber is not null) await _transcriber.DisposeAsync();
        _transcriber = null;
        _transcriberEngine = null;
    }

    /// <summary>
    /// Example: a level of 0.04 shows as 0.2 and 0.25 shows as 0.5, and the result is capped at 1.
    /// The clock shows 05:07 under an hour and 1:02:03 from an hour up.
    /// </summary>
    void UpdateMeters()
    {
        if (_session is null) return;
        // sqrt lifts quiet speech so the bar is visibly alive.
        MeLevel.Value = Math.Min(1, Math.Sqrt(_session.Level(AudioChannel.Microphone)));
        ThemLevel.Value = Math.Min(1, Math.Sqrt(_session.Level(AudioChannel.System)));
        var e = _session.Elapsed;
        ElapsedText.Text = e.TotalHours >= 1 ? e.ToString(@"h\:mm\:ss") : e.ToString(@"mm\:ss");
    }

    // ----- Summary --------------------------------------------------------------------

    async Task SummariseAsync()
    {
        // A non-null `_summaryCts` means a summary is running; pressing again cancels it instead
        // of starting another.
        if (_summaryCts is not null)
        {
            await _summaryCts.CancelAsync();
            return;
        }
        // With no meeting and blank notes there is nothing to send. Otherwise `EnsureMeeting` may
        // create a meeting just to hold the notes.
        if (_meeting is null && NotesBox.Text.Trim().Length == 0)
        {
            Status("Nothing to summarise yet: record a meeting or open one from the list.");
            return;
        }
        var meeting = EnsureMeeting();
        SaveNotes();

        // While recording, the session's live segments are used; otherwise the saved transcript is
        // used.
        var segments = _session?.Segments ?? meeting.LoadTranscript();
        if (segments.Count == 0)
        {
            Status("No transcript yet.");
            return;
        }
        // The model and template come from the current UI selection, not from settings.
        var spec = ModelSpec.Parse((string)ModelBox.SelectedItem);
        var template = NoteTemplate.Find((string?)TemplateBox.SelectedItem);
        // When idle, drop Whisper's model now.
        if (_session is null && _transcriberEngine == TranscriptionEngine.Whisper)
            await ReleaseTranscriberAsync();

        _summaryCts = new CancellationTokenSource();
        SummariseButton.Content = "■  Cancel";
        Tabs.SelectedItem = SummaryTab;
        // Tokens are appended through `BeginInvoke`, and the timer reads the buffer on the UI
        // thread, so the builder is only touched from one thread.
        var text = new StringBuilder();
        // Rendering markdown on every token would be wasteful; a few times a second is smooth.
        var render = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        // Re-renders the whole buffer each tick.
        render.Tick += (_, _) => SummaryView.Document = MarkdownFlow.Render(text.ToString());
        try
        {
            var summariser = new NoteSummariser(LlmProviderFactory.Create(spec.Provider, _settings), spec.Model,
                new LlmOptions(_settings.ContextTokens));
            var request = new SummaryRequest(meeting.Info.Title, meeting.Info.Started, _settings.UserName,
                TranscriptFormat.ToText(segments, _settings.UserName), NotesBox.Text, template);
            render.Start();
            var result = await summariser.SummariseAsync(request,
                token => Dispatcher.BeginInvoke(() => text.Append(token)),
                new Progress<string>(Status), _summaryCts.Token);
            render.Stop();
            // Rendered from `result.Text` rather than the buffer, since token appends queued
            // through `BeginInvoke` may still be pending.
            SummaryView.Document = MarkdownFlow.Render(result.Text);
            meeting.Summary = result.Text;
            meeting.Info.SummaryModel = spec.ToString();
            meeting.Info.Template = template.Name;
            meeting.SaveInfo();
            Log.Information("Summary saved to {Folder}", meeting.Folder);
            var m = result.Metrics;
            // Example: "Notes by model in 42s (800 tokens, 19 tok/s)", with both seconds and rate
            // rounded to whole numbers.
            Status($"Notes by {spec.Model} in {m.TotalSeconds:F0}s ({m.CompletionTokens} tokens, {m.GenerationTokensPerSecond:F0} tok/s). Saved to summary.md.");
        }
        catch (OperationCanceledException)
        {
            Log.Information("Summary of {Folder} cancelled", meeting.Folder);
            Status("Summary cancelled.");
        }
        catch (Exception e)
        {
            Log.Error(e, "Summary of {Folder} with {Model} failed", meeting.Folder, spec.ToString());
            Status("Summary failed: " + e.Message);
        }
        finally
        {
            // Stopped again here because the cancel and error paths skip the stop inside `try`.
            render.Stop();
            _summaryCts.Dispose();
            _summaryCts = null;
            SummariseButton.Content = "✨  Summarise";
        }
    }

    /// <summary>
    /// Lists models from each available provider. A provider that fails is only logged, and names
    /// containing "embed" are left out. The current model is put first if missing, so the selection
    /// is never blank. `_loading` keeps `Settings_Changed` from firing while the list is swapped.
    /// </summary>
    async Task LoadModelsAsync()
    {
        var specs = new List<string>();
        foreach (var kind in LlmProviderFactory.Available(_settings))
        {
            try
            {
                var models = await LlmProviderFactory.Create(kind, _settings).ListModelsAsync();
                specs.AddRange(models.Where(m => !m.Contains("embed", StringComparison.OrdinalIgnoreCase))
                                     .Select(m => new ModelSpec(kind, m).ToString()));
            }
            catch (Exception e) { Log.Warning("Listing {Provider} models failed: {Error}", kind.ToString(), e.Message); }
        }
        if (!specs.Contains(CurrentModelSpec)) specs.Insert(0, CurrentModelSpec);
        _loading = true;
        ModelBox.ItemsSource = specs;
        ModelBox.SelectedItem = CurrentModelSpec;
        _loading = false;
    }

    // ----- Meetings -------------------------------------------------------------------

    Meeting EnsureMeeting()
    {
        // If no meeting is open, one is created titled from `TitleBox`, or "Notes" when that box
        // is empty, and the list is refreshed to show it.
        if (_meeting is not null) return _meeting;
        _meeting = Meeting.Create(_settings.MeetingsRoot, TitleBox.Text is { Length: > 0 } t ? t : "Notes", app: null);
        RefreshMeetingList();
        return _meeting;
    }

    /// <summary>
    /// A null meeting shows a blank new note. The Summary tab, index 1, is chosen only when a
    /// summary exists.
    /// </summary>
    void ShowMeeting(Meeting? meeting)
    {
        _loading = true;
        _meeting = meeting;
        TitleBox.Text = meeting?.Info.Title ?? "Untitled meeting";
        NotesBox.Text = meeting?.Notes ?? "";
        LoadRows(meeting?.LoadTranscript() ?? []);
        var summary = meeting?.Summary ?? "";
        SummaryView.Document = MarkdownFlow.Render(summary);
        if (meeting is not null && TemplateBox.Items.Contains(meeting.Info.Template))
            TemplateBox.SelectedItem = meeting.Info.Template;
        Tabs.SelectedIndex = summary.Length > 0 ? 1 : 0;
        // Duration from Started to Ended; "00:00" when the meeting has not ended. `hh` shows only
        // the hours part, so days are not shown.
        ElapsedText.Text = meeting?.Info.Ended is { } ended ? (ended - meeting.Info.Started).ToString(@"hh\:mm\:ss") : "00:00";
        Status(meeting is null ? "New note. Press Start to record." : meeting.Folder);
        _loading = false;
    }

    /// <summary>
    /// The open meeting is reselected by folder. `_loading` stops that selection from reopening it
    /// through `MeetingList_SelectionChanged`.
    /// </summary>
    void RefreshMeetingList()
    {
        _loading = true;
        var meetings = Meeting.List(_settings.MeetingsRoot);
        MeetingList.ItemsSource = meetings;
        MeetingList.SelectedItem = meetings.FirstOrDefault(m => m.Folder == _meeting?.Folder);
        _loading = false;
    }

    void LoadRows(IEnumerable<TranscriptSegment> segments)
    {
        _rows.Clear();
        // Rows are added sorted by Start without scrolling, then scrolled once at the end.
        foreach (var s in segments.OrderBy(s => s.Start)) AddRow(s, scroll: false);
        ScrollToEnd();
    }

    void AddRow(TranscriptSegment s, bool scroll = true)
    {
        var row = new SegmentRow(s.Id, s.Stamp, Speaker(s.Channel), s.Text,
            s.Channel == AudioChannel.Microphone ? _meBrush : _themBrush);
        // Keep arrival order: normally a plain append; edits insert at the right stamp position.
        var i = _rows.Count;
        while (i > 0 && string.CompareOrdinal(_rows[i - 1].Stamp, row.Stamp) > 0) i--;
        // Example: with stamps "00:01" and "00:05", a new "00:03" moves i from 2 to 1 and is
        // inserted between them. The ordinal comparison relies on stamps having the same width.
        _rows.Insert(i, row);
        if (scroll) ScrollToEnd();
    }

    void ScrollToEnd()
    {
        if (_rows.Count > 0) TranscriptList.ScrollIntoView(_rows[_rows.Count - 1]);
    }

    string Speaker(AudioChannel ch) => ch == AudioChannel.Microphone ? _settings.UserName : "Them";

    /// <summary>
    /// Stops the debounce so a pending tick cannot save again. Blank notes with no meeting open are
    /// skipped so that they do not create a meeting.
    /// </summary>
    void SaveNotes()
    {
        _notesSave.Stop();
        if (_meeting is null && NotesBox.Text.Trim().Length == 0) return;
        EnsureMeeting().Notes = NotesBox.Text;
    }

    void Status(string text) => StatusText.Text = text;

    // ----- Import -----------------------------------------------------------------------

    async Task ImportAsync(IEnumerable<string> files)
    {
        // Unsupported files are dropped silently when mixed with supported ones; a message is
        // shown only when none are supported.
        var audio = files.Where(AudioImport.IsSupported).ToList();
        if (audio.Count == 0)
        {
            Log.Information("Ignored import of unsupported file(s) {Files}", files);
            Status("Not an audio file Scribe can read.");
            return;
        }
        if (IsRecording || _busy)
        {
            Status("Stop recording before importing audio.");
            return;
        }
        _busy = true;
        ImportButton.IsEnabled = RecordButton.IsEnabled = false;
        var sw = Stopwatch.StartNew();
        try
        {
            SaveNotes();            // never lose unsaved notes to switching meetings
            var transcriber = await GetTranscriberAsync();
            Meeting? last = null;
            // Files are transcribed one after another. An exception aborts the rest, and only the
            // last imported meeting is shown.
            foreach (var file in audio)
                last = await AudioImport.ImportAsync(file, transcriber, _settings,
                    new Progress<string>(Status));

            if (_transcriberEngine == TranscriptionEngine.Whisper)
                await ReleaseTranscriberAsync();    // free the model while the user writes notes
            RefreshMeetingList();
            if (last is not null)
            {
                ShowMeeting(last);                  // hand it to the user to write notes
                // Reselects the imported meeting in the freshly loaded list by matching its
                // folder.
                MeetingList.SelectedItem = ((IEnumerable<Meeting>)MeetingList.ItemsSource).FirstOrDefault(m => m.Folder == last.Folder);
                TemplateBox.SelectedItem = "Voice note";
                Status($"Imported {audio.Count} file(s). Add notes if you like, then Summarise.");
            }
            Log.Information("Imported {Count} file(s) in {Seconds:F1}s", audio.Count, sw.Elapsed.TotalSeconds);
        }
        catch (Exception e)
        {
            Log.Error(e, "Import of {Files} failed after {Seconds:F1}s", audio, sw.Elapsed.TotalSeconds);
            Status("Import failed: " + e.Message);
        }
        finally
        {
            ImportButton.IsEnabled = RecordButton.IsEnabled = true;
            _busy = false;
        }
    }

    async void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import audio or a voice note",
            Multiselect = true,
            // Audio and video in one dialog.
            Filter = "Audio and video|" + string.Join(';', AudioFile.Extensions.Select(x => "*" + x)) + "|All files|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\Downloads"
        };
        // Imports only when the dialog returns true, so cancelling it does nothing.
        if (dialog.ShowDialog(this) == true) await ImportAsync(dialog.FileNames);
    }

    void Window_DragOver(object sender, DragEventArgs e)
    {
        // Offers a copy only for file drops; anything else shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    async void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files) await ImportAsync(files);
    }

    /// <summary>Ctrl+V with audio or a video in the clipboard: picked from Explorer or copied as a path.</summary>
    async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only plain Ctrl+V counts; Ctrl+Shift+V and others are let through.
        if (e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control) return;
        List<string> paths = [];
        if (Clipboard.ContainsFileDropList()) paths = Clipboard.GetFileDropList().Cast<string>().ToList();
        else if (Clipboard.ContainsText())
        {
            // Surrounding quotes are trimmed so a path copied in quotes still matches. The length
            // limit keeps long pasted text from being checked as a file path.
            var text = Clipboard.GetText().Trim().Trim('"');
            if (text.Length < 400 && File.Exists(text)) paths = [text];
        }
        // Not handled unless an importable file was found, so an ordinary paste into a text box
        // still works.
        if (!paths.Any(AudioImport.IsSupported)) return;
        e.Handled = true;
        await ImportAsync(paths);
    }

    // ----- Server ---------------------------------------------------------------------

    async void TestServer_Click(object sender, RoutedEventArgs e)
    {
        // The URL and any newly pasted key are saved before the test. The key box is cleared once
        // its value is moved into settings.
        _settings.ServerUrl = ServerUrlBox.Text.Trim();
        if (ServerKeyBox.Password.Length > 0) { _settings.ServerKey = ServerKeyBox.Password; ServerKeyBox.Clear(); }
        _settings.Save();
        if (_settings.ServerKey is null) { ServerState.Text = "Paste the server key first."; return; }
        ServerState.Text = "Testing...";
        try
        {
            await using var remote = new RemoteTranscriber(_settings.ServerUrl, _settings.ServerKey);
            await remote.InitialiseAsync(null);
            var sw = Stopwatch.StartNew();
            await remote.TranscribeAsync(new float[16000]);     // one second of silence; checks key + model
            ServerState.Text = $"OK: {remote.Name}, {sw.ElapsedMilliseconds} ms round trip.";
            Log.Information("Server test OK: {Server}, {RoundTripMs} ms round trip", remote.Name, sw.ElapsedMilliseconds);
            // A cached server transcriber is dropped so the next recording is rebuilt with the new
            // URL and key. This is skipped while recording, since the live session is using it.
            if (_transcriberEngine == TranscriptionEngine.Server && !IsRecording)
                await ReleaseTranscriberAsync();
            // Reloaded after a successful test so models from the newly reachable server appear.
            await LoadModelsAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Server test against {ServerUrl} failed", _settings.ServerUrl);
            ServerState.Text = "Failed: " + ex.Message;
        }
    }

    // ----- UI events ------------------------------------------------------------------

    async void Record_Click(object sender, RoutedEventArgs e) => await ToggleRecordingAsync();
    /// <summary>
    /// Same toggle as the button; the `_busy` checks make repeated presses harmless.
    /// </summary>
    async void RecordShortcut(object sender, ExecutedRoutedEventArgs e) =>
        await ToggleRecordingAsync();

    async void Summarise_Click(object sender, RoutedEventArgs e) => await SummariseAsync();
    async void SummariseShortcut(object sender, ExecutedRoutedEventArgs e) => await SummariseAsync();

    /// <summary>
    /// The current notes are saved before the view is cleared to a blank note with its title
    /// selected for typing.
    /// </summary>
    void NewNote_Click(object sender, RoutedEventArgs e)
    {
        SaveNotes();
        ShowMeeting(null);
        MeetingList.SelectedItem = null;
        TitleBox.Focus();
        TitleBox.SelectAll();
    }

    void MeetingList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored during code-driven list updates and while recording, since the session writes
        // into the current meeting.
        if (_loading || IsRecording || MeetingList.SelectedItem is not Meeting meeting) return;
        SaveNotes();
        ShowMeeting(meeting);
    }

    /// <summary>
    /// Each keystroke restarts the one-second timer, so notes save after a second without typing.
    /// </summary>
    void NotesBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        _notesSave.Stop();
        _notesSave.Start();
    }

    void TitleBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // A blank or unchanged title is ignored; otherwise the trimmed text is saved and the list
        // shows the new name.
        if (_meeting is null || TitleBox.Text.Trim().Length == 0 || TitleBox.Text == _meeting.Info.Title) return;
        _meeting.Info.Title = TitleBox.Text.Trim();
        _meeting.SaveInfo();
        RefreshMeetingList();
    }

    /// <summary>Settings controls save on change, so nothing is lost if the app is killed.</summary>
    void Settings_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // A blank user name falls back to "Me", and a blank URL keeps the saved one.
        _settings.UserName = UserNameBox.Text.Trim() is { Length: > 0 } n ? n : "Me";
        if (ServerUrlBox.Text.Trim() is { Length: > 0 } url) _settings.ServerUrl = url;
        if (EngineBox.SelectedItem is TranscriptionEngine engine) _settings.Engine = engine;
        if (MicBox.SelectedItem is DeviceItem mic) _settings.MicrophoneId = mic.Id;
        if (OutputBox.SelectedItem is DeviceItem output) _settings.OutputId = output.Id;
        _settings.DetectMeetings = DetectBox.IsChecked == true;
        _settings.AutoStart = AutoStartBox.IsChecked == true;
        _settings.SaveAudio = SaveAudioBox.IsChecked == true;
        if ((string?)TemplateBox.SelectedItem is { } template) _settings.Template = template;
        // The chosen "provider:model" text is split back into the two settings that
        // `CurrentModelSpec` joins.
        if ((string?)ModelBox.SelectedItem is { } modelSpec)
        {
            var spec = ModelSpec.Parse(modelSpec);
            _settings.LlmProvider = spec.Provider;
            _settings.LlmModel = spec.Model;
        }
        _settings.Save();
    }

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        // The summary is copied if there is one; otherwise the transcript as text, from the live
        // session first, then from the saved meeting.
        var text = _meeting?.Summary is { Length: > 0 } summary
            ? summary
            : TranscriptFormat.ToText(_session?.Segments ?? _meeting?.LoadTranscript() ?? [], _settings.UserName);
        if (text.Length > 0) { Clipboard.SetText(text); Status("Copied."); }
    }

    void OpenFolder_Click(object sender, RoutedEventArgs e) =>
        OpenPath(_meeting?.Folder ?? _settings.MeetingsRoot);

    void OpenRoot_Click(object sender, RoutedEventArgs e) => OpenPath(_settings.MeetingsRoot);
    void OpenLogs_Click(object sender, RoutedEventArgs e) => OpenPath(ScribePaths.Logs);

    /// <summary>
    /// The folder is created first so Explorer can open it even before any meeting exists.
    /// </summary>
    static void OpenPath(string path)
    {
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
    }

    // ----- Lifespan -------------------------------------------------------------------

    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Notes are saved on every close attempt. Unless `ShutdownAsync` set the flag, the close
        // is cancelled and the window is only hidden.
        SaveNotes();
        if (_shuttingDown) return;          // ShutdownAsync is doing the real shutdown
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Order: set the flag first so `Close` passes through `OnClosing`, finish any recording so its
    /// transcript is saved, cancel a running summary without waiting for it, release the
    /// transcriber, then close.
    /// </summary>
    public async Task ShutdownAsync()
    {
        _shuttingDown = true;
        if (IsRecording) await StopRecordingAsync();
        _summaryCts?.Cancel();
        await ReleaseTranscriberAsync();
        Close();
    }
}
