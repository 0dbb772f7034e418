using System.IO;
using System.Text.Json;
using SelreFen.Models;

namespace SelreFen.Services;

/// <summary>
/// Loads the app settings once from settings.json (a missing or unreadable file gives the
/// defaults) and saves them on request, telling listeners after each save.
/// </summary>
public sealed class AppSettingsService
{
    private readonly string _path;
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    public AppSettings Current { get; }
    public event EventHandler? SettingsChanged;

    public AppSettingsService()
    {
        SecurityPolicy.EnsureDataRoot();
        _path = SecurityPolicy.DataPath("settings.json");
        Current = Load();
    }

    public void Save()
    {
        try { SecurityPolicy.AtomicWriteText(_path, JsonSerializer.Serialize(Current, _json)); }
        catch (Exception ex) { App.WriteDiagnostic("Settings save failed: " + ex.Message); }
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    private AppSettings Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<AppSettings>(SecurityPolicy.ReadTextFile(_path, 1024 * 1024), _json) ?? new();
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Settings load failed, using defaults: " + ex.Message);
        }
        return new();
    }
}
