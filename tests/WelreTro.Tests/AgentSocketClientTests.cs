/*
 * Runs AgentSocketClient against a TestAgentServer that upgrades only the header "Bearer good",
 * with each test playing the server's side of the socket. Start builds and starts the client, the
 * test takes the accepted socket from NextAgent, sends commands as JSON and reads the replies. The
 * fields hold the server, the client and every status the client reports. Dispose stops the client
 * before it closes the server.
 */
using System.Text.Json;

namespace WelreTro.Tests;

public sealed class AgentSocketClientTests : IDisposable
{
    private readonly TestAgentServer _server = new("Bearer good");
    /// <summary>
    /// Status callbacks may arrive on other threads, so every add and every read takes a lock on
    /// the list.
    /// </summary>
    private readonly List<string> _statuses = new();
    private AgentSocketClient? _client;

    private void Start(string token, Func<string, string?, Task<string>> onCommand, Func<Task<string?>>? relogin = null)
    {
        // The agent id is always "agent-1" and relogin is null unless a test passes one; only the
        // token-renewal tests do.
        _client = new AgentSocketClient(_server.Url, token, "agent-1", onCommand,
            s => { lock (_statuses) _statuses.Add(s); }, relogin);
        _client.Start();
    }

    public void Dispose()
    {
        _client?.Stop();
        _server.Dispose();
    }

    [Fact]
    public async Task ServerCommandRunsThroughTheHandlerAndItsResultIsSentBack()
    {
        string? action = null, qbxml = null;
        Start("good", (a, x) =>
        {
            (action, qbxml) = (a, x);
            // With this result the test expects the client to echo the command's id and action,
            // set error to null, and copy ok and qbxml from what the handler returned.
            return Task.FromResult("{\"ok\":true,\"qbxml\":\"<QBXML>reply</QBXML>\"}");
        });
        var ws = await _server.NextAgent();
        await TestAgentServer.Send(ws, new { id = "7", action = "qb.xml", qbxml = "<QBXML>query</QBXML>" });
        var reply = await TestAgentServer.Receive(ws);

        // A single request shows that the client connected once and sent its token as a Bearer
        // header.
        Assert.Equal("/ws/agent Bearer good", Assert.Single(_server.Requests));
        Assert.Equal(("qb.xml", "<QBXML>query</QBXML>"), (action, qbxml));
        Assert.Equal("7", reply.GetProperty("id").GetString());
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("qb.xml", reply.GetProperty("action").GetString());
        Assert.Equal(JsonValueKind.Null, reply.GetProperty("error").ValueKind);
        Assert.Equal("<QBXML>reply</QBXML>", reply.GetProperty("qbxml").GetString());
    }

    [Fact]
    public async Task StatusResultReachesTheServerAsReturnValue()
    {
        // The shape MainWindow gives a QbStatusResult in camelCase.
        string status = JsonSerializer.Serialize(new
        {
            quickBooksRunning = false, processName = (string?)null, processCount = 0, sdkAvailable = true,
            companyFileOpen = false, canConnect = true, blockingIssue = (string?)null,
            message = "QuickBooks is not open. Refresh opens the saved company file.", details = (string?)null,
            checkedAt = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc),
        });
        Start("good", (_, _) => Task.FromResult(status));
        var ws = await _server.NextAgent();
        await TestAgentServer.Send(ws, new { id = "s1", action = "qb.status" });
        var reply = await TestAgentServer.Receive(ws);

        Assert.True(reply.GetProperty("ok").GetBoolean());
        // Comparing raw text expects the handler's JSON to arrive unchanged under returnValue.
        Assert.Equal(status, reply.GetProperty("returnValue").GetRawText());
    }

    [Fact]
    public async Task FailuresGiveOneErrorReplyWithTheSameId()
    {
        // The handler fails in three ways: a result with ok false, a thrown exception, and a
        // result that is not JSON.
        Start("good", (action, _) => action switch
        {
            "throws" => throw new InvalidOperationException("handler broke"),
            "not-json" => Task.FromResult("not json"),
            _ => Task.FromResult("{\"ok\":false,\"error\":\"Empty QBXML\"}"),
        });
        var ws = await _server.NextAgent();
        foreach (var (id, action) in new[] { ("1", "qb.xml"), ("2", "throws"), ("3", "not-json") })
            await TestAgentServer.Send(ws, new { id, action });

        // One reply a command, in order: a second reply to any of them would stand in the next one's place.
        var replies = new[] { await TestAgentServer.Receive(ws), await TestAgentServer.Receive(ws), await TestAgentServer.Receive(ws) };
        Assert.Equal(new[] { "1", "2", "3" }, replies.Select(r => r.GetProperty("id").GetString()));
        Assert.All(replies, r => Assert.False(r.GetProperty("ok").GetBoolean()));
        Assert.Equal("Empty QBXML", replies[0].GetProperty("error").GetString());
        Assert.Equal(JsonValueKind.Null, replies[0].GetProperty("returnValue").ValueKind);
        Assert.Equal("handler broke", replies[1].GetProperty("error").GetString());
    }

    [Fact]
    public async Task RejectedTokenIsRenewedByReloginAndTheClientReconnects()
    {
        int relogins = 0;
        // The server answers 401 to "stale", which the test expects to trigger exactly one
        // relogin; NextAgent completes only once the renewed token is upgraded.
        Start("stale", (_, _) => Task.FromResult("{}"), () => { relogins++; return Task.FromResult<string?>("good"); });
        await _server.NextAgent();

        Assert.Equal(new[] { "/ws/agent Bearer stale", "/ws/agent Bearer good" }, _server.Requests);
        Assert.Equal(1, relogins);
    }

    [Fact]
    public async Task TokenStillRejectedAfterReloginBacksOff()
    {
        int relogins = 0;
        // The server rejects "refused" too, and the count goes through Interlocked because relogin
        // may run off the test thread.
        Start("stale", (_, _) => Task.FromResult("{}"), () => { Interlocked.Increment(ref relogins); return Task.FromResult<string?>("refused"); });
        // Attempts fall at about 0 s, 0 s and 1 s, and the fourth would come near 3 s, so a 2.5 s
        // wait should see exactly three.
        await Task.Delay(2500);

        // stale, then refused at once, then refused again after 1 s; the next try waits 2 s more.
        lock (_server.Requests) Assert.Equal(3, _server.Requests.Count);
        Assert.Equal(3, relogins);
    }

    [Fact]
    public async Task ReloginWithNoSavedPasswordEndsTheLoop()
    {
        var asked = new TaskCompletionSource();
        Start("stale", (_, _) => Task.FromResult("{}"), () => { asked.TrySetResult(); return Task.FromResult<string?>(""); });
        await asked.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // When relogin yields an empty string, the test expects no further connection attempts;
        // the half-second wait gives any stray retry time to show up in Requests.
        await Task.Delay(500);

        lock (_statuses) Assert.Equal("Waiting for the password", _statuses.Last());
        Assert.Single(_server.Requests);
    }
}
