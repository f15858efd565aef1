// Stand-in for the SherpaOnnx C# API (NuGet not served): non-streaming speech recognition with a
// transducer model, handed on to sherpa-onnx's C library.
using System.Runtime.InteropServices;

namespace SherpaOnnx;

public sealed class FeatureConfig
{
    public int SampleRate { get; set; } = 16000;
    public int FeatureDim { get; set; } = 80;
}

public sealed class OfflineTransducerModelConfig
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Joiner { get; set; } = "";
}

public sealed class OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer { get; } = new();
    public string Tokens { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
    public string ModelType { get; set; } = "";
}

public sealed class OfflineRecognizerConfig
{
    public FeatureConfig FeatConfig { get; } = new();
    public OfflineModelConfig ModelConfig { get; } = new();
    public string DecodingMethod { get; set; } = "greedy_search";
}

/// <summary>What a decoded stream holds: the text, and each token with its start time in seconds.</summary>
public sealed record OfflineRecognizerResult(string Text, string[] Tokens, float[] Timestamps);

public sealed class OfflineRecognizer : IDisposable
{
    // Byte offsets into the C struct SherpaOnnxOfflineRecognizerConfig (sherpa-onnx 2.0.3, 64-bit):
    // feat_config, then model_config (transducer, paraformer, nemo_ctc, whisper, tdnn, tokens,
    // num_threads, debug, provider, model_type, … 504 bytes), lm_config (16 bytes), decoding_method.
    // Every field not set here stays zero, which the library reads as its default.
    private const int ConfigSize = 1024;
    private const int SampleRate = 0, FeatureDim = 4, Encoder = 8, Decoder = 16, Joiner = 24;
    private const int Tokens = 104, NumThreads = 112, Provider = 120, ModelType = 128, DecodingMethod = 528;

    private IntPtr _recognizer;

    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        using var strings = new Native.Strings();
        var native = Marshal.AllocHGlobal(ConfigSize);
        try
        {
            Marshal.Copy(new byte[ConfigSize], 0, native, ConfigSize);
            Marshal.WriteInt32(native, SampleRate, config.FeatConfig.SampleRate);
            Marshal.WriteInt32(native, FeatureDim, config.FeatConfig.FeatureDim);
            Marshal.WriteIntPtr(native, Encoder, strings[config.ModelConfig.Transducer.Encoder]);
            Marshal.WriteIntPtr(native, Decoder, strings[config.ModelConfig.Transducer.Decoder]);
            Marshal.WriteIntPtr(native, Joiner, strings[config.ModelConfig.Transducer.Joiner]);
            Marshal.WriteIntPtr(native, Tokens, strings[config.ModelConfig.Tokens]);
            Marshal.WriteInt32(native, NumThreads, config.ModelConfig.NumThreads);
            Marshal.WriteIntPtr(native, Provider, strings[config.ModelConfig.Provider]);
            Marshal.WriteIntPtr(native, ModelType, strings[config.ModelConfig.ModelType]);
            Marshal.WriteIntPtr(native, DecodingMethod, strings[config.DecodingMethod]);
            _recognizer = Native.SherpaOnnxCreateOfflineRecognizer(native);
        }
        finally
        {
            Marshal.FreeHGlobal(native);
        }

        if (_recognizer == IntPtr.Zero)
            throw new InvalidOperationException("sherpa-onnx could not load the model " + config.ModelConfig.Transducer.Encoder);
    }

    public OfflineStream CreateStream() => new(Native.SherpaOnnxCreateOfflineStream(_recognizer));

    public void Decode(OfflineStream stream) => Native.SherpaOnnxDecodeOfflineStream(_recognizer, stream.Handle);

    public void Dispose()
    {
        if (_recognizer == IntPtr.Zero) return;
        Native.SherpaOnnxDestroyOfflineRecognizer(_recognizer);
        _recognizer = IntPtr.Zero;
    }
}

/// <summary>One utterance to decode.</summary>
public sealed class OfflineStream : IDisposable
{
    internal OfflineStream(IntPtr handle) => Handle = handle;

    internal IntPtr Handle { get; private set; }

    public void AcceptWaveform(int sampleRate, float[] samples) =>
        Native.SherpaOnnxAcceptWaveformOffline(Handle, sampleRate, samples, samples.Length);

    /// <summary>
    /// Read from the C struct SherpaOnnxOfflineRecognizerResult: text, timestamps, count, tokens,
    /// tokens_arr (pointers at 0, 8, 24 and 32, the count at 16).
    /// </summary>
    public OfflineRecognizerResult Result
    {
        get
        {
            var result = Native.SherpaOnnxGetOfflineStreamResult(Handle);
            try
            {
                var count = Marshal.ReadInt32(result, 16);
                var times = Marshal.ReadIntPtr(result, 8);
                var tokenArray = Marshal.ReadIntPtr(result, 32);
                var timestamps = new float[times == IntPtr.Zero ? 0 : count];
                if (timestamps.Length > 0) Marshal.Copy(times, timestamps, 0, count);
                var tokens = new string[count];
                for (var i = 0; i < count; i++)
                    tokens[i] = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(tokenArray, i * IntPtr.Size)) ?? "";
                return new OfflineRecognizerResult(Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(result, 0)) ?? "", tokens, timestamps);
            }
            finally
            {
                Native.SherpaOnnxDestroyOfflineRecognizerResult(result);
            }
        }
    }

    public void Dispose()
    {
        if (Handle == IntPtr.Zero) return;
        Native.SherpaOnnxDestroyOfflineStream(Handle);
        Handle = IntPtr.Zero;
    }
}
