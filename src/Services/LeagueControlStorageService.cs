/*
 * Stores all league data as one JSON file under the data root and writes CSV exports beside it in
 * an Exports folder. Load parses the file, or starts empty data if it is missing or fails to
 * parse, then fills in default lists and penalty presets. Save applies the same defaults, caps and
 * orders each collection, then writes atomically, and it will not replace a file that Load could
 * not parse. Each export builds every field with invariant formatting and quoting, writes to a new
 * timestamped file name, and returns that path.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using SelreFen.Models;

namespace SelreFen.Services;

public sealed class LeagueControlStorageService
{
    private readonly string _path;
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true };
    /// <summary>
    /// Set only by a failed Load and never cleared on this instance, so every later Save throws for
    /// as long as the file exists.
    /// </summary>
    private bool _unreadable;
    public LeagueControlStorageService()
    {
        SecurityPolicy.EnsureDataRoot();
        _path=SecurityPolicy.DataPath("league-control.json");
    }
    public LeagueControlData Load()
    {
        LeagueControlData data;
        try
        {
            data=File.Exists(_path)
                ? JsonSerializer.Deserialize<LeagueControlData>(SecurityPolicy.ReadTextFile(_path,8388608),_json)??new LeagueControlData()
                : new LeagueControlData();
        }
        catch
        {
            // The unreadable file is kept: Save refuses to replace it with this empty data.
            data=new LeagueControlData();
            _unreadable=true;
        }
        // Runs on both parsed and fresh data, so callers never get null lists and always get at
        // least the built-in presets.
        EnsureDefaults(data);
        return data;
    }
    public void Save(LeagueControlData data)
    {
        try
        {
            if(_unreadable&&File.Exists(_path)) throw new IOException("The saved league data could not be read, so it is not overwritten.");
            EnsureDefaults(data);
            // Caps are applied to the caller's object in place, so anything past a limit is gone
            // from memory as well as from the file.
            data.Profiles=data.Profiles.Take(50).ToList();
            foreach(var profile in data.Profiles)
            {
                profile.Drivers=profile.Drivers.Take(500).ToList();
                // Sorting before Take keeps the 500 lowest rounds, with date breaking ties, and
                // also fixes the stored order.
                profile.Events=profile.Events.OrderBy(x=>x.RoundNumber).ThenBy(x=>x.EventDateLocal).Take(500).ToList();
                foreach(var leagueEvent in profile.Events)
                    leagueEvent.Results=leagueEvent.Results.Take(1000).ToList();
                // Newest first, then cut, then back to oldest first: with 5200 incidents, the 200
                // oldest are dropped and the rest are stored in creation order.
                profile.Incidents=profile.Incidents.OrderByDescending(x=>x.CreatedLocal).Take(5000).OrderBy(x=>x.CreatedLocal).ToList();
                foreach(var incident in profile.Incidents)
                    incident.RulingHistory=incident.RulingHistory.TakeLast(100).ToList();
            }
            SecurityPolicy.AtomicWriteText(_path,JsonSerializer.Serialize(data,_json));
        }catch(Exception ex){App.WriteDiagnostic("League Control save failed: "+ex.Message);throw;}
    }
    public string ExportIncidentCsv(LeagueProfile profile)
    {
        // Events are keyed by Id for name lookup, and ToDictionary throws if two events share an
        // Id.
        var path=NewExportPath(profile,"incidents"); var eventNames=profile.Events.ToDictionary(x=>x.Id,x=>x.DisplayName);
        var sb=new StringBuilder();
        sb.AppendLine("Created,Event,Lap,Drivers,Category,Severity,Summary,VideoTime,Status,Penalty,PointsDeduction,Steward,Rationale,RulingRevisionCount");
        foreach(var incident in profile.Incidents.OrderBy(x=>x.CreatedLocal))
        {
            // A null EventId is looked up as Guid.Empty, and a miss leaves eventName null, which
            // is written as an empty quoted field.
            eventNames.TryGetValue(incident.EventId??Guid.Empty,out var eventName);
            sb.Append(Csv(incident.CreatedLocal.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture))).Append(',')
              .Append(Csv(eventName??"")).Append(',').Append(incident.Lap.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(Csv(incident.Drivers)).Append(',').Append(Csv(incident.Category)).Append(',').Append(Csv(incident.Severity)).Append(',')
              .Append(Csv(incident.Summary)).Append(',').Append(Csv(incident.VideoTime)).Append(',').Append(Csv(incident.Status)).Append(',')
              .Append(Csv(incident.Penalty)).Append(',').Append(incident.PointsDeduction.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(Csv(incident.Steward)).Append(',').Append(Csv(incident.Rationale)).Append(',').Append(incident.RulingHistory.Count.ToString(CultureInfo.InvariantCulture)).AppendLine();
        }
        SecurityPolicy.AtomicWriteText(path,sb.ToString());return path;
    }
    public string ExportStandingsCsv(LeagueProfile profile, IReadOnlyList<LeagueStandingsRow> standings)
    {
        var path=NewExportPath(profile,"standings"); var sb=new StringBuilder();
        sb.AppendLine("Position,Driver,Number,Team,Starts,Wins,Top5s,Poles,FastestLaps,IncidentPoints,PenaltyPoints,Points,BehindLeader");
        foreach(var r in standings){sb.Append(r.Position).Append(',').Append(Csv(r.DriverName)).Append(',').Append(Csv(r.CarNumber)).Append(',').Append(Csv(r.Team)).Append(',').Append(r.Starts).Append(',').Append(r.Wins).Append(',').Append(r.TopFives).Append(',').Append(r.Poles).Append(',').Append(r.FastestLaps).Append(',').Append(r.IncidentPoints).Append(',').Append(r.PenaltyPoints).Append(',').Append(r.Points).Append(',').Append(r.BehindLeader).AppendLine();}
        SecurityPolicy.AtomicWriteText(path,sb.ToString());return path;
    }
    public string ExportResultsCsv(LeagueProfile profile)
    {
        var path=NewExportPath(profile,"results"); var sb=new StringBuilder();
        sb.AppendLine("Round,Date,Event,Track,Driver,Number,Start,Finish,Laps,Incidents,BestLap,BasePoints,BonusPoints,PenaltyPoints,ChampionshipPoints,Status");
        // Results with no finish position (zero or below) sort after all placed drivers: finishes
        // 2, 0, 1 are written as 1, 2, 0.
        foreach(var e in profile.Events.OrderBy(x=>x.RoundNumber)) foreach(var r in e.Results.OrderBy(x=>x.FinishPosition<=0?int.MaxValue:x.FinishPosition))
            sb.Append(e.RoundNumber).Append(',').Append(Csv(e.EventDateLocal.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture))).Append(',').Append(Csv(e.EventName)).Append(',').Append(Csv(e.TrackName)).Append(',').Append(Csv(r.DriverName)).Append(',').Append(Csv(r.CarNumber)).Append(',').Append(r.StartPosition).Append(',').Append(r.FinishPosition).Append(',').Append(r.LapsCompleted).Append(',').Append(r.Incidents).Append(',').Append(Csv(FormatLap(r.BestLapSeconds))).Append(',').Append(r.BasePoints).Append(',').Append(r.BonusPoints).Append(',').Append(r.PenaltyPoints).Append(',').Append(r.ChampionshipPoints).Append(',').Append(Csv(r.Status)).AppendLine();
        SecurityPolicy.AtomicWriteText(path,sb.ToString());return path;
    }
    /// <summary>
    /// The timestamp has one-second resolution, so two exports of the same kind and profile within
    /// the same second get the same file name.
    /// </summary>
    private string NewExportPath(LeagueProfile profile,string kind){var dir=SecurityPolicy.DataPath("Exports");Directory.CreateDirectory(dir); var file=$"league-{kind}-{SafeFilePart(profile.LeagueName)}-{SafeFilePart(profile.SeasonName)}-{DateTime.Now:yyyyMMdd-HHmmss}.csv"; return SecurityPolicy.EnsureUnderDataRoot(Path.Combine(dir,file));}
    private static void EnsureDefaults(LeagueControlData data)
    {
        data.Profiles??=[];
        data.PenaltyPresets??=[];
        // Presets are seeded only when the list is empty, so edited presets survive, and removing
        // every preset brings back these nine.
        if(data.PenaltyPresets.Count==0) data.PenaltyPresets=[
            new(){Name="Warning",Description="Documented warning; no race-position penalty."},
            new(){Name="End of Line",Description="Restart at the end of the longest line."},
            new(){Name="Drive-Through",Description="Drive through pit lane without stopping."},
            new(){Name="Stop-and-Go",Description="Serve a stop-and-go penalty on pit lane."},
            new(){Name="Position Penalty",Description="Adjust official finishing position."},
            new(){Name="Points Penalty",Description="Deduct championship points after the event."},
            new(){Name="Disqualification",Description="Disqualify the driver from the event/result."},
            new(){Name="Suspension",Description="League-defined event suspension."},
            new(){Name="Custom",Description="League-defined custom ruling."}];
        foreach(var p in data.Profiles)
        {
            p.Drivers??=[];
            p.Events??=[];
            p.Incidents??=[];
            foreach(var e in p.Events) e.Results??=[];
            foreach(var i in p.Incidents) i.RulingHistory??=[];
        }
    }
    private static string FormatLap(double seconds)
    {
        // Zero or negative means no lap time was recorded, and it becomes an empty field.
        if(seconds<=0) return string.Empty;
        var t=TimeSpan.FromSeconds(seconds);
        // Total minutes are not wrapped at an hour: 83.456 seconds gives "1:23.456", and 3700
        // seconds gives "61:40.000".
        return $"{(int)t.TotalMinutes}:{t.Seconds:00}.{t.Milliseconds:000}";
    }
    /// <summary>
    /// Every value is quoted and inner quotes are doubled, so commas and line breaks stay inside
    /// one field: a"b becomes "a""b".
    /// </summary>
    private static string Csv(string? value)=>"\""+(value??string.Empty).Replace("\"","\"\"")+"\"";
    private static string SafeFilePart(string? value)
    {
        // Blank or whitespace-only names fall back to "league", so the file name never has an
        // empty segment.
        var part=string.IsNullOrWhiteSpace(value)?"league":value.Trim();
        var clean=new string(part.Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'-':c).ToArray());
        // Runs of spaces collapse into one dash: "Spring  Cup" becomes "Spring-Cup".
        clean=string.Join('-',clean.Split(' ',StringSplitOptions.RemoveEmptyEntries));
        // The result is cut to 48 characters after cleaning, so a dash may be the last character.
        return clean.Length<=48?clean:clean[..48];
    }
}
