namespace SelreFen.Models;

/// <summary>
/// One planned race-night event, as kept in planner.json.
/// </summary>
public sealed class PlannerEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = string.Empty;
    public DateTime StartLocal { get; set; }
    public string Track { get; set; } = string.Empty;
    public string CarSeries { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}
