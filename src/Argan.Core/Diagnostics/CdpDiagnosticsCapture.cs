/*
 * Attaches a CDP client to a freshly launched browser and turns its events into capped streams of
 * console logs and finished network requests. StartAsync clears the per-session state, launches
 * the browser, looks up the page WebSocket URL, connects a CdpClient with HandleEvent as its event
 * callback and then enables the Network, Runtime, Log and Page domains. Every event then passes
 * through HandleEvent under _gate: console-type events are parsed and emitted directly, while
 * network events feed the NetworkAssembler, which yields a record only when a request finishes or
 * fails. StopAsync disposes the client first, then shuts the browser down.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Argan.Core.Diagnostics;

/// <summary>
/// <see cref="IDiagnosticsCapture"/> over CDP: launches / attaches to a real
/// Chrome-family browser and streams console logs + assembled network requests.
///
/// Thread-safety: <see cref="HandleEvent"/> runs on the CDP receive loop;
/// <see cref="OnConsole"/>/<see cref="OnNetwork"/> are invoked there too, under the
/// capture's lock, so the <see cref="NetworkAssembler"/> is only touched by one thread at a time.
/// </summary>
public sealed class CdpDiagnosticsCapture : IDiagnosticsCapture
{
    public Action<CapturedConsoleLog>? OnConsole { get; set; }
    public Action<CapturedNetworkRequest>? OnNetwork { get; set; }

    private readonly int _maxConsole;
    private readonly int _maxNetwork;
    private readonly object _gate = new();

    private CdpClient? _client;
    private ChromeLauncher.Launched? _launched;
    /// <summary>
    /// Replaced, not cleared, by ResetState, so requests still in flight from a previous session
    /// cannot complete into the new one; its InflightCount is reported on stop.
    /// </summary>
    private NetworkAssembler _assembler = new();
    private bool _paused;
    /// <summary>
    /// Counts of items actually handed to the callbacks; once a count reaches its cap, later items
    /// are dropped and the matching flag makes the cap message log only once per session.
    /// </summary>
    private int _consoleCount;
    private int _networkCount;
    private bool _consoleCapLogged;
    private bool _networkCapLogged;

    public CdpDiagnosticsCapture(int maxConsole = 2000, int maxNetwork = 2000)
    {
        _maxConsole = maxConsole;
        _maxNetwork = maxNetwork;
    }

    public async Task StartAsync(Uri appUrl, string profileDir, CancellationToken ct = default)
    {
        // Runs before the launch so a restarted capture begins with zero counts, cleared cap flags
        // and no pause.
        ResetState();
        var launched = await ChromeLauncher.LaunchAsync(appUrl, profileDir, ct).ConfigureAwait(false);
        _launched = launched;
        try
        {
            var wsUrl = await ChromeLauncher.PageWebSocketUrlAsync(launched.Port, ct: ct).ConfigureAwait(false);
            var client = new CdpClient(wsUrl);
            _client = client;
            // The event handler is registered at connect time, before any domain is enabled, so
            // events sent as a result of the enable commands are not missed.
            await client.ConnectAsync(HandleEvent, ct).ConfigureAwait(false);
            await client.SendAsync("Network.enable", ct: ct).ConfigureAwait(false);
            await client.SendAsync("Runtime.enable", ct: ct).ConfigureAwait(false);
            await client.SendAsync("Log.enable", ct: ct).ConfigureAwait(false);
            await client.SendAsync("Page.enable", ct: ct).ConfigureAwait(false);
            Log.Info($"cdp.start: attached {wsUrl}");
        }
        catch (Exception ex)
        {
            // On failure only the client is torn down; clearing _launched means a later StopAsync
            // will not close or kill the browser. The exception is rethrown after logging.
            var cli = _client;
            if (cli != null) { await cli.DisposeAsync().ConfigureAwait(false); _client = null; }
            _launched = null;
            // Leave the browser open — the app window is still usable without diagnostics.
            Log.Error($"cdp.start: launched Chrome but could not attach diagnostics ({ex.Message}). " +
                "Leaving the browser open — diagnostics are skipped for this session. If Chrome shows a " +
                "'sign in to your profile' prompt, that's your org's Chrome policy: sign in once and the next " +
                "session will capture diagnostics.");
            throw;
        }
    }

    /// <summary>
    /// While paused, HandleEvent discards every event, network ones included, rather than queueing
    /// them.
    /// </summary>
    public void Pause() { lock (_gate) { _paused = true; } }
    public void Resume() { lock (_gate) { _paused = false; } }

    public async Task StopAsync()
    {
        // The field is cleared before disposal so a repeated StopAsync call finds nothing to
        // dispose.
        var cli = _client;
        _client = null;
        if (cli != null) await cli.DisposeAsync().ConfigureAwait(false);
        // Ask the browser to close gracefully; kill it if it doesn't exit in time.
        var launched = _launched;
        if (launched != null)
        {
            _launched = null;
            try
            {
                var p = launched.Process;
                if (!p.HasExited)
                {
                    // The 3000 ms wait runs on the thread pool so the caller is not blocked; on
                    // timeout the whole process tree is killed, and any error from an
                    // already-exited process is swallowed.
                    p.CloseMainWindow();
                    if (!await Task.Run(() => p.WaitForExit(3000)).ConfigureAwait(false))
                        p.Kill(entireProcessTree: true);
                }
            }
            catch { }
        }
        Log.Info($"cdp.stop: detached (console={_consoleCount} network={_networkCount} inflight={_assembler.InflightCount})");
    }

    private void ResetState()
    {
        lock (_gate)
        {
            _paused = false;
            _consoleCount = 0;
            _networkCount = 0;
            _consoleCapLogged = false;
            _networkCapLogged = false;
            _assembler = new NetworkAssembler();
        }
    }

    internal void HandleEvent(string method, JsonElement p)
    {
        lock (_gate)
        {
            // The pause check happens inside the lock, so Pause and Resume take effect for the
            // very next event.
            if (_paused) return;
            switch (method)
            {
                case "Runtime.consoleAPICalled":
                    if (CdpEventParser.ParseConsoleApiCalled(p) is { } c) EmitConsole(c);
                    break;
                case "Runtime.exceptionThrown":
                    if (CdpEventParser.ParseExceptionThrown(p) is { } ex) EmitConsole(ex);
                    break;
                case "Log.entryAdded":
                    if (CdpEventParser.ParseLogEntry(p) is { } l) EmitConsole(l);
                    break;
                // Request and response events only update the assembler; they produce no output
                // themselves.
                case "Network.requestWillBeSent":
                    _assembler.RequestWillBeSent(p);
                    break;
                case "Network.responseReceived":
                    _assembler.ResponseReceived(p);
                    break;
                case "Network.loadingFinished":
                    // Only the finishing and failing events can yield a completed request to emit.
                    if (_assembler.LoadingFinished(p) is { } fin) EmitNetwork(fin);
                    break;
                case "Network.loadingFailed":
                    if (_assembler.LoadingFailed(p) is { } failed) EmitNetwork(failed);
                    break;
            }
        }
    }

    private void EmitConsole(CapturedConsoleLog log)
    {
        // With the default cap of 2000, the 2000th log raises the count from 1999 to 2000 and is
        // delivered; the 2001st is dropped and writes the one cap message.
        if (_consoleCount >= _maxConsole)
        {
            if (!_consoleCapLogged) { _consoleCapLogged = true; Log.Info($"cdp: console cap {_maxConsole} reached — dropping further console logs"); }
            return;
        }
        _consoleCount++;
        // The callback runs on the CDP receive loop while _gate is held, so a slow handler delays
        // every later event.
        OnConsole?.Invoke(log);
    }

    private void EmitNetwork(CapturedNetworkRequest req)
    {
        if (_networkCount >= _maxNetwork)
        {
            if (!_networkCapLogged) { _networkCapLogged = true; Log.Info($"cdp: network cap {_maxNetwork} reached — dropping further network events"); }
            return;
        }
        _networkCount++;
        OnNetwork?.Invoke(req);
    }
}
