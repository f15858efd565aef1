using System.IO;
using System.Buffers.Binary;
using Concentus;
using Concentus.Oggfile;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Scribe.Core.Audio;

/// <summary>
/// Reads and writes recordings as 16 kHz mono float samples. Ogg/Opus is decoded in-process
/// with Concentus; other containers go through Windows' own media stack (Media Foundation).
/// </summary>
public static class AudioFile
{
    /// <summary>File extensions accepted for import.</summary>
    public static readonly string[] Extensions =
        [".ogg", ".opus", ".oga", ".m4a", ".mp3", ".wav", ".aac", ".wma", ".flac", ".webm", ".mp4", ".mkv", ".mov", ".amr", ".3gp"];

    private static Serilog.ILogger Log => ScribeLog.For(typeof(AudioFile));

    /// <summary>
    /// Any supported file as 16 kHz mono samples: Ogg/Opus in-process, everything else (Ogg/Vorbis too) through
    /// Media Foundation, and through ffmpeg where Media Foundation can't read it.
    /// </summary>
    public static float[] Read16kMono(string path)
    {
        if (Path.GetExtension(path).ToLowerInvariant() is ".ogg" or ".opus" or ".oga" && IsOggOpus(path))
        {
            return ReadOggOpus(path).Samples;
        }

        try
        {
            return ReadWithMediaFoundation(path);
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or DllNotFoundException or NotSupportedException)
        {
            // No Media Foundation on this machine, or no codec in it for this file.
            Log.Information("Media Foundation can't read {File} ({Error}); trying ffmpeg", path, e.Message);
            return ReadWithFfmpeg(path);
        }
    }

    /// <summary>An Ogg stream whose first packet is the Opus header; Vorbis or FLAC in Ogg is not.</summary>
    private static bool IsOggOpus(string path)
    {
        var page = new byte[27 + 255 + 8];
        int read;
        using (var file = File.OpenRead(path))
        {
            read = file.ReadAtLeast(page, page.Length, throwOnEndOfStream: false);
        }

        // The first packet starts after the 27-byte page header and its lacing table.
        var data = read > 26 ? 27 + page[26] : page.Length;
        return read >= data + 8 && page.AsSpan(0, 4).SequenceEqual("OggS"u8) && page.AsSpan(data, 8).SequenceEqual("OpusHead"u8);
    }

    /// <summary>
    /// Ogg/Opus, read stream-level (RFC 3533) then packet-level (RFC 7845), decoded with
    /// Concentus.
    /// </summary>
    public static OpusDecodeResult ReadOggOpus(string path)
    {
        // The whole file is loaded into memory before parsing.
        var result = DecodeOpusPackets(ReadOggPackets(File.ReadAllBytes(path)));

        // No audio at all is an error, not an empty result.
        if (result.Samples.Length == 0)
        {
            throw new InvalidDataException("No Opus audio in " + Path.GetFileName(path) + ".");
        }

        return result;
    }

    /// <summary>
    /// Decodes Opus packets into 16 kHz mono floats, concealing packets that fail to decode
    /// and counting them.
    /// </summary>
    public static OpusDecodeResult DecodeOpusPackets(IEnumerable<byte[]> packets)
    {
        var decoder = OpusCodecFactory.CreateDecoder(16_000, 1); // mono
        var pcm = new short[1920]; // 120 ms at 16 kHz, the Opus per-packet maximum
        var samples = new List<float>();
        var failed = 0;
        var lastFrame = 320; // 20 ms, until a packet says otherwise

        foreach (var packet in packets)
        {
            int decoded;
            try
            {
                // Returns the number of samples decoded into pcm, or a negative code on failure.
                decoded = decoder.Decode(packet, pcm, pcm.Length);
            }
            catch (Exception e) when (e is OpusException or ArgumentException or IndexOutOfRangeException)
            {
                // A thrown decode error is handled the same way as a negative return.
                decoded = -1;
            }

            if (decoded < 0)
            {
                failed++;
                // Concealment still yields samples, so a bad packet keeps its place in the
                // timeline instead of shortening it.
                decoded = Conceal(decoder, packet, pcm, 16_000, lastFrame);
            }
            else
            {
                // Only good packets update lastFrame, so concealment never takes its length from a
                // failed packet.
                lastFrame = decoded;
            }

            for (var i = 0; i < decoded; i++)
            {
                // Dividing by 32768 maps 16-bit PCM to [-1, 1).
                samples.Add(pcm[i] / 32768f);
            }
        }

        return new OpusDecodeResult(samples.ToArray(), failed);
    }


