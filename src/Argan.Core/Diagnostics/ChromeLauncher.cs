using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Argan.Core.Diagnostics;

/// <summary>
/// Launches Chrome / Edge with <c>--remote-debugging-port=0</c> and a dedicated
/// profile directory, waits for the "DevTools listening" line, then asks
/// <c>/json/list</c> for the page's <c>webSocketDebuggerUrl</c>. Mirrors what CDP
/// clients (Playwright, puppeteer) do.
/// </summary>
public static partial class ChromeLauncher
{
    /// <summary>
    /// The caller owns Process and is responsible for ending it.
    /// </summary>
    public sealed record Launched(Process Process, int Port, string ProfileDir);

    /// <summary>Canonical Windows install paths. Returned in preference order.</summary>
    public static IReadOnlyList<string> CandidateBinaries { get; } = BuildCandidates();

    private static List<string> BuildCandidates()
    {
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new List<string>
        {
            Path.Combine(programFiles, "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(programFilesX86, "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(localAppData, "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(programFilesX86, "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(programFiles, "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(localAppData, "Chromium", "Application", "chrome.exe"),
        };
    }

    /// <summary>
    /// Follows CandidateBinaries order; null when none of them exists.
    /// </summary>
    public static string? FindBrowser() => CandidateBinaries.FirstOrDefault(File.Exists);

    /// <summary>
    /// Matches only the IPv4 loopback announcement. Group 1 is the port.
    /// </summary>
    [GeneratedRegex(@"DevTools listening on ws://127\.0\.0\.1:(\d+)/")]
    private static partial Regex DevToolsListeningPattern();

    /// <summary>
    /// Launch Chrome with a dedicated profile and return once the debug port is open.
    /// The CDP client connects separately by hitting <c>http://127.0.0.1:{port}/json/list</c>.
    /// </summary>
    public static async Task<Launched> LaunchAsync(Uri appUrl, string profileDir, CancellationToken ct = default)
    {
        // Fails before the profile directory is touched when no browser is installed.
        string binary = FindBrowser() ?? throw new BrowserNotFoundException();
        Directory.CreateDirectory(profileDir);

        // Reap any prior Argan-owned browser still holding this profile BEFORE launching. Chrome
        // locks the user-data-dir; a lingering instance makes a fresh launch connect into it
        // (ignoring a new --app= URL) or fail the port-0 probe → stuck "connecting to browser".
        await ReapStaleInstancesAsync(profileDir).ConfigureAwait(false);
        // Runs after the reap, so the Crashed marker left by a killed instance is cleared before
        // the new process reads Preferences.
        MarkProfileExitedCleanly(profileDir);

        string portFile = Path.Combine(profileDir, "DevToolsActivePort");
        // Removes the previous run's port file, so its port is never taken for this launch's.
        try { File.Delete(portFile); } catch { /* ignore */ }

        var psi = new ProcessStartInfo
        {
            FileName = binary,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            // Flags:
            //   --remote-debugging-port=0   → ephemeral port Chrome picks; we read it from stderr
            //   --user-data-dir=<per-session> → isolated profile, never touches the user's real one
            //   --no-first-run, --no-default-browser-check → avoid first-launch dialogs
            //   --hide-crash-restore-bubble                 → no "Restore session?" popup after kill
            ArgumentList =
            {
                "--remote-debugging-port=0",
                "--user-data-dir=" + profileDir,
                "--no-first-run",
                "--no-default-browser-check",
                "--hide-crash-restore-bubble",
                appUrl.AbsoluteUri,
            },
        };

        // Async stderr reading — synchronous reads can block parallel launches.
        var stderr = new StringBuilder();
        // ErrorDataReceived runs on a pool thread. The gate orders its appends against the polling
        // loop's snapshots.
        var stderrGate = new object();
        var p = new Process { StartInfo = psi };
        p.ErrorDataReceived += (_, e) =>
        {
            // Null Data marks the end of the stream.
            if (e.Data == null) return;
            lock (stderrGate) stderr.AppendLine(e.Data);
        };

        try
        {
            if (!p.Start()) throw new BrowserLaunchException("Process.Start returned false");
            // Written right after start, so a later launch on this profile can reap this browser
            // even if this call then fails.
            WritePidFile(profileDir, p.Id);
            p.BeginErrorReadLine();
        }
        catch (Exception ex) when (ex is not CdpException)
        {
            // Keeps only the message of the original failure.
            throw new BrowserLaunchException(ex.Message);
        }

        // Poll for the port announcement (Chrome writes it to stderr within ~200ms normally).
        // 15s is generous — some machines need a few seconds for cold-start AV checks.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(15);
        // Checks stderr first, then the port file, then exit, so a port announced just before the
        // process exits is still returned.
        try
        {
            while (DateTime.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                string snapshot;
                lock (stderrGate) snapshot = stderr.ToString();
                var match = DevToolsListeningPattern().Match(snapshot);
                if (match.Success && int.TryParse(match.Groups[1].Value, out int stderrPort))
                {
                    Log.Info($"chrome.launch: {binary} on debug port {stderrPort}");
                    return new Launched(p, stderrPort, profileDir);
                }
                // Newer Chrome builds write {profile}/DevToolsActivePort instead of stderr.
                int? portFilePort = ReadPortFile(portFile);
                if (portFilePort is int pf)
                {
                    Log.Info($"chrome.launch: {binary} on debug port {pf} (port file)");
                    return new Launched(p, pf, profileDir);
                }
                if (p.HasExited)
                {
                    // Only the last 400 characters of stderr go into the error.
                    string tail = snapshot.Length > 400 ? snapshot[^400..] : snapshot;
                    throw new BrowserLaunchException($"browser exited before opening a debug port (status {p.ExitCode}); stderr: {(tail.Length == 0 ? "<none>" : tail)}");
                }
                // A 150 ms poll gives about 100 checks within the 15 s deadline.
                await Task.Delay(150, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // The caller gave up: nothing will own this browser, so don't leave it holding the profile.
            try { p.Kill(entireProcessTree: true); } catch { /* ignore */ }
            p.Dispose();
            throw;
        }
        string finalSnapshot;
        lock (stderrGate) finalSnapshot = stderr.ToString();
        string lastTail = finalSnapshot.Length > 400 ? finalSnapshot[^400..] : finalSnapshot;
        // On timeout the browser is killed so it does not keep the profile locked for the next
        // launch.
        try { p.Kill(entireProcessTree: true); } catch { /* ignore */ }
        throw new BrowserLaunchException("debug port not ready within 15s; chrome stderr: "
            + (lastTail.Length == 0 ? "<none>" : lastTail));
    }

    private static int? ReadPortFile(string portFile)
    {
        try
        {
            // The first line holds the port. A missing, empty or non-numeric file yields null and
            // polling continues.
            return File.ReadLines(portFile).FirstOrDefault() is { } firstLine && int.TryParse(firstLine.Trim(), out int n) ? n : null;
        }
        catch { return null; }
    }

    // --- Reap stale Argan browser instances ---

    /// <summary>Process names we allow ourselves to reap. Only Chrome/Edge. Chrome locks its
    /// profile dir, so a leftover Argan instance must be closed before a fresh launch can use
    /// the same profile.</summary>
    private static readonly string[] ControlledProcessNames = { "chrome", "msedge" };

    /// <summary>
    /// The PID file lives inside the profile, so each profile tracks only its own browser.
    /// </summary>
    private static string PidFilePath(string profileDir) => Path.Combine(profileDir, "argan-chrome.pid");

    private static void WritePidFile(string profileDir, int pid)
    {
        try { File.WriteAllText(PidFilePath(profileDir), pid.ToString()); } catch { /* ignore */ }
    }

    /// <summary>Close a still-alive prior Argan browser recorded for this profile so a fresh launch
    /// starts clean: graceful close first, then a kill if it hasn't exited within 4s. The recorded
    /// PID is only trusted while it still names a Chrome/Edge process (guards against PID reuse).</summary>
    private static async Task ReapStaleInstancesAsync(string profileDir)
    {
        int pid;
        try
        {
            if (!int.TryParse(File.ReadAllText(PidFilePath(profileDir)).Trim(), out pid)) return;
        }
        catch { return; }
        // Deleted before the process is looked up, so a dead or foreign PID is acted on at most
        // once.
        try { File.Delete(PidFilePath(profileDir)); } catch { /* ignore */ }

        Process proc;
        try { proc = Process.GetProcessById(pid); }
        catch { return; }
        try
        {
            // Compared lowercased and without extension. Any other process name is left alone.
            if (!ControlledProcessNames.Contains(proc.ProcessName.ToLowerInvariant())) return;
        }
        catch { return; }

        Log.Info($"chrome.reap: stale controlled browser pid={pid} — closing");
        try
        {
            proc.CloseMainWindow();
            // WaitForExit blocks, so it runs on the pool rather than the caller's thread.
            if (!await Task.Run(() => proc.WaitForExit(4000)).ConfigureAwait(false))
            {
                Log.Info("chrome.reap: instance didn't exit gracefully within 4s — killing");
                proc.Kill(entireProcessTree: true);
                // Gives the killed process tree a moment before the profile is reused.
                await Task.Delay(300).ConfigureAwait(false);
            }
        }
        catch { /* already exited */ }
    }

    /// <summary>Clear the "Crashed" exit_type Chrome writes when we force-kill a run, so the
    /// replacement process opens the new scenario URL and never restores the prior tab
    /// (Chrome only shows the restore bubble after an unclean exit).</summary>
    private static void MarkProfileExitedCleanly(string profileDir)
    {
        var prefs = Path.Combine(profileDir, "Default", "Preferences");
        try
        {
            // A fresh profile has no Preferences yet, so there is nothing to clear.
            if (!File.Exists(prefs)) return;
            var s = File.ReadAllText(prefs);
            // Targeted literal swaps (no regex) — both are stable serializations of these
            // two keys Chrome writes into the profile Preferences JSON.
            var fixedText = s.Replace("\"exit_type\":\"Crashed\"", "\"exit_type\":\"Normal\"")
                             .Replace("\"exited_cleanly\":false", "\"exited_cleanly\":true");
            // Rewrites only when a swap matched, which leaves a clean profile's file untouched.
            if (fixedText != s) File.WriteAllText(prefs, fixedText);
        }
        catch { /* prefs may be locked mid-shutdown — benign, next launch rewrites it */ }
    }

    /// <summary>
    /// With UseProxy off, loopback requests to the debug port bypass any system proxy.
    /// </summary>
    private static readonly HttpClient SharedHttp = new(new HttpClientHandler { UseProxy = false });

    /// <summary>
    /// Resolve the first debuggable page target's websocket URL, retrying
    /// <c>/json/list</c> briefly. Newly-launched Chrome often hasn't created the
    /// target when we first probe, so a single shot reliably failed.
    /// </summary>
    public static async Task<Uri> PageWebSocketUrlAsync(int port, HttpClient? http = null, CancellationToken ct = default)
    {
        http ??= SharedHttp;
        string listUrl = $"http://127.0.0.1:{port}/json/list";
        // /json/list uses camelCase names such as webSocketDebuggerUrl, which must bind to the
        // PascalCase record.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        List<Target>? lastSeen = new();
        // 50 attempts with a 100 ms delay, plus request time.
        for (int attempt = 0; attempt < 50; attempt++)   // ~5s budget
        {
            try
            {
                string body = await http.GetStringAsync(listUrl, ct).ConfigureAwait(false);
                lastSeen = JsonSerializer.Deserialize<List<Target>>(body, options) ?? new();
                // Skips targets that are not pages or have no websocket URL.
                var page = lastSeen.FirstOrDefault(t => t.Type == "page" && t.WebSocketDebuggerUrl != null)?.WebSocketDebuggerUrl;
                if (page != null && Uri.TryCreate(page, UriKind.Absolute, out var u))
                    return u;
            }
            catch (HttpRequestException) { /* not up yet */ }
            await Task.Delay(100, ct).ConfigureAwait(false);
        }
        // lastSeen holds the last list that parsed and is kept for the error log.
        string summary = string.Join(", ", lastSeen.Select(t => t.Type + ":" + (t.Url ?? "?")));
        Log.Error($"chrome: no debuggable page target after 5s; targets seen=[{(summary.Length == 0 ? "<none>" : summary)}]");
        throw new NoPageTargetException();
    }

    private sealed record Target(string Type, string? Url, string? WebSocketDebuggerUrl);
}
