using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Argan.Core;

/// <summary>
/// The slice of the Argan backend the desktop app drives: token minting, the
/// project / scenario library, and the per-session live event stream + final
/// video. Kept as an interface (not the concrete HttpBackend) so the
/// capture/event pipeline can be tested entirely in-memory.
/// </summary>
public interface IBackendClient
{
    /// <summary>
    /// Takes the dev-mode flag from the caller; HttpBackend makes no request and echoes its
    /// configured token.
    /// </summary>
    Task<AuthToken> AuthenticateAsync(bool devMode, CancellationToken ct = default);
    Task<User> CurrentUserAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Project>> ListProjectsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Scenario>> ListScenariosAsync(string projectId, CancellationToken ct = default);
    Task<Project> CreateProjectAsync(string name, string description, CancellationToken ct = default);
    Task<Scenario> CreateScenarioAsync(string projectId, string name, string description, CancellationToken ct = default);
    Task<SessionHandle> CreateSessionAsync(string scenarioId, string appUrl, CaptureTargetMeta captureTarget, AnalysisMode mode, CancellationToken ct = default);
    /// <summary>
    /// An implementation may drop events when no stream is open, and HttpBackend does so without
    /// error.
    /// </summary>
    Task SendEventAsync(string sessionId, LiveEvent evt, CancellationToken ct = default);
    /// <summary>Multipart upload of the finished recording. Returns the stored URL.</summary>
    Task<string> UploadVideoAsync(string sessionId, string filePath, CancellationToken ct = default);
    /// <summary>
    /// Reports the final duration and ends the live stream. The video upload is a separate call.
    /// </summary>
    Task FinishSessionAsync(string sessionId, double durationSeconds, CancellationToken ct = default);
    /// <summary>Discard a created-but-abandoned session (user-initiated only).</summary>
    Task DeleteSessionAsync(string sessionId, CancellationToken ct = default);
}
