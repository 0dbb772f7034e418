/*
 * Keeps stored session records newest first and shows the ones matching the chosen session-type
 * filter in an observable list. Records load at construction and reload whenever the recorder
 * reports changed sessions, and list updates run on the UI thread.
 */
using System.Collections.ObjectModel;
using System.Windows;
using SelreFen.Models;
using SelreFen.Services;

namespace SelreFen.ViewModels;

public sealed class LogbookViewModel : ViewModelBase
{
    private readonly SessionStorageService _storage;
    private readonly List<SessionRecord> _allSessions = [];
    private string _selectedSessionFilter = "ALL";

    public ObservableCollection<SessionRecord> Sessions { get; } = [];
    public IReadOnlyList<string> SessionFilters { get; } =
        ["ALL", "RACE", "PRACTICE", "QUALIFYING", "TEST", "TIME TRIAL", "OTHER"];

    public string SelectedSessionFilter
    {
        get => _selectedSessionFilter;
        // Null or blank input falls back to ALL, and the list is refiltered only when Set reports
        // that the value actually changed.
        set { if (Set(ref _selectedSessionFilter, string.IsNullOrWhiteSpace(value) ? "ALL" : value)) ApplyFilter(); }
    }

    public LogbookViewModel(SessionStorageService storage, SessionRecorderService recorder)
    {
        _storage = storage;
        recorder.SessionsChanged += (_, _) => OnUi(async () => await LoadAsync());
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var records = await _storage.LoadAsync();
        OnUi(() =>
        {
            _allSessions.Clear();
            // Sorting descending by Date puts the newest session first, and ApplyFilter keeps this
            // order when it copies matches into Sessions.
            _allSessions.AddRange(records.OrderByDescending(x => x.Date));
            ApplyFilter();
        });
    }

    private void ApplyFilter()
    {
        Sessions.Clear();
        foreach (var session in _allSessions.Where(x => SessionTypeClassifier.Matches(x.SessionType, SelectedSessionFilter)))
            Sessions.Add(session);
    }

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // A null Application makes the comparison true, so the action runs inline, as it does on
        // the UI thread; otherwise BeginInvoke queues it.
        if (dispatcher?.CheckAccess() != false) action();
        else dispatcher.BeginInvoke(action);
    }
}
