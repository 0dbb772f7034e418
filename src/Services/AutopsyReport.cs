/*
 * Holds the output of a race lap analysis: a report with lap counts, lap-time statistics, status
 * and insight strings, and two lists of sections, each section carrying its time loss, confidence
 * and sample data plus formatted strings for display.
 */
using System;
using System.Collections.Generic;

namespace SelreFen.Services;

public sealed class RaceAutopsyReport
{
    public int TotalLaps { get; set; }
    public int CleanLaps { get; set; }
    public int ExcludedLaps { get; set; }
    public int TraceQualifiedLaps { get; set; }
    public double BestLap { get; set; }
    public double TypicalLap { get; set; }
    public double ConsistencyStdDev { get; set; }
    public string Status { get; set; } = "LEARNING";
    public string CoachingStatus { get; set; } = "LEARNING";
    public string DataQuality { get; set; } = "—";
    public string FuelInsight { get; set; } = "—";
    public string StintInsight { get; set; } = "—";
    /// <summary>
    /// Both lists are get-only, so callers fill them in place rather than replacing them.
    /// </summary>
    public List<RaceAutopsySection> Sections { get; } = new List<RaceAutopsySection>();
    public List<RaceAutopsySection> Priorities { get; } = new List<RaceAutopsySection>();
}

public sealed class RaceAutopsySection
{
    public string Name { get; set; } = "";
    public string Observation { get; set; } = "";
    public double LossSeconds { get; set; }
    public string Confidence { get; set; } = "EARLY";
    public double TypicalSeconds { get; set; }
    public double ReferenceSeconds { get; set; }
    public int SampleCount { get; set; }
    public int PriorityRank { get; set; }
    public double ChartBarHeight { get; set; } = 8;

    /// <summary>
    /// Keeps the text before the first space, so "Sector 3" gives "Sector"; an empty Name gives an
    /// empty string.
    /// </summary>
    public string ShortName => Name.Split(' ')[0];
    /// <summary>
    /// Only positive losses get an explicit "+", since negatives already format with "-": 0.1234
    /// shows "+0.123s", zero shows "0.000s".
    /// </summary>
    public string DeltaDisplay => $"{(LossSeconds > 0 ? "+" : "")}{LossSeconds:0.000}s";
    /// <summary>
    /// A rank of zero or below counts as unranked and yields no label.
    /// </summary>
    public string PriorityLabel => PriorityRank > 0 ? $"#{PriorityRank}" : string.Empty;
    public string ReferenceVsTypical => $"Best-lap reference {ReferenceSeconds:0.000}s · Typical {TypicalSeconds:0.000}s";
    public string EvidenceDisplay => $"Confidence: {Confidence} · {SampleCount} clean traces";
}
