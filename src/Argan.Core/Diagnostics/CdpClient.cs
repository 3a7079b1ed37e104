using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Argan.Core.Diagnostics;

/// <summary>Minimal Chrome DevTools Protocol client over one page WebSocket.</summary>
public sealed class CdpClient : IAsyncDisposable
{
    private readonly Uri _url;
    private readonly ClientWebSocket _ws;
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private Action<string, JsonElement>? _eventHandler;
    private long _nextId;
    private volatile bool _closed;
    private Task? _receiveLoop;

    public CdpClient(Uri webSocketUrl)
    {
        _url = webSocketUrl;
        _ws = new ClientWebSocket();
    }

    public async Task ConnectAsync(Action<string, JsonElement> eventHandler, CancellationToken ct = default)
    {
        _eventHandler = eventHandler;
        await _ws.ConnectAsync(_url, ct).ConfigureAwait(false);
        _receiveLoop = Task.Run(RunReceiveLoopAsync); // not bound to ct: loop owns its own lifetime
    }

    /// <summary>Send a command; resolves with the <c>result</c> element. Throws
    /// <see cref="CdpRemoteException"/> on a protocol error, <see cref="CdpDisconnectedException"/> if the link dies.</summary>
    public async Task<JsonElement> SendAsync(string method, object? @params = null, CancellationToken ct = default)
    {
        if (_closed) throw new CdpDisconnectedException();
        var id = Interlocked.Increment(ref _nextId);
        // Continuations run off the receive loop, so a caller resuming after its reply cannot
        // stall the reading of later messages.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending, so a reply that arrives immediately still finds
        // it.
        _pending[id] = tcs;
        var frame = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = @params ?? new { } });
        // ClientWebSocket allows only one send in progress at a time, so concurrent commands queue
        // here.
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _ws.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        catch
        {
            _pending.TryRemove(id, out _); // failure removes the pending entry
            throw;
        }
        finally
        {
            _sendGate.Release();
        }
        // The receive loop may have died after the _closed check above; in that case
        // FailAll may already have swept the map without this entry, leaving the caller
        // forever pending. Re-check _closed here with the same pending-map TryRemove guard.
        if (_closed && _pending.TryRemove(id, out _)) throw new CdpDisconnectedException();
        return await tcs.Task.WaitAsync(ct).ConfigureAwait(false);
    }

    public async Task CloseAsync()
    {
        if (_closed) return;
        _closed = true;
        try
        {
            await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
        }
        catch { /* ignore */ }
        FailAll(new CdpDisconnectedException()); // don't strand in-flight SendAsync awaiters
        var loop = _receiveLoop;
        if (loop != null)
        {
            // Waiting for the loop ensures it has stopped before DisposeAsync disposes the socket.
            try { await loop.ConfigureAwait(false); }
            catch { /* ignore */ }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync().ConfigureAwait(false); // deterministic unwind
        _ws.Dispose();
        _sendGate.Dispose();
    }

    private async Task RunReceiveLoopAsync()
    {
        var buffer = new System.Buffers.ArrayBufferWriter<byte>(64 * 1024);
        try
        {
            while (!_closed)
            {
                // Accumulate one WebSocket message per iteration; a single CDP message
                // can exceed the initial buffer size, so the writer grows as needed.
                buffer.Clear();
                ValueWebSocketReceiveResult result;
                do
                {
                    // Each read asks for at least 32 KiB of free space, and the 64 KiB initial
                    // capacity grows as needed.
                    var mem = buffer.GetMemory(32 * 1024);
                    result = await _ws.ReceiveAsync(mem, CancellationToken.None).ConfigureAwait(false);
                    buffer.Advance(result.Count);
                } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close) break;
                if (result.MessageType == WebSocketMessageType.Text)
                    Handle(buffer.WrittenSpan.ToArray()); // copy before buffer.Clear() next loop
            }
            // A Close frame ends the loop normally, and pending commands then fail with
            // CdpDisconnectedException.
            _closed = true;
            FailAll(new CdpDisconnectedException());
        }
        catch (Exception ex)
        {
            _closed = true;
            FailAll(ex);
        }
    }

    private void Handle(byte[] message)
    {
        JsonDocument doc;
        // Unparseable messages are dropped rather than ending the loop.
        try { doc = JsonDocument.Parse(message); } catch { return; }
        using (doc)
        {
            var root = doc.RootElement.Clone(); // safe to use after doc is disposed
            // A numeric id marks a command reply; anything else that carries a method is an event.
            if (root.GetOrNull("id") is { ValueKind: JsonValueKind.Number } idEl)
            {
                // Replies with no pending entry, because it was already failed or swept, are
                // ignored.
                if (!_pending.TryRemove(idEl.GetInt64(), out var tcs)) return;
                if (root.GetOrNull("error") is { } err)
                    tcs.TrySetException(new CdpRemoteException(err.GetStringOrNull("message") ?? "unknown"));
                else
                    tcs.TrySetResult(root.GetOrNull("result") ?? default);
                return;
            }
            if (root.GetStringOrNull("method") is { } method)
                _eventHandler?.Invoke(method, root.GetOrNull("params") ?? default);
        }
    }

    private void FailAll(Exception error)
    {
        // Each key goes through TryRemove, so an entry that Handle completes concurrently is not
        // failed a second time.
        foreach (var key in _pending.Keys)
            if (_pending.TryRemove(key, out var tcs)) tcs.TrySetException(error);
    }
}
