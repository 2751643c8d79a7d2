// Stand-in for the NorroBex hub, which can't be had here. It pairs one agent (--pair DIR writes
// DIR/agent.json with a new device token), accepts that agent's socket at /v3/agent, and plays the
// technician: POST /v3/technician sends the body to the agent and answers with the agent's reply
// to it.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroBex.Shared;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
var hubUrl = (builder.Configuration["urls"] ?? "http://127.0.0.1:5080").Split(';')[0].TrimEnd('/') + "/v3/";
if (builder.Configuration["pair"] is { Length: > 0 } pair)
{
    Directory.CreateDirectory(pair);
    File.WriteAllText(Path.Combine(pair, "agent.json"), JsonSerializer.Serialize(
        new InstalledAgentConfig(hubUrl, InstalledAgentConfig.ProtectToken(token), Environment.MachineName)));
}

WebSocket? agent = null;
var sendLock = new SemaphoreSlim(1, 1);
var waiting = new ConcurrentDictionary<string, TaskCompletionSource<string>>();
// A reply belongs to the request of the same type with the same sessionId or requestId.
static string Key(JsonNode? message) => $"{message?["type"]}/{message?["sessionId"] ?? message?["requestId"]}";

app.UseWebSockets();
app.Map("/v3/agent", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest || context.Request.Headers.Authorization != "Device " + token)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    agent = socket;
    app.Logger.LogInformation("Agent connected.");
    var buffer = new byte[64 * 1024];
    using var message = new MemoryStream();
    while (socket.State == WebSocketState.Open)
    {
        var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
        if (result.MessageType == WebSocketMessageType.Close) break;
        message.Write(buffer, 0, result.Count);
        if (!result.EndOfMessage) continue;
        var text = Encoding.UTF8.GetString(message.ToArray());
        message.SetLength(0);
        if (waiting.TryRemove(Key(JsonNode.Parse(text)), out var reply)) reply.TrySetResult(text);
    }
    if (agent == socket) agent = null;
});

app.MapPost("/v3/technician", async (HttpRequest request) =>
{
    using var reader = new StreamReader(request.Body);
    var body = await reader.ReadToEndAsync();
    if (agent is not { State: WebSocketState.Open } socket) return Results.Problem("No agent is connected.", statusCode: 503);
    var key = Key(JsonNode.Parse(body));
    var reply = waiting[key] = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
    await sendLock.WaitAsync();
    try { await socket.SendAsync(Encoding.UTF8.GetBytes(body), WebSocketMessageType.Text, true, default); }
    finally { sendLock.Release(); }
    // The agent may wait up to a minute for the customer's approval.
    try { return Results.Content(await reply.Task.WaitAsync(TimeSpan.FromSeconds(90)), "application/json"); }
    catch (TimeoutException) { waiting.TryRemove(key, out _); return Results.Problem("The agent did not reply.", statusCode: 504); }
});

app.Run();
