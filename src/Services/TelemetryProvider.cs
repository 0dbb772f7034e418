/*
 * Defines the contract a telemetry source meets. Start and Stop control the source; it raises full
 * snapshots, high-rate HUD frames and status changes as events, exposes a name and connection
 * status, and is disposable. The file also lists the intents a race-radio question can map to.
 */
namespace SelreFen.Services;

using SelreFen.Models;
using System;

public interface ITelemetryProvider : IDisposable
{
    event EventHandler<TelemetrySnapshot>? SnapshotReceived;
    /// <summary>
    /// High-rate HUD telemetry frames.
    /// </summary>
    event EventHandler<HudTelemetryFrame>? HudFrameReceived;
    event EventHandler<TelemetryStatusEventArgs>? StatusChanged;

    string Name { get; }
    bool IsConnected { get; }
    string StatusText { get; }

    void Start();
    void Stop();
}

/// <summary>
/// Race-radio question intent.
/// </summary>
public enum RaceRadioIntent
{
    /// <summary>
    /// Unknown is value 0, so an unset RaceRadioIntent reads as Unknown.
    /// </summary>
    Unknown,
    FuelLevel,
    FuelToFinish,
    FuelBurn,
    BestLap,
    LastLap,
    Position,
    LapsRemaining,
    TimeRemaining,
    GapAhead,
    GapBehind,
    DriverAhead,
    DriverBehind,
    PaceStatus,
    TireWear,
    DamageStatus,
    RepairTime,
    IncidentCount,
    FlagStatus,
    TrackTemperature,
    AirTemperature,
    PitRecommendation,
    CurrentLap,
    FuelLaps,
    PitSpeedLimit,
    TireSets,
    TowTime,
    SessionType,
    StrengthOfField,
    SplitInfo,
    WeatherSummary,
}
