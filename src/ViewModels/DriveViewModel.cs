/*
 * Turns telemetry snapshots into display-ready, bindable properties for a WPF driving screen. The
 * provider's snapshot event may fire on any thread. It only stores the newest snapshot and bumps a
 * counter. A 100 ms dispatcher timer on the UI thread applies the newest snapshot only when the
 * counter has moved, so a burst of snapshots becomes at most one screen update per tick. Status
 * and settings events are moved onto the UI thread, and a settings change re-applies the last
 * shown snapshot so unit conversions refresh at once.
 */
using SelreFen.Models;
using SelreFen.Services;
using System.Windows;
using System.Windows.Threading;
namespace SelreFen.ViewModels;
public sealed class DriveViewModel:ViewModelBase
{
    private readonly AppSettingsService _settings;
    private readonly DispatcherTimer _liveTimer;
    /// <summary>
    /// Set only inside Apply, so it holds the last displayed snapshot, which can be older than
    /// _latestSnapshot.
    /// </summary>
    private TelemetrySnapshot? _lastSnapshot;
    /// <summary>
    /// _latestSequence is bumped from the provider's thread via Interlocked, while _appliedSequence
    /// is touched only in the timer tick on the UI thread.
    /// </summary>
    private long _latestSequence;private long _appliedSequence;

    public TrackMapViewModel TrackMap{get;}
    private string _trackName="Waiting for iRacing...";public string TrackName{get=>_trackName;private set=>Set(ref _trackName,value);}
    private string _carName="Launch iRacing or enter a session";public string CarName{get=>_carName;private set=>Set(ref _carName,value);}
    private int _lap;public int Lap{get=>_lap;private set=>Set(ref _lap,value);}
    private int _position;public int Position{get=>_position;private set=>Set(ref _position,value);}
    private string _currentLap="--.---";public string CurrentLap{get=>_currentLap;private set=>Set(ref _currentLap,value);}
    private string _bestLap="--.---";public string BestLap{get=>_bestLap;private set=>Set(ref _bestLap,value);}
    private string _delta="—";public string Delta{get=>_delta;private set=>Set(ref _delta,value);}
    private string _speed="0";public string Speed{get=>_speed;private set=>Set(ref _speed,value);}
    public string SpeedUnitLabel=>_settings.Current.SpeedUnit==SpeedUnit.Kph?"KPH":"MPH";
    private int _rpm;public int Rpm{get=>_rpm;private set=>Set(ref _rpm,value);}
    private int _gear;public int Gear{get=>_gear;private set=>Set(ref _gear,value);}
    private double _throttle;public double Throttle{get=>_throttle;private set=>Set(ref _throttle,value);}
    private double _brake;public double Brake{get=>_brake;private set=>Set(ref _brake,value);}
    private double _steering;public double Steering{get=>_steering;private set=>Set(ref _steering,value);}
    private string _fuel="—";public string Fuel{get=>_fuel;private set=>Set(ref _fuel,value);}
    private string _fuelLaps="LEARNING";public string FuelLaps{get=>_fuelLaps;private set=>Set(ref _fuelLaps,value);}
    private string _trackTemp="—";public string TrackTemp{get=>_trackTemp;private set=>Set(ref _trackTemp,value);}
    private int _incidents;public int Incidents{get=>_incidents;private set=>Set(ref _incidents,value);}
    private string _sessionBadge="WAITING FOR iRACING";public string SessionBadge{get=>_sessionBadge;private set=>Set(ref _sessionBadge,value);}
    private string _telemetryMessage="Start iRacing and enter a session. Alvinia will connect automatically.";public string TelemetryMessage{get=>_telemetryMessage;private set=>Set(ref _telemetryMessage,value);}
    private string _telemetryBannerText="WAITING FOR iRACING";public string TelemetryBannerText{get=>_telemetryBannerText;private set=>Set(ref _telemetryBannerText,value);}

    /// <summary>
    /// Written with Interlocked.Exchange on the provider's thread and read with Volatile.Read in
    /// the tick.
    /// </summary>
    private TelemetrySnapshot? _latestSnapshot;

