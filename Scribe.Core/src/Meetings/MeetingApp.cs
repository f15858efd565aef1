namespace Scribe.Core.Meetings;

/// <summary>One application currently listening to the microphone.</summary>
public sealed record MeetingApp(string Name, string RegistryKey, DateTime Since);
