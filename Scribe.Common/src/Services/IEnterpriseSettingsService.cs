using System;
using Scribe.Common.Models;

namespace Scribe.Common.Services;

/// <summary>
/// Interface for the enterprise settings service.
/// </summary>
public interface IEnterpriseSettingsService : IDisposable
{
  /// <summary>
  /// Settings that were provided by a managed file.
  /// Each property of this instance will have the value null if it was not represented in a file-based enterprise configuration.
  /// </summary>
  EnterpriseSettings FileSettings { get; }

  /// <summary>
  /// Gets the persisted enterprise settings file status.
  /// </summary>
  /// <value>
  /// The persisted enterprise settings file status.
  /// </value>
  EnterpriseSettingsFileStatus FileStatus { get; }
  
  /// <summary>
  /// All of the enterprise settings.
  /// </summary>
  EnterpriseSettings Settings { get; }
  
  /// <summary>
  /// Loads the enterprise settings.
  /// </summary>
  void Load();

  /// <summary>
  /// Begins observing for changes to settings and persists all future updates.
  /// </summary>
  void Start();
  
  /// <summary>
  /// Stops observing for changes to settings and stops persisting updates.
  /// </summary>
  void Stop();
}
