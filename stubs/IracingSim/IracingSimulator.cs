// Replaces the iRacing simulator's shared-memory telemetry block (the named memory map the
// simulator publishes): it writes the header, the variable headers, the session-info YAML and the
// variable buffers into a file, laid out as IracingTelemetryProvider reads them.
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace IracingSim;

/// <summary>
/// Writes a simulator telemetry block into a file that IracingTelemetryProvider opens in place of
/// the named memory map (its optional memory-map path argument).
/// <para>Use: <c>new IracingSimulator(path)</c>; set the session-info values (TrackName,
/// TrackDisplayName, TrackConfigName, TrackCategory, TrackId, TrackLengthKm, SeriesName, SessionId,
/// SubSessionId, PlayerCarIdx, Drivers, Sessions) and the per-tick values (Connected, SessionNum,
/// SessionState, SessionFlags, SessionTimeRemain, Lap, LapCompleted, LapCurrentLapTime,
/// LapLastLapTime, LapBestLapTime, LapDistPct, SpeedMetersPerSecond, Rpm, Gear, Throttle, Brake,
/// FuelLiters, TireWear, Position, Incidents, OnPitRoad, IsOnTrack, Latitude, Longitude, YawNorth;
/// other cars take theirs from their SimDriver, as does the qualifying result); then call <see cref="Write"/> to publish them as
/// the next tick. Write rewrites the session info, and advances its update counter, only when it
/// changed.</para>
/// <para>Dispose clears the connected flag, as the simulator does when it closes, and closes the
/// file.</para>
/// </summary>
public sealed class IracingSimulator : IDisposable
{
    /// <summary>Car slots in every CarIdx array, as in the simulator.</summary>
    public const int MaxCars = 64;

    private const int HeaderSize = 112;
    private const int VarHeaderSize = 144;
    private const int SessionInfoSize = 0x10000;
    private const int BufferCount = 3;
    private const int TypeBool = 1, TypeInt = 2, TypeBitField = 3, TypeFloat = 4, TypeDouble = 5;

    private readonly List<Variable> _variables;
    private readonly long _sessionInfoOffset;
    private readonly long _bufferStart;
    private readonly int _bufferLength;
    private readonly MemoryMappedFile _map;
    private readonly MemoryMappedViewAccessor _view;
    private string _writtenSessionInfo = string.Empty;
    private int _sessionInfoUpdate;
    private int _tick;

