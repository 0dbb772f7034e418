/*
 * Plan tiers and the feature names they can grant; Free is value 0, so an unset AlviniaPlan reads
 * as Free.
 */
namespace SelreFen.Models;

public enum AlviniaPlan
{
    Free,
    Pro,
    LeagueTeam
}

public enum AlviniaFeature
{
    LiveTelemetry,
    BasicOverlays,
    TrackMap,
    Logbook,
    BasicRaceCard,
    AdvancedOverlays,
    AnalyzePro,
    SetupVaultPro,
    RaceCardPro,
    Planner,
    CrewChief,
    LeagueTools
}