    /// <summary>
    /// The decoder cannot resynchronise after an invalid packet, it has to be told the packet
    /// was lost. Asked for the packet's own frame size first; when even that header is
    /// unreadable, the last good frame size is used, and if the decoder still fails, one frame
    /// of silence is substituted.
    /// </summary>
    private static int Conceal(IOpusDecoder decoder, byte[] packet, short[] pcm, int rate, int lastFrame)
    {
        int frame;
        try
        {
            // Frame size read from the packet's TOC header. A 20 ms packet gives 320 samples at 16
            // kHz.
            frame = Concentus.Structs.OpusPacketInfo.GetNumSamples(packet, rate);
        }
        catch (Exception e) when (e is OpusException or ArgumentException or IndexOutOfRangeException)
        {
            frame = 0;
        }

        if (frame <= 0)
        {
            frame = lastFrame;
        }

        // Never ask for more than pcm can hold (1920 samples).
        frame = Math.Min(frame, pcm.Length);
        try
        {
            // An empty packet tells the decoder the packet was lost, so it runs loss concealment.
            return decoder.Decode([], pcm, frame);
        }
        catch (Exception e) when (e is OpusException or ArgumentException or IndexOutOfRangeException)
        {
            Array.Clear(pcm, 0, frame); // silence, never stale samples from the packet before
            return frame;
        }
    }

    /// <summary>An Ogg file's logical packets, Opus header packets skipped. A packet continues across a page when its last lacing value is 255.</summary>
    public static IEnumerable<byte[]> ReadOggPackets(byte[] ogg)
    {
        var packet = new List<byte>();
        var pos = 0;
        // Each page starts with a 27-byte header beginning "OggS". Parsing stops at the first
        // bytes that are not a page.
        while (pos + 27 <= ogg.Length && ogg.AsSpan(pos, 4).SequenceEqual("OggS"u8))
        {
            // Header byte 26 is the segment count, and the lacing table follows immediately.
            var segments = ogg[pos + 26];
            var data = pos + 27 + segments;
            // A truncated page ends the stream. Packets already yielded are kept, and a packet in
            // progress is dropped.
            if (data > ogg.Length)
            {
                yield break;
            }

            for (var i = 0; i < segments; i++)
            {
                var length = ogg[pos + 27 + i];
                if (data + length > ogg.Length)
                {
                    yield break;
                }

                packet.AddRange(ogg.AsSpan(data, length));
                data += length;
                // A lacing value below 255 ends the packet. Since packet persists across loop
                // iterations, a run of 255s carries it onto the next page.
                if (length != 255)
                {
                    var complete = packet.ToArray();
                    packet.Clear();
                    // Header packets are recognised by their 8-byte magic. Empty packets are never
                    // yielded.
                    if ((complete.Length < 8 || (!complete.AsSpan(0, 8).SequenceEqual("OpusHead"u8)
                        && !complete.AsSpan(0, 8).SequenceEqual("OpusTags"u8))) && complete.Length > 0)
                    {
                        yield return complete;
                    }
                }
            }

            // The next page begins right after this page's segment data.
            pos = data;
        }
    }

    /// <summary>
    /// Replaces a WAV with Ogg/Opus, re-encoded at 16 kHz and 24 kbps, and returns the new path.
    ///
    /// Best-effort: a failure keeps the WAV rather than losing the audio.
    /// </summary>
    public static string? TryCompressToOpus(string wavPath)
    {
        if (!File.Exists(wavPath))
        {
            return null;
        }

        float[] samples;
        // The .ogg is written beside the WAV with the same base name.
        var result = Path.ChangeExtension(wavPath, ".ogg");
        try
        {
            samples = Read16kMono(wavPath);

            WriteOggOpus(result, samples);
            // Empty output counts as failure, and the WAV is kept.
            if (new FileInfo(result).Length == 0)
            {
                return null;
            }

            // The WAV is deleted only after a non-empty .ogg exists.
            File.Delete(wavPath);
            return result;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or System.Runtime.InteropServices.COMException or ArgumentException or NotSupportedException)
        {
            // Only these exception types fall back to keeping the WAV; any other exception
            // propagates to the caller.
            Log.Warning(e, "Compressing {Wav} to Opus failed; keeping the WAV", wavPath);
            try
            {
                // Removes any partial .ogg. File.Delete does not throw when the file is absent.
                File.Delete(result);
            }
            catch (IOException)
            {
            }

            return null;
        }
    }

