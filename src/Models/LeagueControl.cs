namespace SelreFen.Models;

/// <summary>
/// Everything League control keeps in league-control.json: the league profiles, the active one
/// and the penalty presets offered to stewards.
/// </summary>
public sealed class LeagueControlData
{
    public Guid? ActiveLeagueId { get; set; }
    public List<LeagueProfile> Profiles { get; set; } = new();
    public List<LeaguePenaltyPreset> PenaltyPresets { get; set; } = new();
}

public sealed class LeaguePenaltyPreset
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// One league season with its roster, schedule, incidents and points scheme.
/// </summary>
public sealed class LeagueProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string LeagueName { get; set; } = string.Empty;
    public string SeasonName { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string DisplayName => $"{LeagueName} — {SeasonName}";
    public int WinPoints { get; set; } = 25;
    public int SecondPoints { get; set; } = 20;
    public int PositionDrop { get; set; } = 3;
    public int MinimumFinishPoints { get; set; } = 1;
    public int PoleBonus { get; set; } = 1;
    public int FastLapBonus { get; set; } = 1;
    public List<LeagueDriver> Drivers { get; set; } = new();
    public List<LeagueEvent> Events { get; set; } = new();
    public List<LeagueIncident> Incidents { get; set; } = new();
}

public sealed class LeagueDriver
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string CarNumber { get; set; } = string.Empty;
    public string Team { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}

public sealed class LeagueEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int RoundNumber { get; set; }
    public string EventName { get; set; } = string.Empty;
    public string TrackName { get; set; } = string.Empty;
    public DateTime EventDateLocal { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string DisplayName => $"R{RoundNumber} · {EventName}";
    public List<LeagueResult> Results { get; set; } = new();
}

/// <summary>
/// One driver's classified result in an event; championship points are base plus bonus less
/// penalty points.
/// </summary>
public sealed class LeagueResult
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? DriverId { get; set; }
    public string DriverName { get; set; } = string.Empty;
    public string CarNumber { get; set; } = string.Empty;
    public int StartPosition { get; set; }
    public int FinishPosition { get; set; }
    public int LapsCompleted { get; set; }
    public int Incidents { get; set; }
    public double BestLapSeconds { get; set; }
    public bool Pole { get; set; }
    public bool FastestLap { get; set; }
    public int BasePoints { get; set; }
    public int BonusPoints { get; set; }
    public int PenaltyPoints { get; set; }
    public int ChampionshipPoints => BasePoints + BonusPoints - PenaltyPoints;
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// A steward case; the ruling fields hold the latest ruling and RulingHistory every saved one.
/// </summary>
public sealed class LeagueIncident
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedLocal { get; set; } = DateTime.Now;
    public Guid? EventId { get; set; }
    public int Lap { get; set; }
    public string Drivers { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string VideoTime { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Penalty { get; set; } = string.Empty;
    public int PointsDeduction { get; set; }
    public string Rationale { get; set; } = string.Empty;
    public string Steward { get; set; } = string.Empty;
    public List<LeagueRulingRevision> RulingHistory { get; set; } = new();
}

public sealed class LeagueRulingRevision
{
    public DateTime TimestampLocal { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Penalty { get; set; } = string.Empty;
    public int PointsDeduction { get; set; }
    public string Rationale { get; set; } = string.Empty;
    public string Steward { get; set; } = string.Empty;
}

public sealed class LeagueStandingsRow
{
    public int Position { get; set; }
    public Guid? DriverId { get; set; }
    public string DriverName { get; set; } = string.Empty;
    public string CarNumber { get; set; } = string.Empty;
    public string Team { get; set; } = string.Empty;
    public int Starts { get; set; }
    public int Wins { get; set; }
    public int TopFives { get; set; }
    public int Poles { get; set; }
    public int FastestLaps { get; set; }
    public int IncidentPoints { get; set; }
    public int PenaltyPoints { get; set; }
    public int Points { get; set; }
    public int BehindLeader { get; set; }
}
