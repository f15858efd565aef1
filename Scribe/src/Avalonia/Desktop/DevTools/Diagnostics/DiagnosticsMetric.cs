namespace Scribe.Avalonia.Desktop.DevTools.Diagnostics;

/// <summary>
/// One column of one stream.
///
/// <para>Compared by value so that stepping away and stepping back to the
/// same metric seats the new copy on the equal entry rather than losing
/// the selection.</para>
/// </summary>
public class DiagnosticsMetric
{
    public string Column { get; }

    public string Display => $"{Stream}: {Column}";

    public string Stream { get; }

    public DiagnosticsMetric(string stream, string column)
    {
        Stream = stream;
        Column = column;
    }

    /// <summary>
    /// Stream and Column are compared with ordinal string equality; this overload does not override
    /// object.Equals, and the metric selection code calls it directly.
    /// </summary>
    public bool Equals(DiagnosticsMetric? other)
        => other != null && other.Stream == Stream && other.Column == Column;
}
