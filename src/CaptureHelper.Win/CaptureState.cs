/*
 * Runs one screen or window recording session for a helper process, taking start, pause, resume,
 * restart, discard, stop and screenshot commands and reporting results as camel-cased JSON lines
 * on standard output. The recorder does the capture itself. This class keeps the recording and
 * paused flags and the timestamps that each command checks before calling the recorder and updates
 * afterward. After a successful start, two timers report elapsed seconds every second and a
 * microphone level every 100 ms. The level comes from samples the recorder pushes through a
 * callback. Stop and discard shut the timers down, and so does a failed restart.
 */
using System.Text.Json;
using Argan.App.Capture;
using Argan.Core;

namespace Argan.CaptureHelper;

/// <summary>
/// Holds the recorder + timers.
/// </summary>
public sealed class CaptureState
{
    private readonly GraphicsCaptureRecorder _recorder = new();

    private bool _recording;
    private bool _paused;
    /// <summary>
    /// Pause bookkeeping: _pausedAt is set only while paused, and _pausedAccumulated sums pauses
    /// that have already ended.
    /// </summary>
    private DateTime? _startedAt;
    private TimeSpan _pausedAccumulated = TimeSpan.Zero;
    private DateTime? _pausedAt;
    private string? _outputPath; // remembered for restart

    public bool IsRecording => _recording;

    private Timer? _elapsedTimer;
    private Timer? _micLevelTimer;

    private readonly object _micGate = new();
    /// <summary>
    /// The mic timer swaps this list out rather than clearing it, so each level reading covers only
    /// samples that arrived since the previous one.
    /// </summary>
    private List<short> _recentMicSamples = new();

    public CaptureState()
    {
        _recorder.OnMicFrame = frames =>
        {
            // The callback can fire while the timer is reading the buffer, so both sides take
            // _micGate.
            lock (_micGate) _recentMicSamples.AddRange(frames);
        };
    }

    // MARK: - stdout helpers

    private static void Emit(object payload)
    {
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        Console.Out.WriteLine(json);
        // Flushing makes each JSON line visible to the reading process as soon as it is written.
        Console.Out.Flush();
    }

    private static void EmitStatus(string phase) => Emit(new { type = "status", phase });
    private static void EmitError(string message) => Emit(new { type = "error", message });

    /// <summary>
    /// Subtracts finished pauses and any pause still in progress. Example: started 60 s ago, 10 s
    /// of finished pauses, paused now for 5 s, so 60 - 10 - 5 = 45.
    /// </summary>
    private double ElapsedSeconds()
    {
        if (_startedAt is null) return 0;
        var pausedExtra = _pausedAt is not null ? DateTime.UtcNow - _pausedAt.Value : TimeSpan.Zero;
        return (DateTime.UtcNow - _startedAt.Value - _pausedAccumulated - pausedExtra).TotalSeconds;
    }

    /// <summary>
    /// Returns null only on the default path when no display exists. Example: "window-42" becomes a
    /// Window target with id "42" and title "Window 42".
    /// </summary>
    private static CaptureTargetMeta? ResolveTarget(string target, string mode)
    {
        // Default target, "main", or "display"/"screen" mode → first monitor.
        if (string.IsNullOrEmpty(target) || target == "main" ||
            mode == "display" || mode == "screen")
        {
            var displays = CaptureCatalog.Displays();
            return displays.Count > 0 ? displays[0] : null;
        }
        // Windows catalog ids are `display-{hmonitor}` or `window-{hwnd}`.
        if (target.StartsWith("display-", StringComparison.Ordinal))
            return new CaptureTargetMeta(CaptureKind.Display, target["display-".Length..], "Display " + target["display-".Length..]);
        if (target.StartsWith("window-", StringComparison.Ordinal))
            return new CaptureTargetMeta(CaptureKind.Window, target["window-".Length..], "Window " + target["window-".Length..]);
        // Last resort — interpret target as a raw display id.
        return new CaptureTargetMeta(CaptureKind.Display, target, "Display " + target);
    }

    // MARK: - Commands

    public async Task StartAsync(StartCommand cmd)
    {
        if (_recording) { EmitError("already recording"); return; }
        EmitStatus("starting");

        var meta = ResolveTarget(cmd.Target, cmd.Mode);
        if (meta is null) { EmitError("No displays found"); return; }

        // Any failure here is swallowed, so the start goes ahead and the recorder call decides the
        // outcome.
        try { Directory.CreateDirectory(Path.GetDirectoryName(cmd.OutputPath)!); } catch { }

        try
        {
            await _recorder.StartAsync(meta, cmd.IncludeMic, cmd.OutputPath);
        }
        catch (Exception ex)
        {
            EmitError("recorder.start failed: " + ex.Message);
            return;
        }

        // State is set only after the recorder has started, so a failed start leaves the session
        // idle and lets a later start be retried.
        _outputPath = cmd.OutputPath;
        _recording = true;
        _paused = false;
        _startedAt = DateTime.UtcNow;
        _pausedAccumulated = TimeSpan.Zero;
        _pausedAt = null;

        EmitStatus("recording");
        StartTimers();
    }

