// STAND-IN for the agent server that the WelreTro tray agent logs in to; not the real server.
// It serves only what the agent calls: log in and log out, the agent's WebSocket at /ws/agent,
// and POST /api/agent/command for the person running it to push a command to the connected agent.
// Accounts come from --accounts user:password[,user:password...] at start, none are built in, and
// tokens live in memory only, so a restart forgets them all and sends the agent through its re-login.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.UseWebSockets();

var accounts = (app.Configuration["accounts"] ?? "")
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
    .Select(pair => pair.Split(':', 2))
    .Where(pair => pair.Length == 2)
    .ToDictionary(pair => pair[0], pair => pair[1]);
var tokens = new ConcurrentDictionary<string, string>();     // token -> username
var agentIds = new ConcurrentDictionary<string, string>();   // installId -> agentId
var pending = new ConcurrentDictionary<string, TaskCompletionSource<string>>(); // command id -> reply
var sendLock = new SemaphoreSlim(1, 1);
WebSocket? agent = null;

string? Bearer(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
}

app.MapPost("/api/auth/login", (LoginRequest login) =>
{
    if (login.Username is null || !accounts.TryGetValue(login.Username, out var password) || password != login.Password)
        return Results.Json(new { error = "Wrong username or password" }, statusCode: 401);
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = login.Username;
    string agentId = agentIds.GetOrAdd(login.InstallId ?? "", _ => "agent-" + Guid.NewGuid().ToString("N"));
    return Results.Json(new { token, username = login.Username, agentId });
});

app.MapPost("/api/auth/logout", (HttpRequest request) =>
{
    if (Bearer(request) is { } token) tokens.TryRemove(token, out _);
    return Results.NoContent();
});

app.Map("/ws/agent", async context =>
{
    if (Bearer(context.Request) is not { } token || !tokens.ContainsKey(token))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    using var ws = await context.WebSockets.AcceptWebSocketAsync();
    agent = ws;
    app.Logger.LogInformation("Agent of {User} connected", tokens.GetValueOrDefault(token));
    var buffer = new byte[8192];
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            ValueWebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer.AsMemory(), context.RequestAborted);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                break;
            }
            // A reply carries the id of the command it answers.
            string json = System.Text.Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            using var reply = JsonDocument.Parse(json);
            if (reply.RootElement.TryGetProperty("id", out var id) && pending.TryRemove(id.GetString() ?? "", out var waiter))
                waiter.TrySetResult(json);
        }
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
    {
        // The agent went away without a close.
    }
    finally
    {
        Interlocked.CompareExchange(ref agent, null, ws);
    }
});

app.MapPost("/api/agent/command", async (AgentCommand command) =>
{
    var ws = agent;
    if (ws is null || ws.State != WebSocketState.Open)
        return Results.Json(new { error = "No agent is connected" }, statusCode: 503);
    string id = Guid.NewGuid().ToString("N");
    var reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
    pending[id] = reply;
    try
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new { id, action = command.Action, qbxml = command.Qbxml });
        await sendLock.WaitAsync();
        try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { sendLock.Release(); }
        return Results.Text(await reply.Task.WaitAsync(TimeSpan.FromMinutes(2)), "application/json");
    }
    catch (TimeoutException)
    {
        return Results.Json(new { error = "The agent did not reply in time" }, statusCode: 504);
    }
    finally
    {
        pending.TryRemove(id, out _);
    }
});

app.Run();

record LoginRequest(string? Username, string? Password, string? InstallId);
record AgentCommand(string Action, string? Qbxml);
