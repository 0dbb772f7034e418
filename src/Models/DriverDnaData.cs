using System;
using System.Collections.Generic;
using SelreFen.Services;

namespace SelreFen.Models;

/// <summary>
/// One normalized Driver DNA coaching observation.
/// </summary>
public sealed record DriverDnaCoachingObservation(string Key, string Message, double Confidence, int Priority, DateTime ObservedUtc);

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
