// Stand-in for the SherpaOnnx C# API (NuGet not served): Silero voice activity detection, handed on
// to sherpa-onnx's C library.
using System.Runtime.InteropServices;

namespace SherpaOnnx;

public sealed class SileroVadModelConfig
{
    public string Model { get; set; } = "";
    public float Threshold { get; set; } = 0.5f;
    public float MinSilenceDuration { get; set; } = 0.5f;
    public float MinSpeechDuration { get; set; } = 0.25f;
    public float MaxSpeechDuration { get; set; } = 20f;
    public int WindowSize { get; set; } = 512;
}

public sealed class VadModelConfig
{
    public SileroVadModelConfig SileroVad { get; } = new();
    public int SampleRate { get; set; } = 16000;
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
}

/// <summary>A finished stretch of speech: its first sample's position in the stream and its samples.</summary>
public sealed record SpeechSegment(int Start, float[] Samples);

/// <summary>Finds speech in a stream of samples and queues each finished segment.</summary>
public sealed class VoiceActivityDetector : IDisposable
{
    private IntPtr _vad;

    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds)
    {
        using var strings = new Native.Strings();
        var native = new Native.VadConfig
        {
            Silero = new Native.SileroConfig
            {
                Model = strings[config.SileroVad.Model],
                Threshold = config.SileroVad.Threshold,
                MinSilenceDuration = config.SileroVad.MinSilenceDuration,
                MinSpeechDuration = config.SileroVad.MinSpeechDuration,
                WindowSize = config.SileroVad.WindowSize,
                MaxSpeechDuration = config.SileroVad.MaxSpeechDuration,
            },
            SampleRate = config.SampleRate,
            NumThreads = config.NumThreads,
            Provider = strings[config.Provider],
        };
        _vad = Native.SherpaOnnxCreateVoiceActivityDetector(ref native, bufferSizeInSeconds);
        if (_vad == IntPtr.Zero)
            throw new InvalidOperationException("sherpa-onnx could not load the VAD model " + config.SileroVad.Model);
    }

    public void AcceptWaveform(float[] samples) =>
        Native.SherpaOnnxVoiceActivityDetectorAcceptWaveform(_vad, samples, samples.Length);

    public bool IsSpeechDetected() => Native.SherpaOnnxVoiceActivityDetectorDetected(_vad) != 0;

    public bool IsEmpty() => Native.SherpaOnnxVoiceActivityDetectorEmpty(_vad) != 0;

    /// <summary>The oldest queued segment, copied out of native memory; it stays queued until <see cref="Pop"/>.</summary>
    public SpeechSegment Front()
    {
        var pointer = Native.SherpaOnnxVoiceActivityDetectorFront(_vad);
        try
        {
            var segment = Marshal.PtrToStructure<Native.Segment>(pointer);
            var samples = new float[segment.Count];
            Marshal.Copy(segment.Samples, samples, 0, segment.Count);
            return new SpeechSegment(segment.Start, samples);
        }
        finally
        {
            Native.SherpaOnnxDestroySpeechSegment(pointer);
        }
    }

    public void Pop() => Native.SherpaOnnxVoiceActivityDetectorPop(_vad);

    /// <summary>Ends the speech in progress, so it is queued without waiting for silence.</summary>
    public void Flush() => Native.SherpaOnnxVoiceActivityDetectorFlush(_vad);

    public void Dispose()
    {
        if (_vad == IntPtr.Zero) return;
        Native.SherpaOnnxDestroyVoiceActivityDetector(_vad);
        _vad = IntPtr.Zero;
    }
}
