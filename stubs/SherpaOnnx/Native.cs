// Stand-in for the SherpaOnnx C# API (NuGet not served): the calls into sherpa-onnx's C library
// (libsherpa-onnx-c-api.so from the npm package sherpa-onnx-linux-<arch>).
using System.Runtime.InteropServices;

namespace SherpaOnnx;

internal static class Native
{
    private const string Lib = "sherpa-onnx-c-api";

    [DllImport(Lib)] public static extern IntPtr SherpaOnnxCreateVoiceActivityDetector(ref VadConfig config, float bufferSizeInSeconds);
    [DllImport(Lib)] public static extern void SherpaOnnxDestroyVoiceActivityDetector(IntPtr vad);
    [DllImport(Lib)] public static extern void SherpaOnnxVoiceActivityDetectorAcceptWaveform(IntPtr vad, float[] samples, int n);
    [DllImport(Lib)] public static extern int SherpaOnnxVoiceActivityDetectorEmpty(IntPtr vad);
    [DllImport(Lib)] public static extern int SherpaOnnxVoiceActivityDetectorDetected(IntPtr vad);
    [DllImport(Lib)] public static extern void SherpaOnnxVoiceActivityDetectorPop(IntPtr vad);
    [DllImport(Lib)] public static extern void SherpaOnnxVoiceActivityDetectorFlush(IntPtr vad);
    [DllImport(Lib)] public static extern IntPtr SherpaOnnxVoiceActivityDetectorFront(IntPtr vad);
    [DllImport(Lib)] public static extern void SherpaOnnxDestroySpeechSegment(IntPtr segment);

    [DllImport(Lib)] public static extern IntPtr SherpaOnnxCreateOfflineRecognizer(IntPtr config);
    [DllImport(Lib)] public static extern void SherpaOnnxDestroyOfflineRecognizer(IntPtr recognizer);
    [DllImport(Lib)] public static extern IntPtr SherpaOnnxCreateOfflineStream(IntPtr recognizer);
    [DllImport(Lib)] public static extern void SherpaOnnxDestroyOfflineStream(IntPtr stream);
    [DllImport(Lib)] public static extern void SherpaOnnxAcceptWaveformOffline(IntPtr stream, int sampleRate, float[] samples, int n);
    [DllImport(Lib)] public static extern void SherpaOnnxDecodeOfflineStream(IntPtr recognizer, IntPtr stream);
    [DllImport(Lib)] public static extern IntPtr SherpaOnnxGetOfflineStreamResult(IntPtr stream);
    [DllImport(Lib)] public static extern void SherpaOnnxDestroyOfflineRecognizerResult(IntPtr result);

    /// <summary>The C struct SherpaOnnxVadModelConfig: Silero settings, the shared ones, then Ten VAD (left zero).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VadConfig
    {
        public SileroConfig Silero;
        public int SampleRate;
        public int NumThreads;
        public IntPtr Provider;
        public int Debug;
        public SileroConfig TenVad;
    }

    /// <summary>The C structs SherpaOnnxSileroVadModelConfig and SherpaOnnxTenVadModelConfig, alike.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SileroConfig
    {
        public IntPtr Model;
        public float Threshold;
        public float MinSilenceDuration;
        public float MinSpeechDuration;
        public int WindowSize;
        public float MaxSpeechDuration;
    }

    /// <summary>The C struct SherpaOnnxSpeechSegment.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Segment
    {
        public int Start;
        public IntPtr Samples;
        public int Count;
    }

    /// <summary>UTF-8 copies of strings for one native call, freed together.</summary>
    public sealed class Strings : IDisposable
    {
        private readonly List<IntPtr> _copies = new();

        public IntPtr this[string? text]
        {
            get
            {
                var copy = Marshal.StringToCoTaskMemUTF8(text ?? "");
                _copies.Add(copy);
                return copy;
            }
        }

        public void Dispose() => _copies.ForEach(Marshal.FreeCoTaskMem);
    }
}
