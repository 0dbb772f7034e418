using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using SelreFen.Models;

namespace SelreFen.Services;

/// <summary>
/// Writes one stored session to a ZIP at the path the user chose: the whole record as
/// session.json, one row per lap in laps.csv and one row per stored telemetry sample in
/// telemetry.csv. Numbers use the invariant culture so the CSV reads the same everywhere.
/// </summary>
public static class SessionExportService
{
    public static void ExportZip(SessionRecord session, string zipPath)
    {
        ArgumentNullException.ThrowIfNull(session);
        // FileMode.Create replaces a file the save dialog already confirmed overwriting.
        using var stream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);

        AddEntry(zip, "session.json", JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true }));

        var laps = new StringBuilder().AppendLine("LapNumber,LapTime,FuelUsedGallons,AverageSpeedMph,MaxSpeedMph,AverageThrottle,AverageBrake,LfTireWearPercent,RfTireWearPercent,LrTireWearPercent,RrTireWearPercent,TireSetsAvailable,IncidentDelta,TouchedPitRoad,TouchedCaution,Samples");
        foreach (var lap in session.LapRecords.OrderBy(x => x.LapNumber))
            laps.AppendLine(Row(lap.LapNumber, lap.LapTime, lap.FuelUsedGallons, lap.AverageSpeedMph, lap.MaxSpeedMph, lap.AverageThrottle, lap.AverageBrake,
                lap.LfTireWearPercent, lap.RfTireWearPercent, lap.LrTireWearPercent, lap.RrTireWearPercent, lap.TireSetsAvailable, lap.IncidentDelta,
                lap.TouchedPitRoad, lap.TouchedCaution, lap.Samples));
        AddEntry(zip, "laps.csv", laps.ToString());

        var samples = new StringBuilder().AppendLine("LapNumber,LapTime,SpeedMph,Throttle,Brake,Steering,Rpm,Gear,FuelGallons,LapDistPct,HasLapDistPct");
        foreach (var lap in session.LapRecords.OrderBy(x => x.LapNumber))
        {
            foreach (var sample in lap.Telemetry)
                samples.AppendLine(Row(lap.LapNumber, sample.LapTime, sample.SpeedMph, sample.Throttle, sample.Brake, sample.Steering, sample.Rpm,
                    sample.Gear, sample.FuelGallons, sample.LapDistPct, sample.HasLapDistPct));
        }
        AddEntry(zip, "telemetry.csv", samples.ToString());
    }

    private static string Row(params object[] values) =>
        string.Join(",", values.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));

    private static void AddEntry(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }
}
