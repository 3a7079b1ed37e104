/*
 * Drives one recording session from start to upload. BeginAsync creates the backend session and
 * starts local capture. PauseAsync, ResumeAsync and RestartAsync adjust capture and the session
 * clock, while the marker, screenshot, transcript and Record methods push timeline events to the
 * backend. FinishAsync stops capture and uploads the file, and DeleteSessionAsync discards it
 * instead. The lifecycle methods first apply an action to a SessionStateMachine, so a call made in
 * the wrong phase throws before capture or the backend is touched. Browser diagnostics attach in
 * the background and feed console and network events through fire-and-forget callbacks, stamped by
 * a clock that excludes paused time.
 */
namespace Argan.Core;

using Argan.Core.Diagnostics;

/// <summary>
/// Orchestrates one QA worker session: create on the backend, record locally, stream
/// live output, and finalize on the backend.
/// </summary>
public sealed class RecordingSession
{
    private readonly IBackendClient _backend;
    private readonly ICaptureController _capture;
    private readonly string _workDirectory;
    private readonly IDiagnosticsCapture? _diagnostics;
    private SessionStateMachine _machine = new();
    /// <summary>
    /// Set when capture starts or a take restarts; null means no clock is running, so Elapsed
    /// returns 0.
    /// </summary>
    private DateTime? _startedAt;
    /// <summary>
    /// Total length of completed pauses since the clock started; an ongoing pause is held in
    /// _pauseStartedAt until ResumeAsync folds it in.
    /// </summary>
    private TimeSpan _pausedAccumulated;
    private DateTime? _pauseStartedAt;
    /// <summary>
    /// Screenshot counter, reset to 0 on begin and on restart so the first screenshot of each take
    /// is number 1.
    /// </summary>
    private int _screenshotSeq;
    private string? _outputPath;
    /// <summary>
    /// True only after the diagnostics attach succeeded; pause, resume and stop check it so they
    /// never act on a capture that failed to start.
    /// </summary>
    private bool _diagnosticsActive;
    /// <summary>
    /// The background attach started by BeginAsync; StopDiagnosticsAsync awaits it so a
    /// still-running attach cannot set _diagnosticsActive after the stop.
    /// </summary>
    private Task? _diagnosticsStartTask;
    /// <summary>
    /// Cancelled on stop or reset to abort an attach that is still in progress.
    /// </summary>
    private CancellationTokenSource? _diagnosticsCts;

    public RecordingSession(IBackendClient backend, ICaptureController capture, string workDirectory, IDiagnosticsCapture? diagnostics = null)
    {
        _backend = backend;
        _capture = capture;
        _workDirectory = workDirectory;
        _diagnostics = diagnostics;
    }

    public string? SessionId { get; private set; }
    public SessionPhase Phase => _machine.Phase;
    public double ElapsedSeconds => Elapsed();

    /// <summary>Browser profile directory used for diagnostics capture.</summary>
    public static string ChromeProfileDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Argan", "ChromeProfile");

    /// <summary>
    /// Wall time since start minus completed and ongoing pauses. Example: started 60 s ago, an
    /// earlier 10 s pause, paused again 5 s ago gives 60 - 10 - 5 = 45 s, and the value stays at 45
    /// while the pause lasts.
    /// </summary>
    private double Elapsed()
    {
        if (!_startedAt.HasValue) return 0;
        var pausedNow = _pauseStartedAt.HasValue ? DateTime.UtcNow - _pauseStartedAt.Value : TimeSpan.Zero;
        return (DateTime.UtcNow - _startedAt.Value - _pausedAccumulated - pausedNow).TotalSeconds;
    }

