/*
 * Plays the agent server in tests. The constructor picks a free loopback port, starts an
 * HttpListener on it and runs Serve in the background. Serve logs each request, then either
 * refuses it or upgrades it and queues the socket, which NextAgent hands to the test in arrival
 * order. Send and Receive are the test's side of one JSON message.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;

namespace WelreTro.Tests;

/// <summary>
/// The agent server's end of the command channel, on 127.0.0.1: it upgrades a request whose
/// Authorization header is one it was given, answers 401 to any other, and notes every request.
/// </summary>
sealed class TestAgentServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string[] _accepted;
    private readonly Channel<WebSocket> _agents = Channel.CreateUnbounded<WebSocket>();

    public string Url { get; }
    /// <summary>Each request as "path Authorization".</summary>
    public List<string> Requests { get; } = new();

    public TestAgentServer(params string[] acceptedAuthorization)
    {
        _accepted = acceptedAuthorization;
        // Port 0 lets the system choose a free port; the probe is stopped so that the HttpListener
        // can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Closing the listener in Dispose makes this wait throw, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            // Requests is locked because tests read it while this loop adds to it.
            lock (Requests) Requests.Add(ctx.Request.Url!.AbsolutePath + " " + auth);
            if (!_accepted.Contains(auth))
            {
                ctx.Response.StatusCode = 401;
                ctx.Response.Close();
                continue;
            }
            var ws = await ctx.AcceptWebSocketAsync(null);
            _agents.Writer.TryWrite(ws.WebSocket);
        }
    }

    public Task<WebSocket> NextAgent() => _agents.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

    public static Task Send(WebSocket ws, object message) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default);

    public static async Task<JsonElement> Receive(WebSocket ws)
    {
        var buffer = new byte[65536];
        // A single receive call of up to 64 KiB, and the test fails with a timeout after 10 s.
        var result = await ws.ReceiveAsync(buffer.AsMemory(), default).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement;
    }

    public void Dispose() => _listener.Close();
}
