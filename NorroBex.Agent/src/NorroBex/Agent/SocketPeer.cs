/*
 * Sends JSON-serialized objects over a client WebSocket and reads one JSON object per text
 * message. Send holds a single-slot semaphore, so concurrent senders never interleave frames;
 * Receive takes no lock.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroBex.Agent;

public sealed class SocketPeer(ClientWebSocket socket)
{
    private ClientWebSocket _socket = socket;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public async Task Send(object message, CancellationToken cancellation = default)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        await _sendLock.WaitAsync(cancellation);
        try { await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellation); }
        finally { _sendLock.Release(); }
    }

    public async Task<JsonObject?> Receive(CancellationToken cancellation)
    {
        var buffer = new byte[64 * 1024];
        using var stream = new MemoryStream();
        while (true)
        {
            var result = await _socket.ReceiveAsync(buffer, cancellation);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            // Binary frames are skipped, and their bytes are never added to the message.
            if (result.MessageType != WebSocketMessageType.Text) continue;
            stream.Write(buffer, 0, result.Count);
            // A message over 64 KiB is treated like a close and yields null.
            if (stream.Length > 64 * 1024) return null;
            if (result.EndOfMessage) break;
        }
        // Valid JSON that is not an object yields null, while malformed JSON throws.
        return JsonNode.Parse(stream.ToArray()) as JsonObject;
    }
}
