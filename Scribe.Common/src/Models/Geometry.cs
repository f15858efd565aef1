namespace Scribe.Common.Models;

/// <summary>
/// A point in screen pixels. Serialized as {"x", "y"}.
/// </summary>
public readonly record struct Point([property: JsonPropertyName("x")] int X, [property: JsonPropertyName("y")] int Y);

/// <summary>
/// A size in pixels. Serialized as {"width", "height"}.
/// </summary>
public readonly record struct Dimension([property: JsonPropertyName("width")] int Width, [property: JsonPropertyName("height")] int Height)
{
    public static Dimension Empty { get; } = new(0, 0);
}

/// <summary>
/// An axis-aligned rectangle in screen pixels; Right and Bottom are exclusive.
/// </summary>
public readonly record struct Rectangle(int X, int Y, int Width, int Height)
{
    public static Rectangle Empty { get; } = new(0, 0, 0, 0);

    [JsonIgnore]
    public int Bottom => Y + Height;

    [JsonIgnore]
    public Dimension Dimension => new(Width, Height);

    [JsonIgnore]
    public bool IsEmpty => Width <= 0 || Height <= 0;

    [JsonIgnore]
    public int Right => X + Width;

    /// <summary>
    /// The part of this rectangle inside the other one; Empty when they do not overlap.
    /// </summary>
    public Rectangle ClipTo(Rectangle other)
    {
        var left = Math.Max(X, other.X);
        var top = Math.Max(Y, other.Y);
        var right = Math.Min(Right, other.Right);
        var bottom = Math.Min(Bottom, other.Bottom);

        return right > left && bottom > top ? new Rectangle(left, top, right - left, bottom - top) : Empty;
    }

    public bool Contains(Point point) => point.X >= X && point.X < Right && point.Y >= Y && point.Y < Bottom;

    /// <summary>
    /// The middle, rounded towards the top-left corner.
    /// </summary>
    public Point GetCenter() => new(X + Width / 2, Y + Height / 2);

    /// <summary>
    /// The top-left corner.
    /// </summary>
    public Point GetPoint() => new(X, Y);

    public Rectangle Translate(int dx, int dy) => new(X + dx, Y + dy, Width, Height);
}