    public IracingSimulator(string path)
    {
        Path = path;
        _variables =
        [
            new("SessionNum", TypeInt, 1, _ => SessionNum),
            new("SessionState", TypeInt, 1, _ => SessionState),
            new("SessionFlags", TypeBitField, 1, _ => SessionFlags),
            new("SessionTimeRemain", TypeDouble, 1, _ => SessionTimeRemain),
            new("Lap", TypeInt, 1, _ => Lap),
            new("LapCompleted", TypeInt, 1, _ => LapCompleted),
            new("LapDistPct", TypeFloat, 1, _ => LapDistPct),
            new("LapCurrentLapTime", TypeFloat, 1, _ => LapCurrentLapTime),
            new("LapLastLapTime", TypeFloat, 1, _ => LapLastLapTime),
            new("LapBestLapTime", TypeFloat, 1, _ => LapBestLapTime),
            new("Speed", TypeFloat, 1, _ => SpeedMetersPerSecond),
            new("RPM", TypeFloat, 1, _ => Rpm),
            new("Gear", TypeInt, 1, _ => Gear),
            new("Throttle", TypeFloat, 1, _ => Throttle),
            new("Brake", TypeFloat, 1, _ => Brake),
            new("FuelLevel", TypeFloat, 1, _ => FuelLiters),
            new("PlayerCarPosition", TypeInt, 1, _ => Position),
            new("PlayerCarMyIncidentCount", TypeInt, 1, _ => Incidents),
            new("OnPitRoad", TypeBool, 1, _ => OnPitRoad ? 1 : 0),
            new("IsOnTrack", TypeBool, 1, _ => IsOnTrack ? 1 : 0),
            new("Lat", TypeDouble, 1, _ => Latitude),
            new("Lon", TypeDouble, 1, _ => Longitude),
            new("YawNorth", TypeFloat, 1, _ => YawNorth),
            new("CarIdxLapDistPct", TypeFloat, MaxCars, i => Car(i, LapDistPct, d => d.LapDistPct, -1)),
            new("CarIdxPosition", TypeInt, MaxCars, i => Car(i, Position, d => d.Position, 0)),
            new("CarIdxClassPosition", TypeInt, MaxCars, i => Car(i, Position, d => d.Position, 0)),
            new("CarIdxLapCompleted", TypeInt, MaxCars, i => Car(i, LapCompleted, d => d.LapCompleted, -1)),
            new("CarIdxOnPitRoad", TypeBool, MaxCars, i => Car(i, OnPitRoad ? 1 : 0, d => d.OnPitRoad ? 1 : 0, 0)),
            new("CarIdxTrackSurface", TypeInt, MaxCars, i => Car(i, OnPitRoad ? 2 : 3, d => d.OnPitRoad ? 2 : 3, -1))
        ];
        foreach (string corner in new[] { "LF", "RF", "LR", "RR" })
        {
            foreach (string zone in new[] { "L", "M", "R" })
                _variables.Add(new($"{corner}wear{zone}", TypeFloat, 1, _ => TireWear));
        }

        int offset = 0;
        foreach (Variable variable in _variables)
        {
            variable.Offset = offset;
            offset += variable.Count * Size(variable.Type);
        }

        _bufferLength = (offset + 15) / 16 * 16;
        _sessionInfoOffset = HeaderSize + (long)_variables.Count * VarHeaderSize;
        _bufferStart = _sessionInfoOffset + SessionInfoSize;
        long capacity = _bufferStart + (long)BufferCount * _bufferLength;

        var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
        stream.SetLength(capacity);
        _map = MemoryMappedFile.CreateFromFile(stream, null, capacity, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
        _view = _map.CreateViewAccessor(0, capacity, MemoryMappedFileAccess.ReadWrite);
        WriteLayout();
    }

    /// <summary>The file the block is written to; pass it to the provider.</summary>
    public string Path { get; }

    // Session info.
    public string TrackName { get; set; } = "stand_in_oval";
    public string TrackDisplayName { get; set; } = "Stand-in Oval";
    public string TrackConfigName { get; set; } = string.Empty;
    public string TrackCategory { get; set; } = "Oval";
    public int TrackId { get; set; } = 1;
    public double TrackLengthKm { get; set; } = 2.5;
    public string SeriesName { get; set; } = string.Empty;
    public int SessionId { get; set; }
    public int SubSessionId { get; set; }
    public int PlayerCarIdx { get; set; }
    public List<SimDriver> Drivers { get; } = [];
    public List<SimSession> Sessions { get; } = [];

    // Per tick.
    public bool Connected { get; set; } = true;
    public int SessionNum { get; set; }
    public int SessionState { get; set; } = 4;
    public int SessionFlags { get; set; }
    public double SessionTimeRemain { get; set; }
    public int Lap { get; set; } = 1;
    public int LapCompleted { get; set; }
    public double LapCurrentLapTime { get; set; }
    public double LapLastLapTime { get; set; }
    public double LapBestLapTime { get; set; }
    public double LapDistPct { get; set; }
    public double SpeedMetersPerSecond { get; set; }
    public double Rpm { get; set; }
    public int Gear { get; set; }
    /// <summary>Pedal position from 0 to 1.</summary>
    public double Throttle { get; set; }
    /// <summary>Pedal position from 0 to 1.</summary>
    public double Brake { get; set; }
    public double FuelLiters { get; set; }
    /// <summary>Tread left on every zone of every tire, from 0 to 1.</summary>
    public double TireWear { get; set; } = 1;
    public int Position { get; set; }
    public int Incidents { get; set; }
    public bool OnPitRoad { get; set; }
    public bool IsOnTrack { get; set; } = true;
    /// <summary>The player car's position in degrees.</summary>
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    /// <summary>The player car's heading from north in radians.</summary>
    public double YawNorth { get; set; }

    /// <summary>
    /// Publishes the current values as the next tick: the session info first when it changed,
    /// then a new variable buffer, whose tick count is written last so a reader never picks a
    /// half-written buffer.
    /// </summary>
    public void Write()
    {
        string yaml = BuildSessionInfo();
        if (yaml != _writtenSessionInfo)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(yaml);
            if (bytes.Length >= SessionInfoSize)
                throw new InvalidOperationException("The session info does not fit the block.");
            _view.WriteArray(_sessionInfoOffset, new byte[SessionInfoSize], 0, SessionInfoSize);
            _view.WriteArray(_sessionInfoOffset, bytes, 0, bytes.Length);
            _view.Write(16, bytes.Length);
            _view.Write(12, ++_sessionInfoUpdate);
            _writtenSessionInfo = yaml;
        }

        int slot = ++_tick % BufferCount;
        long buffer = _bufferStart + (long)slot * _bufferLength;
        foreach (Variable variable in _variables)
        {
            for (int i = 0; i < variable.Count; i++)
            {
                long position = buffer + variable.Offset + (long)i * Size(variable.Type);
                double value = variable.Value(i);
                switch (variable.Type)
                {
                    case TypeBool: _view.Write(position, (byte)(value != 0 ? 1 : 0)); break;
                    case TypeInt or TypeBitField: _view.Write(position, (int)value); break;
                    case TypeFloat: _view.Write(position, (float)value); break;
                    default: _view.Write(position, value); break;
                }
            }
        }

        _view.Write(48 + slot * 16, _tick);
        _view.Write(4, Connected ? 1 : 0);
    }

