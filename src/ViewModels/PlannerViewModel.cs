/*
 * Drives a race-night planner: a list of saved events plus one editor form whose fields are bound
 * properties. Each save, delete and calendar import loads the whole event list from the planner
 * store, changes it, writes it back, and then rebuilds Events through Reload. Selecting a row
 * copies its model into the editor fields. With no selection, saving creates a new event with a
 * fresh Guid. Outcomes and errors are reported through StatusText rather than thrown.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Win32;
using SelreFen.Models;
using SelreFen.Services;

namespace SelreFen.ViewModels;

public sealed class PlannerViewModel : ViewModelBase
{
    private readonly PlannerStorageService _store;
    private readonly SessionStorageService _sessionStore;
    private PlannerEventRowViewModel? _selectedEvent;
    private string _title = "Race Night";
    /// <summary>
    /// Holds only the date: tomorrow at midnight. The time of day lives in _timeText and is
    /// combined with this date when saving.
    /// </summary>
    private DateTime? _eventDate = DateTime.Now.Date.AddDays(1);
    private string _timeText = "7:00 PM";
    private string _track = "";
    private string _carSeries = "";
    private string _eventType = "Race";
    private string _notes = "";
    private string _statusText = "Create your first race-night plan. Everything is saved locally on this PC.";

    public ObservableCollection<PlannerEventRowViewModel> Events { get; } = new();
    public IReadOnlyList<string> EventTypes { get; } = new[] { "Race", "Practice", "Qualifying", "League", "Test", "Broadcast", "Other" };

    public PlannerEventRowViewModel? SelectedEvent
    {
        get => _selectedEvent;
        // Only a non-null selection fills the editor. Setting null leaves the current field values
        // in place.
        set { if (Set(ref _selectedEvent, value) && value is not null) LoadEditor(value.Model); }
    }

    public string Title { get => _title; set => Set(ref _title, value); }
    public DateTime? EventDate { get => _eventDate; set => Set(ref _eventDate, value); }
    public string TimeText { get => _timeText; set => Set(ref _timeText, value); }
    public string Track { get => _track; set => Set(ref _track, value); }
    public string CarSeries { get => _carSeries; set => Set(ref _carSeries, value); }
    public string EventType { get => _eventType; set => Set(ref _eventType, value); }
    public string Notes { get => _notes; set => Set(ref _notes, value); }
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }
    /// <summary>
    /// Recomputed on every read with no change notification of its own, so Reload raises it
    /// explicitly after rebuilding Events.
    /// </summary>
    public string UpcomingCountText => $"{Events.Count(x => x.Model.StartLocal >= DateTime.Now)} UPCOMING";

    public ICommand ImportCalendarCommand { get; }
    public ICommand UseLastSessionCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }

    public PlannerViewModel(PlannerStorageService store, SessionStorageService sessionStore)
    {
        _store = store; _sessionStore = sessionStore;
        ImportCalendarCommand = new RelayCommand(ImportCalendar);
        // The task is not awaited, so failures are handled inside FillFromLastSessionAsync, which
        // catches everything.
        UseLastSessionCommand = new RelayCommand(() => { _ = FillFromLastSessionAsync(); });
        NewCommand = new RelayCommand(NewEvent);
        SaveCommand = new RelayCommand(SaveEvent);
        // Enabled only while a row is selected. RefreshDeleteCommand is called after
        // selection-related changes so the button state follows.
        DeleteCommand = new RelayCommand(DeleteEvent, () => SelectedEvent is not null);
        // Fills the list with no selection, so the editor keeps its default field values.
        Reload();
    }

    private void ImportCalendar()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import a trusted race calendar (.ics)",
            Filter = "iCalendar (*.ics)|*.ics",
            Multiselect = false,
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var existing = _store.Load();
            var result = CalendarImportService.Import(dialog.FileName, existing);
            // Save writes the same list that was passed to Import, so only additions Import made
            // to that list are persisted. Nothing is written when no events were imported.
            if (result.imported > 0) _store.Save(existing);
            Reload();
            StatusText = $"Imported {result.imported} dated calendar events; skipped {result.skipped} unsupported or duplicate events. Confirm dates/times in iRacing.";
        }
        catch (Exception ex)
        {
            StatusText = "Calendar import failed: " + ex.Message;
        }
    }

    private async Task FillFromLastSessionAsync()
    {
        try
        {
            // Ignores incomplete sessions and takes the one with the latest Date. An empty store
            // gives null.
            var last = (await _sessionStore.LoadAsync()).Where(x => !x.IsIncomplete).OrderByDescending(x => x.Date).FirstOrDefault();
            if (last == null) { StatusText = "No recorded iRacing session available yet."; return; }
            Track = last.Track;
            // Prefers the series name and falls back to the car when the series name is blank.
            CarSeries = string.IsNullOrWhiteSpace(last.SeriesName) ? last.Car : last.SeriesName;
            StatusText = "Filled car/series and track from your last recorded session. Choose an actual scheduled race time.";
        }
        catch { StatusText = "Could not load your recorded iRacing session."; }
    }

    private void Reload(Guid? selectId = null)
    {
        Events.Clear();
        foreach (var item in _store.Load().OrderBy(x => x.StartLocal)) Events.Add(new PlannerEventRowViewModel(item));
        Raise(nameof(UpcomingCountText));
        // With an id, the matching row is reselected, and the SelectedEvent setter reloads the
        // editor from it. An unknown id or no id leaves nothing selected.
        SelectedEvent = selectId is null ? null : Events.FirstOrDefault(x => x.Id == selectId);
    }

    private void NewEvent()
    {
        SelectedEvent = null;
        Title = "Race Night";
        EventDate = DateTime.Now.Date.AddDays(1);
        TimeText = "7:00 PM";
        Track = "";
        CarSeries = "";
        EventType = "Race";
        Notes = "";
        StatusText = "New event ready to edit.";
        RefreshDeleteCommand();
    }

    private void SaveEvent()
    {
        if (string.IsNullOrWhiteSpace(Title)) { StatusText = "Give the event a name before saving."; return; }
        if (EventDate is null) { StatusText = "Choose an event date before saving."; return; }
        // Parses with the current culture; only the time-of-day part of the result is kept.
        if (!DateTime.TryParse(TimeText, out var time)) { StatusText = "Time not recognized. Try something like 7:00 PM or 19:00."; return; }
        // For example, "7:00 PM" gives a TimeOfDay of 19:00, which is added to the chosen date at
        // midnight.
        var start = EventDate.Value.Date + time.TimeOfDay;
        var list = _store.Load();
        PlannerEvent model;
        if (SelectedEvent is null) { model = new PlannerEvent { Id = Guid.NewGuid() }; list.Add(model); }
        else { model = list.FirstOrDefault(x => x.Id == SelectedEvent.Id) ?? new PlannerEvent { Id = SelectedEvent.Id }; if (!list.Any(x => x.Id == model.Id)) list.Add(model); }
        model.Title = Title.Trim(); model.StartLocal = start; model.Track = Track.Trim(); model.CarSeries = CarSeries.Trim(); model.EventType = string.IsNullOrWhiteSpace(EventType) ? "Race" : EventType.Trim(); model.Notes = Notes.Trim();
        // Reselecting the saved id runs LoadEditor, which shows the trimmed stored values and sets
        // an "Editing" status. The status line after this call then overwrites that message.
        _store.Save(list); Reload(model.Id);
        StatusText = $"Saved ‘{model.Title}’ for {model.StartLocal:ddd, MMM d h:mm tt}.";
        RefreshDeleteCommand();
    }

    private void DeleteEvent()
    {
        if (SelectedEvent is null) return;
        var id = SelectedEvent.Id; var name = SelectedEvent.Title;
        var list = _store.Load(); list.RemoveAll(x => x.Id == id); _store.Save(list);
        // Reload clears the selection, then NewEvent resets the editor. The deleted name is shown
        // last so it replaces NewEvent's status message.
        Reload(); NewEvent(); StatusText = $"Deleted ‘{name}’.";
    }

    private void LoadEditor(PlannerEvent model)
    {
        // A culture without AM/PM markers gets a 24-hour time, so SaveEvent parses back the same hour.
        Title = model.Title; EventDate = model.StartLocal.Date; TimeText = model.StartLocal.ToString(System.Globalization.DateTimeFormatInfo.CurrentInfo.PMDesignator.Length == 0 ? "HH:mm" : "h:mm tt");
        Track = model.Track; CarSeries = model.CarSeries; EventType = model.EventType; Notes = model.Notes;
        StatusText = $"Editing ‘{model.Title}’.";
        RefreshDeleteCommand();
    }

    /// <summary>
    /// Does nothing if DeleteCommand is not a RelayCommand.
    /// </summary>
    private void RefreshDeleteCommand() { if (DeleteCommand is RelayCommand relay) relay.Refresh(); }
}
