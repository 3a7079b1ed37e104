/*
 * Drives the capture helper executable end to end through its standard streams: RunHelperAsync
 * plays a script of commands and pauses, then parses every output line as JSON. One test records a
 * real screen take with a pause and checks the phases, a screenshot and the file's length with
 * ffprobe; the other sends bad, unknown and out-of-order commands and checks the errors and that
 * closing input still finishes the take.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Argan.CaptureHelper.Tests;

/// <summary>Runs the capture helper as its users do: JSON lines in, JSON lines out. Needs DISPLAY and ffmpeg.</summary>
public class CaptureHelperTests
{
    /// <summary>
    /// A script item that is a TimeSpan is a wait, a string is sent as a raw line, and anything
    /// else is serialized to one JSON line.
    /// </summary>
    private static async Task<List<JsonElement>> RunHelperAsync(params object[] script)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CaptureHelper.Win.dll"));
        using var helper = Process.Start(psi)!;
        // Both streams are read from the start so the helper never blocks on a full pipe while
        // commands are still being written.
        var stdout = helper.StandardOutput.ReadToEndAsync();
        var stderr = helper.StandardError.ReadToEndAsync();
        foreach (var step in script)
        {
            if (step is TimeSpan pause) await Task.Delay(pause);
            else await helper.StandardInput.WriteLineAsync(step as string ?? JsonSerializer.Serialize(step));
        }
        // Closing input is the end-of-input signal the helper answers by finishing; it must then
        // exit with code 0.
        helper.StandardInput.Close();
        await helper.WaitForExitAsync();
        await stderr;
        Assert.Equal(0, helper.ExitCode);
        // Every output line must be valid JSON or parsing throws and fails the test.
        return (await stdout).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).ToList();
    }

    private static string Type(JsonElement line) => line.GetProperty("type").GetString()!;

    private static object Start(string outputPath) => new { type = "start", target = "main", mode = "display", includeMic = false, outputPath };

    [Fact]
    public async Task RecordsTheScreenLessThePausedStretch()
    {
        var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "take.mp4");
        var lines = await RunHelperAsync(Start(output), TimeSpan.FromSeconds(2), new { type = "screenshot" }, new { type = "pause" },
            TimeSpan.FromSeconds(3), new { type = "resume" }, TimeSpan.FromSeconds(2), new { type = "stop" });

        // The pause and resume appear as paused then recording again, between starting and
        // stopping.
        Assert.Equal(new[] { "starting", "recording", "paused", "recording", "stopping" },
            lines.Where(l => Type(l) == "status").Select(l => l.GetProperty("phase").GetString()));
        var jpeg = Convert.FromBase64String(lines.Single(l => Type(l) == "screenshotData").GetProperty("jpegBase64").GetString()!);
        // Only the first two bytes are checked, the JPEG start marker.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg[..2]);
        Assert.Equal(output, lines.Single(l => Type(l) == "stopped").GetProperty("outputPath").GetString());

        var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 {output}") { RedirectStandardOutput = true })!;
        var seconds = double.Parse(await probe.StandardOutput.ReadToEndAsync(), System.Globalization.CultureInfo.InvariantCulture);
        // The two 2-second recording stretches give about 4 s; a longer result would mean the
        // paused stretch was recorded.
        Assert.InRange(seconds, 3.0, 6.0); // about 4 s recorded (more with the screenshot); the 3 s pause is left out
    }

    [Fact]
    public async Task AnswersCommandsOutOfOrderWithErrorsAndFinishesTheTakeAtEndOfInput()
    {
        var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "take.mp4");
        // The script sends bad and out-of-order commands before and after a single start, then
        // ends input without any stop.
        var lines = await RunHelperAsync("not json", new { type = "fly" }, new { type = "pause" }, new { type = "screenshot" },
            Start(output), new { type = "resume" }, Start(output), TimeSpan.FromSeconds(1));

        // elapsed and micLevel lines are filtered out so the expected sequence does not depend on
        // how many of them arrive.
        Assert.Equal(new[] { "error", "error", "error", "error", "status", "status", "error", "error", "status", "stopped" },
            lines.Where(l => Type(l) is not ("elapsed" or "micLevel")).Select(Type));
        // The first error, for the line that is not JSON, is skipped; its message is not checked.
        Assert.Equal(new[] { "unknown command 'fly'", "not recording", "screenshot: no active capture target", "not paused", "already recording" },
            lines.Where(l => Type(l) == "error").Skip(1).Select(l => l.GetProperty("message").GetString()));
        // Ending input alone stopped the take and left a non-empty file.
        Assert.True(new FileInfo(output).Length > 0);
    }
}