    /// <summary>Writes 16 kHz mono samples as Ogg/Opus at 24 kbps.</summary>
    public static void WriteOggOpus(string path, float[] samples16k)
    {
        // The VOIP application mode at 24 kbps.
        var encoder = OpusCodecFactory.CreateEncoder(16_000, 1, Concentus.Enums.OpusApplication.OPUS_APPLICATION_VOIP);
        encoder.Bitrate = 24_000;
        using var stream = File.Create(path);
        var writer = new OpusOggWriteStream(encoder, stream, new OpusTags(), 16_000);
        writer.WriteSamples(samples16k, 0, samples16k.Length);
        // Finish flushes the final page; without it the file is incomplete.
        writer.Finish();
    }

    /// <summary>ffmpeg for formats Media Foundation will not read on a given Windows install.</summary>
    private static float[] ReadWithFfmpeg(string path)
    {
        // The file is an argument array, not a string to quote.
        var input = new System.Diagnostics.ProcessStartInfo("ffmpeg")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Raw 32-bit little-endian float, mono, 16 kHz, written to stdout. -nostdin stops ffmpeg
        // waiting for input, and -vn drops any video.
        foreach (var arg in new[] { "-v", "error", "-nostdin", "-i", path, "-vn", "-f", "f32le", "-ac", "1", "-ar", "16000", "-" })
        {
            input.ArgumentList.Add(arg);
        }

        System.Diagnostics.Process? ffmpeg;
        try
        {
            // Win32Exception here means the executable could not be started, for example when it
            // is not on PATH.
            ffmpeg = System.Diagnostics.Process.Start(input);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            throw new NotSupportedException("Can't decode " + Path.GetFileName(path) +
                ": install ffmpeg (winget install Gyan.FFmpeg) for Ogg/Opus voice notes.");
        }

        using (ffmpeg)
        {
            // stderr is read concurrently so a full error pipe cannot stall ffmpeg while stdout is
            // being copied.
            var errorTask = ffmpeg!.StandardError.ReadToEndAsync();
            using var pcm = new MemoryStream();
            ffmpeg.StandardOutput.BaseStream.CopyTo(pcm);
            ffmpeg.WaitForExit();
            if (ffmpeg.ExitCode != 0)
            {
                throw new InvalidDataException("ffmpeg could not read " + Path.GetFileName(path) + ": " + errorTask.Result.Trim());
            }

            var bytes = pcm.ToArray();
            // Each f32le sample is 4 bytes, and trailing partial bytes are dropped.
            var samples = new float[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 4);
            return samples;
        }
    }

    /// <summary>Reads an audio container via Media Foundation and returns 16 kHz mono samples.</summary>
    private static float[] ReadWithMediaFoundation(string path)
    {
        using var reader = new MediaFoundationReader(path);
        ISampleProvider source = reader.ToSampleProvider();
        // Stereo is mixed to mono. More than two channels is rejected below.
        if (source.WaveFormat.Channels == 2)
        {
            source = new StereoToMonoSampleProvider(source);
        }
        else if (source.WaveFormat.Channels > 2)
        {
            throw new NotSupportedException("More than two channels.");
        }

        if (source.WaveFormat.SampleRate != 16_000)
        {
            source = new WdlResamplingSampleProvider(source, 16_000);
        }

        var result = new List<float>();
        var buffer = new float[16_000];
        int n;
        while ((n = source.Read(buffer)) > 0)
        {
            result.AddRange(buffer.AsSpan(0, n));
        }

        return result.ToArray();
    }

    /// <summary>Saves mono 16 kHz samples as a 16-bit PCM WAV.</summary>
    public static void Write16kMono(string path, ReadOnlySpan<float> samples)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(16_000, 16, 1));
        WriteSamples(writer, samples);
    }

    internal static void WriteSamples(WaveFileWriter writer, ReadOnlySpan<float> samples)
    {
        // Two bytes per 16-bit sample.
        var pcm = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
        {
            // Scaled and clamped before the cast. 1.0 becomes 32767, and -1.2 clamps to -32768
            // instead of wrapping.
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(2 * i), (short)Math.Clamp(samples[i] * 32767f, -32768f, 32767f));
        }

        writer.Write(pcm, 0, pcm.Length);
    }

}

/// <summary>
/// A file's decoded audio and how many packets were concealed rather than decoded.
/// </summary>
public sealed record OpusDecodeResult(float[] Samples, int FailedPackets);
