namespace SelreFen.Services;

/// <summary>
/// The race card's stored visuals (race-card/visuals.json): the two global toggles and one entry
/// per vehicle key.
/// </summary>
public sealed class RaceCardVisuals
{
    public bool AutoCaptureCarLivery { get; set; }
    public bool ShowProfilePhoto { get; set; } = true;
    public Dictionary<string, RaceCardCarVisual> Cars { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// One vehicle's artwork: the imported and the captured file names (bare names under
/// race-card/art), whose capture it is and when it was taken, and how the card places it.
/// </summary>
public sealed class RaceCardCarVisual
{
    public string ArtworkFile { get; set; } = string.Empty;
    public string CapturedCarFile { get; set; } = string.Empty;
    public string CapturedIdentity { get; set; } = string.Empty;
    public DateTime LastCaptureUtc { get; set; }
    public string PresentationMode { get; set; } = "Cinematic";
    public string TeamName { get; set; } = string.Empty;
    public double Zoom { get; set; } = 1;
    public double HorizontalOffset { get; set; }
    public double VerticalOffset { get; set; }
}

/// <summary>
/// What the renderer draws besides the session: the car artwork and profile photo (null or empty
/// when none), the layout ("Cinematic" or "Cutout"), the team name and the artwork's placement.
/// </summary>
public sealed class RaceCardVisualOptions
{
    public string? CarArtworkPath { get; set; }
    public string PresentationMode { get; set; } = "Cinematic";
    public string? ProfilePhotoPath { get; set; }
    public string TeamName { get; set; } = string.Empty;
    public double Zoom { get; set; } = 1;
    public double HorizontalOffset { get; set; }
    public double VerticalOffset { get; set; }
}
