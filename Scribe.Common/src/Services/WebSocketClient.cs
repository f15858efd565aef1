using System.Net.WebSockets;

namespace Scribe.Common.Services;

/// <summary>
/// An IWebSocketClient over ClientWebSocket. With a redirect address, ConnectAsync keeps the
/// query of the address it is given and takes everything else from the redirect.
/// </summary>
public sealed class WebSocketClient(string? redirectAddress = null) : IWebSocketClient
{
    private readonly ClientWebSocket socket = new();

    public WebSocketCloseStatus? CloseStatus => socket.CloseStatus;

    public string CloseStatusDescription => socket.CloseStatusDescription ?? string.Empty;

    public WebSocketState State => socket.State;

    public void Abort() => socket.Abort();

    public Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription) =>
        socket.CloseAsync(closeStatus, statusDescription, CancellationToken.None);

    public Task ConnectAsync(Uri uri) => socket.ConnectAsync(Redirect(uri, redirectAddress), CancellationToken.None);

    public void Dispose() => socket.Dispose();

    public Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer) => socket.ReceiveAsync(buffer, CancellationToken.None);

    public Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage) =>
        socket.SendAsync(buffer, messageType, endOfMessage, CancellationToken.None);

    internal static Uri Redirect(Uri uri, string? redirectAddress) =>
        string.IsNullOrEmpty(redirectAddress) ? uri : new UriBuilder(redirectAddress) { Query = uri.Query.TrimStart('?') }.Uri;
}