    /// <summary>Create the backend session and start recording to a local file.</summary>
    public async Task BeginAsync(string scenarioId, string? appUrl, CaptureTargetMeta target, bool includeMic, bool captureDiagnostics = true, AnalysisMode mode = AnalysisMode.Qa)
    {
        Directory.CreateDirectory(_workDirectory);
        Log.Info($"session.begin: scenarioId={scenarioId} target={target.Kind}/{target.Identifier} includeMic={includeMic}");
        // The phase moves to Setup before the backend call; if creation or capture start throws,
        // Start is never applied and the phase remains Setup.
        _machine.Apply(SessionAction.OpenSetup);
        var handle = await _backend.CreateSessionAsync(scenarioId, appUrl, target, mode);
        SessionId = handle.Session.Id;
        Log.Info($"session.begin: backend created session id={handle.Session.Id}");
        // The local file is named after the backend session id, so each session writes its own
        // file in the work directory.
        var outputPath = Path.Combine(_workDirectory, $"{handle.Session.Id}.mp4");
        _outputPath = outputPath;
        await _capture.StartAsync(target, includeMic, outputPath);
        // The clock starts only once capture is running, so capture start-up time is not counted.
        _startedAt = DateTime.UtcNow;
        _pausedAccumulated = TimeSpan.Zero;
        _pauseStartedAt = null;
        _screenshotSeq = 0;
        _machine.Apply(SessionAction.Start);
        _diagnosticsCts = new CancellationTokenSource();
        // Not awaited: BeginAsync returns once recording runs while the browser attach continues;
        // callers that need the attach finished use WaitForDiagnosticsAttachAsync.
        _diagnosticsStartTask = StartDiagnosticsAsync(captureDiagnostics, appUrl, _diagnosticsCts.Token);
        Log.Info($"session.begin: recording started (session={handle.Session.Id})");
    }

    private async Task StartDiagnosticsAsync(bool enabled, string? appUrl, CancellationToken ct)
    {
        // Diagnostics are skipped unless enabled, a diagnostics object was given and the app URL
        // parses as absolute; a relative or malformed URL silently disables them.
        if (!enabled || _diagnostics == null || appUrl == null || !Uri.TryCreate(appUrl, UriKind.Absolute, out var url))
            return;

        // The callbacks are fire-and-forget; the Safe wrappers swallow errors so a failed event
        // send cannot fault an unobserved task or stop capture.
        _diagnostics.OnConsole = log => _ = RecordConsoleSafeAsync(log);
        _diagnostics.OnNetwork = req => _ = RecordNetworkSafeAsync(req);
        try
        {
            await _diagnostics.StartAsync(url, ChromeProfileDir(), ct);
            _diagnosticsActive = true;
            Log.Info($"session.begin: diagnostics attached to {url}");
        }
        catch (Exception ex)
        {
            // Any attach failure, including cancellation by StopDiagnosticsAsync, only logs and
            // leaves _diagnosticsActive false, so recording continues without diagnostics.
            Log.Error($"session.begin: diagnostics unavailable ({ex.Message}); continuing without");
        }
    }

    /// <summary>Completes once the diagnostics attach attempt has finished (or immediately if none).</summary>
    public Task WaitForDiagnosticsAttachAsync() => _diagnosticsStartTask ?? Task.CompletedTask;

    /// <summary>Pause recording and diagnostics capture.</summary>
    public async Task PauseAsync()
    {
        // Applying the action first means a pause while not Recording throws before capture state
        // changes.
        _machine.Apply(SessionAction.Pause);
        _capture.Pause();
        if (_diagnosticsActive) _diagnostics?.Pause();
        // The pause start is recorded so Elapsed freezes until ResumeAsync adds the gap to
        // _pausedAccumulated.
        _pauseStartedAt = DateTime.UtcNow;
        await EmitAsync(new LiveEvent.Paused());
    }

    /// <summary>Resume after a reviewer pause.</summary>
    public async Task ResumeAsync()
    {
        _machine.Apply(SessionAction.Resume);
        _capture.Resume();
        if (_diagnosticsActive) _diagnostics?.Resume();
        if (_pauseStartedAt.HasValue)
        {
            _pausedAccumulated += DateTime.UtcNow - _pauseStartedAt.Value;
            _pauseStartedAt = null;
        }
        await EmitAsync(new LiveEvent.Resumed());
    }

    /// <summary>Restart the take: discard the current file and reset the clock.</summary>
    public async Task RestartAsync()
    {
        // Valid from Recording or Paused and always lands in Recording; the clock restarts with no
        // pause pending, while SessionId and any attached diagnostics are kept.
        _machine.Apply(SessionAction.Restart);
        var path = _outputPath;
        if (path == null) return;
        await _capture.RestartTakeAsync(path);
        _startedAt = DateTime.UtcNow;
        _pausedAccumulated = TimeSpan.Zero;
        _pauseStartedAt = null;
        _screenshotSeq = 0;
    }

    /// <summary>Record a manual marker / timestamp note.</summary>
    public async Task AddMarkerAsync(string? note, Severity? severity)
    {
        // Markers, screenshots, transcripts and captured events are dropped when no session
        // exists, for example before BeginAsync or after Reset.
        if (SessionId == null) return;
        var marker = new Marker(Ids.NewId(), SessionId, Elapsed(), note, severity);
        await EmitAsync(new LiveEvent.MarkerEvent(marker));
    }

