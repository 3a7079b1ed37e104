/*
 * Backend error types: a message-carrying base and two fixed-message subclasses, which HttpBackend
 * throws for 401 responses and for 404 or unusable replies.
 */
using System;

namespace Argan.Core;

public class BackendException : Exception
{
    public BackendException(string message)
        : base(message) { }
}

public sealed class BackendNotFoundException : BackendException
{
    public BackendNotFoundException()
        : base("not found") { }
}

public sealed class BackendNotAuthenticatedException : BackendException
{
    public BackendNotAuthenticatedException()
        : base("not authenticated") { }
}
