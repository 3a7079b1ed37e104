/*
 * Defines the exception types for browser discovery, launch, page lookup, remote protocol errors
 * and a closed link, each with a fixed message prefix.
 */
using System;

namespace Argan.Core.Diagnostics;

/// <summary>
/// Shared base type, so callers can catch every one of these errors with a single handler.
/// </summary>
public class CdpException : Exception
{
    public CdpException(string message) : base(message) { }
}

public sealed class BrowserNotFoundException : CdpException
{
    public BrowserNotFoundException() : base("no supported browser found") { }
}

public sealed class BrowserLaunchException : CdpException
{
    public BrowserLaunchException(string detail) : base("browser launch failed: " + detail) { }
}

public sealed class NoPageTargetException : CdpException
{
    public NoPageTargetException() : base("no debuggable page target") { }
}

public sealed class CdpRemoteException : CdpException
{
    public CdpRemoteException(string detail) : base("CDP error: " + detail) { }
}

public sealed class CdpDisconnectedException : CdpException
{
    public CdpDisconnectedException() : base("CDP connection closed") { }
}
