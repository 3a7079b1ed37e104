using System.Collections.Concurrent;
using System.Diagnostics;
using Argan.Core.Diagnostics;

namespace Argan.Core.Tests;

/// <summary>CdpDiagnosticsCapture on Chromium (stubs/chrome.exe installed where ChromeLauncher looks), under DISPLAY.</summary>
public class BrowserDiagnosticsTests(StandInBackend standIn) : IClassFixture<StandInBackend>
{
    private const string Masked = "%E2%80%A2%E2%80%A2%E2%80%A2";

    private static string ProfileDirectory() => Path.Combine(Path.GetTempPath(), Ids.NewId());

    [Fact]
    public async Task CapturesThePagesConsoleAndFailedRequestsRedacted()
    {
        // FreePort releases the port before returning, so nothing listens on it. The page's fetch
        // there is refused, which gives the one request expected to have Failed set.
        var closedPort = TestSite.FreePort();
        // The script repeats every 500 ms so the events still arrive if capture attaches after the
        // first round. console.warn sits on the third line of this page, which is the 3 expected
        // below.
        using var site = new TestSite($$"""
            <script>
            setInterval(() => {
              console.warn("paying with token=abc123");
              fetch("/missing.json?key=s3cr3t");
              fetch("http://127.0.0.1:{{closedPort}}/api");
              fetch("/");
              setTimeout(() => { throw new Error("checkout failed"); });
            }, 500);
            </script>
            """);
        var logs = new ConcurrentQueue<CapturedConsoleLog>();
        var requests = new ConcurrentQueue<CapturedNetworkRequest>();
        var capture = new CdpDiagnosticsCapture { OnConsole = logs.Enqueue, OnNetwork = requests.Enqueue };
        var profile = ProfileDirectory();
        await capture.StartAsync(site.Url, profile);
        // StartAsync leaves the browser's pid in the profile directory, so the test can check the
        // process ended after StopAsync.
        var browser = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(profile, "argan-chrome.pid"))));

        bool Seen() => logs.Any(l => l.Source == CapturedConsoleSource.Exception) && requests.Any(r => r.Failed) && requests.Any(r => r.Url.Contains("missing.json"));
        // Poll in 100 ms steps for up to 20 s, until an exception, a failed request and the 404
        // have all shown up.
        for (var waited = 0; !Seen() && waited < 20_000; waited += 100) await Task.Delay(100);
        await capture.StopAsync();

        Assert.Contains(new CapturedConsoleLog(CapturedConsoleLevel.Warn, "paying with •••", site.Url.AbsoluteUri, 3, CapturedConsoleSource.Console, null), logs);
        Assert.Contains(logs, l => l is { Source: CapturedConsoleSource.Exception, Level: CapturedConsoleLevel.Error } && l.Text.StartsWith("Error: checkout failed"));
        Assert.Contains(requests, r => r is { Status: 404, Failed: false } && r.Url == $"{site.Url}missing.json?key={Masked}");
        Assert.Contains(requests, r => r is { Failed: true, ErrorText: "net::ERR_CONNECTION_REFUSED" } && r.Url == $"http://127.0.0.1:{closedPort}/api");
        // fetch("/") answers 200 every round, so this shows successful requests are never
        // reported.
        Assert.DoesNotContain(requests, r => r.Status == 200);
        Assert.True(browser.HasExited);
    }

    [Fact]
    public async Task CancelledLaunchLeavesNoBrowserRunning()
    {
        var profile = ProfileDirectory();
        // The token is already cancelled. The pid file is still read afterwards, so the launch has
        // written it before the cancellation surfaces.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new CdpDiagnosticsCapture().StartAsync(new Uri("http://127.0.0.1/"), profile, new CancellationToken(canceled: true)));
        var pid = int.Parse(File.ReadAllText(Path.Combine(profile, "argan-chrome.pid")));

        // GetProcessById throws ArgumentException once no process has that id; count that as not
        // running.
        bool Running() { try { return !Process.GetProcessById(pid).HasExited; } catch (ArgumentException) { return false; } }
        for (var waited = 0; Running() && waited < 5_000; waited += 100) await Task.Delay(100);
        Assert.False(Running());
    }

    [Fact]
    public async Task WithoutABrowserTheSessionGoesOnWithoutDiagnostics()
    {
        var installed = ChromeLauncher.FindBrowser();
        // Hide the browser binary so FindBrowser finds none. The finally block restores it even
        // when an assertion fails.
        if (installed != null) File.Move(installed, installed + ".hidden");
        try
        {
            await Assert.ThrowsAsync<BrowserNotFoundException>(() => new CdpDiagnosticsCapture().StartAsync(new Uri("http://127.0.0.1/"), ProfileDirectory()));

            using var backend = standIn.Client();
            var session = new RecordingSession(backend, new FileCapture(new byte[] { 1 }), ProfileDirectory(), new CdpDiagnosticsCapture());
            await session.BeginAsync(await standIn.CreateScenarioAsync(backend), "http://127.0.0.1/", new CaptureTargetMeta(CaptureKind.Display, ":99", "Display :99"), includeMic: false);
            // The session has to reach Done even though attaching diagnostics could not succeed.
            await session.WaitForDiagnosticsAttachAsync();
            await session.FinishAsync();
            Assert.Equal(SessionPhase.Done, session.Phase);
        }
        finally
        {
            if (installed != null) File.Move(installed + ".hidden", installed);
        }
    }
}
