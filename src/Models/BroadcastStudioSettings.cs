/*
 * Describes a broadcast scene: a layout version, a scene name, five colour strings in hex ARGB
 * form, a chroma-key switch and a map from widget names to placements.
 */
namespace SelreFen.Models;

public sealed class BroadcastStudioSettings
{
    public int LayoutVersion { get; set; } = 3;
    public string SceneName { get; set; } = "Alvinia Broadcast";
    public string AccentColor { get; set; } = "#FFFF5500";
    public string TextColor { get; set; } = "#FFF4F1EB";
    public string PanelColor { get; set; } = "#FF101113";
    public string BorderColor { get; set; } = "#FF3A3D40";
    public string WarningColor { get; set; } = "#FFFFC107";
    public bool UseChromaKey { get; set; } = true;
    public Dictionary<string, BroadcastWidgetPlacement> Widgets { get; set; } = CreateDefaultWidgets();

    /// <summary>
    /// Builds a new dictionary on every call, so instances never share one, and its keys ignore
    /// letter case. It holds five visible widgets; for example, Standings sits at (18, 62) and is
    /// 250 by 332.
    /// </summary>
    public static Dictionary<string, BroadcastWidgetPlacement> CreateDefaultWidgets() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["Standings"] = new() { X = 18, Y = 62, Width = 250, Height = 332, Visible = true }, ["FlagStatus"] = new() { X = 354, Y = 18, Width = 252, Height = 74, Visible = true }, ["RaceInfo"] = new() { X = 686, Y = 18, Width = 256, Height = 112, Visible = true }, ["TrackMap"] = new() { X = 714, Y = 328, Width = 228, Height = 194, Visible = true }, ["DriverTelemetry"] = new() { X = 308, Y = 446, Width = 350, Height = 76, Visible = true }
    };
}

/// <summary>
/// Position and size of one widget; a new placement is visible until told otherwise.
/// </summary>
public sealed class BroadcastWidgetPlacement
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public bool Visible { get; set; } = true;
}
