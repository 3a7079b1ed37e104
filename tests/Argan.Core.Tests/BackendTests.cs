using Argan.App.Capture;

namespace Argan.Core.Tests;

/// <summary>HttpBackend and RecordingSession against the backend stand-in. The recording test needs DISPLAY and ffmpeg.</summary>
public class BackendTests(StandInBackend standIn) : IClassFixture<StandInBackend>
{
    private static readonly CaptureTargetMeta Screen = new(CaptureKind.Display, ":99", "Display :99");

    private static string WorkDirectory() => Path.Combine(Path.GetTempPath(), Ids.NewId());

    [Fact]
    public async Task ClientFilesAndListsProjectsAndScenarios()
    {
        using var backend = standIn.Client();
        Assert.Equal("reviewer@argan.test", (await backend.CurrentUserAsync()).Email);

        var project = await backend.CreateProjectAsync("Shop", "the web shop");
        var scenario = await backend.CreateScenarioAsync(project.Id, "Checkout", "pay with a card");
        Assert.Contains(project, await backend.ListProjectsAsync());
        Assert.Equal(new[] { scenario }, await backend.ListScenariosAsync(project.Id));
        Assert.Equal(new Scenario(scenario.Id, project.Id, "Checkout", "pay with a card"), scenario);
    }

    [Fact]
    public async Task RefusedCallsAreNotAuthenticatedOrNotFound()
    {
        using var stranger = standIn.Client("wrong-token");
        await Assert.ThrowsAsync<BackendNotAuthenticatedException>(() => stranger.CurrentUserAsync());
        using var backend = standIn.Client();
        await Assert.ThrowsAsync<BackendNotFoundException>(() => backend.ListScenariosAsync("no-such-project"));
        await Assert.ThrowsAsync<BackendNotFoundException>(() => backend.CreateSessionAsync("no-such-scenario", "http://app.test/", Screen, AnalysisMode.Qa));
    }

    [Fact]
    public async Task SessionRecordsStreamsAndUploadsItsVideo()
    {
        using var backend = standIn.Client();
        var session = new RecordingSession(backend, new GraphicsCaptureRecorder(), WorkDirectory());
        await session.BeginAsync(await standIn.CreateScenarioAsync(backend), null, CaptureCatalog.Displays()[0], includeMic: false);
        await session.AddMarkerAsync("checkout button does nothing", Severity.Bug);
        await Task.Delay(1500);
        await session.FinishAsync();

        Assert.Equal(SessionPhase.Done, session.Phase);
        Assert.Contains("\"note\":\"checkout button does nothing\",\"severity\":\"bug\"", await standIn.LineAsync($"session {session.SessionId} event {{\"type\":\"marker\""));
        await standIn.LineAsync($"session {session.SessionId} event {{\"type\":\"finished\"");
        await standIn.LineAsync($"session {session.SessionId} video uploaded");
    }

    [Fact]
    public async Task DeletedSessionIsGoneFromTheBackend()
    {
        using var backend = standIn.Client();
        var session = new RecordingSession(backend, new FileCapture(new byte[] { 1 }), WorkDirectory());
        await session.BeginAsync(await standIn.CreateScenarioAsync(backend), null, Screen, includeMic: false);
        var id = session.SessionId!;
        await session.DeleteSessionAsync();

        Assert.Equal(SessionPhase.Idle, session.Phase);
        await standIn.LineAsync($"session {id} event {{\"type\":\"deleted\"}}");
        await Assert.ThrowsAsync<BackendNotFoundException>(() => backend.DeleteSessionAsync(id));
    }

    [Fact]
    public async Task EmptyRecordingIsRefusedAndItsSessionDeleted()
    {
        using var backend = standIn.Client();
        var session = new RecordingSession(backend, new FileCapture(Array.Empty<byte>()), WorkDirectory());
        await session.BeginAsync(await standIn.CreateScenarioAsync(backend), null, Screen, includeMic: false);

        await Assert.ThrowsAsync<EmptyRecordingException>(session.FinishAsync);
        await standIn.LineAsync($"session {session.SessionId} deleted");
    }

    [Fact]
    public async Task FailedUploadIsReportedAndTheVideoDropped()
    {
        using var backend = standIn.Client();
        var work = WorkDirectory();
        var session = new RecordingSession(backend, new FileCapture(new byte[] { 1, 2, 3 }), work);
        await session.BeginAsync(await standIn.CreateScenarioAsync(backend), null, Screen, includeMic: false);
        using (var elsewhere = standIn.Client()) await elsewhere.DeleteSessionAsync(session.SessionId!); // upload-url now 404s

        await Assert.ThrowsAsync<UploadFailedException>(session.FinishAsync);
        Assert.Empty(Directory.GetFiles(work));
    }
}
