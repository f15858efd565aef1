namespace Scribe.Common.Models;

/// <summary>
/// A running application window that can be captured; implemented per platform.
/// </summary>
public interface IApplicationAbstraction : IDisposable
{
    Rectangle Bounds { get; }

    /// <summary>
    /// The window's icon as PNG bytes, or null.
    /// </summary>
    byte[] Icon { get; }

    bool IsMaximized { get; }

    bool IsMinimized { get; }

    string Name { get; }

    bool IsInBounds(Point point);
}
