using System;

namespace Argan.Core;

/// <summary>
/// Common base for the recording and upload failures below, so one catch handles all of them.
/// </summary>
public class SessionException : Exception
{
    public SessionException(string message) : base(message) { }
}

/// <summary>The recording failed before it could be turned into a video.</summary>
public sealed class RecordingFailedException : SessionException
{
    public RecordingFailedException(string detail) : base($"The recording could not be finalised: {detail}") { }
}

/// <summary>The recording finished but produced nothing — nothing to upload.</summary>
public sealed class EmptyRecordingException : SessionException
{
    public EmptyRecordingException() : base("The recording was empty — no video was captured, so nothing was saved.") { }
}

public sealed class UploadFailedException : SessionException
{
    /// <summary>
    /// The detail text is appended after a fixed prefix.
    /// </summary>
    public UploadFailedException(string detail) : base($"The video could not be uploaded: {detail}") { }
}