    public void Pause()
    {
        // The error text reports whichever precondition failed.
        if (!_recording || _paused) { EmitError(_recording ? "already paused" : "not recording"); return; }
        _paused = true;
        _recorder.Pause();
        _pausedAt = DateTime.UtcNow;
        Log.Info("capture-helper(win): paused");
        EmitStatus("paused");
    }

    public void Resume()
    {
        if (!_recording || !_paused) { EmitError(_recording ? "not paused" : "not recording"); return; }
        _paused = false;
        _recorder.Resume();
        // Folds the finished pause into the total so that ElapsedSeconds stops counting it.
        if (_pausedAt is { } p) { _pausedAccumulated += DateTime.UtcNow - p; _pausedAt = null; }
        Log.Info("capture-helper(win): resumed");
        EmitStatus("recording");
    }

    public async Task RestartAsync()
    {
        if (!_recording) { EmitError("not recording"); return; }
        // The path is the one remembered from the last successful start.
        if (_outputPath is not { } path) { EmitError("no start command stored for restart"); return; }

        Log.Info("capture-helper(win): restarting take → " + path);
        EmitStatus("restarting");
        try
        {
            await _recorder.RestartTakeAsync(path);
        }
        catch (Exception ex)
        {
            EmitError("recorder.restart failed: " + ex.Message);
            // A failed restart ends the session, and later commands then report "not recording".
            _recording = false;
            _paused = false;
            StopTimers();
            return;
        }

        _paused = false;
        // The clock restarts, so elapsed time counts from the new take, and a paused session comes
        // back unpaused.
        _startedAt = DateTime.UtcNow;
        _pausedAccumulated = TimeSpan.Zero;
        _pausedAt = null;
        Log.Info("capture-helper(win): restart complete");
        EmitStatus("recording");
    }

    public async Task DiscardAsync()
    {
        if (!_recording) { EmitError("not recording"); return; }
        Log.Info("capture-helper(win): discarding take");
        EmitStatus("discarding");
        // Timers stop before the recorder is awaited, so no elapsed or level lines are emitted
        // during the discard.
        StopTimers();
        _recording = false;
        _paused = false;
        _pausedAt = null;
        await _recorder.DiscardAsync();
        _startedAt = null;
        _pausedAccumulated = TimeSpan.Zero;
        EmitStatus("discarded");
    }

    public async Task<string?> StopAsync()
    {
        if (!_recording) { EmitError("not recording"); return null; }
        EmitStatus("stopping");
        StopTimers();
        // The flag is cleared before awaiting, so the session ends even if stopping fails, and
        // null is then returned.
        _recording = false;

        try
        {
            return await _recorder.StopAsync();
        }
        catch (Exception ex)
        {
            EmitError("recorder.stop failed: " + ex.Message);
            return null;
        }
    }

    public async Task ScreenshotAsync()
    {
        if (!_recording) { EmitError("screenshot: no active capture target"); return; }
        var jpeg = await _recorder.GrabScreenshotJpegAsync();
        if (jpeg is null) { EmitError("screenshot: failed to capture JPEG"); return; }
        // Seconds is the elapsed time when the JPEG arrives, and the image bytes travel as base64
        // inside the same JSON line.
        Emit(new { type = "screenshotData", seconds = ElapsedSeconds(), jpegBase64 = Convert.ToBase64String(jpeg) });
    }

    // MARK: - Timers

    private void StartTimers()
    {
        _elapsedTimer = new Timer(_ =>
        {
            if (_startedAt is null) return;
            Emit(new { type = "elapsed", seconds = ElapsedSeconds() });
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

        _micLevelTimer = new Timer(_ =>
        {
            List<short> samples;
            lock (_micGate)
            {
                // No samples means no micLevel line for this tick.
                if (_recentMicSamples.Count == 0) return;
                // Taking the whole list lets the summation run outside the lock.
                samples = _recentMicSamples;
                _recentMicSamples = new List<short>();
            }
            double sumSq = 0;
            foreach (var s in samples) sumSq += (double)s * s;
            // RMS of the batch scaled to 0..1. Example: samples 16384 and -16384 give RMS 16384
            // and level 0.5, and a full-scale -32768 is capped at 1.0.
            var rms = Math.Sqrt(sumSq / samples.Count);
            Emit(new { type = "micLevel", level = Math.Min(1.0, rms / 32768.0) });
        }, null, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));
    }

    private void StopTimers()
    {
        _elapsedTimer?.Dispose();
        _elapsedTimer = null;
        _micLevelTimer?.Dispose();
        _micLevelTimer = null;
    }
}
