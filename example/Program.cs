using Argan.App.Capture;
using Argan.Core;
using Argan.Core.Diagnostics;

// Does a caller's part with Argan.Core: signs in to the backend named by settings.json, files a project and a
// scenario, then records one QA session of the app URL given as the argument, with the browser's diagnostics.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Argan.Core.Example <app URL>   (ARGAN_TOKEN: the backend's bearer token)");
    return 2;
}

var config = new WorkerConfig();
// ARGAN_TOKEN is not checked here; an unset variable is passed on as an empty token.
using var backend = new HttpBackend(config.BackendUrl, Environment.GetEnvironmentVariable("ARGAN_TOKEN") ?? "");
var auth = await backend.AuthenticateAsync(config.DevMode);
Console.WriteLine($"backend {config.BackendUrl}, dev mode {auth.IsDev}");
var user = await backend.CurrentUserAsync();
config.UserEmail = user.Email;
Console.WriteLine($"signed in as {user.Email}");

var project = await backend.CreateProjectAsync("Example project", "Made by the Argan.Core example");
var scenario = await backend.CreateScenarioAsync(project.Id, "Smoke test", "Open the app and look around");
Console.WriteLine($"projects: {string.Join(", ", (await backend.ListProjectsAsync()).Select(p => p.Name))}");
Console.WriteLine($"scenarios of {project.Name}: {string.Join(", ", (await backend.ListScenariosAsync(project.Id)).Select(s => s.Name))}");

// Only the first display found is recorded; none at all ends the run with status 1.
var display = CaptureCatalog.Displays().FirstOrDefault();
if (display is null)
{
    Console.Error.WriteLine("No displays found: set DISPLAY to an X display.");
    return 1;
}
var session = new RecordingSession(backend, new GraphicsCaptureRecorder(),
    Path.Combine(Path.GetTempPath(), "argan-example"), new CdpDiagnosticsCapture());
await session.BeginAsync(scenario.Id, args[0], display, includeMic: true);
Console.WriteLine($"recording {display.Label}, session {session.SessionId}");
// Waits only for the attach attempt to end, so markers and the screenshot are sent whether or not
// diagnostics attached.
await session.WaitForDiagnosticsAttachAsync();
Console.WriteLine("diagnostics attach attempt finished");

await session.AddMarkerAsync("Example marker", Severity.Observation);
await session.CaptureScreenshotAsync();
await session.PauseAsync();
// Read while paused, so this shows the time recorded before the one-second wait below.
Console.WriteLine($"paused at {session.ElapsedSeconds:F1} s");
await Task.Delay(TimeSpan.FromSeconds(1));
await session.ResumeAsync();
await session.AddTranscriptAsync("The page opened", 0, session.ElapsedSeconds, 0.9);
Console.WriteLine("marker, screenshot, pause, resume and transcript sent; letting the page run");
await Task.Delay(TimeSpan.FromSeconds(5));

// Finishing is the only step that ends the session; returning before it would leave the recording
// unfinished.
await session.FinishAsync();
Console.WriteLine($"session {session.SessionId}: {session.Phase}");
return 0;