    /// <summary>Grab a screenshot from the live capture and emit it over the session socket.</summary>
    public async Task CaptureScreenshotAsync()
    {
        if (SessionId == null) return;
        // Incremented before the grab, so a grab that throws still consumes a sequence number.
        _screenshotSeq++;
        var jpeg = await _capture.GrabScreenshotJpegAsync();
        // A null image is sent as an event with a null payload rather than skipped.
        var evt = new LiveEvent.ScreenshotEvent(new Screenshot(
            Ids.NewId(), SessionId, _screenshotSeq, Elapsed(), null, null, null,
            jpeg == null ? null : Convert.ToBase64String(jpeg)));
        await EmitAsync(evt);
    }

    /// <summary>Push a locally-recognized speech segment into the session timeline.</summary>
    public async Task AddTranscriptAsync(string text, double start, double end, double? confidence)
    {
        if (SessionId == null) return;
        // Start and end are passed through as given rather than taken from the session clock.
        var seg = new TranscriptSegment(Ids.NewId(), SessionId, start, end, text, confidence, "windows-speech");
        await EmitAsync(new LiveEvent.TranscriptSegmentEvent(seg));
    }

    /// <summary>Record a captured browser console log. Timestamp is the session timeline second.</summary>
    public async Task RecordAsync(CapturedConsoleLog log)
    {
        if (SessionId == null) return;
        // The timestamp is the session clock at the moment of recording, not the capture's
        // MonotonicSeconds. The level is a numeric enum cast, so both level enums must keep
        // matching values, and the source is sent as lowercase text.
        var entry = new ConsoleLog(
            Id: Ids.NewId(),
            SessionId: SessionId,
            Timestamp: Elapsed(),
            Level: (ConsoleLevel)log.Level,
            Text: log.Text,
            Url: log.Url,
            LineNumber: log.LineNumber,
            Source: log.Source.ToString().ToLowerInvariant());
        await EmitAsync(new LiveEvent.ConsoleLogEvent(entry));
    }

    /// <summary>Record a captured browser network request — already finished, so status/duration/size are populated.</summary>
    public async Task RecordAsync(CapturedNetworkRequest req)
    {
        if (SessionId == null) return;
        // Stamped with the session clock when the finished request arrives, so the timestamp marks
        // completion rather than the request start.
        var entry = new NetworkRequest(
            Id: Ids.NewId(),
            SessionId: SessionId,
            Timestamp: Elapsed(),
            Method: req.Method,
            Url: req.Url,
            ResourceType: req.ResourceType,
            Status: req.Status,
            MimeType: req.MimeType,
            DurationMs: req.DurationMs,
            Failed: req.Failed,
            ErrorText: req.ErrorText,
            RequestHeaders: req.RequestHeaders,
            ResponseHeaders: req.ResponseHeaders,
            ResponseSize: req.ResponseSize);
        await EmitAsync(new LiveEvent.NetworkRequestEvent(entry));
    }

    private async Task RecordConsoleSafeAsync(CapturedConsoleLog log)
    {
        try { await RecordAsync(log); }
        catch { /* capture/backend failure shouldn't tear the session down */ }
    }

    private async Task RecordNetworkSafeAsync(CapturedNetworkRequest req)
    {
        try { await RecordAsync(req); }
        catch { /* capture/backend failure shouldn't tear the session down */ }
    }

