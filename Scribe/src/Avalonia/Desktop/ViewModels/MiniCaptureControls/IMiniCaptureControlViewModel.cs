using System;

namespace Scribe.Avalonia.Desktop.ViewModels.MiniCaptureControls;

/// <summary>
/// An item of the mini capture controls bar: a button or a separator.
/// </summary>
public interface IMiniCaptureControlViewModel : IDisposable
{
}
