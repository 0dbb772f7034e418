/*
 * Wraps one planner event for display in a list row, exposing its fields plus a date label, a time
 * label and a countdown, all computed from the event's local start time.
 */
using SelreFen.Models;

namespace SelreFen.ViewModels;

public sealed class PlannerEventRowViewModel : ViewModelBase
{
    public PlannerEvent Model { get; }
    public Guid Id => Model.Id;
    public string Title => Model.Title;
    public string Track => Model.Track;
    public string CarSeries => Model.CarSeries;
    public string EventType => Model.EventType;
    public string Notes => Model.Notes;
    public string DateLabel => Model.StartLocal.ToString("ddd, MMM d");
    public string TimeLabel => Model.StartLocal.ToString("h:mm tt");
    public string Countdown
    {
        get
        {
            // Recomputed on every read against the current clock. An event 90 minutes away gives
            // 1.5 hours, not under one hour but under one day, so it shows "IN 2 HR". Math.Max
            // makes a start exactly now read "IN 1 MIN" rather than zero.
            var delta = Model.StartLocal - DateTime.Now;
            if (delta.TotalMinutes < 0) return "PAST";
            if (delta.TotalHours < 1) return $"IN {Math.Max(1, (int)Math.Ceiling(delta.TotalMinutes))} MIN";
            if (delta.TotalDays < 1) return $"IN {Math.Max(1, (int)Math.Ceiling(delta.TotalHours))} HR";
            return $"IN {Math.Max(1, (int)Math.Ceiling(delta.TotalDays))} DAYS";
        }
    }

    public PlannerEventRowViewModel(PlannerEvent model) => Model = model;
}
