/*
 * Holds one track's outline as SVG path strings grouped into main surface, inactive course and pit
 * road, plus the viewBox that frames them. A new map's viewBox is a 1000 by 1000 square at the
 * origin.
 */
namespace SelreFen.Models;

using System.Collections.Generic;

public sealed class StaticTrackMap
{
    public string TrackName { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public double ViewBoxX { get; set; }
    public double ViewBoxY { get; set; }
    public double ViewBoxWidth { get; set; } = 1000;
    public double ViewBoxHeight { get; set; } = 1000;
    /// <summary>Main racing surface polylines (SVG space).</summary>
    public List<string> ActivePaths { get; set; } = new();
    /// <summary>Inactive infield/course polylines (SVG space).</summary>
    public List<string> InactivePaths { get; set; } = new();
    public List<string> PitRoadPaths { get; set; } = new();
}
