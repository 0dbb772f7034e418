/*
 * Holds the result of a tire wear estimate, with defaults that describe the unavailable case.
 */
namespace SelreFen.Services;


public sealed class TireDegradationEstimate
{
    public bool Available { get; init; }
    public string Level { get; init; } = "Unavailable";
    public string Confidence { get; init; } = "Low";
    public string TelemetrySupport { get; init; } = "—";
    /// <summary>
    /// Seconds of pace lost per lap; stays 0 unless set at initialization.
    /// </summary>
    public double PaceFalloffSecondsPerLap { get; init; }
    public double EndRunPaceLossSeconds { get; init; }
    public int FalloffOnsetLap { get; init; }
    public int CleanLaps { get; init; }
    public int TotalLaps { get; init; }
    public string Note { get; init; } = "Not enough representative laps yet.";
}