    public void Dispose()
    {
        _view.Write(4, 0);
        _view.Dispose();
        _map.Dispose();
    }

    private void WriteLayout()
    {
        _view.Write(0, 2);
        _view.Write(8, 60);
        _view.Write(20, (int)_sessionInfoOffset);
        _view.Write(24, _variables.Count);
        _view.Write(28, HeaderSize);
        _view.Write(32, BufferCount);
        _view.Write(36, _bufferLength);
        for (int slot = 0; slot < BufferCount; slot++)
            _view.Write(48 + slot * 16 + 4, (int)(_bufferStart + (long)slot * _bufferLength));

        for (int i = 0; i < _variables.Count; i++)
        {
            Variable variable = _variables[i];
            long header = HeaderSize + (long)i * VarHeaderSize;
            _view.Write(header, variable.Type);
            _view.Write(header + 4, variable.Offset);
            _view.Write(header + 8, variable.Count);
            byte[] name = Encoding.ASCII.GetBytes(variable.Name);
            _view.WriteArray(header + 16, name, 0, name.Length);
        }
    }

    private string BuildSessionInfo()
    {
        var yaml = new StringBuilder();
        void Line(string text) => yaml.Append(text).Append('\n');
        Line("---");
        Line("WeekendInfo:");
        Line($" TrackName: {TrackName}");
        Line($" TrackID: {TrackId}");
        Line($" TrackLength: {TrackLengthKm.ToString("0.00", CultureInfo.InvariantCulture)} km");
        Line($" TrackDisplayName: {TrackDisplayName}");
        Line($" TrackConfigName: {TrackConfigName}");
        Line($" Category: {TrackCategory}");
        Line($" SeriesName: {SeriesName}");
        Line($" SessionID: {SessionId}");
        Line($" SubSessionID: {SubSessionId}");
        Line("SessionInfo:");
        Line(" Sessions:");
        foreach (SimSession session in Sessions)
        {
            Line($" - SessionNum: {session.SessionNum}");
            Line($"   SessionLaps: {(session.SessionLaps > 0 ? session.SessionLaps.ToString(CultureInfo.InvariantCulture) : "unlimited")}");
            Line($"   SessionType: {session.SessionType}");
        }

        Line("DriverInfo:");
        Line($" DriverCarIdx: {PlayerCarIdx}");
        Line(" Drivers:");
        foreach (SimDriver driver in Drivers)
        {
            Line($" - CarIdx: {driver.CarIdx}");
            Line($"   UserName: {driver.UserName}");
            Line($"   UserID: {driver.UserId}");
            Line($"   TeamID: {driver.TeamId}");
            Line($"   TeamName: {driver.TeamName}");
            Line($"   CarNumber: \"{driver.CarNumber}\"");
            Line($"   CarPath: {driver.CarPath}");
            Line($"   CarID: {driver.CarId}");
            Line($"   CarScreenName: {driver.CarScreenName}");
            Line($"   CarClassID: {driver.CarClassId}");
            Line($"   CarClassShortName: {driver.CarClassShortName}");
            Line($"   IRating: {driver.IRating}");
        }

        if (Drivers.Any(d => d.QualifyPosition > 0))
        {
            Line("QualifyResultsInfo:");
            Line(" Results:");
            foreach (SimDriver driver in Drivers.Where(d => d.QualifyPosition > 0).OrderBy(d => d.QualifyPosition))
            {
                Line($" - Position: {driver.QualifyPosition - 1}");
                Line($"   ClassPosition: {driver.QualifyClassPosition - 1}");
                Line($"   CarIdx: {driver.CarIdx}");
            }
        }

        Line("...");
        return yaml.ToString();
    }

