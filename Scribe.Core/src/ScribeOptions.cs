namespace Scribe.Core;

/// <summary>Which LLM server a summary or polish request is sent to.</summary>
public enum LlmProviderKind
{
    /// <summary>LM Studio. The default.</summary>
    LmStudio,

    /// <summary>Ollama.</summary>
    Ollama,

    /// <summary>A remote server.</summary>
    Server,
}

/// <summary>Which speech recogniser a session runs.</summary>
public enum TranscriptionEngine
{
    /// <summary>Whisper.net, local.</summary>
    Whisper,

    /// <summary>sherpa-onnx with NVIDIA Parakeet, local.</summary>
    Parakeet,

    /// <summary>Voz, local.</summary>
    Voz,

    /// <summary>A remote transcription server.</summary>
    Server,
}