    /// <summary>
    /// Stop recording, flush/verify the file, and finalize it on the backend.
    /// Cleans up after itself on failure: a session that can't be finalized
    /// gets deleted (and its local file removed) so the reviewer can record again.
    /// </summary>
    public async Task FinishAsync()
    {
        var sessionId = SessionId;
        if (sessionId == null) return;
        // Duration is read before anything stops, so it excludes shutdown time and, if paused, the
        // ongoing pause.
        var duration = Elapsed();
        _machine.Apply(SessionAction.Finish);
        // Diagnostics get at most 5 s to stop; on timeout the stop keeps running unobserved and
        // the upload proceeds.
        var stopTask = StopDiagnosticsAsync();
        if (await Task.WhenAny(stopTask, Task.Delay(TimeSpan.FromSeconds(5))) != stopTask)
            Log.Error("session.finish: diagnostics stop timed out after 5s — continuing to upload");
        Log.Info("session.finish: diagnostics stopped (or timed out)");

        // From here on a failure deletes the backend session and local file through
        // AbandonSessionAsync and surfaces as its own exception type. The phase is left at
        // Finishing or Uploading, so only Dismiss returns to Idle.
        string videoPath;
        try { videoPath = await _capture.StopAsync(); }
        catch (Exception ex)
        {
            await AbandonSessionAsync(sessionId);
            throw new RecordingFailedException(ex.Message);
        }

        // A missing or zero-byte file counts as an empty recording.
        if (!File.Exists(videoPath) || new FileInfo(videoPath).Length == 0)
        {
            await AbandonSessionAsync(sessionId);
            throw new EmptyRecordingException();
        }

        _machine.Apply(SessionAction.VideoFinalized);
        try
        {
            // The session is finalized with its duration before the video upload; a failure in
            // either step abandons the whole session.
            await _backend.FinishSessionAsync(sessionId, duration);
            await _backend.UploadVideoAsync(sessionId, videoPath);
        }
        catch (Exception ex)
        {
            Log.Error($"session.finish: finalize/upload failed ({ex.Message}) — abandoning session {sessionId}");
            await AbandonSessionAsync(sessionId);
            throw new UploadFailedException(ex.Message);
        }

        // Finished is emitted only after a successful upload, and then the phase becomes Done.
        await EmitAsync(new LiveEvent.Finished(duration));
        _machine.Apply(SessionAction.UploadComplete);
    }

    /// <summary>After Done, reset to Idle so a new session can begin without restarting the app.</summary>
    public void Dismiss()
    {
        // Replacing the machine instead of applying Reset lets this work from any phase, including
        // a Finishing or Uploading phase left by a failed FinishAsync.
        _machine = new(); // SessionStateMachine starts at Idle
        Reset();
    }

    /// <summary>
    /// Abort a recording that has ended without being finalized: discard the
    /// in-progress capture and tell the backend to drop the session.
    /// </summary>
    public async Task DeleteSessionAsync()
    {
        var sessionId = SessionId;
        if (sessionId == null) return;
        // Delete is valid only from Recording or Paused.
        _machine.Apply(SessionAction.Delete);
        await StopDiagnosticsAsync();
        await _capture.DiscardAsync();
        // Deleted is sent before Reset clears SessionId, since EmitAsync drops events without one.
        await EmitAsync(new LiveEvent.Deleted());
        await _backend.DeleteSessionAsync(sessionId);
        Reset();
    }

    /// Best-effort rollback after a finalize/upload failure.
    private async Task AbandonSessionAsync(string sessionId)
    {
        // Each step has its own try, so a failed backend delete still discards the capture and
        // removes the file. Errors are logged and not rethrown, leaving the caller's exception as
        // the one surfaced.
        try { await _backend.DeleteSessionAsync(sessionId); }
        catch (Exception ex) { Log.Error($"session.finish: cleanup delete failed: {ex.Message}"); }
        try { await _capture.DiscardAsync(); }
        catch (Exception ex) { Log.Error($"session.finish: cleanup discard failed: {ex.Message}"); }
        if (_outputPath is { } path) { try { File.Delete(path); } catch { } }
    }

    private async Task StopDiagnosticsAsync()
    {
        // Cancelling first lets a pending attach end quickly; awaiting it then ensures
        // _diagnosticsActive is final before it is checked.
        _diagnosticsCts?.Cancel();
        var startTask = _diagnosticsStartTask;
        if (startTask != null)
        {
            try { await startTask; } catch { }
            _diagnosticsStartTask = null;
        }
        // StopAsync runs only if the attach succeeded, and the flag is cleared first so a second
        // call does nothing.
        if (!_diagnosticsActive) return;
        _diagnosticsActive = false;
        if (_diagnostics != null) await _diagnostics.StopAsync();
    }

    private async Task EmitAsync(LiveEvent evt)
    {
        // Events without a session are dropped silently.
        if (SessionId == null) return;
        await _backend.SendEventAsync(SessionId, evt);
    }

    /// <summary>
    /// Clears session identity, clock and diagnostics bookkeeping so a later BeginAsync starts
    /// fresh; it does not touch capture or the backend.
    /// </summary>
    private void Reset()
    {
        SessionId = null;
        _startedAt = null;
        _outputPath = null;
        _pausedAccumulated = TimeSpan.Zero;
        _pauseStartedAt = null;
        _screenshotSeq = 0;
        _diagnosticsActive = false;
        _diagnosticsCts?.Cancel();
        _diagnosticsCts = null;
        _diagnosticsStartTask = null;
    }
}