    public DriveViewModel(ITelemetryProvider telemetry,TrackMapViewModel trackMap,AppSettingsService settings)
    {
        TrackMap=trackMap;_settings=settings;
        _settings.SettingsChanged+=(_,_)=>OnUi(()=>{if(_lastSnapshot is not null)Apply(_lastSnapshot);});
        // The snapshot is stored before the counter is bumped, so a tick that sees the new count
        // reads a snapshot at least that new.
        telemetry.SnapshotReceived+=(_,s)=>{Interlocked.Exchange(ref _latestSnapshot,s);Interlocked.Increment(ref _latestSequence);};
        telemetry.StatusChanged+=(_,s)=>OnUi(()=>ApplyStatus(s));
        // Background priority lets input and rendering run ahead of telemetry updates.
        _liveTimer=new DispatcherTimer(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(100)};
        _liveTimer.Tick+=(_,_)=>
        {
            long sequence=Interlocked.Read(ref _latestSequence);
            // Nothing new since the last apply, so no property-change traffic is raised.
            if(sequence==_appliedSequence)return;
            var snapshot=Volatile.Read(ref _latestSnapshot);
            if(snapshot is null)return;
            // If another snapshot lands between these reads, the newer one is applied now and
            // applied once more on the next tick.
            _appliedSequence=sequence;
            Apply(snapshot);
        };
        _liveTimer.Start();
    }

    private void ApplyStatus(TelemetryStatusEventArgs e)
    {
        SessionBadge=e.Message;
        // States without a mapping fall back to the provider's own message text.
        TelemetryMessage=e.State switch
        {
            TelemetryConnectionState.Waiting=>"Start iRacing and enter a session. Alvinia will connect automatically.",
            TelemetryConnectionState.Connected=>"iRacing detected. Waiting for an active session.",
            TelemetryConnectionState.Live=>"Live session connected. Your telemetry is updating now.",
            TelemetryConnectionState.Error=>"Connection interrupted. Alvinia is reconnecting automatically.",
            _=>e.Message
        };
        TelemetryBannerText=e.State switch
        {
            TelemetryConnectionState.Live=>"LIVE TELEMETRY ACTIVE",
            TelemetryConnectionState.Connected=>"iRACING DETECTED",
            TelemetryConnectionState.Error=>"RECONNECTING...",
            _=>"WAITING FOR iRACING"
        };
    }
    private void Apply(TelemetrySnapshot s)
    {
        _lastSnapshot=s;
        // SpeedUnitLabel is computed from settings with no setter, so its change must be announced
        // by hand.
        Raise(nameof(SpeedUnitLabel));
        TrackName=s.TrackName;CarName=s.CarName;Lap=s.Lap;Position=s.Position;
        CurrentLap=s.IsOnTrack&&s.CurrentLapTime>0?s.CurrentLapTime.ToString("0.000"):"--.---";
        BestLap=s.BestLapTime>0?s.BestLapTime.ToString("0.000"):"--.---";
        // The three-part format gives 0.2345 as "+0.235", -1.2 as "-1.200" and zero as "0.000".
        // With no best lap there is no reference, so a dash is shown.
        Delta=s.BestLapTime>0?s.Delta.ToString("+0.000;-0.000;0.000"):"—";
        // Raw speed is in mph, so 100 mph becomes 160.9344 km/h, shown as "161".
        Speed=_settings.Current.SpeedUnit==SpeedUnit.Kph?(s.SpeedMph*1.609344).ToString("0"):s.SpeedMph.ToString("0");
        Rpm=s.Rpm;Gear=s.Gear;Throttle=s.Throttle;Brake=s.Brake;Steering=s.Steering;
        // Raw fuel is in gallons, so 10 gal shows as "37.9 L". Zero or less shows a dash.
        Fuel=s.FuelGallons>0?(_settings.Current.FuelUnit==FuelUnit.Liters?$"{s.FuelGallons*3.785411784:0.0} L":$"{s.FuelGallons:0.0} gal"):"—";
        FuelLaps=s.FuelLapsRemaining>0?$"{s.FuelLapsRemaining:0.0} laps":"LEARNING";
        // Converts from Fahrenheit, so 95°F gives (95-32)*5/9 = 35, shown as "35°C".
        TrackTemp=s.TrackTempF>0?(_settings.Current.TemperatureUnit==TemperatureUnit.Celsius?$"{(s.TrackTempF-32)*5/9:0}°C":$"{s.TrackTempF:0}°F"):"—";
        Incidents=s.IncidentCount;
    }
    /// <summary>
    /// Runs inline when there is no application dispatcher or the caller is already on the UI
    /// thread. Otherwise it queues the action without waiting for it.
    /// </summary>
    private static void OnUi(Action action){var d=Application.Current?.Dispatcher;if(d is null||d.CheckAccess())action();else d.BeginInvoke(action);}
}
