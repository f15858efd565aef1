using System.Windows.Media;

namespace Scribe.App;

/// <summary>A finished line in the transcript list.</summary>
public sealed record SegmentRow(long Id, string Stamp, string Speaker, string Text, Brush Brush);
