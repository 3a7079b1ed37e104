/*
 * Talks to a cloud service over HTTP with a fixed bearer token and streams live session events
 * over one WebSocket. JSON calls go through the private RequestAsync pair, which maps failing
 * status codes to backend exceptions and deserializes replies with ArganJson options.
 * CreateSessionAsync opens the socket and stores it in _ws. SendEventAsync, FinishSessionAsync and
 * DeleteSessionAsync then use that shared socket, and the last two close it, so events only go
 * anywhere after a successful CreateSessionAsync. UploadVideoAsync gets a presigned URL, PUTs the
 * file there with retries, then reports the stored key back to the service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Argan.Core;

/// Cloud backend (bearer auth, presigned-PUT upload, WebSocket events).
/// Points at the configured base URL + token.
public sealed class HttpBackend : IBackendClient, IDisposable
{
    /// <summary>
    /// The HttpClient takes ownership of the handler, passed in or default, and disposes it with
    /// itself; the gate has one slot so only one WebSocket send runs at a time.
    /// </summary>
    public HttpBackend(Uri baseUrl, string token, HttpMessageHandler? handler = null)
    {
        _baseUrl = baseUrl;
        _token = token;
        _http = new HttpClient(handler ?? new SocketsHttpHandler());
        _wsGate = new SemaphoreSlim(1, 1);
    }
    private readonly Uri _baseUrl;
    private readonly string _token;

    /// <summary>
    /// Any socket still held is disposed without a close handshake; FinishSessionAsync or
    /// DeleteSessionAsync close it in order first.
    /// </summary>
    public void Dispose()
    {
        _ws?.Dispose();
        _http.Dispose();
        _wsGate.Dispose();
    }

    private readonly HttpClient _http;
    private ClientWebSocket? _ws;
    private readonly SemaphoreSlim _wsGate;

    private Uri Url(string path) => new(_baseUrl, path);

    private async Task<byte[]> RequestAsync(string method, string path, object? json, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(new HttpMethod(method), Url(path));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (json != null)
        {
            req.Content = new StringContent(JsonSerializer.Serialize(json, ArganJson.Options), Encoding.UTF8, "application/json");
        }
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // 401 maps to BackendNotAuthenticatedException, 404 to BackendNotFoundException, and any
        // other failure, such as 500, to a BackendException reading "request failed: 500".
        if (!resp.IsSuccessStatusCode)
        {
            throw resp.StatusCode switch
            {
                HttpStatusCode.Unauthorized => new BackendNotAuthenticatedException(),
                HttpStatusCode.NotFound => new BackendNotFoundException(),
                _ => new BackendException("request failed: " + (int)resp.StatusCode),
            };
        }
        return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    private async Task<T> RequestAsync<T>(string method, string path, object? json, CancellationToken ct)
    {
        var data = await RequestAsync(method, path, json, ct).ConfigureAwait(false);
        // A body that deserializes to null, such as the JSON literal null, is reported as not
        // found rather than returned.
        return JsonSerializer.Deserialize<T>(data, ArganJson.Options) ?? throw new BackendNotFoundException();
    }

    /// <summary>
    /// Makes no network call; it only wraps the configured token with the given flag.
    /// </summary>
    public Task<AuthToken> AuthenticateAsync(bool devMode, CancellationToken ct = default)
        => Task.FromResult(new AuthToken(_token, devMode));    // token supplied by config in cloud mode

    public Task<User> CurrentUserAsync(CancellationToken ct = default)
        => RequestAsync<User>("GET", "/api/app/me", null, ct);

    public async Task<IReadOnlyList<Project>> ListProjectsAsync(CancellationToken ct = default)
        => await RequestAsync<List<Project>>("GET", "/api/app/projects", null, ct).ConfigureAwait(false);

    public async Task<IReadOnlyList<Scenario>> ListScenariosAsync(string projectId, CancellationToken ct = default)
        => await RequestAsync<List<Scenario>>("GET", "/api/app/projects/" + projectId + "/scenarios", null, ct).ConfigureAwait(false);

    public Task<Project> CreateProjectAsync(string name, string description, CancellationToken ct = default)
        => RequestAsync<Project>("POST", "/api/app/projects", new Dictionary<string, string> { ["name"] = name, ["description"] = description }, ct);

    public Task<Scenario> CreateScenarioAsync(string projectId, string name, string description, CancellationToken ct = default)
        => RequestAsync<Scenario>("POST", "/api/app/projects/" + projectId + "/scenarios", new Dictionary<string, string> { ["name"] = name, ["description"] = description }, ct);

    private sealed record CreateSessionResp(string SessionId, string WsUrl);
    private sealed record Presign(string Url, string Key);

    public async Task<SessionHandle> CreateSessionAsync(string scenarioId, string appUrl, CaptureTargetMeta captureTarget, AnalysisMode mode, CancellationToken ct = default)
    {
        // captureKind is display only for CaptureKind.Display and window for every other kind.
        var p = new Dictionary<string, string> {
            ["scenarioId"] = scenarioId, ["appUrl"] = appUrl,
            ["captureKind"] = captureTarget.Kind == CaptureKind.Display ? "display" : "window",
            ["captureLabel"] = captureTarget.Label, ["mode"] = mode.WireValue()
        };
        var resp = await RequestAsync<CreateSessionResp>("POST", "/api/app/sessions", p, ct).ConfigureAwait(false);
        // A wsUrl that is not an absolute URI is reported as not found before any socket is
        // opened.
        if (!Uri.TryCreate(resp.WsUrl, UriKind.Absolute, out var wsUri))
        {
            throw new BackendNotFoundException();
        }
        var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Authorization", "Bearer " + _token);
        await ws.ConnectAsync(wsUri, ct).ConfigureAwait(false);
        // Assigned only after the connect succeeds; SendEventAsync uses this socket whatever
        // sessionId it is given.
        _ws = ws;
        var session = new Session(resp.SessionId, scenarioId, SessionStatus.Active, appUrl, captureTarget, 0, null);
        return new SessionHandle(session);
    }

    public async Task SendEventAsync(string sessionId, LiveEvent evt, CancellationToken ct = default)
    {
        var ws = _ws;
        // With no open socket the event is dropped without error, so callers cannot tell whether
        // it was delivered.
        if (ws == null || ws.State != WebSocketState.Open)
        {
            return;
        }
        var data = JsonSerializer.SerializeToUtf8Bytes(evt, ArganJson.Options);
        // ClientWebSocket allows one send in flight at a time, so the gate serializes concurrent
        // callers; each event goes out as one complete text message.
        await _wsGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await ws.SendAsync(
                new ArraySegment<byte>(data),
                WebSocketMessageType.Text,
                true,
                ct).ConfigureAwait(false);
        }
        finally
        {
            _wsGate.Release();
        }
    }

    public async Task<string> UploadVideoAsync(string sessionId, string filePath, CancellationToken ct = default)
    {
        // Asks the service for a presigned video/mp4 upload target, whose key is confirmed and
        // returned after the PUT succeeds.
        var pre = await RequestAsync<Presign>("POST", "/api/app/sessions/" + sessionId + "/upload-url",
            new Dictionary<string, string> { ["contentType"] = "video/mp4" }, ct).ConfigureAwait(false);
        if (!Uri.TryCreate(pre.Url, UriKind.Absolute, out var putUrl))
        {
            throw new BackendNotFoundException();
        }

        // Retry transient failures: connection resets and timeouts.
        const int maxAttempts = 5;
        Exception last = new BackendNotFoundException();
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                // A fresh client and file stream per attempt, because a consumed StreamContent
                // cannot be resent; no bearer header is added and each attempt may take 120
                // seconds.
                using var client = new HttpClient(new SocketsHttpHandler()) { Timeout = TimeSpan.FromSeconds(120) };
                await using var file = File.OpenRead(filePath);
                using var content = new StreamContent(file);
                content.Headers.ContentType = new MediaTypeHeaderValue("video/mp4");
                using var put = new HttpRequestMessage(HttpMethod.Put, putUrl) { Content = content };
                using var resp = await client.SendAsync(put, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    // This BackendException does not match the retry filter, so a non-success PUT
                    // status ends the upload at once.
                    throw new BackendException("upload PUT failed: " + (int)resp.StatusCode);
                }
                // The confirmation sits inside the retry block, so a transient failure here
                // repeats the PUT as well.
                await RequestAsync("POST", "/api/app/sessions/" + sessionId + "/video-uploaded",
                    new Dictionary<string, string> { ["key"] = pre.Key }, ct).ConfigureAwait(false);
                return pre.Key;
            }
            catch (Exception e) when ((e is HttpRequestException or IOException or TaskCanceledException)
                                      && attempt < maxAttempts && !ct.IsCancellationRequested)
            {
                // Only HttpRequestException, IOException and TaskCanceledException, including the
                // 120 second client timeout, are retried, before the fifth attempt and while ct is
                // not cancelled; a failure on attempt 5 propagates directly.
                last = e;
                // Backoff 1s, 2s, 4s, 8s.
                var delaySeconds = Math.Pow(2, attempt - 1);
                Log.Error($"uploadVideo attempt {attempt}/{maxAttempts} failed: {e.Message}; retrying");
                // Cancellation during the wait throws out of the method instead of starting
                // another attempt.
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), ct).ConfigureAwait(false);
            }
        }
        throw last;
    }

    public async Task FinishSessionAsync(string sessionId, double durationSeconds, CancellationToken ct = default)
    {
        // Sends a Finished event over the socket, if one is open, then closes it; no HTTP request
        // is made.
        await SendEventAsync(sessionId, new LiveEvent.Finished(durationSeconds), ct).ConfigureAwait(false);
        await CloseWsAsync(ct).ConfigureAwait(false);
    }

    public async Task DeleteSessionAsync(string sessionId, CancellationToken ct = default)
    {
        try
        {
            // The Deleted event is best effort, so closing the socket and the DELETE request still
            // happen if sending throws.
            await SendEventAsync(sessionId, new LiveEvent.Deleted(), ct).ConfigureAwait(false);
        }
        catch { /* best effort */ }
        await CloseWsAsync(ct).ConfigureAwait(false);
        await RequestAsync("DELETE", "/api/app/sessions/" + sessionId, null, ct).ConfigureAwait(false);
    }

    private async Task CloseWsAsync(CancellationToken ct)
    {
        // _ws is cleared before closing, so concurrent SendEventAsync calls find no socket and
        // return; close errors are ignored and the socket is disposed either way.
        var ws = _ws;
        if (ws == null)
        {
            return;
        }
        _ws = null;
        try
        {
            await ws.CloseAsync(
                WebSocketCloseStatus.NormalClosure,
                null,
                ct).ConfigureAwait(false);
        }
        catch { /* best effort */ }
        ws.Dispose();
    }
}
