/*
 * Declares the plain enums shared across the core library, covering analysis mode, finding
 * severity, capture target kind, session status, console level, and session actions and phases.
 */
namespace Argan.Core;

public enum AnalysisMode { Qa, Design }

public enum Severity { Bug, Observation, Question }

public enum CaptureKind { Display, Window }

public enum SessionStatus { Active, Finishing, Uploading, Uploaded, Reviewed }

public enum ConsoleLevel { Log, Info, Warn, Error, Debug }

public enum SessionAction
{
    OpenSetup,
    CancelSetup,
    Start,
    Pause,
    Resume,
    Restart,
    Finish,
    VideoFinalized,
    UploadComplete,
    Reset,
    Delete,
}

/// <summary>
/// Finishing and Uploading also appear in SessionStatus, but SessionStatus.Finishing is 1 while
/// SessionPhase.Finishing is 4, so an integer cast between the two enums does not match them by
/// name.
/// </summary>
public enum SessionPhase { Idle, Setup, Recording, Paused, Finishing, Uploading, Done }
