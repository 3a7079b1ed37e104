/*
 * Defines the session lifecycle as a fixed transition table over phase and action, plus the
 * exception thrown for any pair outside it. Apply computes the next phase from the current one:
 * Resume and Restart land in Recording, Finish leads through Finishing and Uploading to Done, and
 * Delete returns to Idle. An invalid pair throws before Phase is assigned, so the phase is
 * unchanged; for example, Pause while Idle throws "Cannot Pause while Idle" and the phase stays
 * Idle.
 */
namespace Argan.Core;

/// <summary>
/// Carries the rejected phase and action so callers can report them.
/// </summary>
public sealed class InvalidTransitionException : InvalidOperationException
{
    public InvalidTransitionException(SessionPhase from, SessionAction action)
        : base($"Cannot {action} while {from}")
    {
        From = from;
        Action = action;
    }

    public SessionPhase From { get; }
    public SessionAction Action { get; }
}

/// <summary>Session lifecycle state machine, testable independently of capture/backend.</summary>
public sealed class SessionStateMachine
{
    public SessionPhase Phase { get; private set; } = SessionPhase.Idle;

    public void Apply(SessionAction action)
    {
        // Repeated actions are rejected rather than ignored: Pause while Paused or a second Start
        // throws.
        Phase = (Phase, action) switch
        {
            (SessionPhase.Idle, SessionAction.OpenSetup) => SessionPhase.Setup,
            (SessionPhase.Setup, SessionAction.CancelSetup) => SessionPhase.Idle,
            (SessionPhase.Setup, SessionAction.Start) => SessionPhase.Recording,
            (SessionPhase.Recording, SessionAction.Pause) => SessionPhase.Paused,
            (SessionPhase.Paused, SessionAction.Resume) => SessionPhase.Recording,
            (SessionPhase.Recording, SessionAction.Restart) => SessionPhase.Recording,
            (SessionPhase.Paused, SessionAction.Restart) => SessionPhase.Recording,
            (SessionPhase.Recording, SessionAction.Finish) => SessionPhase.Finishing,
            (SessionPhase.Paused, SessionAction.Finish) => SessionPhase.Finishing,
            (SessionPhase.Finishing, SessionAction.VideoFinalized) => SessionPhase.Uploading,
            (SessionPhase.Uploading, SessionAction.UploadComplete) => SessionPhase.Done,
            (SessionPhase.Done, SessionAction.Reset) => SessionPhase.Idle,
            (SessionPhase.Recording, SessionAction.Delete) => SessionPhase.Idle,
            (SessionPhase.Paused, SessionAction.Delete) => SessionPhase.Idle,
            _ => throw new InvalidTransitionException(Phase, action),
        };
    }
}
