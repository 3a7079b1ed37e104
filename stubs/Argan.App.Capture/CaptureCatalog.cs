// Stand-in for the Windows capture layer's catalog of capture targets (monitors enumerated for
// Windows.Graphics.Capture): on this machine the X display named by DISPLAY is the one display.
using Argan.Core;

namespace Argan.App.Capture;

public static class CaptureCatalog
{
    public static IReadOnlyList<CaptureTargetMeta> Displays()
        => Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 } display
            ? new[] { new CaptureTargetMeta(CaptureKind.Display, display, "Display " + display) }
            : Array.Empty<CaptureTargetMeta>();
}
