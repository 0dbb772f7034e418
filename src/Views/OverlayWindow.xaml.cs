namespace SelreFen.Views;

using System;

/// <summary>
/// Overlay panels the window can show; values are internal to the views project.
/// </summary>
internal enum AlviniaOverlayModule
{
    Delta,
    Inputs,
    Rpm,
    Speedometer,
    Steering,
    Fuel,
    Session,
    Relative,
    Standings,
    Flags,
    Conditions,
    Proximity,
    AdvancedPanel,
    RaceInfoPanel,
    AroundMe,
    BlackBox,
    InCarAdjustments,
    CarDamage
}

public interface IOverlayTextScalable
{
    /// <summary>
    /// Multiplier applied to overlay text; 1 is the normal size.
    /// </summary>
    double TextScale { get; set; }
}
