using Scribe.Common.Models;
using Scribe.Common.Windows.Services;
using Scribe.Common.Windows.Utilities;
using Vortice.DXGI;

namespace Scribe.Common.Windows.Tests;

public class ScreenTests
{
    [Fact]
    public void CropIsThePartOfTheBoundsOnTheMonitorInItsOwnCoordinates()
    {
        // A 1280 × 1024 monitor placed to the right of a 1920-wide one.
        var monitor = new Rectangle(1920, 0, 1280, 1024);

        // A window hanging 100 px off the monitor's left edge and 24 px off its bottom.
        var (crop, offset) = DxgiUtilities.GetCrop(new Rectangle(1820, 900, 400, 148), monitor);

        // x 1820–2220 clipped to 1920–3200 leaves 300 px from monitor x 0. y 900–1048 clipped to
        // 1024 leaves 124 px. The offset of 100 is where the crop starts inside the window.
        Assert.Equal(new Rectangle(0, 900, 300, 124), crop);
        Assert.Equal(new Point(100, 0), offset);
        // A window wholly on another monitor gives an empty crop.
        Assert.Equal(Rectangle.Empty, DxgiUtilities.GetCrop(new Rectangle(0, 0, 100, 100), monitor).Crop);
    }

    /// <summary>
    /// Each pixel of an upright rectangle must be copied to where the shader's vertex stage samples
    /// it back from, or a rotated monitor's screenshot comes out scrambled.
    /// </summary>
    [Theory]
    [InlineData(ModeRotation.Identity, 0)]
    [InlineData(ModeRotation.Rotate90, 1)]
    [InlineData(ModeRotation.Rotate180, 2)]
    [InlineData(ModeRotation.Rotate270, 3)]
    public void RotatedCropsLandWhereTheShaderSamples(ModeRotation rotation, int quarterTurns)
    {
        var size = new Dimension(8, 5);
        // Odd quarter turns swap the stored width and height.
        var stored = quarterTurns % 2 == 1 ? new Dimension(size.Height, size.Width) : size;
        Assert.Equal(quarterTurns, DxgiUtilities.GetQuarterTurns(rotation));

        for (var x = 0; x < size.Width; x++)
        {
            for (var y = 0; y < size.Height; y++)
            {
                // The pixel centre in 0–1 texture coordinates.
                var (u, v) = ((x + 0.5) / size.Width, (y + 0.5) / size.Height);
                // The coordinate the shader samples for each quarter turn.
                var (su, sv) = quarterTurns switch
                {
                    1 => (v, 1 - u),
                    2 => (1 - u, 1 - v),
                    3 => (1 - v, u),
                    _ => (u, v)
                };

                var pixel = DxgiUtilities.RotateCrop(new Rectangle(x, y, 1, 1), size, rotation);

                // Truncating the sampled centre must land on the same single pixel.
                Assert.Equal(new Rectangle((int)(su * stored.Width), (int)(sv * stored.Height), 1, 1), pixel);
            }
        }

        // The full rectangle must map to the full stored texture.
        Assert.Equal(new Rectangle(0, 0, stored.Width, stored.Height), DxgiUtilities.RotateCrop(new Rectangle(0, 0, size.Width, size.Height), size, rotation));
    }

    [Fact]
    public void DownscalingKeepsTheAspectRatioAndNeverEnlarges()
    {
        var maximum = new Dimension(1920, 1080);

        // 3840 × 2160 scales by exactly 0.5.
        Assert.Equal(new Dimension(1920, 1080), WindowsScreenCaptureService.GetDownscaledSize(new Dimension(3840, 2160), maximum));
        // Height binds: 1080 / 3000 = 0.36, and 1000 × 0.36 = 360.
        Assert.Equal(new Dimension(360, 1080), WindowsScreenCaptureService.GetDownscaledSize(new Dimension(1000, 3000), maximum));
        // A size already within the maximum is kept, never enlarged.
        Assert.Equal(new Dimension(800, 600), WindowsScreenCaptureService.GetDownscaledSize(new Dimension(800, 600), maximum));
        Assert.Equal(0.4f, WindowsScreenCaptureService.GetSdrWhiteScale(2500));
    }
}
