namespace SelreFen.Models;

/// <summary>
/// One stored driving session with its laps, as kept in sessions.json. Names mirror the
/// TelemetrySnapshot values the recorder copies from.
/// </summary>
public sealed class SessionRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime Date { get; set; }
    public string Track { get; set; } = string.Empty;
    public string TrackCategory { get; set; } = string.Empty;
    public string Car { get; set; } = string.Empty;
    public string CarPath { get; set; } = string.Empty;
    public int CarId { get; set; }
    public int IracingCustomerId { get; set; }
    public int IracingTeamId { get; set; }
    public string CarNumber { get; set; } = string.Empty;
    public string TeamName { get; set; } = string.Empty;
    public string SeriesName { get; set; } = string.Empty;
    public string DriverName { get; set; } = string.Empty;
    public string SessionType { get; set; } = string.Empty;
    public int StartingPosition { get; set; }
    public int FinishingPosition { get; set; }
    public int Incidents { get; set; }
    public int StrengthOfField { get; set; }
    public int SplitNumber { get; set; }
    public int SplitCount { get; set; }
    public bool SplitConfirmedByUser { get; set; }
    public bool SplitManuallyEdited { get; set; }
    public bool IsIncomplete { get; set; }
    public List<LapRecord> LapRecords { get; set; } = new();
    public int Laps { get; set; }
    public double BestLap { get; set; }
    public double AverageLap { get; set; }
    public double AverageFuelPerLap { get; set; }
    public double Consistency { get; set; }
    public string Notes { get; set; } = string.Empty;
    public string RaceCardCarSnapshotFile { get; set; } = string.Empty;
}

/// <summary>One completed lap of a session with its sampled telemetry.</summary>
public sealed class LapRecord
{
    public int LapNumber { get; set; }
    public double LapTime { get; set; }
    public double FuelUsedGallons { get; set; }
    public double AverageSpeedMph { get; set; }
    public double MaxSpeedMph { get; set; }
    public double AverageThrottle { get; set; }
    public double AverageBrake { get; set; }
    public double LfTireWearPercent { get; set; }
    public double RfTireWearPercent { get; set; }
    public double LrTireWearPercent { get; set; }
    public double RrTireWearPercent { get; set; }
    public int TireSetsAvailable { get; set; }
    public int IncidentDelta { get; set; }
    public bool TouchedPitRoad { get; set; }
    public bool TouchedCaution { get; set; }
    public bool QualityMarkersCaptured { get; set; }
    public int Samples { get; set; }
    public List<TelemetrySample> Telemetry { get; set; } = new();
}

/// <summary>One stored telemetry sample inside a lap.</summary>
public sealed class TelemetrySample
{
    public double LapTime { get; set; }
    public double SpeedMph { get; set; }
    public double Throttle { get; set; }
    public double Brake { get; set; }
    public double Steering { get; set; }
    public int Rpm { get; set; }
    public int Gear { get; set; }
    public double FuelGallons { get; set; }
    public double LapDistPct { get; set; }
    public bool HasLapDistPct { get; set; }
}