    /// <summary>The player's slot takes the sim-level value, a driver's slot its own, others the empty value.</summary>
    private double Car(int carIdx, double player, Func<SimDriver, double> driver, double empty)
    {
        if (carIdx == PlayerCarIdx) return player;
        SimDriver? other = Drivers.FirstOrDefault(d => d.CarIdx == carIdx);
        return other is null ? empty : driver(other);
    }

    private static int Size(int type) => type switch { TypeDouble => 8, TypeInt or TypeBitField or TypeFloat => 4, _ => 1 };

    private sealed class Variable(string name, int type, int count, Func<int, double> value)
    {
        public string Name { get; } = name;
        public int Type { get; } = type;
        public int Count { get; } = count;
        public Func<int, double> Value { get; } = value;
        public int Offset { get; set; }
    }
}

/// <summary>
/// One car in the session info's driver list; the per-tick values are those of a car other than
/// the player's (the player's come from the simulator's own values).
/// </summary>
public sealed class SimDriver
{
    public int CarIdx { get; set; }
    public string UserName { get; set; } = string.Empty;
    public int UserId { get; set; }
    public int TeamId { get; set; }
    public string TeamName { get; set; } = string.Empty;
    public string CarNumber { get; set; } = string.Empty;
    public string CarPath { get; set; } = string.Empty;
    public int CarId { get; set; }
    public string CarScreenName { get; set; } = string.Empty;
    public int CarClassId { get; set; }
    public string CarClassShortName { get; set; } = string.Empty;
    public int IRating { get; set; }
    public double LapDistPct { get; set; }
    public int Position { get; set; }
    public int LapCompleted { get; set; }
    public bool OnPitRoad { get; set; }
    /// <summary>Overall and class qualifying result, from 1; 0 leaves the car out of the results.</summary>
    public int QualifyPosition { get; set; }
    public int QualifyClassPosition { get; set; }
}

/// <summary>One session of the event (practice, qualifying, race), found by SessionNum.</summary>
public sealed class SimSession
{
    public int SessionNum { get; set; }
    public string SessionType { get; set; } = "Race";
    /// <summary>0 writes "unlimited".</summary>
    public int SessionLaps { get; set; }
}
