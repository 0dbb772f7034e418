using System.IO;
using System.Text.Json;
using SelreFen.Models;

namespace SelreFen.Services;

/// <summary>
/// Loads and saves the broadcast scene in broadcast-studio.json; a missing or unreadable file
/// gives the default scene.
/// </summary>
public sealed class BroadcastStudioService
{
    private readonly string _path;
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true };
    public BroadcastStudioService() { SecurityPolicy.EnsureDataRoot(); _path = SecurityPolicy.DataPath("broadcast-studio.json"); }
    public BroadcastStudioSettings Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<BroadcastStudioSettings>(SecurityPolicy.ReadTextFile(_path, 256 * 1024), _json) ?? new();
        }
        catch { }
        return new();
    }
    /// <summary>
    /// Save failures are swallowed, so the scene on screen may be ahead of the file.
    /// </summary>
    public void Save(BroadcastStudioSettings settings) { try { SecurityPolicy.AtomicWriteText(_path, JsonSerializer.Serialize(settings, _json)); } catch { } }
}
