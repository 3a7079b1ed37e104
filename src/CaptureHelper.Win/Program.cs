using System.Text.Json;
using Argan.CaptureHelper;

// The capture helper: one JSON command a line on stdin ({"type":"start"|"pause"|"resume"|"restart"|"discard"|
// "stop"|"screenshot", ...}); CaptureState answers with JSON lines on stdout.
var state = new CaptureState();
var commandJson = new JsonSerializerOptions(JsonSerializerDefaults.Web);

static void Emit(object payload) => Console.Out.WriteLine(JsonSerializer.Serialize(payload));

async Task StopAsync()
{
    if (await state.StopAsync() is { } path) Emit(new { type = "stopped", outputPath = path });
}

while (Console.In.ReadLine() is { } line)
{
    try
    {
        var command = JsonSerializer.Deserialize<JsonElement>(line);
        switch (command.GetProperty("type").GetString())
        {
            case "start": await state.StartAsync(command.Deserialize<StartCommand>(commandJson)!); break;
            case "pause": state.Pause(); break;
            case "resume": state.Resume(); break;
            case "restart": await state.RestartAsync(); break;
            case "discard": await state.DiscardAsync(); break;
            case "stop": await StopAsync(); break;
            case "screenshot": await state.ScreenshotAsync(); break;
            case var other: throw new InvalidDataException($"unknown command '{other}'");
        }
    }
    catch (Exception ex)
    {
        Emit(new { type = "error", message = ex.Message });
    }
}

// End of input: finish a recording still running, so that its file is complete.
if (state.IsRecording) await StopAsync();
