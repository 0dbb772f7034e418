/*
 * Drives a broadcast overlay studio made of five movable widgets on a 960×540 canvas, a theme of
 * colour strings turned into brushes, and live text fed from telemetry. Telemetry events may
 * arrive off the UI thread, so OnSnapshot only stores the latest snapshot and bumps a counter, and
 * a 100 ms dispatcher timer applies the snapshot whenever the counter has changed. Saved settings
 * seed the backing fields and widget view models, and SaveLayout writes current values back with
 * colours normalized. The same instance backs an optional output window, and Dispose stops the
 * timer, unhooks telemetry and closes that window.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using SelreFen.Models;
using SelreFen.Services;
using SelreFen.Views;

namespace SelreFen.ViewModels
{
    /// <summary>
    /// Editable copy of one widget's placement. Its setters raise change notifications so drag and
    /// resize updates reach bindings, and ToModel packs the current values into a new model.
    /// </summary>
    public sealed class BroadcastWidgetPlacementViewModel : ViewModelBase
    {
        private double _x, _y, _width, _height;
        private bool _visible;

        public string Key { get; }
        public string DisplayName { get; }
        public double X { get => _x; set => Set(ref _x, value); }
        public double Y { get => _y; set => Set(ref _y, value); }
        public double Width { get => _width; set => Set(ref _width, value); }
        public double Height { get => _height; set => Set(ref _height, value); }
        public bool Visible { get => _visible; set => Set(ref _visible, value); }

        public BroadcastWidgetPlacementViewModel(string key, string displayName, BroadcastWidgetPlacement placement)
        {
            Key = key;
            DisplayName = displayName;
            _x = placement.X;
            _y = placement.Y;
            _width = placement.Width;
            _height = placement.Height;
            _visible = placement.Visible;
        }

        public BroadcastWidgetPlacement ToModel()
        {
            return new BroadcastWidgetPlacement
            {
                X = X,
                Y = Y,
                Width = Width,
                Height = Height,
                Visible = Visible
            };
        }
    }

    /// <summary>
    /// Display-only standings line, where the defaults apply to any property the initializer leaves
    /// unset.
    /// </summary>
    public sealed class BroadcastStandingRow
    {
        public string Position { get; init; } = "—";
        public string CarNumber { get; init; } = "";
        public string DriverName { get; init; } = "Driver";
        public string Gap { get; init; } = "";
    }

    public sealed class BroadcastViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Scene coordinate space. Widgets may sit up to PlacementOverscan units past any canvas
        /// edge, so a 300-wide widget can range in X from -72 to 960 - 300 + 72 = 732.
        /// </summary>
        private const double CanvasWidth = 960;
        private const double CanvasHeight = 540;
        private const double PlacementOverscan = 72;
        private readonly ITelemetryProvider _telemetry;
        private readonly BroadcastStudioService _store;
        private readonly AppSettingsService _appSettings;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// The snapshot and _latestSequence are written from the telemetry event, while
        /// _appliedSequence is touched only in TimerTick, so each published snapshot is applied at
        /// most once.
        /// </summary>
        private TelemetrySnapshot? _latestSnapshot;
        private long _latestSequence;
        private long _appliedSequence;
        private BroadcastStudioSettings _settings;
        private BroadcastOutputWindow? _outputWindow;
        private bool _isEditMode = true;

        private string _sceneName;
        private string _accentColor;
        private string _textColor;
        private string _panelColor;
        private string _borderColor;
        private string _warningColor;
        private bool _useChromaKey;
        private string _statusText = "Scene ready. OBS-safe magenta-key output is enabled for this preview.";
        private string _track = "Waiting for iRacing";
        private string _session = "NO SESSION";
        private string _flag = "WAITING";
        private string _raceInfoPrimary = "—";
        private string _raceInfoSecondary = "Connect to iRacing";
        private string _driverName = "PLAYER";
        private string _driverTelemetry = "— MPH  •  GEAR —  •  FUEL —";
        public ObservableCollection<BroadcastStandingRow> Standings { get; } = new();
        public ObservableCollection<BroadcastWidgetPlacementViewModel> Widgets { get; } = new();
        public TrackMapViewModel TrackMap { get; }

        /// <summary>
        /// LoadWidgetViewModels assigns these during construction, and the null-forgiving
        /// initializer only covers the moment before that.
        /// </summary>
        public BroadcastWidgetPlacementViewModel StandingsWidget { get; private set; } = null!;
        public BroadcastWidgetPlacementViewModel FlagWidget { get; private set; } = null!;
        public BroadcastWidgetPlacementViewModel RaceInfoWidget { get; private set; } = null!;
        public BroadcastWidgetPlacementViewModel TrackMapWidget { get; private set; } = null!;
        public BroadcastWidgetPlacementViewModel DriverWidget { get; private set; } = null!;

        public string SceneName { get => _sceneName; set => Set(ref _sceneName, value); }

        public string AccentColor
        {
            get => _accentColor;
            set { if (Set(ref _accentColor, value)) Raise(nameof(AccentBrush)); }
        }

        public string TextColor
        {
            get => _textColor;
            set { if (Set(ref _textColor, value)) Raise(nameof(TextBrush)); }
        }

        public string PanelColor
        {
            get => _panelColor;
            set { if (Set(ref _panelColor, value)) Raise(nameof(PanelBrush)); }
        }
        public string BorderColor
        {
            get => _borderColor;
            set { if (Set(ref _borderColor, value)) Raise(nameof(BorderBrush)); }
        }

        public string WarningColor
        {
            get => _warningColor;
            set { if (Set(ref _warningColor, value)) Raise(nameof(WarningBrush)); }
        }

        /// <summary>
        /// Always reads true. Setting any value only latches the field to true and raises one
        /// change, so bindings cannot switch chroma key output off.
        /// </summary>
        public bool UseChromaKey
        {
            get => true;
            set { if (!_useChromaKey) { _useChromaKey = true; Raise(nameof(UseChromaKey)); } }
        }

        public bool IsEditMode
        {
            get => _isEditMode;
            // Private, so the mode changes only through the two mode commands. The dependent
            // IsLiveMode and ModeText are raised alongside it.
            private set
            {
                if (Set(ref _isEditMode, value))
                {
                    Raise(nameof(IsLiveMode));
                    Raise(nameof(ModeText));
                }
            }
        }

        public bool IsLiveMode => !IsEditMode;
        public string ModeText => IsEditMode ? "EDIT MODE" : "LIVE MODE";
        public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }
        public string Track { get => _track; private set => Set(ref _track, value); }
        public string Session { get => _session; private set => Set(ref _session, value); }
        public string Flag { get => _flag; private set => Set(ref _flag, value); }
        public string RaceInfoPrimary { get => _raceInfoPrimary; private set => Set(ref _raceInfoPrimary, value); }
        public string RaceInfoSecondary { get => _raceInfoSecondary; private set => Set(ref _raceInfoSecondary, value); }
        public string DriverName { get => _driverName; private set => Set(ref _driverName, value); }
        public string DriverTelemetry { get => _driverTelemetry; private set => Set(ref _driverTelemetry, value); }
        /// <summary>
        /// Each brush is rebuilt on every read, and a colour string that fails to parse yields the
        /// given fallback brush instead of throwing.
        /// </summary>
        public Brush AccentBrush => ParseBrush(AccentColor, Brushes.OrangeRed);
        public Brush TextBrush => ParseBrush(TextColor, Brushes.WhiteSmoke);
        /// <summary>
        /// The panel brush drops any alpha channel so panels stay opaque.
        /// </summary>
        public Brush PanelBrush => ParseOpaqueBrush(PanelColor, new SolidColorBrush(Color.FromRgb(16, 17, 19)));
        public Brush BorderBrush => ParseBrush(BorderColor, Brushes.DimGray);
        public Brush WarningBrush => ParseBrush(WarningColor, Brushes.Gold);
        /// <summary>
        /// The output background is fixed to magenta, the key colour.
        /// </summary>
        public Brush OutputBackgroundBrush => Brushes.Magenta;
        public string OutputModeText => "OBS-SAFE CHROMA KEY MAGENTA";
        public ICommand SaveSceneCommand { get; }
        public ICommand ResetSceneCommand { get; }
        public ICommand ApplyThemeCommand { get; }
        public ICommand OpenOutputCommand { get; }
        public ICommand CloseOutputCommand { get; }
        public ICommand CopyObsSourceCommand { get; }
        public ICommand ShowEditModeCommand { get; }
        public ICommand ShowLiveModeCommand { get; }

        /// <summary>
        /// Loads saved settings synchronously and copies them into the backing fields without
        /// raising notifications. It then builds the widgets and commands, subscribes to telemetry
        /// and starts the timer last.
        /// </summary>
        public BroadcastViewModel(ITelemetryProvider telemetry, TrackMapViewModel trackMap, AppSettingsService appSettings)
        {
            _telemetry = telemetry;
            _appSettings = appSettings;
            TrackMap = trackMap;
            _store = new BroadcastStudioService();
            _settings = _store.Load();

            _sceneName = _settings.SceneName;
            _accentColor = _settings.AccentColor;
            _textColor = _settings.TextColor;
            _panelColor = _settings.PanelColor;
            _borderColor = _settings.BorderColor;
            _warningColor = _settings.WarningColor;
            _useChromaKey = true;
            LoadWidgetViewModels(_settings);

            SaveSceneCommand = new RelayCommand(SaveLayout);
            ResetSceneCommand = new RelayCommand(ResetScene);
            ApplyThemeCommand = new RelayCommand(ApplyTheme);
            OpenOutputCommand = new RelayCommand(OpenOutput);
            CloseOutputCommand = new RelayCommand(CloseOutput);
            CopyObsSourceCommand = new RelayCommand(CopyObsSource);
            ShowEditModeCommand = new RelayCommand(() => SetStudioMode(true));
            ShowLiveModeCommand = new RelayCommand(() => SetStudioMode(false));

            _telemetry.SnapshotReceived += OnSnapshot;
            _telemetry.StatusChanged += OnStatus;
            // Ticks every 100 ms at DataBind priority, so the display updates at most ten times a
            // second however fast telemetry arrives.
            _timer = new DispatcherTimer(DispatcherPriority.DataBind) { Interval = TimeSpan.FromMilliseconds(100) };
            _timer.Tick += TimerTick;
            _timer.Start();
        }

        /// <summary>
        /// Rebuilds the Widgets collection from the given settings, then raises the five shortcut
        /// properties so bindings pick up the new instances.
        /// </summary>
        private void LoadWidgetViewModels(BroadcastStudioSettings settings)
        {
            Widgets.Clear();
            StandingsWidget = AddWidget("Standings", "Standings", settings);
            FlagWidget = AddWidget("FlagStatus", "Flag / Session", settings);
            RaceInfoWidget = AddWidget("RaceInfo", "Race Info", settings);
            TrackMapWidget = AddWidget("TrackMap", "Track Map", settings);
            DriverWidget = AddWidget("DriverTelemetry", "Driver Telemetry", settings);
            Raise(nameof(StandingsWidget));
            Raise(nameof(FlagWidget));
            Raise(nameof(RaceInfoWidget));
            Raise(nameof(TrackMapWidget));
            Raise(nameof(DriverWidget));
        }

        private BroadcastWidgetPlacementViewModel AddWidget(string key, string displayName, BroadcastStudioSettings settings)
        {
            // A key absent from the saved settings takes its entry from a freshly built default
            // set.
            var model = settings.Widgets.TryGetValue(key, out var saved)
                ? saved
                : BroadcastStudioSettings.CreateDefaultWidgets()[key];
            var vm = new BroadcastWidgetPlacementViewModel(key, displayName, model);
            // Compares against the captured model. The model's Visible is updated before saving,
            // so later position or size notifications for the same widget do not save again.
            vm.PropertyChanged += (_, _) =>
            {
                // Position/size updates can fire many times while dragging or resizing;
                // visibility updates are deliberate and should persist immediately.
                if (vm.Visible != model.Visible)
                {
                    model.Visible = vm.Visible;
                    SaveLayout();
                }
            };
            Widgets.Add(vm);
            return vm;
        }

        /// <summary>
        /// Runs on whichever thread raises the event and does no UI work. A snapshot that has not
        /// yet been applied is simply overwritten by the next one.
        /// </summary>
        private void OnSnapshot(object? sender, TelemetrySnapshot snapshot)
        {
            Interlocked.Exchange(ref _latestSnapshot, snapshot);
            Interlocked.Increment(ref _latestSequence);
        }

        /// <summary>
        /// Any non-live state replaces the session text with the status message, and Waiting and
        /// Error also reset the flag. A Live status changes nothing here because the next applied
        /// snapshot fills these fields.
        /// </summary>
        private void OnStatus(object? sender, TelemetryStatusEventArgs e)
        {
            OnUi(() =>
            {
                if (e.State != TelemetryConnectionState.Live)
                {
                    Session = e.Message.ToUpperInvariant();
                    if (e.State is TelemetryConnectionState.Waiting or TelemetryConnectionState.Error) Flag = "WAITING";
                }
            });
        }

        /// <summary>
        /// Returns early when nothing new has arrived since the last apply. If three snapshots
        /// arrive between ticks, only the last one is shown.
        /// </summary>
        private void TimerTick(object? sender, EventArgs e)
        {
            var sequence = Interlocked.Read(ref _latestSequence);
            if (sequence == _appliedSequence) return;
            var snapshot = Volatile.Read(ref _latestSnapshot);
            if (snapshot == null) return;
            _appliedSequence = sequence;
            ApplySnapshot(snapshot);
        }

        /// <summary>
        /// Turns one snapshot into display strings and rebuilds the standings, using placeholders
        /// for blank session, flag and driver text.
        /// </summary>
        private void ApplySnapshot(TelemetrySnapshot s)
        {
            Track = s.TrackName;
            Session = string.IsNullOrWhiteSpace(s.SessionType) ? "LIVE SESSION" : s.SessionType.ToUpperInvariant();
            Flag = string.IsNullOrWhiteSpace(s.FlagText) ? "GREEN" : s.FlagText.ToUpperInvariant();
            DriverName = string.IsNullOrWhiteSpace(s.DriverName) ? "PLAYER" : s.DriverName.ToUpperInvariant();
            // Lap 5 of 20 shows "LAP 5/20", an unknown total shows "LAP 5", and lap 0 or less
            // shows a dash. With position 3 the line reads "P3   LAP 5/20".
            var lapText = s.Lap <= 0 ? "LAP —" : s.SessionTotalLaps > 0 ? $"LAP {s.Lap}/{s.SessionTotalLaps}" : $"LAP {s.Lap}";
            var posText = s.Position <= 0 ? "P—" : $"P{s.Position}";
            RaceInfoPrimary = $"{posText}   {lapText}";
            // Prefers laps remaining, then time remaining, then the track name. 754 seconds shows
            // "12:34 remaining"; an hour or more leads with the hours, so 3700 s shows "1:01:40".
            RaceInfoSecondary = s.SessionLapsRemaining > 0 ? $"{s.SessionLapsRemaining} laps remaining" : s.SessionTimeRemaining > 0 ? (s.SessionTimeRemaining >= 3600 ? $"{(int)(s.SessionTimeRemaining / 3600)}:" : "") + TimeSpan.FromSeconds(s.SessionTimeRemaining).ToString(@"mm\:ss") + " remaining" : Track;
            // Gear -1 is shown as R and 0 as N.
            var gear = s.Gear == -1 ? "R" : s.Gear == 0 ? "N" : s.Gear.ToString();
            // Show telemetry in the driver's configured units.
            var kph = _appSettings.Current.SpeedUnit == SpeedUnit.Kph;
            var speed = kph ? s.SpeedMph * 1.609344 : s.SpeedMph;
            var litres = _appSettings.Current.FuelUnit == FuelUnit.Liters;
            var fuel = litres ? s.FuelGallons * 3.785411784 : s.FuelGallons;
            // Zero or negative fuel shows a dash. Otherwise one decimal is shown, so 10 gal in
            // litres reads "37.9 L". Speed is rounded to whole units.
            var fuelText = s.FuelGallons > 0 ? $"{fuel:0.0} {(litres ? "L" : "GAL")}" : "—";
            DriverTelemetry = $"{speed:0} {(kph ? "KM/H" : "MPH")}  •  GEAR {gear}  •  FUEL {fuelText}";

            // Rebuilt on every applied snapshot from the cars with a known position, sorted
            // ascending and capped at ten. The player's row shows YOU, lapped cars show laps down
            // such as "-2L", and the others show the formatted gap.
            Standings.Clear();
            foreach (var car in s.RelativeCars.Where(x => x.Position > 0).OrderBy(x => x.Position).Take(10))
            {
                Standings.Add(new BroadcastStandingRow
                {
                    Position = car.Position.ToString(),
                    CarNumber = string.IsNullOrWhiteSpace(car.CarNumber) ? "—" : car.CarNumber,
                    DriverName = car.DriverName,
                    Gap = car.IsPlayer ? "YOU" : car.LapsBehindLeader > 0 ? $"-{car.LapsBehindLeader}L" : FormatGap(car.GapSeconds)
                });
            }
            // When no car qualifies but the player's own position is known, a single player row
            // keeps the widget from being empty.
            if (Standings.Count == 0 && s.Position > 0)
            {
                Standings.Add(new BroadcastStandingRow
                {
                    Position = s.Position.ToString(),
                    CarNumber = "—",
                    DriverName = string.IsNullOrWhiteSpace(s.DriverName) ? "Player" : s.DriverName,
                    Gap = "YOU"
                });
            }
        }

        /// <summary>
        /// Non-finite gaps show nothing, and anything within 0.005 s of zero reads LEAD. Other gaps
        /// are signed to milliseconds, so 1.5 shows "+1.500s" and -0.25 shows "-0.250s".
        /// </summary>
        private static string FormatGap(double gap)
        {
            if (!double.IsFinite(gap)) return "";
            if (Math.Abs(gap) < 0.005) return "LEAD";
            return $"{gap:+0.000;-0.000}s";
        }
        /// <summary>
        /// Moves a widget by the delta, matching the key case-insensitively and ignoring unknown
        /// keys. The upper bound is kept no lower than the lower one, so a widget wider than 1104
        /// pins to -72 instead of making Math.Clamp throw.
        /// </summary>
        public void MoveWidget(string key, double deltaX, double deltaY)
        {
            var widget = Widgets.FirstOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (widget == null) return;
            var minX = -PlacementOverscan;
            var minY = -PlacementOverscan;
            var maxX = CanvasWidth - widget.Width + PlacementOverscan;
            var maxY = CanvasHeight - widget.Height + PlacementOverscan;
            widget.X = Math.Clamp(widget.X + deltaX, minX, Math.Max(minX, maxX));
            widget.Y = Math.Clamp(widget.Y + deltaY, minY, Math.Max(minY, maxY));
        }

        /// <summary>
        /// Resizes within a 120×60 minimum and a maximum that reaches the overscan edge from the
        /// widget's current position, so at X 800 the width can reach 960 + 72 - 800 = 232. Both
        /// maxima are floored at the minimums so Math.Clamp never receives a minimum above its
        /// maximum.
        /// </summary>
        public void ResizeWidget(string key, double deltaWidth, double deltaHeight)
        {
            var widget = Widgets.FirstOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (widget == null) return;
            var maxWidth = Math.Max(120, CanvasWidth + PlacementOverscan - widget.X);
            var maxHeight = Math.Max(60, CanvasHeight + PlacementOverscan - widget.Y);
            widget.Width = Math.Clamp(widget.Width + deltaWidth, 120, maxWidth);
            widget.Height = Math.Clamp(widget.Height + deltaHeight, 60, maxHeight);
        }

        /// <summary>
        /// Copies the current UI values into the settings object and persists it. Blank names and
        /// invalid colours get defaults, and the panel colour is forced opaque. Called by the Save
        /// command, ApplyTheme and the widget visibility handler.
        /// </summary>
        public void SaveLayout()
        {
            _settings.SceneName = string.IsNullOrWhiteSpace(SceneName) ? "Alvinia Broadcast" : SceneName.Trim();
            _settings.AccentColor = NormalizeColor(AccentColor, "#FFFF5500");
            _settings.TextColor = NormalizeColor(TextColor, "#FFF4F1EB");
            _settings.PanelColor = NormalizeOpaqueColor(PanelColor, "#FF101113");
            _settings.BorderColor = NormalizeColor(BorderColor, "#FF3A3D40");
            _settings.WarningColor = NormalizeColor(WarningColor, "#FFFFC107");
            _settings.UseChromaKey = true;
            // The dictionary is built from the current view models with case-insensitive keys, so
            // lookups on this instance ignore case.
            _settings.Widgets = Widgets.ToDictionary(x => x.Key, x => x.ToModel(), StringComparer.OrdinalIgnoreCase);
            _store.Save(_settings);
            StatusText = $"Saved scene ‘{_settings.SceneName}’.";
            Raise(nameof(OutputModeText));
        }

        /// <summary>
        /// Writes defaults straight into the backing fields and raises each notification by hand.
        /// It then rebuilds the widgets, so the old widget view models and their handlers are
        /// dropped, and saves.
        /// </summary>
        private void ResetScene()
        {
            _settings = new BroadcastStudioSettings();
            _sceneName = _settings.SceneName;
            _accentColor = _settings.AccentColor;
            _textColor = _settings.TextColor;
            _panelColor = _settings.PanelColor;
            _borderColor = _settings.BorderColor;
            _warningColor = _settings.WarningColor;
            _useChromaKey = true;
            Raise(nameof(SceneName)); Raise(nameof(AccentColor)); Raise(nameof(TextColor));
            Raise(nameof(PanelColor)); Raise(nameof(BorderColor)); Raise(nameof(WarningColor)); Raise(nameof(UseChromaKey));
            Raise(nameof(AccentBrush)); Raise(nameof(TextBrush)); Raise(nameof(PanelBrush));
            Raise(nameof(BorderBrush)); Raise(nameof(WarningBrush)); Raise(nameof(OutputBackgroundBrush)); Raise(nameof(OutputModeText));
            LoadWidgetViewModels(_settings);
            _store.Save(_settings);
            StatusText = "Broadcast scene reset to the Alvinia default.";
        }

        /// <summary>
        /// Checks all five colours before touching anything, so if any one fails nothing is raised
        /// or saved. SaveLayout's status text is then replaced with the theme message.
        /// </summary>
        private void ApplyTheme()
        {
            if (!IsValidColor(AccentColor) || !IsValidColor(TextColor) || !IsValidColor(PanelColor) || !IsValidColor(BorderColor) || !IsValidColor(WarningColor))
            {
                StatusText = "Theme not saved: use #RRGGBB or #AARRGGBB color values.";
                return;
            }
            Raise(nameof(AccentBrush)); Raise(nameof(TextBrush)); Raise(nameof(PanelBrush));
            Raise(nameof(BorderBrush)); Raise(nameof(WarningBrush));
            SaveLayout();
            StatusText = "Broadcast theme applied and saved.";
        }

        private void SetStudioMode(bool editMode)
        {
            IsEditMode = editMode;
            StatusText = editMode
                ? "Edit Mode: arrange, resize and brand the broadcast scene."
                : "Live Mode: race-time widget controls and output handoff.";
        }
        /// <summary>
        /// Allows one output window at a time, and a second open only activates the existing one.
        /// The Closed handler clears the field so a window closed by hand can be reopened.
        /// </summary>
        private void OpenOutput()
        {
            if (_outputWindow != null)
            {
                _outputWindow.Activate();
                StatusText = "PRT Broadcast Output is already open.";
                return;
            }

            // The window receives this view model, so it shows the same live properties the editor
            // edits.
            _outputWindow = new BroadcastOutputWindow(this);
            _outputWindow.Closed += (_, _) => _outputWindow = null;
            _outputWindow.Show();
            StatusText = "Output open. OBS: Window Capture → PRT Broadcast Output → add Chroma Key filter (Magenta).";
        }

        /// <summary>
        /// Public so Dispose can reuse it. Exceptions from closing are swallowed and the field is
        /// cleared regardless.
        /// </summary>
        public void CloseOutput()
        {
            try { _outputWindow?.Close(); } catch { }
            _outputWindow = null;
            StatusText = "Broadcast output closed.";
        }

        /// <summary>
        /// If the clipboard call throws, the name is shown in the status text instead.
        /// </summary>
        private void CopyObsSource()
        {
            try
            {
                Clipboard.SetText("PRT Broadcast Output");
                StatusText = "Copied OBS window source name: PRT Broadcast Output";
            }
            catch { StatusText = "OBS source name: PRT Broadcast Output"; }
        }

        /// <summary>
        /// Returns the trimmed value when it parses as a colour, otherwise the fallback. The stored
        /// text keeps its original format and alpha.
        /// </summary>
        private static string NormalizeColor(string? value, string fallback)
        {
            if (!IsValidColor(value)) return fallback;
            return value!.Trim();
        }

        // Base chrome stays opaque so the canvas remains OBS-sampleable.
        private static string NormalizeOpaqueColor(string? value, string fallback)
        {
            // Re-emits the colour as #FFRRGGBB, so "#80102030" becomes "#FF102030".
            if (!IsValidColor(value)) return fallback;
            try
            {
                var colour = (Color)System.Windows.Media.ColorConverter.ConvertFromString(value!.Trim());
                return $"#FF{colour.R:X2}{colour.G:X2}{colour.B:X2}";
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Anything ColorConverter accepts counts as valid, named colours included. A null value
        /// throws inside the try and so counts as invalid.
        /// </summary>
        private static bool IsValidColor(string? value)
        {
            try
            {
                _ = (Color)System.Windows.Media.ColorConverter.ConvertFromString(value!.Trim());
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Frozen brushes are read-only and can be shared across threads. Any parse failure, null
        /// included, returns the fallback.
        /// </summary>
        private static Brush ParseBrush(string? value, Brush fallback)
        {
            try
            {
                var brush = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(value!.Trim())!;
                if (brush.CanFreeze) brush.Freeze();
                return brush;
            }
            catch { return fallback; }
        }

        // Output window must never show the desktop through panels while magenta key-out is active.
        private static Brush ParseOpaqueBrush(string? value, Brush fallback)
        {
            try
            {
                // Rebuilds the brush from RGB alone, so any alpha in the string is discarded.
                var colour = (Color)System.Windows.Media.ColorConverter.ConvertFromString(value!.Trim());
                var opaque = new SolidColorBrush(Color.FromRgb(colour.R, colour.G, colour.B));
                opaque.Freeze();
                return opaque;
            }
            catch { return fallback; }
        }
        /// <summary>
        /// Runs the action inline when already on the UI thread or when no application exists, and
        /// otherwise queues it asynchronously.
        /// </summary>
        private static void OnUi(Action action)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) action();
            else dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Stops ticks and unhooks telemetry before closing the output, so no further snapshot work
        /// reaches this instance.
        /// </summary>
        public void Dispose()
        {
            _timer.Stop();
            _timer.Tick -= TimerTick;
            _telemetry.SnapshotReceived -= OnSnapshot;
            _telemetry.StatusChanged -= OnStatus;
            CloseOutput();
        }
    }
}
