/*
 * Divider entry among mini-capture controls; it holds no state and disposes nothing.
 */
using System;

namespace Scribe.Avalonia.Desktop.ViewModels.MiniCaptureControls;

public class MiniCaptureSeparator : IMiniCaptureControlViewModel, IDisposable
{
    public void Dispose()
    {
    }
}
