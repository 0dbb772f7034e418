/*
 * Backs a league race-control screen. It loads one LeagueControlData from the storage service and
 * mirrors the selected league's drivers, incidents, events, results and standings into observable
 * collections. After each edit it writes the whole data set back. Selecting a league, event or
 * incident runs through the property setters into LoadLeague, LoadEvent and LoadRuling, which
 * refill the form fields and child lists. Results come from typed entries, the latest telemetry
 * snapshot or an iRacing import, get points from ApplyPoints, and feed RebuildStandings. Command
 * availability follows the current selections and is re-checked through RefreshCommands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using SelreFen.Models;
using SelreFen.Services;
using System.Threading;
namespace SelreFen.ViewModels;

public sealed class LeagueControlViewModel : ViewModelBase
{
    /// <summary>
    /// Builds a new list of preset names on every read, so a binding sees changes only when this
    /// property is raised, as the constructor does once.
    /// </summary>
    public IReadOnlyList<string> PenaltyPresets => _data.PenaltyPresets.Select(x => x.Name).ToList();

    private readonly LeagueControlStorageService _store;
    private readonly ITelemetryProvider? _telemetry;
    /// <summary>
    /// The whole persisted data set. Leagues and the child collections hold the same objects, so
    /// edits made through them land here, and SaveData writes all of it at once.
    /// </summary>
    private LeagueControlData _data;

    private LeagueProfile? _selectedLeague;
    private LeagueDriver? _selectedDriver;
    private LeagueIncident? _selectedIncident;
    private LeagueEvent? _selectedEvent;
    private LeagueResult? _selectedResult;
    /// <summary>
    /// Replaced by the telemetry event handler, which may run off the UI thread. CaptureLiveResults
    /// reads it.
    /// </summary>
    private TelemetrySnapshot? _latestSnapshot;
    private IracingLeagueSummary? _selectedIracingLeague;

    private string _leagueName = "New League";
    private string _seasonName = "Season 1";
    private string _leagueNotes = string.Empty;
    private string _driverName = string.Empty;
    private string _driverNumber = string.Empty;
    private string _driverTeam = string.Empty;
    private string _driverNotes = string.Empty;
    private string _incidentLapText = string.Empty;
    private string _incidentDrivers = string.Empty;
    private string _incidentSummary = string.Empty;
    /// <summary>
    /// These defaults match the first entries of IncidentCategories and IncidentSeverities, and of
    /// RulingStatuses for the ruling status below.
    /// </summary>
    private string _incidentCategory = "Contact";
    private string _incidentSeverity = "Review";
    private string _incidentVideoTime = string.Empty;
    private string _rulingStatus = "Pending";
    private string _penalty = string.Empty;
    private string _pointsDeductionText = "0";
    private string _rationale = string.Empty;
    private string _steward = string.Empty;
    private string _eventRoundText = "1";
    private string _eventName = "Race Night";
    private string _eventTrack = string.Empty;
    private string _eventStatus = "Scheduled";
    private string _eventNotes = string.Empty;
    private string _resultDriver = string.Empty;
    private string _resultNumber = string.Empty;
    private string _resultStartText = string.Empty;
    private string _resultFinishText = string.Empty;
    private string _resultLapsText = string.Empty;
    private string _resultIncidentsText = string.Empty;
    private string _resultPenaltyText = "0";
    private string _statusText = "Create or select a league to start race control.";
    /// <summary>
    /// Created here rather than passed in, so its OAuth and connection state is owned by this view
    /// model alone.
    /// </summary>
    private readonly IracingLeagueSyncService _iracing = new();
    private string _iracingStatusText = "iRacing account sync requires a registered Alvinia OAuth client.";
    private bool _iracingBusy;

    public ObservableCollection<LeagueProfile> Leagues { get; } = new();
    public ObservableCollection<LeagueDriver> Drivers { get; } = new();
    public ObservableCollection<LeagueIncident> Incidents { get; } = new();
    public ObservableCollection<LeagueRulingRevision> RulingHistory { get; } = new();
    public ObservableCollection<LeagueEvent> Events { get; } = new();
    public ObservableCollection<LeagueResult> Results { get; } = new();
    public ObservableCollection<LeagueStandingsRow> Standings { get; } = new();
    public ObservableCollection<IracingLeagueSummary> IracingLeagues { get; } = new();
    /// <summary>
    /// SaveRuling and SaveEvent check typed values against these lists. Anything not listed falls
    /// back to "Pending" or "Scheduled".
    /// </summary>
    public IReadOnlyList<string> RulingStatuses { get; } = new[] { "Pending", "Under Review", "Ruled", "Appealed", "Final" };
    /// <summary>
    /// Only the exact string "Official" makes an event count in RebuildStandings.
    /// </summary>
    public IReadOnlyList<string> EventStatuses { get; } = new[] { "Scheduled", "Live", "Unofficial", "Official", "Cancelled" };
    public IReadOnlyList<string> IncidentCategories { get; } = new[] { "Contact", "Unsafe Rejoin", "Blocking", "Pit Lane", "Restart", "Race Procedure", "Retaliation", "Other" };
    public IReadOnlyList<string> IncidentSeverities { get; } = new[] { "Review", "Minor", "Moderate", "Major", "Critical" };

    /// <summary>
    /// The order matters. Data must be loaded before ReloadLeagues. Every command must exist before
    /// it too, because selecting a league calls RefreshCommands, which casts and refreshes each
    /// command.
    /// </summary>
    public LeagueControlViewModel(LeagueControlStorageService store, ITelemetryProvider? telemetry = null)
    {
        _store = store;
        _telemetry = telemetry;
        _data = _store.Load();
        if (_telemetry is not null)
            _telemetry.SnapshotReceived += OnTelemetrySnapshot;

        // A null predicate means the command is always enabled.
        NewLeagueCommand = new RelayCommand(() => NewLeague(), null);
        SaveLeagueCommand = new RelayCommand(() => SaveLeague(), null);
        AddDriverCommand = new RelayCommand(() => AddDriver(), () => SelectedLeague is not null);
        RemoveDriverCommand = new RelayCommand(() => RemoveDriver(), () => SelectedLeague is not null && SelectedDriver is not null);
        AddIncidentCommand = new RelayCommand(() => AddIncident(), () => SelectedLeague is not null);
        SaveRulingCommand = new RelayCommand(() => SaveRuling(), () => SelectedLeague is not null && SelectedIncident is not null);
        ExportCommand = new RelayCommand(() => Export(), () => SelectedLeague is not null);
        AddEventCommand = new RelayCommand(() => AddEvent(), () => SelectedLeague is not null);
        SaveEventCommand = new RelayCommand(() => SaveEvent(), () => SelectedLeague is not null && SelectedEvent is not null);
        DeleteEventCommand = new RelayCommand(() => DeleteEvent(), () => SelectedLeague is not null && SelectedEvent is not null);
        // Result commands need only an event. NewLeague clears SelectedEvent, so they disable when
        // no league is loaded.
        AddResultCommand = new RelayCommand(() => AddResult(), () => SelectedEvent is not null);
        RemoveResultCommand = new RelayCommand(() => RemoveResult(), () => SelectedEvent is not null && SelectedResult is not null);
        CaptureLiveResultsCommand = new RelayCommand(() => CaptureLiveResults(), () => SelectedEvent is not null);
        MarkOfficialCommand = new RelayCommand(() => MarkOfficial(), () => SelectedEvent is not null);
        RecalculateStandingsCommand = new RelayCommand(() => RebuildStandings(), () => SelectedLeague is not null);
        // Depends on Standings.Count, so RebuildStandings refreshes this command itself.
        ExportStandingsCommand = new RelayCommand(() => ExportStandings(), () => SelectedLeague is not null && Standings.Count > 0);
        ExportResultsCommand = new RelayCommand(() => ExportResults(), () => SelectedLeague is not null);
        // The lambda starts the async method and drops the returned Task. Each iRacing method
        // therefore catches its own exceptions and clears IracingBusy in its finally block.
        ConnectIracingCommand = new RelayCommand(() => ConnectIracingAsync(), () => !IracingBusy && _iracing.IsOAuthConfigured);
        RefreshIracingLeaguesCommand = new RelayCommand(() => RefreshIracingLeaguesAsync(), () => !IracingBusy && _iracing.IsConnected);
        ImportIracingLeagueCommand = new RelayCommand(() => ImportIracingLeagueAsync(), () => !IracingBusy && _iracing.IsConnected && SelectedIracingLeague is not null);

        // Selects a league, or starts a blank one, which fills every form field.
        ReloadLeagues();
        // Without OAuth configuration, the status text still points the user to live-session
        // capture, which works from telemetry alone.
        IracingStatusText = _iracing.IsOAuthConfigured ? "Ready to connect to iRacing." : _iracing.OAuthConfigurationStatus + " Live-session result capture remains available without account sync.";
        Raise(nameof(IracingConnectButtonText));
        Raise(nameof(PenaltyPresets));
    }

    public string IracingStatusText
    {
        get => _iracingStatusText;
        private set => Set(ref _iracingStatusText, value);
    }

    public bool IracingBusy
    {
        get => _iracingBusy;
        // The three iRacing commands test IracingBusy, so a change re-evaluates them.
        private set { if (Set(ref _iracingBusy, value)) RefreshCommands(); }
    }

    public IracingLeagueSummary? SelectedIracingLeague
    {
        get => _selectedIracingLeague;
        set { if (Set(ref _selectedIracingLeague, value)) RefreshCommands(); }
    }

    /// <summary>
    /// Computed from service state and not raised automatically. Callers raise it after a
    /// connection attempt.
    /// </summary>
    public string IracingConnectButtonText => _iracing.IsConnected ? "iRACING CONNECTED" : (_iracing.IsOAuthConfigured ? "CONNECT iRACING" : "OAUTH CLIENT REQUIRED");
    public string IracingLeagueCountText => IracingLeagues.Count == 0 ? "NO LEAGUES SYNCED" : $"{IracingLeagues.Count} LEAGUES";
    private async Task ConnectIracingAsync()
    {
        // Blocks overlapping runs while a sign-in or sync is in flight.
        if (IracingBusy) return;
        IracingBusy = true;
        IracingStatusText = "Opening secure iRacing sign-in…";
        // IracingBusy is cleared before the refresh because RefreshIracingLeaguesAsync returns at
        // once while busy. The refresh then sets and clears the flag itself, and the finally block
        // clears it again.
        try { IracingStatusText = await _iracing.ConnectAsync(); Raise(nameof(IracingConnectButtonText)); if (_iracing.IsConnected) { IracingBusy = false; await RefreshIracingLeaguesAsync(); } }
        catch (Exception ex) { IracingStatusText = "iRacing connection failed: " + ex.Message; }
        finally { IracingBusy = false; }
    }

    private async Task RefreshIracingLeaguesAsync()
    {
        if (IracingBusy || !_iracing.IsConnected) return; IracingBusy = true; IracingStatusText = "Loading your iRacing leagues…";
        // The list is replaced, not merged. The first league is preselected so the import command
        // can enable right away, and the empty case gets its own message.
        try { var leagues = await _iracing.GetMembershipAsync(); IracingLeagues.Clear(); foreach (var league in leagues) IracingLeagues.Add(league); SelectedIracingLeague = IracingLeagues.FirstOrDefault(); IracingStatusText = leagues.Count == 0 ? "Connected. No league memberships were returned by iRacing." : $"Connected as {_iracing.AccountName}. Choose a league to import/sync."; Raise(nameof(IracingLeagueCountText)); }
        catch (Exception ex) { IracingStatusText = "iRacing league sync failed: " + ex.Message; }
        finally { IracingBusy = false; }
    }

    private async Task ImportIracingLeagueAsync()
    {
        // The selected summary is read before the await. The same object is passed to the service,
        // even if the selection changes during the call.
        if (SelectedIracingLeague is null || IracingBusy) return; IracingBusy = true; IracingStatusText = $"Importing {SelectedIracingLeague.LeagueName} roster and schedule…";
        try
        {
            var import = await _iracing.ImportLeagueAsync(SelectedIracingLeague);
            // Profiles are matched by league name, ignoring case. Importing the same league again
            // updates it instead of adding a copy, and a local league with the same name is merged
            // into.
            var league = _data.Profiles.FirstOrDefault(x => string.Equals(x.LeagueName, import.LeagueName, StringComparison.OrdinalIgnoreCase)) ?? new LeagueProfile();
            // Contains checks the reference, so only a newly created profile is appended.
            if (!_data.Profiles.Contains(league)) _data.Profiles.Add(league);
            league.LeagueName = import.LeagueName; league.SeasonName = import.SeasonName; league.Notes = $"Synced from iRacing league #{import.LeagueId}. Local steward rulings remain in PRT.";
            foreach (var m in import.Members)
            {
                // Roster members are matched by name, ignoring case. New drivers get their cust_id
                // in Notes. Existing drivers keep their car number and team unless the import
                // supplies a non-blank value.
                var existing = league.Drivers.FirstOrDefault(x => string.Equals(x.Name, m.Name, StringComparison.OrdinalIgnoreCase));
                if (existing is null) league.Drivers.Add(new LeagueDriver { Name = m.Name, CarNumber = m.CarNumber, Team = m.Team, Notes = $"iRacing cust_id {m.CustId}" });
                else { if (!string.IsNullOrWhiteSpace(m.CarNumber)) existing.CarNumber = m.CarNumber; if (!string.IsNullOrWhiteSpace(m.Team)) existing.Team = m.Team; }
            }
            foreach (var s in import.Sessions)
            {
                // A session matches an event only when both round number and event name agree. A
                // renamed local event therefore gets a second event for that round.
                var ev = league.Events.FirstOrDefault(x => x.RoundNumber == s.Round && string.Equals(x.EventName, s.EventName, StringComparison.OrdinalIgnoreCase));
                // Track and date always follow the import. A status of "Official" is never
                // overwritten, so a sync cannot pull a finalised round out of the standings.
                if (ev is null) league.Events.Add(new LeagueEvent { RoundNumber = s.Round, EventName = s.EventName, TrackName = s.TrackName, EventDateLocal = s.EventDateLocal, Status = s.Status });
                else { ev.TrackName = s.TrackName; ev.EventDateLocal = s.EventDateLocal; if (!string.Equals(ev.Status, "Official", StringComparison.OrdinalIgnoreCase)) ev.Status = s.Status; }
            }
            // Saves before reloading so that ReloadLeagues can select the imported league by id.
            // The selection is cleared first so that re-importing the selected league reloads it.
            _data.ActiveLeagueId = league.Id; _store.Save(_data); _selectedLeague = null; ReloadLeagues(league.Id);
            // The counts are those returned by the import, not the number of rows added.
            IracingStatusText = $"Synced {import.Members.Count} roster members and {import.Sessions.Count} scheduled sessions from iRacing.";
        }
        catch (Exception ex) { IracingStatusText = "iRacing import failed: " + ex.Message; }
        finally { IracingBusy = false; }
    }


    /// <summary>
    /// Interlocked.Exchange publishes the snapshot atomically. The handler touches no UI state, so
    /// it is safe to run from the telemetry thread.
    /// </summary>
    private void OnTelemetrySnapshot(object? sender, TelemetrySnapshot snapshot) => Interlocked.Exchange(ref _latestSnapshot, snapshot);

    /// <summary>
    /// Rebuilds the league list and picks one league: the requested id, then the saved active id,
    /// then the first league.
    /// </summary>
    private void ReloadLeagues(Guid? selectId = null)
    {
        Leagues.Clear();
        // Sorted by league name then season. This is why a save reloads the list after a rename.
        foreach (var league in _data.Profiles.OrderBy(x => x.LeagueName).ThenBy(x => x.SeasonName))
            Leagues.Add(league);

        var target = selectId ?? _data.ActiveLeagueId;
        // If an id is given but not found, this gives null and falls through to NewLeague, even
        // when other leagues exist. The setter loads only when the league differs from the current
        // one.
        SelectedLeague = target is null ? Leagues.FirstOrDefault() : Leagues.FirstOrDefault(x => x.Id == target.Value);
        if (SelectedLeague is null)
            NewLeague();
    }

    private void ClearLeagueCollections()
    {
        Drivers.Clear();
        Incidents.Clear();
        RulingHistory.Clear();
        Events.Clear();
        Results.Clear();
        Standings.Clear();
    }

    /// <summary>
    /// Starts a blank profile without creating one. SaveLeague adds it to the data only once the
    /// user saves.
    /// </summary>
    private void NewLeague()
    {
        // The setter is bypassed so nothing is loaded or saved for the null league. The change is
        // raised by hand.
        _selectedLeague = null;
        Raise(nameof(SelectedLeague));
        LeagueName = "New League";
        SeasonName = "Season 1";
        LeagueNotes = string.Empty;
        ClearLeagueCollections();
        SelectedDriver = null;
        SelectedIncident = null;
        // Clearing the event runs LoadEvent(null), which resets the event form to its defaults.
        SelectedEvent = null;
        SelectedResult = null;
        StatusText = "New league profile ready. Name it and press SAVE LEAGUE.";
        RefreshCommands();
    }

    private void SaveLeague()
    {
        if (string.IsNullOrWhiteSpace(LeagueName))
        {
            StatusText = "League name is required.";
            return;
        }

        // A null selection means the form is a new profile from NewLeague. It gets a fresh Guid
        // here.
        var league = SelectedLeague;
        if (league is null)
        {
            league = new LeagueProfile { Id = Guid.NewGuid() };
            _data.Profiles.Add(league);
        }

        league.LeagueName = LeagueName.Trim();
        // A blank season is stored as "Season" rather than empty.
        league.SeasonName = string.IsNullOrWhiteSpace(SeasonName) ? "Season" : SeasonName.Trim();
        league.Notes = LeagueNotes.Trim();
        _data.ActiveLeagueId = league.Id;

        // On failure the edited profile stays in memory, and SaveData's error replaces the success
        // message.
        if (!SaveData()) return;
        // For an existing league the selection does not change, so only the sort order is
        // refreshed. A new league becomes selected and is loaded through the setter.
        ReloadLeagues(league.Id);
        StatusText = $"Saved {league.DisplayName}.";
    }

    /// <summary>
    /// Copies one profile into the form fields and collections. Every add or remove calls it to
    /// re-sort the lists.
    /// </summary>
    private void LoadLeague(LeagueProfile league)
    {
        LeagueName = league.LeagueName;
        SeasonName = league.SeasonName;
        LeagueNotes = league.Notes;

        Drivers.Clear();
        // Car numbers are strings, so they sort as text: "10" comes before "2".
        foreach (var driver in league.Drivers.OrderBy(x => x.CarNumber).ThenBy(x => x.Name))
            Drivers.Add(driver);

        Incidents.Clear();
        // Newest incident first.
        foreach (var incident in league.Incidents.OrderByDescending(x => x.CreatedLocal))
            Incidents.Add(incident);

        Events.Clear();
        foreach (var ev in league.Events.OrderBy(x => x.RoundNumber).ThenBy(x => x.EventDateLocal))
            Events.Add(ev);

        SelectedDriver = null;
        SelectedIncident = null;
        // Selects the last event in round order. Any call to LoadLeague therefore moves the event
        // selection to the highest round.
        SelectedEvent = Events.LastOrDefault();
        // Standings are rebuilt for the newly loaded league.
        RebuildStandings();
        RaiseLeagueCounts();
        StatusText = $"Loaded {league.DisplayName}.";
    }

    private void AddDriver()
    {
        if (SelectedLeague is null) return;
        if (string.IsNullOrWhiteSpace(DriverName))
        {
            StatusText = "Driver name is required.";
            return;
        }

        // Duplicate check on the trimmed name, ignoring case. "Alex " and "alex" count as the same
        // driver.
        var existing = SelectedLeague.Drivers.FirstOrDefault(x =>
            string.Equals(x.Name, DriverName.Trim(), StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            StatusText = $"{existing.Name} is already on this roster.";
            return;
        }

        var driver = new LeagueDriver
        {
            Name = DriverName.Trim(),
            CarNumber = DriverNumber.Trim(),
            Team = DriverTeam.Trim(),
            Notes = DriverNotes.Trim()
        };

        SelectedLeague.Drivers.Add(driver);
        if (!SaveData()) return;
        // Reloaded so the new driver takes its sorted place.
        LoadLeague(SelectedLeague);
        DriverName = DriverNumber = DriverTeam = DriverNotes = string.Empty;
        StatusText = $"Added {driver.Name} to the roster.";
    }

    private void RemoveDriver()
    {
        if (SelectedLeague is null || SelectedDriver is null) return;
        var name = SelectedDriver.Name;
        // Results keep the removed driver's id. RebuildStandings still classifies them under a row
        // with no team.
        SelectedLeague.Drivers.RemoveAll(x => x.Id == SelectedDriver.Id);
        if (!SaveData()) return;
        LoadLeague(SelectedLeague);
        StatusText = $"Removed {name} from the roster.";
    }

    private void AddEvent()
    {
        if (SelectedLeague is null) return;
        // The next round is one past the highest round, not the count. Rounds 1, 2 and 5 give
        // round 6, and no events give 1.
        var nextRound = SelectedLeague.Events.Count == 0 ? 1 : SelectedLeague.Events.Max(x => x.RoundNumber) + 1;
        var ev = new LeagueEvent { RoundNumber = nextRound, EventName = $"Round {nextRound}", EventDateLocal = DateTime.Today, Status = "Scheduled" };
        SelectedLeague.Events.Add(ev);
        if (!SaveData()) return;
        LoadLeague(SelectedLeague);
        // The new event is reselected explicitly after LoadLeague picked the last event by sort
        // order.
        SelectedEvent = Events.FirstOrDefault(x => x.Id == ev.Id);
        StatusText = $"Created Round {nextRound}.";
    }

    /// <summary>
    /// Fills the event form and result list from one event, or resets them when the event is null.
    /// </summary>
    private void LoadEvent(LeagueEvent? ev)
    {
        Results.Clear();
        SelectedResult = null;
        if (ev is null)
        {
            EventRoundText = "1";
            EventName = "Race Night";
            EventTrack = string.Empty;
            EventStatus = "Scheduled";
            EventNotes = string.Empty;
            Raise(nameof(ResultCountText));
            return;
        }

        // Shown as at least 1, matching SaveEvent's rule that rounds are positive.
        EventRoundText = Math.Max(1, ev.RoundNumber).ToString();
        EventName = ev.EventName;
        EventTrack = ev.TrackName;
        EventStatus = ev.Status;
        EventNotes = ev.Notes;
        // Unclassified results (finish 0 or below) sort last. Finishes 3, 0, 1 display as 1, 3, 0.
        foreach (var result in ev.Results.OrderBy(x => x.FinishPosition <= 0 ? int.MaxValue : x.FinishPosition).ThenBy(x => x.DriverName))
            Results.Add(result);
        Raise(nameof(ResultCountText));
    }

    private void SaveEvent()
    {
        if (SelectedEvent is null) return;
        // Rejects text and zero or negative rounds before anything is changed, so a failed save
        // leaves the event untouched.
        if (!int.TryParse(EventRoundText, out var round) || round < 1)
        {
            StatusText = "Round must be a positive whole number.";
            return;
        }
        if (string.IsNullOrWhiteSpace(EventName))
        {
            StatusText = "Event name is required.";
            return;
        }

        SelectedEvent.RoundNumber = round;
        SelectedEvent.EventName = EventName.Trim();
        SelectedEvent.TrackName = EventTrack.Trim();
        // The status falls back to "Scheduled" if it is not one of EventStatuses.
        SelectedEvent.Status = EventStatuses.Contains(EventStatus) ? EventStatus : "Scheduled";
        SelectedEvent.Notes = EventNotes.Trim();
        if (!SaveData()) return;
        // A status change can add the event to or remove it from the standings. The Events list is
        // not re-sorted here.
        RebuildStandings();
        Raise(nameof(EventCountText));
        StatusText = $"Saved {SelectedEvent.DisplayName}.";
    }

    private void DeleteEvent()
    {
        if (SelectedLeague is null || SelectedEvent is null) return;
        var name = SelectedEvent.DisplayName;
        var eventId = SelectedEvent.Id;
        // Incidents linked to this event are removed with it. Incidents with no EventId stay.
        SelectedLeague.Events.RemoveAll(x => x.Id == eventId);
        SelectedLeague.Incidents.RemoveAll(x => x.EventId == eventId);
        if (!SaveData()) return;
        LoadLeague(SelectedLeague);
        StatusText = $"Deleted {name} and its linked incident records.";
    }

    private void AddResult()
    {
        if (SelectedEvent is null) return;
        if (string.IsNullOrWhiteSpace(ResultDriver))
        {
            StatusText = "Result driver is required.";
            return;
        }

        // Non-numeric text gives 0, and negatives are clamped to 0. "abc" and "-3" both become 0.
        int Parse(string? value) => int.TryParse(value, out var n) ? Math.Max(0, n) : 0;
        var finish = Parse(ResultFinishText);
        // Finish is the one required number, because ApplyPoints gives no base points below
        // position 1.
        if (finish <= 0)
        {
            StatusText = "Finish position is required.";
            return;
        }

        // Links to the first roster driver whose name or car number matches. The number is used
        // only when one was typed.
        var rosterDriver = SelectedLeague?.Drivers.FirstOrDefault(x => string.Equals(x.Name, ResultDriver.Trim(), StringComparison.OrdinalIgnoreCase) ||
                                                                 (!string.IsNullOrWhiteSpace(ResultNumber) && x.CarNumber == ResultNumber.Trim()));
        var result = new LeagueResult
        {
            DriverId = rosterDriver?.Id,
            DriverName = ResultDriver.Trim(),
            CarNumber = string.IsNullOrWhiteSpace(ResultNumber) ? rosterDriver?.CarNumber ?? string.Empty : ResultNumber.Trim(),
            StartPosition = Parse(ResultStartText),
            FinishPosition = finish,
            LapsCompleted = Parse(ResultLapsText),
            Incidents = Parse(ResultIncidentsText),
            PenaltyPoints = Parse(ResultPenaltyText),
            Status = "Official"
        };

        ApplyPoints(result, SelectedEvent);
        // Removes any earlier result for the same driver, by id or by name, so each driver has at
        // most one result per event.
        SelectedEvent.Results.RemoveAll(x =>
            (rosterDriver is not null && x.DriverId == rosterDriver.Id) ||
            string.Equals(x.DriverName, result.DriverName, StringComparison.OrdinalIgnoreCase));
        SelectedEvent.Results.Add(result);
        if (!SaveData()) return;
        LoadEvent(SelectedEvent);
        RebuildStandings();
        ResultDriver = ResultNumber = ResultStartText = ResultFinishText = ResultLapsText = ResultIncidentsText = string.Empty;
        // Reset to "0", not empty, matching the field's initial value.
        ResultPenaltyText = "0";
        StatusText = $"Saved result for {result.DriverName}.";
    }

    private void RemoveResult()
    {
        if (SelectedEvent is null || SelectedResult is null) return;
        var name = SelectedResult.DriverName;
        SelectedEvent.Results.RemoveAll(x => x.Id == SelectedResult.Id);
        if (!SaveData()) return;
        LoadEvent(SelectedEvent);
        RebuildStandings();
        StatusText = $"Removed result for {name}.";
    }

    private void CaptureLiveResults()
    {
        // Needs a snapshot to have arrived. The field is copied once so a new snapshot cannot swap
        // in partway through.
        if (SelectedEvent is null || _latestSnapshot is null) return;
        var snapshot = _latestSnapshot;
        // Falls back to the relative car list when the snapshot has no standings rows.
        var cars = snapshot.StandingsCars.Count > 0 ? snapshot.StandingsCars : snapshot.RelativeCars;
        if (cars.Count == 0)
        {
            StatusText = "iRacing is connected, but no standings rows are exposed yet.";
            return;
        }
        SelectedEvent.TrackName = snapshot.TrackName;
        EventTrack = snapshot.TrackName;
        // The event is forced to Unofficial even if it was Official. Its results leave the
        // standings until MarkOfficial runs.
        SelectedEvent.Status = "Unofficial";
        EventStatus = "Unofficial";
        // Rows with no driver name are skipped, and cars without a position are handled last.
        foreach (var car in cars.Where(x => !string.IsNullOrWhiteSpace(x.DriverName)).OrderBy(x => x.Position <= 0 ? int.MaxValue : x.Position))
        {
            var rosterDriver = SelectedLeague?.Drivers.FirstOrDefault(x => string.Equals(x.Name, car.DriverName, StringComparison.OrdinalIgnoreCase) || (!string.IsNullOrWhiteSpace(car.CarNumber) && x.CarNumber == car.CarNumber));
            // && binds tighter than ||. An existing result matches by the roster driver's id when
            // there is one, or else by name.
            var result = SelectedEvent.Results.FirstOrDefault(x => rosterDriver is not null && x.DriverId == rosterDriver.Id || string.Equals(x.DriverName, car.DriverName, StringComparison.OrdinalIgnoreCase));
            if (result is null)
            {
                result = new LeagueResult();
                SelectedEvent.Results.Add(result);
            }
            result.DriverId = rosterDriver?.Id;
            result.DriverName = car.DriverName;
            result.CarNumber = car.CarNumber;
            // The live position is copied as-is. A position of 0 or below gives 0 base points in
            // ApplyPoints.
            result.FinishPosition = car.Position;
            result.LapsCompleted = Math.Max(0, car.CompletedLaps);
            result.BestLapSeconds = car.BestLapTime;
            result.Status = "Unofficial";
            ApplyPoints(result, SelectedEvent);
        }
        if (!SaveData()) return;
        LoadEvent(SelectedEvent);
        RebuildStandings();
        // The count covers every result on the event, including rows not in this snapshot.
        StatusText = $"Captured {SelectedEvent.Results.Count} live iRacing standings rows as UNOFFICIAL results.";
    }

    /// <summary>
    /// Promotes the event and every result to Official and re-applies points. Only then do these
    /// results count in the standings.
    /// </summary>
    private void MarkOfficial()
    {
        if (SelectedEvent is null) return;
        SelectedEvent.Status = "Official";
        EventStatus = "Official";
        foreach (var result in SelectedEvent.Results)
        {
            result.Status = "Official";
            ApplyPoints(result, SelectedEvent);
        }
        if (!SaveData()) return;
        LoadEvent(SelectedEvent);
        RebuildStandings();
        StatusText = SelectedEvent.DisplayName + " marked OFFICIAL and championship standings recalculated.";
    }

    /// <summary>
    /// Base points come from the selected league's table. For example, with SecondPoints 20,
    /// PositionDrop 2 and MinimumFinishPoints 1, third place gets 20 - 1*2 = 18, and twelfth gets
    /// max(1, 0) = 1.
    /// </summary>
    private void ApplyPoints(LeagueResult result, LeagueEvent ev)
    {
        // BasePoints is zeroed, but BonusPoints keeps its previous value.
        if (SelectedLeague is null || result.FinishPosition <= 0) { result.BasePoints = 0; return; }
        var finish = result.FinishPosition;
        // A PositionDrop below 1 is treated as 1, so points never rise with a worse finish.
        result.BasePoints = finish == 1 ? SelectedLeague.WinPoints : finish == 2 ? SelectedLeague.SecondPoints : Math.Max(SelectedLeague.MinimumFinishPoints, SelectedLeague.SecondPoints - ((finish - 2) * Math.Max(1, SelectedLeague.PositionDrop)));
        result.BonusPoints = (result.Pole ? SelectedLeague.PoleBonus : 0) + (result.FastestLap ? SelectedLeague.FastLapBonus : 0);
    }

    /// <summary>
    /// Recomputes the whole table from scratch.
    /// </summary>
    private void RebuildStandings()
    {
        Standings.Clear();
        if (SelectedLeague is null) { Raise(nameof(StandingsStatusText)); return; }
        // Keys ignore case, so "name:Alex" and "name:alex" share one row.
        var rows = new Dictionary<string, LeagueStandingsRow>(StringComparer.OrdinalIgnoreCase);
        // Every roster driver is seeded, keyed by id. Drivers with no scoring results are filtered
        // out below.
        foreach (var driver in SelectedLeague.Drivers)
            rows[driver.Id.ToString()] = new LeagueStandingsRow { DriverId = driver.Id, DriverName = driver.Name, CarNumber = driver.CarNumber, Team = driver.Team };
        // The status tests use exact ==, so only "Official" with that casing counts, for both the
        // event and the result.
        foreach (var ev in SelectedLeague.Events.Where(x => x.Status == "Official"))
        foreach (var result in ev.Results.Where(x => x.Status == "Official"))
        {
            // Results without a DriverId are keyed by name, so unlinked entries for the same name
            // add up in one row.
            var key = result.DriverId?.ToString() ?? "name:" + result.DriverName;
            if (!rows.TryGetValue(key, out var row))
            {
                // A new row looks up the roster by name only to fill the team. A result whose id
                // is no longer on the roster gets a null DriverId.
                var driver = SelectedLeague.Drivers.FirstOrDefault(x => string.Equals(x.Name, result.DriverName, StringComparison.OrdinalIgnoreCase));
                row = new() { DriverId = driver?.Id, DriverName = result.DriverName, CarNumber = result.CarNumber, Team = driver?.Team ?? string.Empty };
                rows[key] = row;
            }
            row.Starts++;
            if (result.FinishPosition == 1)
                row.Wins++;
            if (result.FinishPosition is > 0 and <= 5)
                row.TopFives++;
            if (result.Pole)
                row.Poles++;
            if (result.FastestLap)
                row.FastestLaps++;
            row.IncidentPoints += result.Incidents;
            row.PenaltyPoints += result.PenaltyPoints;
            row.Points += result.ChampionshipPoints;
        }
        // Ties break on points, then wins, then top fives, then name.
        var ordered = rows.Values.Where(x => x.Starts > 0 || x.Points > 0)
            .OrderByDescending(x => x.Points)
            .ThenByDescending(x => x.Wins)
            .ThenByDescending(x => x.TopFives)
            .ThenBy(x => x.DriverName)
            .ToList();
        var leader = ordered.FirstOrDefault()?.Points ?? 0;
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].Position = i + 1;
            // The gap to the leader, never negative. With a leader on 100 and a driver on 88, the
            // gap is 12.
            ordered[i].BehindLeader = Math.Max(0, leader - ordered[i].Points);
            Standings.Add(ordered[i]);
        }
        // The row count changes the status text and the export command's enablement, so both are
        // refreshed here.
        Raise(nameof(StandingsStatusText));
        ((RelayCommand)ExportStandingsCommand).Refresh();
    }

    private void AddIncident()
    {
        if (SelectedLeague is null) return;
        if (string.IsNullOrWhiteSpace(IncidentSummary))
        {
            StatusText = "Incident summary is required.";
            return;
        }

        var lap = 0;
        // A blank lap is allowed and stored as 0. Non-numeric text is rejected, and negatives are
        // clamped to 0 below.
        if (!string.IsNullOrWhiteSpace(IncidentLapText) && !int.TryParse(IncidentLapText, out lap))
        {
            StatusText = "Lap must be a whole number, or left blank.";
            return;
        }

        var incident = new LeagueIncident
        {
            EventId = SelectedEvent?.Id,
            Lap = Math.Max(0, lap),
            Drivers = IncidentDrivers.Trim(),
            Summary = IncidentSummary.Trim(),
            Category = IncidentCategory,
            Severity = IncidentSeverity,
            VideoTime = IncidentVideoTime.Trim(),
            Status = "Pending"
        };
        SelectedLeague.Incidents.Add(incident);
        if (!SaveData()) return;
        // Reloaded so the newest-first order holds. The new incident is then selected, which loads
        // the ruling form for it.
        LoadLeague(SelectedLeague);
        SelectedIncident = Incidents.FirstOrDefault(x => x.Id == incident.Id);
        // Category and severity are kept, so they carry over to the next incident.
        IncidentSummary = IncidentVideoTime = IncidentDrivers = IncidentLapText = string.Empty;
        StatusText = "Incident logged as Pending.";
    }

    /// <summary>
    /// Fills the ruling form and revision list from one incident, or resets them when the incident
    /// is null.
    /// </summary>
    private void LoadRuling(LeagueIncident? incident)
    {
        RulingHistory.Clear();
        if (incident is null)
        {
            RulingStatus = "Pending";
            Penalty = string.Empty;
            PointsDeductionText = "0";
            Rationale = Steward = string.Empty;
            return;
        }

        // A blank stored status is shown as "Pending".
        RulingStatus = string.IsNullOrWhiteSpace(incident.Status) ? "Pending" : incident.Status;
        Penalty = incident.Penalty;
        PointsDeductionText = incident.PointsDeduction.ToString();
        Rationale = incident.Rationale;
        Steward = incident.Steward;
        // Revisions are listed newest first.
        foreach (var revision in incident.RulingHistory.OrderByDescending(x => x.TimestampLocal))
            RulingHistory.Add(revision);
    }

    private void SaveRuling()
    {
        if (SelectedIncident is null) return;

        // Values are normalised first, because the no-change test below compares these cleaned
        // values. An unknown status becomes "Pending", and bad or negative points become 0.
        var status = RulingStatuses.Contains(RulingStatus) ? RulingStatus : "Pending";
        var penalty = Penalty.Trim();
        var rationale = Rationale.Trim();
        var steward = Steward.Trim();
        var points = int.TryParse(PointsDeductionText, out var rawPoints) ? Math.Max(0, rawPoints) : 0;

        // Saving unchanged values adds no revision, so each history entry is a real change.
        if (SelectedIncident.Status == status &&
            SelectedIncident.Penalty == penalty &&
            SelectedIncident.Rationale == rationale &&
            SelectedIncident.Steward == steward &&
            SelectedIncident.PointsDeduction == points)
        {
            StatusText = "No ruling changes to save.";
            return;
        }

        SelectedIncident.Status = status;
        SelectedIncident.Penalty = penalty;
        SelectedIncident.PointsDeduction = points;
        SelectedIncident.Rationale = rationale;
        SelectedIncident.Steward = steward;
        // Each revision is a full copy of the ruling, so the history keeps every earlier state.
        SelectedIncident.RulingHistory.Add(new LeagueRulingRevision
        {
            TimestampLocal = DateTime.Now,
            Status = status,
            Penalty = penalty,
            PointsDeduction = points,
            Rationale = rationale,
            Steward = steward
        });

        if (!SaveData()) return;
        LoadRuling(SelectedIncident);
        // The revision number is the history count after appending.
        StatusText = $"Ruling saved. Revision {SelectedIncident.RulingHistory.Count}.";
    }

    private void Export()
    {
        if (SelectedLeague is null) return;
        TryExport(() => _store.ExportIncidentCsv(SelectedLeague), "incident log");
    }

    private void ExportStandings()
    {
        if (SelectedLeague is null) return;
        // The current Standings rows are copied, so the export matches what is on screen.
        TryExport(() => _store.ExportStandingsCsv(SelectedLeague, Standings.ToList()), "standings");
    }

    private void ExportResults()
    {
        if (SelectedLeague is null) return;
        TryExport(() => _store.ExportResultsCsv(SelectedLeague), "results");
    }

    /// <summary>
    /// Runs one export and shows either the returned path or the exception message. No exception
    /// leaves this method.
    /// </summary>
    private void TryExport(Func<string> export, string label)
    {
        try
        {
            var path = export();
            StatusText = $"Exported {label}: {path}";
        }
        catch (Exception ex)
        {
            StatusText = $"Export failed: {ex.Message}";
        }
    }

    /// <summary>
    /// The count texts are computed from the collections. They must be raised after the collections
    /// are refilled.
    /// </summary>
    private void RaiseLeagueCounts()
    {
        Raise(nameof(DriverCountText));
        Raise(nameof(IncidentCountText));
        Raise(nameof(EventCountText));
        Raise(nameof(ResultCountText));
        Raise(nameof(StandingsStatusText));
    }

    /// <summary>Writes the league file; a failure is shown in place of the caller's success message.</summary>
    private bool SaveData()
    {
        // SaveLeague, the add/remove methods and the event, result, incident and ruling actions
        // stop after a false result. The SelectedLeague setter ignores it.
        try { _store.Save(_data); return true; }
        catch (Exception ex) { StatusText = "League data could not be saved: " + ex.Message; return false; }
    }

    /// <summary>
    /// NewLeague and SaveLeague are left out because they have no predicate. The cast needs every
    /// listed command to be a RelayCommand.
    /// </summary>
    private void RefreshCommands()
    {
        foreach (var command in new ICommand[] { AddDriverCommand, RemoveDriverCommand, AddIncidentCommand, SaveRulingCommand, ExportCommand, AddEventCommand, SaveEventCommand, DeleteEventCommand, AddResultCommand, RemoveResultCommand, CaptureLiveResultsCommand, MarkOfficialCommand, RecalculateStandingsCommand, ExportStandingsCommand, ExportResultsCommand, ConnectIracingCommand, RefreshIracingLeaguesCommand, ImportIracingLeagueCommand })
            ((RelayCommand)command).Refresh();
    }

    /// <summary>
    /// Changing the league saves its id as the active league and loads its data. A null league only
    /// empties the collections.
    /// </summary>
    public LeagueProfile? SelectedLeague
    {
        get => _selectedLeague;
        set
        {
            // Set returns false for the same instance, so reassigning the current league does
            // nothing. ImportIracingLeagueAsync clears the field first to force a reload.
            if (!Set(ref _selectedLeague, value)) return;
            if (value is not null)
            {
                _data.ActiveLeagueId = value.Id;
                LoadLeague(value);
                // This runs after LoadLeague, so a save error replaces the "Loaded" message.
                SaveData();
            }
            else
            {
                ClearLeagueCollections();
            }
            RefreshCommands();
        }
    }

    public LeagueDriver? SelectedDriver
    {
        get => _selectedDriver;
        set { if (Set(ref _selectedDriver, value)) RefreshCommands(); }
    }

    public LeagueIncident? SelectedIncident
    {
        get => _selectedIncident;
        set
        {
            // The ruling form is reloaded only when the selection really changes.
            if (!Set(ref _selectedIncident, value)) return;
            LoadRuling(value);
            RefreshCommands();
        }
    }

    public LeagueEvent? SelectedEvent
    {
        get => _selectedEvent;
        set
        {
            // The result list is reloaded only when the event really changes.
            if (!Set(ref _selectedEvent, value)) return;
            LoadEvent(value);
            RefreshCommands();
        }
    }

    public LeagueResult? SelectedResult { get => _selectedResult; set { if (Set(ref _selectedResult, value)) RefreshCommands(); } }

    public string LeagueName { get => _leagueName; set => Set(ref _leagueName, value); }
    public string SeasonName { get => _seasonName; set => Set(ref _seasonName, value); }
    public string LeagueNotes { get => _leagueNotes; set => Set(ref _leagueNotes, value); }
    public string DriverName { get => _driverName; set => Set(ref _driverName, value); }
    public string DriverNumber { get => _driverNumber; set => Set(ref _driverNumber, value); }
    public string DriverTeam { get => _driverTeam; set => Set(ref _driverTeam, value); }
    public string DriverNotes { get => _driverNotes; set => Set(ref _driverNotes, value); }
    public string IncidentLapText { get => _incidentLapText; set => Set(ref _incidentLapText, value); }
    public string IncidentDrivers { get => _incidentDrivers; set => Set(ref _incidentDrivers, value); }
    public string IncidentSummary { get => _incidentSummary; set => Set(ref _incidentSummary, value); }
    public string IncidentCategory { get => _incidentCategory; set => Set(ref _incidentCategory, value); }
    public string IncidentSeverity { get => _incidentSeverity; set => Set(ref _incidentSeverity, value); }
    public string IncidentVideoTime { get => _incidentVideoTime; set => Set(ref _incidentVideoTime, value); }
    public string RulingStatus { get => _rulingStatus; set => Set(ref _rulingStatus, value); }
    public string Penalty { get => _penalty; set => Set(ref _penalty, value); }
    public string PointsDeductionText { get => _pointsDeductionText; set => Set(ref _pointsDeductionText, value); }
    public string Rationale { get => _rationale; set => Set(ref _rationale, value); }
    public string Steward { get => _steward; set => Set(ref _steward, value); }
    public string EventRoundText { get => _eventRoundText; set => Set(ref _eventRoundText, value); }
    public string EventName { get => _eventName; set => Set(ref _eventName, value); }
    public string EventTrack { get => _eventTrack; set => Set(ref _eventTrack, value); }
    public string EventStatus { get => _eventStatus; set => Set(ref _eventStatus, value); }
    public string EventNotes { get => _eventNotes; set => Set(ref _eventNotes, value); }
    public string ResultDriver { get => _resultDriver; set => Set(ref _resultDriver, value); }
    public string ResultNumber { get => _resultNumber; set => Set(ref _resultNumber, value); }
    public string ResultStartText { get => _resultStartText; set => Set(ref _resultStartText, value); }
    public string ResultFinishText { get => _resultFinishText; set => Set(ref _resultFinishText, value); }
    public string ResultLapsText { get => _resultLapsText; set => Set(ref _resultLapsText, value); }
    public string ResultIncidentsText { get => _resultIncidentsText; set => Set(ref _resultIncidentsText, value); }
    public string ResultPenaltyText { get => _resultPenaltyText; set => Set(ref _resultPenaltyText, value); }
    /// <summary>
    /// Only this class sets it. Every action reports its outcome or validation error here.
    /// </summary>
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    public string DriverCountText => $"{Drivers.Count} DRIVERS";
    public string IncidentCountText => $"{Incidents.Count} INCIDENTS";
    public string EventCountText => $"{Events.Count} EVENTS";
    public string ResultCountText => $"{Results.Count} RESULTS";
    /// <summary>
    /// Counts classified rows, which include only drivers with a start or points.
    /// </summary>
    public string StandingsStatusText => Standings.Count == 0 ? "NO OFFICIAL RESULTS YET" : $"{Standings.Count} CLASSIFIED";

    public ICommand NewLeagueCommand { get; }
    public ICommand SaveLeagueCommand { get; }
    public ICommand AddDriverCommand { get; }
    public ICommand RemoveDriverCommand { get; }
    public ICommand AddIncidentCommand { get; }
    public ICommand SaveRulingCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand AddEventCommand { get; }
    public ICommand SaveEventCommand { get; }
    public ICommand DeleteEventCommand { get; }
    public ICommand AddResultCommand { get; }
    public ICommand RemoveResultCommand { get; }
    public ICommand CaptureLiveResultsCommand { get; }
    public ICommand MarkOfficialCommand { get; }
    public ICommand RecalculateStandingsCommand { get; }
    public ICommand ExportStandingsCommand { get; }
    public ICommand ExportResultsCommand { get; }
    public ICommand ConnectIracingCommand { get; }
    public ICommand RefreshIracingLeaguesCommand { get; }
    public ICommand ImportIracingLeagueCommand { get; }
}
