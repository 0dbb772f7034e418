/*
 * Loads and saves the overlay layout as indented JSON in the data folder. Load returns fresh
 * defaults when the file is missing, unreadable or invalid, and a file below version 14 loses its
 * placements and is saved again as 14. Save swallows any write error.
 */
using System.IO;
using System.Text.Json;
using SelreFen.Models;

namespace SelreFen.Services;

public sealed class OverlaySettingsService
{
    private readonly string _path;
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true };
    public OverlaySettingsService() { SecurityPolicy.EnsureDataRoot(); _path = SecurityPolicy.DataPath("overlay-layout.json"); }
    public OverlayLayoutSettings Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                var loaded = JsonSerializer.Deserialize<OverlayLayoutSettings>(SecurityPolicy.ReadTextFile(_path, 256 * 1024), _json) ?? new();
                if (loaded.LayoutVersion < 14) { loaded.Placements.Clear(); loaded.LayoutVersion = 14; Save(loaded); }
                return loaded;
            }
        }
        catch { }
        return new();
    }
    public void Save(OverlayLayoutSettings settings) { try { SecurityPolicy.AtomicWriteText(_path, JsonSerializer.Serialize(settings, _json)); } catch { } }
}
