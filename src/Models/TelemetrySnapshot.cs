/*
 * Plain data carriers for iRacing telemetry: a full snapshot of the player's car, session, pit
 * state and field, a lighter high-rate frame for HUD drawing, per-car rows for the relative and
 * standings lists, radar targets, connection status events, display-unit choices and stored track
 * geometry. The types hold values and do no work; the only computed member is
 * RelativeCarSnapshot.HasPitted. Many values come paired with a Has… flag or start at a sentinel
 * such as -1, -99 or NaN, so a reader can tell a value that was never sampled from a genuine zero.
 */
namespace SelreFen.Models;

using System;
using System.Collections.Generic;
using SelreFen.Services;

/// <summary>
/// An unfilled snapshot reads as "nothing known": text fields hold placeholder or empty strings,
/// collections start empty rather than null, and several integers start at -1 or -99 instead of 0.
/// </summary>
public sealed class TelemetrySnapshot
{
    /// <summary>
    /// DateTime.Now is local time taken when the object is constructed, not when its values are
    /// filled in.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public int TrackId { get; set; }
    /// <summary>
    /// Placeholder until a caller sets the real track name; the same text is the SessionType
    /// default, so the two can match before either is set.
    /// </summary>
    public string TrackName { get; set; } = "iRacing Session";
    public string TrackAssetKey { get; set; } = "";
    public string TrackCategory { get; set; } = "";
    public double TrackLengthMeters { get; set; }
    public int CarId { get; set; }
    public int IracingCustomerId { get; set; }
    public int IracingTeamId { get; set; }
    public string CarName { get; set; } = "Player Car";
    public string CarPath { get; set; } = string.Empty;
    public string CarNumber { get; set; } = string.Empty;
    public string TeamName { get; set; } = string.Empty;
    public string SeriesName { get; set; } = string.Empty;
    public string DriverName { get; set; } = string.Empty;
    public int Lap { get; set; }
    /// <summary>
    /// Player's position as reported by iRacing telemetry.
    /// </summary>
    public int Position { get; set; }
    public int GridPosition { get; set; }
    /// <summary>
    /// Starts at -1 so that a real count of 0 completed laps stays distinguishable from no reading.
    /// </summary>
    public int CompletedLaps { get; set; } = -1;
    public int SessionState { get; set; }
    /// <summary>
    /// Starts at 4 while HasPaceMode is false, so read PaceMode only when HasPaceMode is true; the
    /// default is not a sampled value.
    /// </summary>
    public int PaceMode { get; set; } = 4;
    public bool HasPaceMode { get; set; }
    /// <summary>iRacing pace car index (-1 = none).</summary>
    public int PaceCarIdx { get; set; } = -1;
    /// <summary>
    /// iRacing track location of the pace car (-99 = not sampled).
    /// </summary>
    public int PaceCarTrackLocation { get; set; } = -99;
    public bool HasPaceCarPosition { get; set; }
    /// <summary>Pace car LapDistPct (0..1); valid when HasPaceCarPosition.</summary>
    public double PaceCarLapDistPct { get; set; }
    public bool PaceCarOnPitRoad { get; set; }
    /// <summary>True when the player car is in its pit stall.</summary>
    public bool PlayerCarInPitStall { get; set; }
    /// <summary>True when PlayerCarInPitStall was sampled on this frame.</summary>
    public bool HasPlayerCarInPitStall { get; set; }
    public double CurrentLapTime { get; set; }
    public double LastLapTime { get; set; }
    public double BestLapTime { get; set; }
    public int SessionId { get; set; }
    public int SubSessionId { get; set; }
    public int StrengthOfField { get; set; }
    public int SplitNumber { get; set; }
    public int SplitCount { get; set; }
    public double Delta { get; set; }
    public double SpeedMph { get; set; }
    public bool IsOnTrack { get; set; }
    public bool IsInGarage { get; set; }
    /// <summary>
    /// Starts at -1 until a session number is set, keeping it apart from 0.
    /// </summary>
    public int SessionNum { get; set; } = -1;
    public string SessionType { get; set; } = "iRacing Session";
    public bool OnPitRoad { get; set; }
    public bool PitSpeedLimiterActive { get; set; }
    public double PitSpeedLimitMph { get; set; }
    public double DriverPitTrackPct { get; set; }
    /// <summary>True when <see cref="DriverPitTrackPct"/> was sampled on this frame.</summary>
    public bool HasDriverPitTrackPct { get; set; }
    /// <summary>
    /// Starts at -1, the same no-reading convention used for PaceCarIdx.
    /// </summary>
    public int PlayerCarPitServiceStatus { get; set; } = -1;
    /// <summary>
    /// Starts at -99, the same not-sampled value documented for PaceCarTrackLocation.
    /// </summary>
    public int PlayerTrackLocation { get; set; } = -99;
    /// <summary>iRacing pit service flags bitmask.</summary>
    public int PitServiceFlags { get; set; }
    public double PitServiceFuelGallons { get; set; }
    public double TowTimeRemaining { get; set; }
    public double PitRepairTimeRemaining { get; set; }
    public double PitOptionalRepairTimeRemaining { get; set; }
    public bool HasRepairTimerTelemetry { get; set; }
    public bool HasTowTimeTelemetry { get; set; }
    /// <summary>
    /// FastRepairsAvailable and FastRepairsUsed both start at -1; check HasFastRepairTelemetry
    /// before treating either one as a count.
    /// </summary>
    public int FastRepairsAvailable { get; set; } = -1;
    public int FastRepairsUsed { get; set; } = -1;
    public bool HasFastRepairTelemetry { get; set; }
    /// <summary>
    /// Defaults to the shared empty array, so callers can enumerate it without a null check until a
    /// list is assigned.
    /// </summary>
    public IReadOnlyList<InCarAdjustmentValue> InCarAdjustments { get; set; } = Array.Empty<InCarAdjustmentValue>();
    /// <summary>
    /// -1 means the tire set count is unknown; no Has… flag pairs with this value, so the sentinel
    /// is its only signal.
    /// </summary>
    public int TireSetsAvailable { get; set; } = -1;
    public int EngineWarningFlags { get; set; }
    /// <summary>
    /// Read EngineWarningFlags only when this is set; a 0 on its own can't separate "no warnings"
    /// from "not sampled".
    /// </summary>
    public bool HasEngineWarningTelemetry { get; set; }
    public bool HasVerifiedComponentDamageTelemetry { get; set; }
    public bool HasRepairFlag { get; set; }
    public int Rpm { get; set; }
    public double ShiftLightFirstRpm { get; set; }
    public double ShiftLightShiftRpm { get; set; }
    public double ShiftLightLastRpm { get; set; }
    public double ShiftLightBlinkRpm { get; set; }
    public int Gear { get; set; }
    public double Throttle { get; set; }
    public double Brake { get; set; }
    public double Clutch { get; set; }
    public double Steering { get; set; }
    public double SteeringMaxDegrees { get; set; }
    public double FuelGallons { get; set; }
    public double FuelLapsRemaining { get; set; }
    public double LfTireWearPercent { get; set; }
    public double RfTireWearPercent { get; set; }
    public double LrTireWearPercent { get; set; }
    public double RrTireWearPercent { get; set; }
    /// <summary>
    /// Defaults to GREEN, so a snapshot whose flag was never set reads as green running.
    /// </summary>
    public string FlagText { get; set; } = "GREEN";
    public double TrackTempF { get; set; }
    public double AirTempF { get; set; }
    public double WindMph { get; set; }
    public double HumidityPercent { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    /// <summary>
    /// Latitude and Longitude mean something only when this is true; otherwise they hold their
    /// default 0, 0, which is not a position.
    /// </summary>
    public bool HasGpsPosition { get; set; }
    /// <summary>Player's yaw relative to north (radians); valid when HasYawNorth.</summary>
    public double YawNorth { get; set; }
    /// <summary>True when <see cref="YawNorth"/> was sampled on this frame.</summary>
    public bool HasYawNorth { get; set; }
    public double LapDistPct { get; set; }
    /// <summary>True when <see cref="LapDistPct"/> was sampled on this frame.</summary>
    public bool HasLapDistPct { get; set; }
    /// <summary>iRacing radio transmit slot (-1 when idle).</summary>
    public int RadioTransmitCarIdx { get; set; } = -1;
    public int IncidentCount { get; set; }
    public double SessionTimeRemaining { get; set; }
    public int SessionTotalLaps { get; set; }
    public int SessionLapsRemaining { get; set; }
    public int SessionFlags { get; set; }
    /// <summary>
    /// Raw iRacing CarLeftRight value; read it only when HasCarLeftRight is set.
    /// </summary>
    public int CarLeftRight { get; set; }
    public bool HasCarLeftRight { get; set; }
    /// <summary>
    /// RelativeCars and StandingsCars use the same row type but are separate lists. Each snapshot
    /// builds its own empty lists, so adding rows to one snapshot never touches another's.
    /// </summary>
    public List<RelativeCarSnapshot> RelativeCars { get; set; } = new();
    public List<RelativeCarSnapshot> StandingsCars { get; set; } = new();
}

/// <summary>
/// High-rate HUD telemetry frame for overlays and spotter rails.
/// </summary>
public sealed class HudTelemetryFrame
{
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public double SpeedMph { get; set; }
    public int Rpm { get; set; }
    public int Gear { get; set; }
    public double Throttle { get; set; }
    public double Brake { get; set; }
    public double Clutch { get; set; }
    public double Steering { get; set; }
    public double SteeringMaxDegrees { get; set; }
    public double LapDistPct { get; set; }
    public bool HasLapDistPct { get; set; }
    /// <summary>
    /// Empty by default, so check Length before indexing into it.
    /// </summary>
    public double[] CarLapDistPct { get; set; } = Array.Empty<double>();
    public bool IsOnTrack { get; set; }
    public bool OnPitRoad { get; set; }
    public double TrackLengthMeters { get; set; }
    /// <summary>iRacing <c>CarLeftRight</c> as an enum int.</summary>
    public int CarLeftRight { get; set; }
    public bool HasCarLeftRight { get; set; }
    /// <summary>
    /// -1 when no car is transmitting, the same convention as the snapshot's field.
    /// </summary>
    public int RadioTransmitCarIdx { get; set; } = -1;
}

/// <summary>
/// Per-car row held in TelemetrySnapshot.RelativeCars and StandingsCars. CompletedLaps and
/// TrackLocation use the same -1 and -99 sentinels as the snapshot.
/// </summary>
public sealed class RelativeCarSnapshot
{
    public int CarIdx { get; set; }
    public int Position { get; set; }
    public int ClassPosition { get; set; }
    public string DriverName { get; set; } = "Driver";
    public string CarNumber { get; set; } = "";
    public int ClassId { get; set; }
    public string ClassName { get; set; } = "";
    public int CompletedLaps { get; set; } = -1;
    public int TrackLocation { get; set; } = -99;
    public double LapDistPct { get; set; }
    public double GapSeconds { get; set; }
    /// <summary>
    /// NaN until a value is set, so a real 0 means level pace. Test it with double.IsNaN, because
    /// NaN never compares equal to itself.
    /// </summary>
    public double PaceDeltaToLeader { get; set; } = double.NaN;
    public double BestLapTime { get; set; }
    public double LastLapTime { get; set; }
    public int LapsBehindLeader { get; set; }
    public bool OnPitRoad { get; set; }
    /// <summary>
    /// Derived from PitStopCount rather than stored: 0 stops gives false and 1 or more gives true;
    /// a negative count would also give false.
    /// </summary>
    public bool HasPitted => PitStopCount > 0;
    public int PitStopCount { get; set; }
    public bool IsPlayer { get; set; }
}

/// <summary>Player-relative radar target.</summary>
public sealed class RadarBlipSnapshot
{
    public int CarIdx { get; set; }
    public string CarNumber { get; set; } = "";
    public double RightMeters { get; set; }
    public double ForwardMeters { get; set; }
    public bool GeometryReady { get; set; }
    public bool SpotterBacked { get; set; }
}

/// <summary>
/// The primary constructor parameters are copied into get-only properties, so State and Message
/// can't change once the args exist.
/// </summary>
public sealed class TelemetryStatusEventArgs(TelemetryConnectionState state, string message) : EventArgs
{
    public TelemetryConnectionState State { get; } = state;
    public string Message { get; } = message;
}

public enum TelemetryConnectionState
{
    Waiting,
    Connected,
    Live,
    Error
}

public enum SpeedUnit
{
    Mph,
    Kph
}

public enum FuelUnit
{
    Gallons,
    Liters
}

public enum TemperatureUnit
{
    Fahrenheit,
    Celsius
}

/// <summary>
/// The SchemaVersion 5 and BucketCount 720 defaults apply only to new instances; assigning the
/// properties replaces them.
/// </summary>
public sealed class TrackGeometry
{
    public int TrackId { get; set; }
    public int SchemaVersion { get; set; } = 5;
    public int BucketCount { get; set; } = 720;
    public string TrackAssetKey { get; set; } = "";
    public string TrackName { get; set; } = "";
    public DateTime Updated { get; set; } = DateTime.Now;
    /// <summary>
    /// Starts empty for each instance, so a geometry with no samples has zero points rather than a
    /// null list.
    /// </summary>
    public List<TrackPoint> Points { get; set; } = new();
}

public sealed class TrackPoint
{
    public int Bucket { get; set; }
    public double LapDistPct { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double HeadingSin { get; set; }
    public double HeadingCos { get; set; }
    /// <summary>
    /// Starts at 1, so a newly built point counts as one sample.
    /// </summary>
    public int Samples { get; set; } = 1;
}
