/*
 * Checks that planner events persist through PlannerStorageService and that CalendarImportService
 * adds iCalendar events to that list. A second store instance reads the saved list back, so the
 * values must come from storage. The import test builds a calendar with escaped text, a folded
 * line, a UTC start, a zoned start, a date-only start and an undated event. It then imports the
 * file a second time to show that nothing is added twice.
 */
using SelreFen.Models;
using SelreFen.Services;

namespace SelreFen.Tests;

public class PlannerTests
{
    [Fact]
    public void SavedEventsAreReadBackByANewStore()
    {
        var start = new DateTime(2025, 6, 12, 19, 30, 0);
        // The event is built without an Id; the Guid.Empty check shows that one is assigned by the
        // time it is read back.
        new PlannerStorageService().Save(new List<PlannerEvent>
        {
            new() { Title = "Race Night", StartLocal = start, Track = "Spa", CarSeries = "GT3 Fixed", EventType = "League", Notes = "Bring fuel" }
        });

        var saved = Assert.Single(new PlannerStorageService().Load());

        Assert.NotEqual(Guid.Empty, saved.Id);
        // One tuple comparison checks all six fields at once.
        Assert.Equal(("Race Night", start, "Spa", "GT3 Fixed", "League", "Bring fuel"), (saved.Title, saved.StartLocal, saved.Track, saved.CarSeries, saved.EventType, saved.Notes));
    }

    [Fact]
    public void CalendarEventsAreImportedOnceAndUndatedOnesSkipped()
    {
        var path = Path.Combine(TestDataFolder.Home, "league.ics");
        // Lines are joined with CRLF. The line starting with two spaces continues DESCRIPTION, and
        // unfolding drops only the first space, which gives 'opens early.'. The sequences '\\,'
        // and '\\n' must be unescaped.
        File.WriteAllText(path, string.Join("\r\n",
            "BEGIN:VCALENDAR", "VERSION:2.0",
            "BEGIN:VEVENT", "SUMMARY:Round 1\\, Lime Rock", "DTSTART:20250508T230000Z", "LOCATION:Lime Rock Park",
            "DESCRIPTION:Fixed setup.\\nPractice opens", "  early.", "END:VEVENT",
            "BEGIN:VEVENT", "SUMMARY:Round 2", "DTSTART;TZID=\"Europe/London\":20250515T200000", "END:VEVENT",
            "BEGIN:VEVENT", "SUMMARY:Awards night", "DTSTART;VALUE=DATE:20250601", "END:VEVENT",
            "BEGIN:VEVENT", "SUMMARY:Date to be announced", "END:VEVENT",
            "END:VCALENDAR"));
        var store = new PlannerStorageService();
        // Empties any events left by earlier tests, so the counts below start from zero.
        store.Save(new List<PlannerEvent>());

        var events = store.Load();
        // (added, skipped): the three dated events are added and the undated one is skipped.
        Assert.Equal((3, 1), CalendarImportService.Import(path, events));
        store.Save(events);
        // Importing again against the saved list adds nothing and skips all four, so events
        // already present count as skipped alongside the undated one.
        Assert.Equal((0, 4), CalendarImportService.Import(path, store.Load()));

        var first = events[0];
        Assert.Equal(("Round 1, Lime Rock", "Lime Rock Park", "Fixed setup.\nPractice opens early."), (first.Title, first.Track, first.Notes));
        // A trailing Z marks UTC, which is converted to the machine's local time.
        Assert.Equal(new DateTime(2025, 5, 8, 23, 0, 0, DateTimeKind.Utc).ToLocalTime(), first.StartLocal);
        var london = TimeZoneInfo.FindSystemTimeZoneById("Europe/London");
        // A TZID start is read in that zone and then converted to local time.
        Assert.Equal(TimeZoneInfo.ConvertTime(new DateTime(2025, 5, 15, 20, 0, 0), london, TimeZoneInfo.Local), events[1].StartLocal);
        // A date-only start becomes midnight of that day with no zone conversion.
        Assert.Equal(new DateTime(2025, 6, 1), events[2].StartLocal);
    }
}
