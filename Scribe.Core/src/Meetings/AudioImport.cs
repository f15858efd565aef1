using System.Diagnostics;
using Scribe.Core.Audio;
using Scribe.Core.Transcription;
using Serilog;

namespace Scribe.Core.Meetings;

/// <summary>
/// Turn a recording that didn't come out of Scribe into one of its meetings: a Teams or Zoom
/// recording, a phone memo. The result is indistinguishable from a recorded meeting, so it can
/// be summarised, read and re-summarised like any other.
/// </summary>
public static class AudioImport
{
    public static bool IsSupported(string path) =>
        AudioFile.Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// Create the meeting in <paramref name="settings"/>' library and fill it: the original file
    /// is copied in beside the transcript and transcribed with <paramref name="transcriber"/>.
    /// </summary>
    public static async Task<Meeting> ImportAsync(string file, ITranscriber transcriber, ScribeSettings settings,
                                                  IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var log = ScribeLog.For(typeof(AudioImport));
        var source = new FileInfo(file);
        if (!source.Exists) throw new FileNotFoundException("Audio file not found.", file);
        log.Information("Importing {File} ({Bytes} bytes) with {Engine}", source.FullName, source.Length, transcriber.Name);

        progress?.Report("Decoding " + source.Name + "...");
        var timer = Stopwatch.StartNew();
        // Decoding runs on the thread pool so a long file does not block the caller. ct only stops
        // it from starting, not mid-decode.
        var samples = await Task.Run(() => AudioFile.Read16kMono(file), ct);
        log.Information("Decoded {File}: {AudioSeconds:F1}s of audio in {Seconds:F2}s",
                        source.Name, samples.Length / 16_000.0, timer.Elapsed.TotalSeconds);
        // 1,600 samples is 0.1 s at 16 kHz; anything shorter is rejected before a meeting folder
        // is created.
        if (samples.Length < 1600) throw new InvalidDataException(source.Name + " has no usable audio.");

        // File timestamp, not "now": an imported memo is datelogged correctly in the library.
        var title = Path.GetFileNameWithoutExtension(file);
        var meeting = Meeting.Create(settings.MeetingsRoot, title, "Voice note", source.LastWriteTime);
        meeting.Info.Template = "Voice note";
        // Overwrites an existing source file of the same name in the meeting folder.
        File.Copy(file, Path.Combine(meeting.Folder, "source" + source.Extension.ToLowerInvariant()), true);

        progress?.Report($"Transcribing {samples.Length / 16_000.0:F0}s with {transcriber.Name}...");
        timer.Restart();
        await transcriber.InitialiseAsync(progress, ct);
        log.Information("{Engine} ready in {Seconds:F2}s", transcriber.Name, timer.Elapsed.TotalSeconds);
        // All imported audio is tagged as the system channel, so every speaker is labelled "Them"
        // rather than the note-taker.
        var done = await FileTranscription.TranscribeAsync(transcriber, samples, AudioChannel.System, ct);
        meeting.SaveTranscript(done.Segments, settings.UserName);
        meeting.Info.Engine = transcriber.Name;
        // Ended is derived from the audio length. For example, a start of 10:00 and 1,800 s of
        // audio gives an end of 10:30.
        meeting.Info.Ended = meeting.Info.Started.AddSeconds(done.AudioSeconds);
        meeting.SaveInfo();

        log.Information("Transcribed {File}: {Segments} segments, {AudioSeconds:F1}s of audio in {Seconds:F1}s with {Engine} -> {Folder}",
                        source.Name, done.Segments.Count, done.AudioSeconds, done.ProcessingSeconds, transcriber.Name, meeting.Folder);
        progress?.Report($"Transcribed {done.AudioSeconds:F0}s of audio in {done.ProcessingSeconds:F1}s.");
        return meeting;
    }
}
