using Scribe.Common.Models;
using Vortice.DXGI;

using Rectangle = Scribe.Common.Models.Rectangle;

namespace Scribe.Common.Windows.Utilities;

/// <summary>
/// The geometry of a desktop duplication: which part of a monitor's frame a rectangle takes, and
/// where an upright rectangle lies in a frame that a rotated monitor stores unrotated.
/// </summary>
internal static class DxgiUtilities
{
	/// <summary>
	/// The part of the bounds that lies on the monitor, in the monitor's own coordinates, and
	/// where that part starts within the bounds. Empty when they don't overlap.
	/// </summary>
	internal static (Rectangle Crop, Point Offset) GetCrop(Rectangle bounds, Rectangle monitor)
	{
		Rectangle visible = bounds.ClipTo(monitor);

		return visible.IsEmpty
			? (Rectangle.Empty, new Point(0, 0))
			: (visible.Translate(-monitor.X, -monitor.Y), new Point(visible.X - bounds.X, visible.Y - bounds.Y));
	}

	/// <summary>
	/// Clockwise quarter turns from the stored frame to the upright desktop: 0 to 3.
	/// </summary>
	internal static int GetQuarterTurns(ModeRotation rotation) => rotation switch
	{
		ModeRotation.Rotate90 => 1,
		ModeRotation.Rotate180 => 2,
		ModeRotation.Rotate270 => 3,
		_ => 0
	};

	/// <summary>
	/// Maps a rectangle of an upright area of the given size to the same pixels in the area as
	/// stored, the way the shader's vertex stage maps them back. Example: turned 90 degrees, the
	/// top-left 10x20 of a 100x50 area is stored at (0, 90) as 20x10.
	/// </summary>
	internal static Rectangle RotateCrop(Rectangle crop, Dimension size, ModeRotation rotation) => GetQuarterTurns(rotation) switch
	{
		1 => new Rectangle(crop.Y, size.Width - crop.Right, crop.Height, crop.Width),
		2 => new Rectangle(size.Width - crop.Right, size.Height - crop.Bottom, crop.Width, crop.Height),
		3 => new Rectangle(size.Height - crop.Bottom, crop.X, crop.Height, crop.Width),
		_ => crop
	};
}
