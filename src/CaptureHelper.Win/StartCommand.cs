namespace Argan.CaptureHelper;

/// <summary>The <c>start</c> command: what to record, and where the MP4 goes.</summary>
public sealed record StartCommand(string Target, string Mode, bool IncludeMic, string OutputPath);
