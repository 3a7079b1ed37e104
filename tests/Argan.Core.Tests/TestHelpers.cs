/*
 * Shared fixtures for the tests: StandInBackend runs the backend stub as a child process and keeps
 * its console output, FileCapture implements the capture controller without any device, and
 * TestSite serves one page over HTTP. StandInBackend and TestSite bind a loopback port picked at
 * run time and expose it as Url, which tests hand to their clients. Both must be disposed to stop
 * the process or listener.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Argan.Core.Tests;

/// <summary>The backend stand-in (stubs/Argan.Backend) on a free loopback port, its stdout kept.</summary>
public sealed class StandInBackend : IDisposable
{
    /// <summary>
    /// The token set in the child's environment and the default for Client, so clients authenticate
    /// unless a test passes another.
    /// </summary>
    public const string Token = "test-token";
    private readonly Process _process;
    private readonly List<string> _lines = new();

    public StandInBackend()
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        // Port 0 lets the system pick a free port; the real address is learned from the process
        // output below.
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Argan.Backend.dll"), "--urls", "http://127.0.0.1:0" })
            psi.ArgumentList.Add(arg);
        psi.Environment["ARGAN_TOKEN"] = Token;
        // A fresh data directory per instance keeps runs from seeing each other's data.
        psi.Environment["ARGAN_DATA_DIR"] = Path.Combine(Path.GetTempPath(), Ids.NewId());
        _process = Process.Start(psi)!;
        var listening = new TaskCompletionSource<Uri>();
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            // Output arrives on another thread while LineAsync reads the list, hence the lock.
            lock (_lines) _lines.Add(e.Data);
            if (Regex.Match(e.Data, @"Now listening on: (\S+)") is { Success: true } m) listening.TrySetResult(new Uri(m.Groups[1].Value));
        };
        _process.BeginOutputReadLine();
        // The constructor blocks until the listening line appears; if it never does, WaitAsync
        // throws after 30 s.
        Url = listening.Task.WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
    }

    public Uri Url { get; }

    public HttpBackend Client(string token = Token) => new(Url, token);

    public async Task<string> CreateScenarioAsync(HttpBackend client)
        => (await client.CreateScenarioAsync((await client.CreateProjectAsync("Shop", "")).Id, "Checkout", "")).Id;

    /// <summary>The line it printed that contains <paramref name="text"/>, waiting up to 10 s for it.</summary>
    public async Task<string> LineAsync(string text)
    {
        // Polls every 100 ms, about a hundred times, before failing the test.
        for (var waited = 0; waited < 10_000; waited += 100)
        {
            lock (_lines) if (_lines.FirstOrDefault(l => l.Contains(text)) is { } line) return line;
            await Task.Delay(100);
        }
        throw new Xunit.Sdk.XunitException($"the stand-in backend never printed '{text}'");
    }

    public void Dispose() => _process.Kill();
}

/// <summary>A capture that writes the given bytes as its video when stopped.</summary>
public sealed class FileCapture(byte[] video) : ICaptureController
{
    private string? _path;

    public Task StartAsync(CaptureTargetMeta target, bool includeMic, string outputPath, CancellationToken ct = default)
    {
        // StopAsync writes to this path, so it has to be called after StartAsync.
        _path = outputPath;
        return Task.CompletedTask;
    }

    public void Pause() { }
    public void Resume() { }
    public Task RestartTakeAsync(string outputPath, CancellationToken ct = default) => Task.CompletedTask;

    public async Task<string> StopAsync(CancellationToken ct = default)
    {
        await File.WriteAllBytesAsync(_path!, video, ct);
        return _path!;
    }

    public Task DiscardAsync() => Task.CompletedTask;
    /// <summary>
    /// Returns a fixed four-byte array; no screen is read.
    /// </summary>
    public Task<byte[]> GrabScreenshotJpegAsync() => Task.FromResult(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
}

/// <summary>Serves one HTML page at / on a free loopback port; any other path is a 404.</summary>
public sealed class TestSite : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestSite(string html)
    {
        // FreePort only probes a free number; the listener binds it right after.
        Url = new Uri($"http://127.0.0.1:{FreePort()}/");
        _listener.Prefixes.Add(Url.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                // Closing the listener in Dispose ends this loop.
                var context = await _listener.GetContextAsync();
                // Only the exact root path gets the page; anything else gets a 404 with a short
                // body.
                var body = Encoding.UTF8.GetBytes(context.Request.Url!.AbsolutePath == "/" ? html : "not found");
                context.Response.StatusCode = context.Request.Url.AbsolutePath == "/" ? 200 : 404;
                context.Response.ContentType = "text/html";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public Uri Url { get; }

    /// <summary>A loopback port nothing listens on.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
