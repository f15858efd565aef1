/*
 * Declares a disposable WebSocket client contract built on System.Net.WebSockets types, covering
 * connection state, close status, connecting, sending, receiving, closing and aborting.
 */
using System;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace Scribe.Common.Services;

/// <summary>
/// A WebSocket client interface that abstracts the underlying implementation.
/// </summary>
public interface IWebSocketClient : IDisposable
{
  WebSocketCloseStatus? CloseStatus { get; }
  string CloseStatusDescription { get; }
  WebSocketState State { get; }

  void Abort();
  Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription);
  Task ConnectAsync(Uri uri);
  /// <summary>
  /// The returned WebSocketReceiveResult reports the byte count and message type written into the
  /// caller's buffer.
  /// </summary>
  Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer);
  Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage);
}
