using System.Globalization;
using System.Text.RegularExpressions;
using SelreFen.Models;

namespace SelreFen.Services;

/// <summary>
/// Reads the VEVENTs of an iCalendar (.ics) file into planner events: summary, start, location
/// and description. Events without a summary or a readable start, and events already planned
/// with the same title and start, are skipped.
/// </summary>
public static class CalendarImportService
{
    private static readonly string[] StartFormats = { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm", "yyyyMMdd" };

    /// <summary>Adds the new events to existing in place.</summary>
    public static (int imported, int skipped) Import(string path, List<PlannerEvent> existing)
    {
        var imported = 0;
        var skipped = 0;
        Dictionary<string, (string Head, string Value)>? current = null;
        foreach (var line in Unfold(SecurityPolicy.ReadTextFile(path, 4 * 1024 * 1024)))
        {
            if (line.Equals("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase)) { current = new(StringComparer.OrdinalIgnoreCase); continue; }
            if (current is null) continue;
            if (line.Equals("END:VEVENT", StringComparison.OrdinalIgnoreCase))
            {
                var item = ToEvent(current);
                if (item is null || existing.Any(x => x.StartLocal == item.StartLocal && string.Equals(x.Title, item.Title, StringComparison.OrdinalIgnoreCase))) skipped++;
                else { existing.Add(item); imported++; }
                current = null;
                continue;
            }
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var head = line[..colon];
            current.TryAdd(head.Split(';')[0], (head, line[(colon + 1)..]));
        }
        return (imported, skipped);
    }

    private static PlannerEvent? ToEvent(Dictionary<string, (string Head, string Value)> properties)
    {
        var title = Text(properties, "SUMMARY");
        if (string.IsNullOrWhiteSpace(title) || !properties.TryGetValue("DTSTART", out var start) || !TryParseStart(start.Head, start.Value.Trim(), out var startLocal)) return null;
        return new PlannerEvent { Title = title, StartLocal = startLocal, Track = Text(properties, "LOCATION"), EventType = "Race", Notes = Text(properties, "DESCRIPTION") };
    }

    /// <summary>
    /// A trailing Z means UTC; a TZID parameter names the zone the time is in; otherwise the time is
    /// already local. A date without a time starts at midnight.
    /// </summary>
    private static bool TryParseStart(string head, string value, out DateTime start)
    {
        var utc = value.EndsWith('Z');
        if (!DateTime.TryParseExact(value.TrimEnd('Z'), StartFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out start)) return false;
        if (utc) { start = DateTime.SpecifyKind(start, DateTimeKind.Utc).ToLocalTime(); return true; }
        var tzid = head.Split(';').Skip(1).Select(x => x.Split('=', 2)).FirstOrDefault(x => x.Length == 2 && x[0].Equals("TZID", StringComparison.OrdinalIgnoreCase))?[1].Trim('"');
        if (tzid is not null && TimeZoneInfo.TryFindSystemTimeZoneById(tzid, out var zone))
            start = TimeZoneInfo.ConvertTime(start, zone, TimeZoneInfo.Local);
        return true;
    }

    private static string Text(Dictionary<string, (string Head, string Value)> properties, string name) =>
        properties.TryGetValue(name, out var p) ? Regex.Replace(p.Value, @"\\([nN,;\\])", m => m.Groups[1].Value is "n" or "N" ? "\n" : m.Groups[1].Value).Trim() : string.Empty;

    /// <summary>Joins folded lines: a line starting with a space or tab continues the one before.</summary>
    private static IEnumerable<string> Unfold(string text)
    {
        string? pending = null;
        foreach (var line in text.Split('\n').Select(x => x.TrimEnd('\r')))
        {
            if (pending is not null && line.Length > 0 && (line[0] == ' ' || line[0] == '\t')) { pending += line[1..]; continue; }
            if (pending is not null) yield return pending;
            pending = line;
        }
        if (pending is not null) yield return pending;
    }
}
