namespace Scribe.Common.Services.Products;

/// <summary>
/// Service for managing Agentic Capture Parameters that affect its behavior.
/// </summary>
public interface IAgenticCaptureService
{
  /// <summary>
  /// Pause recording of direct actions (excluded apps, locked screen, etc)
  /// for a duration in hours.
  /// </summary>
  void Pause(double hours);
  
  /// <summary>
  /// Resume recording of direct actions.
  /// </summary>
  void Resume();
}
