namespace Scribe.App;

/// <summary>An input device in a picker.</summary>
public sealed record DeviceItem(string Id, string Name);
