using System;
using System.Collections.Generic;
using SelreFen.Services;

namespace SelreFen.Models;

/// <summary>
/// One normalized Driver DNA coaching observation.
/// </summary>
public sealed record DriverDnaCoachingObservation(string Key, string Message, double Confidence, int Priority, DateTime ObservedUtc);

/// <summary>
/// The live moment a Driver DNA coaching provider judges: where the driver is, the running lap and
/// what the car and spotter are doing.
/// </summary>
public sealed record SpotterCoachingContext(
    string TrackName,
    string CarName,
    int Lap,
    int Position,
    double Delta,
    double LastLapSeconds,
    double BestLapSeconds,
    double LfTireWearPercent,
    double RfTireWearPercent,
    double LrTireWearPercent,
    double RrTireWearPercent,
    bool GreenFlag,
    bool OnPitRoad,
    bool SpotterActive);

/// <summary>
/// Provider seam for Driver DNA coaching observations.
/// </summary>
public interface IDriverDnaCoachingProvider
{
    /// <summary>
    /// Returns the coaching observations for one spotter context; each carries its own confidence,
    /// priority and UTC observation time for ranking.
    /// </summary>
    IEnumerable<DriverDnaCoachingObservation> GetObservations(SpotterCoachingContext context);
}
