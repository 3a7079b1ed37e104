// Stand-in for the Argan cloud backend, which can't be had here. It serves exactly the calls that
// Argan.Core's HttpBackend makes, keeps its state in memory, prints each session's live events on stdout
// and stores uploaded videos in a data folder. ARGAN_TOKEN (required) is the bearer token of every
// /api/app call, ARGAN_USER_EMAIL the user's email, ARGAN_DATA_DIR the data folder.
// Start: dotnet Argan.Backend.dll --urls http://127.0.0.1:5080
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc;

var token = Environment.GetEnvironmentVariable("ARGAN_TOKEN") is { Length: > 0 } t ? t
    : throw new InvalidOperationException("Set ARGAN_TOKEN to the bearer token clients must send.");
var email = Environment.GetEnvironmentVariable("ARGAN_USER_EMAIL") ?? "reviewer@argan.test";
var dataDir = Environment.GetEnvironmentVariable("ARGAN_DATA_DIR") ?? Path.Combine(Path.GetTempPath(), "argan-backend");
Directory.CreateDirectory(dataDir);

static string NewId() => Guid.NewGuid().ToString("D");
var user = new User(NewId(), email, email.Split('@')[0]);
var gate = new object();
var projects = new List<Project>();
var scenarios = new List<Scenario>();
var sessions = new Dictionary<string, SessionRecord>();
var uploads = new Dictionary<string, PendingUpload>(); // by key

var app = WebApplication.Create(args);
app.UseWebSockets();
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/api/app") && context.Request.Headers.Authorization != "Bearer " + token)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

var api = app.MapGroup("/api/app");
api.MapGet("/me", () => user);

api.MapGet("/projects", () => { lock (gate) return projects.ToList(); });
api.MapPost("/projects", (NewItem item) =>
{
    var project = new Project(NewId(), item.Name, item.Description);
    lock (gate) projects.Add(project);
    return project;
});

api.MapGet("/projects/{id}/scenarios", (string id) =>
{
    lock (gate)
        return projects.Any(p => p.Id == id) ? Results.Ok(scenarios.Where(s => s.ProjectId == id).ToList()) : Results.NotFound();
});
api.MapPost("/projects/{id}/scenarios", (string id, NewItem item) =>
{
    var scenario = new Scenario(NewId(), id, item.Name, item.Description);
    lock (gate)
    {
        if (!projects.Any(p => p.Id == id)) return Results.NotFound();
        scenarios.Add(scenario);
    }
    return Results.Ok(scenario);
});

api.MapPost("/sessions", (NewSession body, HttpRequest request) =>
{
    var session = new SessionRecord(NewId(), body);
    lock (gate)
    {
        if (!scenarios.Any(s => s.Id == body.ScenarioId)) return Results.NotFound();
        sessions[session.Id] = session;
    }
    Console.WriteLine($"session {session.Id} created: {body}");
    return Results.Ok(new { sessionId = session.Id, wsUrl = $"ws://{request.Host}/api/app/sessions/{session.Id}/events" });
});

api.Map("/sessions/{id}/events", async (string id, HttpContext context) =>
{
    lock (gate) if (!sessions.ContainsKey(id)) return Results.NotFound();
    if (!context.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var buffer = new byte[64 * 1024];
    using var message = new MemoryStream();
    try
    {
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer, context.RequestAborted);
            if (received.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, received.Count);
            if (!received.EndOfMessage) continue;
            Console.WriteLine($"session {id} event {Encoding.UTF8.GetString(message.ToArray())}");
            message.SetLength(0);
        }
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
    {
        Console.WriteLine($"session {id} event stream dropped: {ex.Message}");
    }
    return Results.Empty;
});

api.MapPost("/sessions/{id}/upload-url", (string id, UploadRequest body, HttpRequest request) =>
{
    var key = $"{id}-{NewId()}.mp4";
    var signature = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    lock (gate)
    {
        if (!sessions.ContainsKey(id)) return Results.NotFound();
        uploads[key] = new PendingUpload(id, signature, body.ContentType);
    }
    return Results.Ok(new { url = $"http://{request.Host}/uploads/{key}?signature={signature}", key });
});

// The presigned PUT: no bearer, the URL's one-off signature instead.
app.MapPut("/uploads/{key}", async (string key, [FromQuery] string? signature, HttpRequest request) =>
{
    PendingUpload? upload;
    lock (gate)
    {
        if (!uploads.TryGetValue(key, out upload)) return Results.NotFound();
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(signature ?? ""), Encoding.ASCII.GetBytes(upload.Signature)))
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        uploads.Remove(key);
    }
    var path = Path.Combine(dataDir, key);
    await using (var file = File.Create(path)) await request.Body.CopyToAsync(file);
    Console.WriteLine($"session {upload.SessionId} video stored: {new FileInfo(path).Length} bytes ({upload.ContentType}) at {path}");
    return Results.Ok();
}).WithMetadata(new DisableRequestSizeLimitAttribute());

api.MapPost("/sessions/{id}/video-uploaded", (string id, VideoUploaded body) =>
{
    lock (gate)
    {
        if (!sessions.TryGetValue(id, out var session) || !File.Exists(Path.Combine(dataDir, body.Key))) return Results.NotFound();
        sessions[id] = session with { VideoKey = body.Key };
    }
    Console.WriteLine($"session {id} video uploaded: {body.Key}");
    return Results.Ok();
});

api.MapDelete("/sessions/{id}", (string id) =>
{
    lock (gate) if (!sessions.Remove(id)) return Results.NotFound();
    Console.WriteLine($"session {id} deleted");
    return Results.Ok();
});

app.Run();

record User(string Id, string Email, string Name);
record Project(string Id, string Name, string? Description);
record Scenario(string Id, string ProjectId, string Name, string? Description);
record NewItem(string Name, string? Description);
record NewSession(string ScenarioId, string? AppUrl, string CaptureKind, string CaptureLabel, string Mode);
record SessionRecord(string Id, NewSession Created, string? VideoKey = null);
record UploadRequest(string ContentType);
record PendingUpload(string SessionId, string Signature, string ContentType);
record VideoUploaded(string Key);
