/*
 * Keeps a library of named overlay layouts as indented JSON files, one per name, in a folder under
 * the data root. Every public operation first passes the name through CleanName, so a given input
 * always maps to the same file. Saving writes a modified copy of the settings atomically. Loading
 * reads with a size limit and returns null when the file is missing or can't be parsed.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using SelreFen.Models;
namespace SelreFen.Services;
public sealed class OverlayLayoutLibraryService
{
    private readonly string _folder;
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true };
    /// <summary>
    /// The folder is created here so that List, Save and Load can assume it exists.
    /// </summary>
    public OverlayLayoutLibraryService()
    {
        SecurityPolicy.EnsureDataRoot();
        _folder = SecurityPolicy.DataPath("overlay-layouts");
        Directory.CreateDirectory(_folder);
    }
    /// <summary>
    /// Returns file names without their extension, sorted case-insensitively. Blank names are
    /// dropped.
    /// </summary>
    public IReadOnlyList<string> List()
        => Directory.EnumerateFiles(_folder, "*.json")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public void Save(string name, OverlayLayoutSettings settings)
    {
        var clean = CleanName(name);
        // The caller's object is cloned so that stamping the name and version never changes it.
        var copy = Clone(settings);
        copy.Name = clean;
        // The version is raised to at least 18: a layout saved at 12 is stored as 18, while 20
        // stays 20.
        copy.LayoutVersion = Math.Max(copy.LayoutVersion, 18);
        var path = Path.Combine(_folder, clean + ".json");
        SecurityPolicy.AtomicWriteText(path, JsonSerializer.Serialize(copy, _json));
    }

    public OverlayLayoutSettings? Load(string name)
    {
        var path = Path.Combine(_folder, CleanName(name) + ".json");
        if (!File.Exists(path)) return null;
        // Any exception, including malformed JSON or exceeding the read limit, gives null, the
        // same result as a missing file.
        try { return JsonSerializer.Deserialize<OverlayLayoutSettings>(SecurityPolicy.ReadTextFile(path, 262144), _json); }
        catch { return null; }
    }
    public void Delete(string name)
    {
        var path = Path.Combine(_folder, CleanName(name) + ".json");
        if (File.Exists(path)) File.Delete(path);
    }
    /// <summary>
    /// Each placement is copied into a new object, so the clone shares no placement instances with
    /// the source. Scale is reset to 1 rather than copied.
    /// </summary>
    private static OverlayLayoutSettings Clone(OverlayLayoutSettings settings)
    {
        return new OverlayLayoutSettings {
            LayoutVersion = settings.LayoutVersion, Name = settings.Name,
            InputsEnabled = settings.InputsEnabled, DeltaEnabled = settings.DeltaEnabled, RpmEnabled = settings.RpmEnabled, SpeedometerEnabled = settings.SpeedometerEnabled, SteeringEnabled = settings.SteeringEnabled, FuelEnabled = settings.FuelEnabled, SessionEnabled = settings.SessionEnabled, RelativeEnabled = settings.RelativeEnabled, StandingsEnabled = settings.StandingsEnabled, FlagsEnabled = settings.FlagsEnabled, ConditionsEnabled = settings.ConditionsEnabled, TrackMapEnabled = settings.TrackMapEnabled, ProximityEnabled = settings.ProximityEnabled, AdvancedPanelEnabled = settings.AdvancedPanelEnabled, RaceInfoPanelEnabled = settings.RaceInfoPanelEnabled, AroundMeEnabled = settings.AroundMeEnabled, BlackBoxEnabled = settings.BlackBoxEnabled, BlackBoxPage = settings.BlackBoxPage, PitBoxEnabled = settings.PitBoxEnabled, InCarAdjustmentsEnabled = settings.InCarAdjustmentsEnabled, CarDamageEnabled = settings.CarDamageEnabled,
            Opacity = settings.Opacity, TextScale = settings.TextScale, OverlayScale = settings.OverlayScale, Scale = 1,
            Placements = settings.Placements.ToDictionary(x => x.Key, x => new OverlayWindowPlacement { Left = x.Value.Left, Top = x.Value.Top, Width = x.Value.Width, Height = x.Value.Height })
        };
    }
    private static string CleanName(string? name)
    {
        // Worked example: " My/Lay!!  v2 " trims to "My/Lay!!  v2", loses "/" and "!" to become
        // "MyLay  v2", then has its spaces collapsed to "MyLay v2". Distinct inputs such as "a!"
        // and "a" end up at the same file.
        var cleaned = Regex.Replace((name ?? "Layout").Trim(), @"[^A-Za-z0-9 _-]", "");
        cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim();
        // Null or an input stripped to nothing falls back to "Layout". The result is then cut to
        // 48 characters.
        if (string.IsNullOrWhiteSpace(cleaned)) cleaned = "Layout";
        return cleaned.Length <= 48 ? cleaned : cleaned[..48];
    }
}
