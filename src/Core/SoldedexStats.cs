/*
 * Holds immutable results: paths, sizes, frame counts, multiplier, frame rate, duration and a
 * quality-guard flag.
 */
namespace LandaLio.Core;

/// <summary>
/// Record equality compares all thirteen values.
/// </summary>
public record SoldedexStats(
    string InputPath,
    string OutputPath,
    long InputSize,
    long OutputSize,
    long SizeDelta,
    int OriginalFrames,
    int DeclaredFrames,
    int GhostFrames,
    int Multiplier,
    double Fps,
    double DurationSeconds,
    bool QualityGuardPassed,
    string Details
);
