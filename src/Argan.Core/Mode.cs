/*
 * Maps Qa to "qa" and every other mode to "design".
 */
namespace Argan.Core;

public static class AnalysisModeExtensions
{
    public static string WireValue(this AnalysisMode mode) => mode == AnalysisMode.Qa ? "qa" : "design";
}
