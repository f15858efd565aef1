/*
 * Transcribes speech by driving one long-lived node child process, exchanging one JSON object per
 * line over its standard input and output. InitialiseAsync starts the process once and waits for
 * its "ready" event. ReadLoop runs in the background, reporting download progress and handing each
 * reply to the waiting request with the same id. SendAsync gives each request an increasing id,
 * registers a waiter in _pending, writes the line under a write lock and awaits the reply; both
 * transcribe methods go through it. When output ends, every waiter is failed so no caller hangs.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Scribe.Core.Transcription;

/// <summary>Desert Ant Labs "Voz 3.6", run via the Node sidecar in tools/voz-sidecar.
/// The sidecar stays resident between requests.</summary>
public sealed class VozTranscriber : ITranscriber
{
    public string Name => "Voz 3.6 (Desert Ant Labs SDK, Node, CPU)";
    public double LoadSeconds { get; private set; }

    private Process? _node;
    /// <summary>
    /// Maps request id to the completion source awaiting its reply. SendAsync adds entries,
    /// ReadLoop removes them when the matching reply arrives, and all are cleared at once when the
    /// process's output ends.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _pending = new();
    private readonly SemaphoreSlim _startGate = new(1, 1);
    /// <summary>
    /// _startGate makes concurrent first callers start a single process; this gate keeps two
    /// requests' JSON lines from interleaving on stdin.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private int _nextId;
    /// <summary>
    /// Null until the first start attempt. It completes on the "ready" event, or faults if the
    /// start or the read loop fails. DisposeAsync resets it.
    /// </summary>
    private TaskCompletionSource? _ready;

    public async Task InitialiseAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        await _startGate.WaitAsync(ct);
        try
        {
            // Once a start has been attempted, later calls only await its outcome. A faulted
            // _ready rethrows on every call until DisposeAsync clears it.
            if (_ready is not null) { await _ready.Task.WaitAsync(ct); return; }
            var dir = ScribePaths.VozSidecarDir()
                ?? throw new DirectoryNotFoundException("tools\\voz-sidecar not found; run npm install there.");
            if (!Directory.Exists(Path.Combine(dir, "node_modules")))
                throw new DirectoryNotFoundException($"Run 'npm install' in {dir} first.");

            // Created before the process starts so ReadLoop can complete it. Asynchronous
            // continuations keep awaiting callers from running on the read-loop thread.
            _ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var psi = new ProcessStartInfo("node", "sidecar.mjs")
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            try { _node = Process.Start(psi) ?? throw new InvalidOperationException("Could not start node."); }
            catch (Exception ex) { _ready.TrySetException(ex); throw; }
            _node.StandardInput.AutoFlush = false;  // we flush each command explicitly, awaited
            _node.ErrorDataReceived += static (_, e) => _ = e.Data;   // drain so it can't block
            _node.BeginErrorReadLine();
            // The process is passed in rather than read from the field, so the loop keeps working
            // on this process even after DisposeAsync nulls _node.
            _ = Task.Run(() => ReadLoop(_node, progress));
            progress?.Report("Loading Voz (first run downloads ~385 MB)...");
            // Waits for the "ready" event. Cancelling ct abandons only this wait, leaving the
            // process running and _ready pending.
            await _ready.Task.WaitAsync(ct);
        }
        finally { _startGate.Release(); }
    }

    /// <summary>
    /// Reads stdout line by line until end of stream. A line that is not valid JSON throws, which
    /// ends the loop through the catch.
    /// </summary>
    private async Task ReadLoop(Process node, IProgress<string>? progress)
    {
        try
        {
            while (await node.StandardOutput.ReadLineAsync() is { } line)
            {
                // Valid JSON that is not an object, such as an array or number, is skipped.
                if (JsonNode.Parse(line) is not JsonObject doc) continue;
                switch (doc["event"]?.GetValue<string>())
                {
                    case "progress":
                        // P0 formats the fraction as a whole percentage, so 0.5 shows as 50
                        // percent.
                        progress?.Report($"Downloading Voz {doc["fraction"]!.GetValue<double>():P0}");
                        break;
                    case "ready":
                        LoadSeconds = doc["loadSeconds"]!.GetValue<double>();
                        _ready!.TrySetResult();
                        break;
                    default:
                        // Any other event is treated as a reply. Lines without an id, or whose id
                        // is no longer pending, are dropped.
                        if (doc["id"]?.GetValue<int>() is { } id && _pending.TryRemove(id, out var tcs))
                            tcs.TrySetResult(doc);
                        break;
                }
            }
        }
        catch (Exception ex) { _ready?.TrySetException(ex); }
        // Reached at end of output or after a read error. -1 stands in when the process has not
        // yet exited.
        var err = new IOException($"Voz sidecar exited (code {(node.HasExited ? node.ExitCode : -1)}).");
        // TrySet calls do nothing on sources that already completed. Only those still waiting
        // receive the IOException.
        _ready?.TrySetException(err);
        foreach (var tcs in _pending.Values) tcs.TrySetException(err);
        _pending.Clear();
    }

    public async Task<TranscriptionResult> TranscribeAsync(float[] samples, CancellationToken ct = default)
    {
        // The SDK's known tail-word trap: pad 300 ms of trailing silence before transcribing.
        var padded = new float[samples.Length + 4_800];
        samples.CopyTo(padded, 0);
        // Reinterprets the floats as raw bytes in machine byte order, four bytes per sample,
        // without converting them.
        var bytes = MemoryMarshal.AsBytes(padded.AsSpan()).ToArray();

        var request = new JsonObject
        {
            ["op"] = "transcribe",
            ["samples"] = Convert.ToBase64String(bytes),
            ["sampleRate"] = 16000,
        };
        return await SendAsync(request, ct);
    }

    public Task<TranscriptionResult> TranscribeFileAsync(string path, CancellationToken ct = default)
    {
        var request = new JsonObject { ["op"] = "transcribeFile", ["path"] = path };
        return SendAsync(request, ct);
    }

    private async Task<TranscriptionResult> SendAsync(JsonObject request, CancellationToken ct)
    {
        await InitialiseAsync(null, ct);
        // Interlocked gives each concurrent caller a distinct id.
        request["id"] = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the line is written, so a fast reply always finds its
        // entry.
        _pending[(int)request["id"]!] = tcs;
        await _writeGate.WaitAsync(ct);
        try
        {
            await _node!.StandardInput.WriteLineAsync(request.ToJsonString());
            // Needed because AutoFlush is off. Without this flush the request could sit in the
            // buffer unsent.
            await _node.StandardInput.FlushAsync(ct);
        }
        finally { _writeGate.Release(); }
        // Completed by ReadLoop with the matching reply, or faulted if the process's output ends.
        var reply = await tcs.Task.WaitAsync(ct);
        if (reply["error"] is { } e) throw new InvalidOperationException($"Voz: {e}");
        var words = reply["words"]?.AsArray()
            .Select(static w => new TranscribedWord(w!["text"]!.GetValue<string>(),
                w["start"]!.GetValue<double>(), w["end"]!.GetValue<double>())).ToList() ?? [];
        // A missing "text" field yields an empty string; a missing "words" array yields no words.
        return new TranscriptionResult(reply["text"]?.GetValue<string>().Trim() ?? "", words);
    }

    public async ValueTask DisposeAsync()
    {
        if (_node is { HasExited: false })
        {
            // Closing stdin gives the process a chance to exit on its own. If it has not exited
            // within 3 s, the wait throws and the whole process tree is killed.
            try { _node.StandardInput.Close(); await _node.WaitForExitAsync(new CancellationTokenSource(3000).Token); }
            catch { try { _node.Kill(true); } catch { } }
        }
        _node?.Dispose();
        _node = null;
        // Clearing _ready lets a later InitialiseAsync start a fresh process.
        _ready = null;
    }
}
