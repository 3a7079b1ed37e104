/*
 * Checks four core rules from the outside: the session state machine's legal path and its refusal
 * of a bad action, the JSON wire shape of live events in both directions, the settings file's
 * persistence and fallback, and the audio mixer's clipping and leftover samples. Each test builds
 * its own objects, so the tests share no state and need no order.
 */
using System.Text.Json;
using Argan.Core;

namespace Argan.Core.Tests;

public class CoreRulesTests
{
    [Fact]
    public void StateMachineWalksAWholeSessionAndRefusesAnIllegalStep()
    {
        var machine = new SessionStateMachine();
        // Each action must be legal from the phase the previous one left; any refusal would throw
        // here and fail the test before the Done check.
        foreach (var action in new[] { SessionAction.OpenSetup, SessionAction.Start, SessionAction.Pause, SessionAction.Resume,
                     SessionAction.Finish, SessionAction.VideoFinalized, SessionAction.UploadComplete })
            machine.Apply(action);
        Assert.Equal(SessionPhase.Done, machine.Phase);
        machine.Apply(SessionAction.Reset);
        Assert.Equal(SessionPhase.Idle, machine.Phase);

        // Pause from Idle is refused: the exception carries the phase and action, the message
        // names the action, and the phase stays Idle, so a refusal changes nothing.
        var refused = Assert.Throws<InvalidTransitionException>(() => machine.Apply(SessionAction.Pause));
        Assert.Equal((SessionPhase.Idle, SessionAction.Pause), (refused.From, refused.Action));
        Assert.Contains("Pause", refused.Message);
        Assert.Equal(SessionPhase.Idle, machine.Phase);
    }

    [Fact]
    public void LiveEventsKeepTheirWireShapeBothWays()
    {
        var segment = new TranscriptSegment("t1", "s1", 1, 2.5, "it broke", 0.9, "windows-speech");
        // The expected strings fix the shape exactly: a snake_case type tag, camelCase fields, the
        // segment nested under payload, and 1 written as 1, not 1.0.
        var shapes = new (LiveEvent Event, string Json)[]
        {
            (new LiveEvent.TranscriptSegmentEvent(segment),
                """{"type":"transcript_segment","payload":{"id":"t1","sessionId":"s1","startTime":1,"endTime":2.5,"content":"it broke","confidence":0.9,"source":"windows-speech"}}"""),
            (new LiveEvent.Paused(), """{"type":"paused"}"""),
            (new LiveEvent.Finished(42.5), """{"type":"finished","durationSeconds":42.5}"""),
        };
        foreach (var (evt, json) in shapes)
        {
            Assert.Equal(json, JsonSerializer.Serialize(evt, ArganJson.Options));
            Assert.Equal(evt, JsonSerializer.Deserialize<LiveEvent>(json, ArganJson.Options));
        }
        // An unknown tag must throw rather than yield some default event.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<LiveEvent>("""{"type":"exploded"}""", ArganJson.Options));
    }

    [Fact]
    public void WorkerConfigPersistsAndFallsBackToDefaultsOnACorruptFile()
    {
        var path = Path.Combine(Path.GetTempPath(), Ids.NewId(), "settings.json");
        // No save call follows: each setter must write the file itself, into a directory that does
        // not exist yet.
        var config = new WorkerConfig(path);
        config.BackendUrl = new Uri("http://127.0.0.1:5080/");
        config.DevMode = true;
        config.UserEmail = "qa@example.test";

        var reread = new WorkerConfig(path);
        Assert.Equal(new Uri("http://127.0.0.1:5080/"), reread.BackendUrl);
        Assert.True(reread.DevMode);
        Assert.Equal("qa@example.test", reread.UserEmail);

        // reread is the same instance, so after corruption its getters fall back to defaults
        // instead of keeping what they read before.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(WorkerConfig.DefaultBackendUrl, reread.BackendUrl);
        Assert.False(reread.DevMode);
        Assert.Null(reread.UserEmail);
    }

    [Fact]
    public void AudioMixerClipsAndHandsBackTheRemainders()
    {
        // Five mic samples meet three system samples: 30000+30000 clips to 32767, -60000 to
        // -32768, 100+1 gives 101, and the two unmatched mic samples come back.
        var (mixed, micLeft, sysLeft) = AudioMixer.Mix(new short[] { 30000, -30000, 100, 7, 8 }, new short[] { 30000, -30000, 1 });
        Assert.Equal(new short[] { short.MaxValue, short.MinValue, 101 }, mixed);
        Assert.Equal(new short[] { 7, 8 }, micLeft);
        Assert.Empty(sysLeft);

        // An empty mic side does not hold back system samples; they pass through unmixed.
        var (onlySys, _, _) = AudioMixer.Mix(Array.Empty<short>(), new short[] { 5 });
        Assert.Equal(new short[] { 5 }, onlySys);
    }
}
