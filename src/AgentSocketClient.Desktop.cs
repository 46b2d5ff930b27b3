using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelreTro;

/// <summary>
/// Desktop connector client. Opens a persistent WebSocket to the agent server; the
/// server pushes commands (qb.status / qb.xml) and the client runs them through the
/// command handler and replies.
/// No inbound port is exposed on this machine.
/// </summary>
public sealed class AgentSocketClient
{
    private readonly string _serverUrl;
    private readonly string _agentId;
    private readonly Func<string, string?, Task<string>> _onCommand;
    private readonly Action<string>? _onStatus;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly Func<Task<string?>>? _relogin;

    private CancellationTokenSource? _cts;
    private string _token;

    /// <summary>
    /// <paramref name="relogin"/> re-authenticates using the remembered password; it resolves
    /// to the new session token, or to "" when no password is remembered (then the client
    /// waits for the password instead of reconnecting).
    /// </summary>
    public AgentSocketClient(string serverUrl, string token, string? agentId, Func<string, string?, Task<string>> onCommand,
                             Action<string>? onStatus = null, Func<Task<string?>>? relogin = null)
    {
        _serverUrl = serverUrl.TrimEnd('/');
        _token = token;
        _agentId = agentId ?? "";
        _onCommand = onCommand;
        _onStatus = onStatus;
        _relogin = relogin;
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => RunLoop(_cts.Token));
    }

    public void Stop() => _cts?.Cancel();

    /// <summary>
    /// Reconnect loop with exponential backoff. The delay starts at 3 s and doubles after each
    /// failed or closed connection, capped at 60 s (3, 6, 12, 24, 48, 60, 60…). Only cancellation
    /// or a missing saved password ends the loop.
    /// </summary>
    private async Task RunLoop(CancellationToken ct)
    {
        // Reset to 3000 after every successful connect, so a long outage doesn't leave later drops
        // waiting a full minute.
        int delay = 3000;
        // Set once a fresh token is tried at once, and cleared once the server sends a command on
        // it, so a token that is still rejected after re-login waits out the backoff.
        bool reloggedIn = false;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                _onStatus?.Invoke("Connecting to server...");
                using var ws = new ClientWebSocket();
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                // The token is read on each pass, so a token replaced by re-login below is used on
                // the very next connect.
                ws.Options.SetRequestHeader("Authorization", $"Bearer {_token}");
                string wsUrl = _serverUrl.Replace("https://", "wss://").Replace("http://", "ws://");
                if (!wsUrl.Contains("/ws/agent")) wsUrl = wsUrl.TrimEnd('/') + "/ws/agent";
                Uri uri = new(wsUrl);
                if (uri.Host == "localhost" || uri.Host == "127.0.0.1")
                    ws.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;

                await ws.ConnectAsync(uri, ct);
                _onStatus?.Invoke("Connected to server");
                delay = 3000; // reset backoff after a successful connect
                var buffer = new byte[8192];
                bool closed = false;

                while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    // A fresh stream per message. Fragments are accumulated until EndOfMessage, so
                    // JSON split across several 8 KB receives is parsed whole.
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // A policy-violation close means our token wasn't accepted.
                            if (result.CloseStatus == WebSocketCloseStatus.PolicyViolation)
                                throw new InvalidOperationException("unauthorized");
                            closed = true;
                            break;
                        }
                        if (result.Count > 0) ms.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    // A normal server close leaves the inner loop; the outer loop then backs off
                    // and reconnects.
                    if (closed) break;
                    // Binary frames and empty messages are ignored rather than parsed.
                    if (result.MessageType != WebSocketMessageType.Text || ms.Length == 0) continue;
                    // GetBuffer avoids a copy, but its array may be longer than the data, so the
                    // length must come from ms.Length.
                    string json = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                    await HandleMessage(ws, json, ct);
                    reloggedIn = false;
                }
                _onStatus?.Invoke("Server connection closed");
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Stop ends the loop for good, with no status message or retry.
                break;
            }
            catch (Exception ex)
            {
                // A rejected token (e.g. after restarting the server) — re-login and reconnect.
                if (IsAuthFailure(ex) && _relogin != null)
                {
                    // The re-login result has three cases. "" means no saved password, so stop. A
                    // non-empty value is a new token, so retry. Null or a thrown error falls
                    // through to the normal backoff.
                    string? fresh = null;
                    try { fresh = await _relogin(); } catch { /* fall through to backoff */ }
                    if (fresh == "")
                    {
                        _onStatus?.Invoke("Waiting for the password");
                        break; // no saved password - wait for the user, don't loop
                    }
                    if (!string.IsNullOrEmpty(fresh))
                    {
                        _token = fresh;
                        if (!reloggedIn)
                        {
                            // Backoff restarts at 1 s rather than 3 s after a fresh token; the
                            // continue skips the wait for this attempt.
                            reloggedIn = true;
                            delay = 1000;
                            continue; // reconnect right away with the new token
                        }
                    }
                }
                _onStatus?.Invoke("Server connect failed: " + ex.Message);
            }

            try
            {
                await Task.Delay(delay, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Doubles up to the 60000 ms cap; once at the cap the value stays put.
            if (delay < 60000) delay = Math.Min(60000, delay * 2);
        }
    }

    /// <summary>
    /// Whether an exception means "not logged in / token rejected", so the agent should be
    /// re-authenticated rather than retried as-is.
    /// </summary>
    private static bool IsAuthFailure(Exception ex)
    {
        // Check this exception and any inner ones - a rejected token can be wrapped.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            string msg = e.Message ?? "";
            if (msg.Contains("401", StringComparison.Ordinal)
                || msg.Contains("403", StringComparison.Ordinal)
                || msg.Contains("unauthorized", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// The semaphore serialises sends. ClientWebSocket allows only one outstanding SendAsync at a
    /// time, and replies may be produced concurrently.
    /// </summary>
    private async Task SendText(ClientWebSocket ws, string json, CancellationToken ct)
    {
        // Encoded before taking the lock, so the semaphore is held only for the send itself.
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        await _sendLock.WaitAsync(ct);
        try
        {
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Replies to one server command. Exactly one reply is sent per message: the handler's result,
    /// or an error reply carrying the same id.
    /// </summary>
    private async Task HandleMessage(ClientWebSocket ws, string json, CancellationToken ct)
    {
        string id = "", action = "";
        bool sent = false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing or null id/action becomes "", so the reply is still sent. A non-string id
            // makes GetString throw, which leads to an error reply with an empty id.
            id = root.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? "") : "";
            action = root.TryGetProperty("action", out var actEl) ? (actEl.GetString() ?? "") : "";
            string? qbxml = root.TryGetProperty("qbxml", out var qbEl) && qbEl.ValueKind == JsonValueKind.String ? qbEl.GetString() : null;
            _onStatus?.Invoke("Server command: " + action);

            // The handler must return JSON. A non-JSON result throws at Parse and becomes an error
            // reply.
            string payloadJson = await _onCommand(action, qbxml);

            // Server stores {ok, returnValue|error, qbxml?} verbatim as the reply.
            using var payloadDoc = JsonDocument.Parse(payloadJson);
            var p = payloadDoc.RootElement;
            bool ok = true;
            string? error = null;
            string? responseXml = null;
            if (p.ValueKind == JsonValueKind.Object)
            {
                // Only an explicit false marks failure. A missing "ok" or a non-object payload
                // counts as success.
                if (p.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False) ok = false;
                if (p.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String) error = errEl.GetString();
                if (p.TryGetProperty("qbxml", out var rxEl) && rxEl.ValueKind == JsonValueKind.String) responseXml = rxEl.GetString();
            }
            // A successful reply carries the handler's whole result as returnValue.
            string reply = JsonSerializer.Serialize(new { id, ok, action, error, qbxml = responseXml, returnValue = ok ? p : (JsonElement?)null });
            await SendText(ws, reply, ct);
            // Set only after the reply is out, so the catch below knows whether an error reply
            // would duplicate it.
            sent = true;
            _onStatus?.Invoke("Replied: " + action);
        }
        catch (Exception ex)
        {
            _onStatus?.Invoke("Command failed: " + ex.Message);
            // Only send an error reply if the handler didn't already respond - otherwise the
            // server would correlate a *second* reply to whichever request happens to carry
            // this id and mis-resolve an unrelated pending command.
            if (sent) return;
            try
            {
                string reply = JsonSerializer.Serialize(new { id, ok = false, action, error = ex.Message, qbxml = (string?)null });
                await SendText(ws, reply, ct);
            }
            catch { /* nothing more we can do */ }
        }
    }
}
