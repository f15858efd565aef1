using System;

namespace Scribe.Common.Services;

/// <summary>
/// The interface for the process communication service.
/// </summary>
public interface IProcessCommunicationService : IDisposable
{
  /// <summary>
  /// Message to send to activate the primary/main process.
  /// </summary>
  public const string ActivateMessage = "activate";
  
  /// <summary>
  /// True if the service is running as a client or server, false otherwise.
  /// </summary>
  bool IsRunning { get; }
  
  /// <summary>
  /// Sends a message to another process.
  /// </summary>
  void Send(string message);
  
  /// <summary>
  /// Starts the connection between the processes.
  /// </summary>
  /// <param name="handleMessage">Called when a remote process sends a message</param>
  void Start(Action<string> handleMessage);
  
  /// <summary>
  /// Stops the connection between the processes.
  /// </summary>
  void Stop();
}
