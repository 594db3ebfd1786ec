using System.Net.WebSockets;
using System.Text.Json;
using BrariRo.Service.State;

namespace BrariRo.Service.Web;

/// <summary>
/// Maps the /ws live-state WebSocket.
/// </summary>
public static class WebSocketEndpoint
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// /ws: a WebSocket that sends the state cache's snapshot as JSON about once a second until the
    /// client closes it. A plain HTTP request there gets 400.
    /// </summary>
    public static WebApplication MapWebSocketEndpoint(this WebApplication app)
    {
        app.Map("/ws", async (HttpContext context, StateCache cache) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            // Cancelled by the client's abort or by the receive loop, either of which ends the
            // sending.
            using var closed = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            // The receive loop notices the client's close (and answers it); messages are ignored.
            var receiving = Task.Run(async () =>
            {
                // Messages are discarded, so a small buffer does.
                var buffer = new byte[1024];
                try
                {
                    while (!closed.IsCancellationRequested)
                    {
                        var result = await socket.ReceiveAsync(buffer, closed.Token);
                        if (result.MessageType == WebSocketMessageType.Close) break;
                    }
                }
                catch { }
                // However the receive loop ends, the send loop stops too.
                closed.Cancel();
            });

            try
            {
                while (!closed.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    var json = JsonSerializer.SerializeToUtf8Bytes(cache.GetSnapshot());
                    // Each snapshot goes out as one whole text message.
                    await socket.SendAsync(json, WebSocketMessageType.Text, true, closed.Token);
                    await Task.Delay(Interval, closed.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (WebSocketException) { }

            // A close is only sent in states that allow it; in CloseReceived it answers the
            // client's close.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                catch { }
            }
            // The receive loop finishes before the socket is disposed.
            await receiving;
        });
        return app;
    }
}
