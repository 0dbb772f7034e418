using System.IO;
using System.Text.Json;
using SelreFen.Models;

namespace SelreFen.Services;

/// <summary>
/// Keeps the planner's events in planner.json; a missing or unreadable file gives an empty list.
/// </summary>
public sealed class PlannerStorageService
{
    private readonly string _path;
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    public PlannerStorageService()
    {
        SecurityPolicy.EnsureDataRoot();
        _path = SecurityPolicy.DataPath("planner.json");
    }

    public List<PlannerEvent> Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<List<PlannerEvent>>(SecurityPolicy.ReadTextFile(_path, 4 * 1024 * 1024), _json) ?? new();
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Planner load failed: " + ex.Message);
        }
        return new();
    }

    public void Save(List<PlannerEvent> events)
    {
        try { SecurityPolicy.AtomicWriteText(_path, JsonSerializer.Serialize(events, _json)); }
        catch (Exception ex) { App.WriteDiagnostic("Planner save failed: " + ex.Message); }
    }
}
