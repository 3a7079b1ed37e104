using System;
using System.Threading;
using System.Threading.Tasks;

namespace Argan.Core.Diagnostics;

/// <summary>
/// Level of a captured browser console event (distinct from <see cref="ConsoleLevel"/>, which
/// describes live feed cards — these are raw evidence).
/// </summary>
public enum CapturedConsoleLevel { Log, Info, Warn, Error, Debug }

/// <summary>
/// Where a captured console/exception/browser event originated.
/// </summary>
public enum CapturedConsoleSource { Console, Exception, Browser }

/// <summary>
/// Argan↔Chrome diagnostics seam: the integration point behind which browser evidence is
/// captured. Pairs with <see cref="ICaptureController"/> but is a distinct seam; this interface
/// is the contract the rest of the app programs against.
/// </summary>
public interface IDiagnosticsCapture
{
    /// <summary>Owned-tab console / exception / output evidence, pushed as it arrives.</summary>
    Action<CapturedConsoleLog>? OnConsole { get; set; }

    /// <summary>Owned-page failed / blocked network requests (URL redacted, no live secret).</summary>
    Action<CapturedNetworkRequest>? OnNetwork { get; set; }

    /// <summary>
    /// Launch Chrome/Edge on a dedicated profile at <paramref name="profileDir"/>
    /// targeting <paramref name="appUrl"/>, then connect over CDP.
    /// </summary>
    Task StartAsync(Uri appUrl, string profileDir, CancellationToken ct = default);

    /// <summary>Stop pushing captured evidence (the recording pauses with the session).</summary>
    void Pause();

    /// <summary>Resume pushing captured evidence onto the same callbacks.</summary>
    void Resume();

    /// <summary>Stop capture and close the browser.</summary>
    Task StopAsync();
}
