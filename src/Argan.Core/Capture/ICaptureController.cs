using System.Threading;
using System.Threading.Tasks;

namespace Argan.Core;

/// <summary>
/// Recording backend pluggable behind RecordingSession. This interface
/// keeps the orchestrator platform-agnostic so it can be exercised with a fake.
/// </summary>
public interface ICaptureController
{
    /// <param name="outputPath">Where the finished video is written (MP4).</param>
    Task StartAsync(CaptureTargetMeta target, bool includeMic, string outputPath, CancellationToken ct = default);
    /// <summary>
    /// Pause and Resume are synchronous, unlike start, stop and restart, so a caller has nothing to
    /// await around them.
    /// </summary>
    void Pause();
    void Resume();
    /// <summary>Discard the current video and start a fresh recording (fresh path).</summary>
    Task RestartTakeAsync(string outputPath, CancellationToken ct = default);
    /// <summary>Stop recording and finalize the file. Returns its path.</summary>
    Task<string> StopAsync(CancellationToken ct = default);
    /// <summary>Cancel an in-progress setup (e.g. user backed out of the region picker).</summary>
    Task DiscardAsync();
    /// <summary>One JPEG of the capture target right now, for AI analysis. Null until first frame.</summary>
    Task<byte[]> GrabScreenshotJpegAsync();
}
