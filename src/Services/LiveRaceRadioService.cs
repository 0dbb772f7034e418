/*
 * Turns spoken racing questions from a microphone into RaceRadioCommand intents and raises them
 * through CommandRecognized. In open-mic mode a SpeechRecognitionEngine recognizes continuously
 * from a BlockingAudioStream that NAudio capture callbacks fill. In push-to-talk mode a 40 ms
 * timer polls a keyboard, mouse or joystick binding, buffers PCM while it is held, and recognizes
 * once on release in a thread-pool task. Start arms the radio, Stop disarms it, and ApplySettings
 * rebuilds the audio for the current mode; the _audioGate lock guards audio objects shared by
 * timer, capture and recognition threads. Classify scores normalized text against phrase groups to
 * choose an intent.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Speech.AudioFormat;
using System.Speech.Recognition;
using System.Text.RegularExpressions;
using NAudio.Wave;

namespace SelreFen.Services;

public sealed class LiveRaceRadioService : IDisposable
{
    private readonly AppSettingsService _settings;
    /// <summary>
    /// Continuous recognizer for open-mic mode; null while idle, and rebuilt by each
    /// StartRecognition.
    /// </summary>
    private SpeechRecognitionEngine? _engine;
    private WaveInEvent? _waveIn;
    private BlockingAudioStream? _audioStream;
    /// <summary>
    /// Raw 16 kHz mono PCM collected while the push-to-talk binding is held; replaced on each press
    /// and released on each release.
    /// </summary>
    private MemoryStream? _pttBuffer;
    private bool _pttCapturing;
    private System.Threading.Timer? _pttTimer;
    private bool _disposed;
    private bool _armed;
    private bool _recognizing;
    /// <summary>
    /// Binding state seen on the previous poll, so PollPtt reacts only to press and release edges.
    /// </summary>
    private bool _lastPttDown;
    /// <summary>
    /// Guards _waveIn, _audioStream, _pttBuffer, _engine and the capture flags against the timer,
    /// NAudio callbacks and recognition tasks, which run on different threads.
    /// </summary>
    private readonly object _audioGate = new();
    /// <summary>
    /// Peak level of the latest capture chunk in 0..1, written from the audio callback thread and
    /// read through Volatile.
    /// </summary>
    private double _inputLevel;

    /// <summary>
    /// Cleared when a capture or recognition start fails or the device reports a capture error;
    /// Stop uses it to choose between OFF and UNAVAILABLE.
    /// </summary>
    public bool IsAvailable { get; private set; } = true;
    public string Status { get; private set; } = "MIC • OFF";
    public IReadOnlyList<RaceRadioInputDevice> InputDevices { get; private set; } = Array.Empty<RaceRadioInputDevice>();
    public bool IsListening => _recognizing;
    public bool IsArmed => _armed;
    public double InputLevel => Volatile.Read(ref _inputLevel);

    public event EventHandler<RaceRadioCommand>? CommandRecognized;
    public event EventHandler? StatusChanged;

    public LiveRaceRadioService(AppSettingsService settings)
    {
        _settings = settings;
        RefreshInputDevices();
    }

    public void RefreshInputDevices()
    {
        // Entry -1 means automatic; capture maps any negative device number to device 0.
        var devices = new List<RaceRadioInputDevice> { new(-1, "Automatic microphone (first available input)") };
        try
        {
            // If enumeration throws partway, the list keeps the automatic entry plus any devices
            // added before the failure.
            for (var i = 0; i < WaveInEvent.DeviceCount; i++)
            {
                var capabilities = WaveInEvent.GetCapabilities(i);
                devices.Add(new RaceRadioInputDevice(i, capabilities.ProductName));
            }
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Race Radio device enumeration failed: " + ex.Message);
        }

        InputDevices = devices;
    }

    /// <summary>
    /// Has no effect while disarmed, since Start reads the settings again. When armed, open mic
    /// restarts recognition so a changed device takes effect; push-to-talk tears recognition down
    /// and makes sure the polling timer exists.
    /// </summary>
    public void ApplySettings()
    {
        if (!_armed)
            return;

        if (_settings.Current.CrewChiefRaceRadioOpenMic)
        {
            StopRecognition();
            StartRecognition();
            return;
        }

        StopRecognition();
        Status = "MIC • ARMED • HOLD " + _settings.Current.CrewChiefRaceRadioPushToTalkKey;
        // A radio armed in open-mic mode has no polling timer yet.
        _pttTimer ??= new System.Threading.Timer(PollPtt, null, 0, 40);
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A second Start while armed does nothing. In open-mic mode StartRecognition sets Status and
    /// raises StatusChanged itself, so the early return skips the push-to-talk status.
    /// </summary>
    public void Start()
    {
        if (_disposed || _armed)
            return;
        _armed = true;
        IsAvailable = true;
        if (_settings.Current.CrewChiefRaceRadioOpenMic)
        {
            StartRecognition();
            return;
        }

        Status = "MIC • ARMED • HOLD " + _settings.Current.CrewChiefRaceRadioPushToTalkKey;
        // Polls the binding every 40 ms, starting immediately. The timer is created only in
        // push-to-talk mode, here or when ApplySettings switches to it.
        _pttTimer = new System.Threading.Timer(PollPtt, null, 0, 40);
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// _armed is cleared before the timer and buffers are released, so timer ticks and late
    /// recognition results that check it afterwards stop early. The buffer is disposed under the
    /// lock because OnWaveData may be writing to it.
    /// </summary>
    public void Stop()
    {
        _armed = false;
        _pttTimer?.Dispose();
        _pttTimer = null;
        _lastPttDown = false;
        lock (_audioGate)
        {
            _pttCapturing = false;
            try { _pttBuffer?.Dispose(); } catch { }
            _pttBuffer = null;
        }

        StopRecognition();
        // Keeps UNAVAILABLE visible after a failed device start instead of reporting a plain OFF.
        Status = IsAvailable ? "MIC • OFF" : "MIC • UNAVAILABLE";
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Timer callback. It acts only on changes of the binding state: a press starts capture, a
    /// release ends capture and starts recognition, and a held or idle binding does nothing.
    /// </summary>
    private void PollPtt(object? state)
    {
        if (!_armed || _disposed)
            return;

        // The timer keeps running when ApplySettings switches an armed radio to open mic, so these
        // ticks are ignored here.
        if (_settings.Current.CrewChiefRaceRadioOpenMic)
            return;

        var down = IsHotkeyDown(_settings.Current.CrewChiefRaceRadioPushToTalkKey);
        if (down == _lastPttDown)
            return;
        _lastPttDown = down;
        if (down)
            StartPttCapture();
        else
            EndPttCaptureAndRecognize();
    }

    private void StartPttCapture()
    {
        lock (_audioGate)
        {
            // Refuses to open a second capture while one is running or while open-mic recognition
            // owns the device.
            if (_disposed || !_armed || _pttCapturing || _recognizing)
                return;
            try
            {
                var selectedDevice = _settings.Current.CrewChiefRaceRadioInputDeviceNumber;
                var deviceCount = WaveInEvent.DeviceCount;
                if (deviceCount <= 0)
                    throw new InvalidOperationException("No Windows recording devices are available.");

                // A negative setting (the automatic entry) becomes device 0; any other number must
                // still be below the current device count.
                var deviceNumber = selectedDevice < 0 ? 0 : selectedDevice;
                if (deviceNumber < 0 || deviceNumber >= deviceCount)
                    throw new InvalidOperationException($"Recording device {deviceNumber} is no longer available.");

                _pttBuffer?.Dispose();
                // Initial capacity is 16000 × 2 × 12 = 384,000 bytes, about 12 seconds of 16-bit
                // mono audio; the stream grows if the button is held longer.
                _pttBuffer = new MemoryStream(16000 * 2 * 12);
                _waveIn = new WaveInEvent
                {
                    DeviceNumber = deviceNumber,
                    WaveFormat = new WaveFormat(16000, 16, 1),
                    BufferMilliseconds = 30,
                    NumberOfBuffers = 4
                };
                _waveIn.DataAvailable += OnWaveData;
                _waveIn.RecordingStopped += OnRecordingStopped;
                _waveIn.StartRecording();
                _pttCapturing = true;
                IsAvailable = true;
                Status = "MIC • PTT • LISTENING";
                PlayRadioChime("ptt_on.wav");
            }
            catch (Exception ex)
            {
                _pttCapturing = false;
                IsAvailable = false;
                Status = "MIC • UNAVAILABLE — CHECK INPUT DEVICE";
                App.WriteDiagnostic($"Race Radio PTT capture unavailable: {ex}");
                // Releases any partly created capture objects so the next press starts fresh.
                CleanupAudioUnsafe();
            }
        }

        // Raised outside the lock so subscribers never run while _audioGate is held.
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clearing _pttCapturing first makes OnWaveData drop chunks that arrive while StopRecording
    /// runs, because push-to-talk has no _audioStream to fall back to. The bytes are copied out
    /// under the lock, and recognition then runs on the thread pool so the polling timer is not
    /// blocked.
    /// </summary>
    private void EndPttCaptureAndRecognize()
    {
        byte[] audio;
        lock (_audioGate)
        {
            if (!_pttCapturing || _disposed)
                return;
            _pttCapturing = false;
            try { _waveIn?.StopRecording(); } catch { }
            if (_waveIn != null)
            {
                _waveIn.DataAvailable -= OnWaveData;
                _waveIn.RecordingStopped -= OnRecordingStopped;
            }
            try { _waveIn?.Dispose(); } catch { }
            _waveIn = null;
            audio = _pttBuffer?.ToArray() ?? Array.Empty<byte>();
            try { _pttBuffer?.Dispose(); } catch { }
            _pttBuffer = null;
            Volatile.Write(ref _inputLevel, 0.0);
            Status = "MIC • PROCESSING";
        }
        PlayRadioChime("ptt_off.wav");
        StatusChanged?.Invoke(this, EventArgs.Empty);

        _ = Task.Run(() => ProcessPttAudio(audio));
    }

    /// <summary>
    /// Builds a one-shot engine for each release and recognizes the whole buffer synchronously.
    /// Anything under 1,600 bytes, which is 800 samples or 50 ms, counts as no speech. Results must
    /// pass the confidence floor and map to a known intent before CommandRecognized fires; every
    /// outcome ends in a status message.
    /// </summary>
    private void ProcessPttAudio(byte[] audio)
    {
        // 1 second of 16 kHz 16-bit mono = 32,000 bytes. Keep short radio phrases.
        if (audio.Length < 32_000 / 20)
        {
            SetPostPttStatus("MIC • NO SPEECH HEARD");
            return;
        }

        try
        {
            using var engine = CreateEngine(attachHandler: false);
            using var input = new MemoryStream(audio, writable: false);
            // Format arguments: 16,000 Hz, 16 bits, 1 channel, 32,000 average bytes per second and
            // a block align of 2 bytes, matching the WaveFormat used for capture.
            engine.SetInputToAudioStream(input, new SpeechAudioFormatInfo(EncodingFormat.Pcm, 16000, 16, 1, 32000, 2, null));
            var result = engine.Recognize();
            // Sensitivity is used as the minimum confidence, limited to 0.10..0.90; a setting of
            // 0.95 becomes 0.90, so a result at 0.85 is rejected.
            var minimumConfidence = Math.Clamp(_settings.Current.CrewChiefRaceRadioSensitivity, 0.10, 0.90);
            if (result == null || string.IsNullOrWhiteSpace(result.Text))
            {
                SetPostPttStatus("MIC • NO SPEECH HEARD");
                return;
            }

            // Classified before the confidence check so the diagnostic line records the intent
            // even for rejected results.
            var command = Classify(result.Text, result.Confidence);
            App.WriteDiagnostic($"Race Radio PTT heard: '{result.Text}' confidence={result.Confidence:F2} intent={command.Intent}");
            if (result.Confidence < minimumConfidence)
            {
                SetPostPttStatus($"MIC • HEARD • LOW CONFIDENCE {result.Confidence:P0}");
                return;
            }

            if (command.Intent == RaceRadioIntent.Unknown)
            {
                SetPostPttStatus("MIC • HEARD • NOT UNDERSTOOD: " + result.Text);
                return;
            }

            CommandRecognized?.Invoke(this, command);
            SetPostPttStatus("MIC • ANSWERED • READY");
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic($"Race Radio PTT recognition failed: {ex}");
            SetPostPttStatus("MIC • RECOGNITION ERROR — TRY AGAIN");
        }
    }

    /// <summary>
    /// Skipped once the radio is disarmed or disposed, so a recognition that finishes late cannot
    /// overwrite the OFF status set by Stop.
    /// </summary>
    private void SetPostPttStatus(string status)
    {
        lock (_audioGate)
        {
            if (!_armed || _disposed)
                return;
            Status = status;
        }

        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A missing chime file means no sound. Playback runs on the thread pool and polls every 5 ms
    /// until it stops, so the reader and output are disposed only after the chime has finished.
    /// </summary>
    private static void PlayRadioChime(string fileName)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "RaceRadio", fileName);
            if (!File.Exists(path))
                return;

            _ = Task.Run(() =>
            {
                try
                {
                    using var reader = new WaveFileReader(path);
                    using var output = new WaveOutEvent { DesiredLatency = 40 };
                    output.Init(reader);
                    output.Play();
                    while (output.PlaybackState == PlaybackState.Playing)
                        Thread.Sleep(5);
                }
                catch (Exception ex)
                {
                    App.WriteDiagnostic("Race Radio chime failed: " + ex.Message);
                }
            });
        }
        catch
        {
            // Chimes are cosmetic feedback only and must never interrupt racing.
        }
    }

    /// <summary>
    /// Order matters: the engine's input is bound to the blocking stream before capture starts, and
    /// RecognizeAsync(Multiple) keeps recognizing until StopRecognition cancels it. Results reach
    /// CommandRecognized through the handler that CreateEngine attaches.
    /// </summary>
    private void StartRecognition()
    {
        lock (_audioGate)
        {
            if (_disposed || !_armed || _recognizing)
                return;

            try
            {
                var selectedDevice = _settings.Current.CrewChiefRaceRadioInputDeviceNumber;
                var deviceCount = WaveInEvent.DeviceCount;
                if (deviceCount <= 0)
                    throw new InvalidOperationException("No Windows recording devices are available.");

                var deviceNumber = selectedDevice < 0 ? 0 : selectedDevice;
                if (deviceNumber < 0 || deviceNumber >= deviceCount)
                    throw new InvalidOperationException($"Recording device {deviceNumber} is no longer available.");

                _engine = CreateEngine();
                var audioFormat = new WaveFormat(16000, 16, 1);
                _audioStream = new BlockingAudioStream();
                _waveIn = new WaveInEvent
                {
                    DeviceNumber = deviceNumber,
                    WaveFormat = audioFormat,
                    BufferMilliseconds = 40,
                    NumberOfBuffers = 3
                };
                _waveIn.DataAvailable += OnWaveData;
                _waveIn.RecordingStopped += OnRecordingStopped;
                _engine.SetInputToAudioStream(_audioStream, new SpeechAudioFormatInfo(EncodingFormat.Pcm, 16000, 16, 1, 32000, 2, null));
                _waveIn.StartRecording();
                _engine.RecognizeAsync(RecognizeMode.Multiple);
                _recognizing = true;
                IsAvailable = true;
                Status = _settings.Current.CrewChiefRaceRadioOpenMic ? "MIC • OPEN • LISTENING" : "MIC • PTT • LISTENING";
            }
            catch (Exception ex)
            {
                _recognizing = false;
                IsAvailable = false;
                Status = "MIC • UNAVAILABLE — CHECK INPUT DEVICE";
                App.WriteDiagnostic($"Race Radio microphone unavailable: {ex}");
                CleanupAudioUnsafe();
            }
        }

        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A normal stop, with no exception, is ignored because teardown code already handles it. A
    /// device error marks the radio unavailable and releases every audio object.
    /// </summary>
    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception == null)
            return;

        App.WriteDiagnostic($"Race Radio capture stopped: {e.Exception}");
        lock (_audioGate)
        {
            _recognizing = false;
            IsAvailable = false;
            Status = "MIC • UNAVAILABLE — CHECK INPUT DEVICE";
            CleanupAudioUnsafe();
        }

        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnWaveData(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0)
            return;
        // Copied so the bytes written to the buffer or queued to the stream do not depend on
        // e.Buffer after this handler returns.
        var chunk = new byte[e.BytesRecorded];
        Buffer.BlockCopy(e.Buffer, 0, chunk, 0, e.BytesRecorded);
        // PTT mode dumps raw PCM into a single buffer and recognizes once on release. The lock
        // keeps a release or stop from disposing the buffer or stream while a chunk is written.
        lock (_audioGate)
        {
            if (_pttCapturing && _pttBuffer != null)
            {
                _pttBuffer.Write(chunk, 0, chunk.Length);
            }
            else if (_audioStream != null)
            {
                _audioStream.WriteChunk(chunk);
            }
            else
            {
                // No capture target is active, for example during teardown, so the chunk is
                // dropped and the level meter is left unchanged.
                return;
            }
        }

        // Reads little-endian 16-bit samples in pairs of bytes. A sample of -16384 gives 0.5, and
        // -32768 gives exactly 1.0, which the clamp keeps within range.
        double peak = 0;
        for (var i = 0; i + 1 < e.BytesRecorded; i += 2)
        {
            var sample = Math.Abs(BitConverter.ToInt16(e.Buffer, i) / 32768.0);
            if (sample > peak)
                peak = sample;
        }
        Volatile.Write(ref _inputLevel, Math.Clamp(peak, 0, 1));
    }

    /// <summary>
    /// Returns early when nothing is running. Cancel and stop are both attempted, with their errors
    /// swallowed, before the engine is disposed. The status goes back to ready only while armed,
    /// because Stop writes its own status afterwards.
    /// </summary>
    private void StopRecognition()
    {
        lock (_audioGate)
        {
            if (!_recognizing && _engine == null && _waveIn == null)
                return;

            try
            {
                _engine?.RecognizeAsyncCancel();
            }
            catch
            {
                // Ignore NAudio/Speech API races while tearing down a Windows audio stream.
            }

            try
            {
                _engine?.RecognizeAsyncStop();
            }
            catch
            {
                // Ignore NAudio/Speech API races while tearing down a Windows audio stream.
            }

            _recognizing = false;
            CleanupAudioUnsafe();
            Volatile.Write(ref _inputLevel, 0.0);
            if (_armed)
                Status = _settings.Current.CrewChiefRaceRadioOpenMic ? "MIC • OPEN • READY" : "MIC • ARMED • HOLD " + _settings.Current.CrewChiefRaceRadioPushToTalkKey;
        }

        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Locking wrapper for callers that do not already hold _audioGate.
    /// </summary>
    private void CleanupAudio()
    {
        lock (_audioGate)
            CleanupAudioUnsafe();
    }

    /// <summary>
    /// Caller must hold _audioGate. Handlers are detached before stop and dispose so that no late
    /// callback writes into fields being cleared. Complete lets a Read waiting in
    /// BlockingAudioStream end, so the engine sees the end of the stream.
    /// </summary>
    private void CleanupAudioUnsafe()
    {
        if (_waveIn != null)
        {
            _waveIn.DataAvailable -= OnWaveData;
            _waveIn.RecordingStopped -= OnRecordingStopped;
        }
        try { _waveIn?.StopRecording(); } catch { }
        try { _waveIn?.Dispose(); } catch { }
        _waveIn = null;
        try { _audioStream?.Complete(); } catch { }
        _audioStream = null;
        try { _pttBuffer?.Dispose(); } catch { }
        _pttBuffer = null;
        _pttCapturing = false;
        try { _engine?.Dispose(); } catch { }
        _engine = null;
    }

    /// <summary>
    /// Sends externally supplied text through the same classification as speech. There is no
    /// confidence floor here, and Unknown intents are dropped without any status change.
    /// </summary>
    public void SubmitTranscript(string transcript, float confidence = 1f)
    {
        var command = Classify(transcript, confidence);
        if (command.Intent != RaceRadioIntent.Unknown)
            CommandRecognized?.Invoke(this, command);
    }

    private SpeechRecognitionEngine CreateEngine(bool attachHandler = true)
    {
        SpeechRecognitionEngine engine;
        // Falls back to the default recognizer when none is installed for the current UI culture.
        try { engine = new SpeechRecognitionEngine(CultureInfo.CurrentUICulture); }
        catch { engine = new SpeechRecognitionEngine(); }

        // Free dictation; the normalizer below maps the wording onto racing questions.
        engine.LoadGrammar(new DictationGrammar { Name = "RaceRadioDictation", Enabled = true });

        // A small weighted command grammar for the common racing questions.
        var racingTerms = new Choices(new[]
        {
            "how much fuel", "fuel level", "are we good on fuel", "can we make it on fuel", "fuel to finish",
            "what is my best lap", "best time", "what was my last lap", "last lap time",
            "what position am I", "how many laps left", "how much time left",
            "what is the gap ahead", "gap behind", "who is ahead", "who is behind", "am I catching him",
            "how is my pace", "how are my tires", "tire wear", "is the car damaged", "how bad is the damage",
            "what is my repair time", "how many incidents", "what flag is out", "track temperature", "air temperature",
            "should I pit", "what lap am I on", "how many laps of fuel", "pit speed limit", "how many tire sets",
            "tow time", "what session is this", "strength of field", "what split am I in",
            "weather", "wind", "humidity", "spotter", "crew chief", "engineer", "alvinia"
        });
        // The command grammar uses the culture of the recognizer actually created, which may
        // differ from CurrentUICulture after the fallback.
        var gb = new GrammarBuilder { Culture = engine.RecognizerInfo.Culture };
        gb.Append(racingTerms);
        engine.LoadGrammar(new Grammar(gb) { Name = "RaceRadioPriorityCommands", Weight = 1.0f, Priority = 10 });
        // Push-to-talk callers run a synchronous Recognize() and attach no handler;
        // RecognizeAsync callers need it, since their results only arrive through the event.
        if (attachHandler)
            engine.SpeechRecognized += (_, e) =>
            {
                var minimumConfidence = Math.Clamp(_settings.Current.CrewChiefRaceRadioSensitivity, 0.10, 0.90);
                if (e.Result == null || e.Result.Confidence < minimumConfidence)
                    return;
                var command = Classify(e.Result.Text, e.Result.Confidence);
                if (command.Intent != RaceRadioIntent.Unknown)
                    CommandRecognized?.Invoke(this, command);
            };

        return engine;
    }

    /// <summary>
    /// Each matching phrase group adds points to an intent, and the highest total wins. For
    /// example, "how much fuel to finish" scores FuelLevel 5 and FuelToFinish 10, so the result is
    /// FuelToFinish.
    /// </summary>
    public static RaceRadioCommand Classify(string transcript, float confidence = 1f)
    {
        // Null or whitespace-only input returns Unknown with an empty transcript.
        var original = transcript?.Trim() ?? string.Empty;
        if (original.Length == 0)
            return new RaceRadioCommand(RaceRadioIntent.Unknown, original, confidence);

        var text = Normalize(original);
        var scores = new Dictionary<RaceRadioIntent, int>();

        // True when any listed word or phrase matches the normalized text under TokenOrPhrase's
        // boundary rules.
        static bool Any(string text, params string[] words) => words.Any(w => TokenOrPhrase(text, w));
        // Adds points to an intent's running total, so several groups can build up one intent.
        void Score(RaceRadioIntent i, int points) => scores[i] = scores.TryGetValue(i, out var existing) ? existing + points : points;

        var mentionsFuel = Any(text, "fuel", "gas", "petrol");
        if (mentionsFuel) Score(RaceRadioIntent.FuelLevel, 5);
        if (mentionsFuel && Any(text, "finish", "end", "make it", "good to go", "enough")) Score(RaceRadioIntent.FuelToFinish, 10);
        if (mentionsFuel && Any(text, "burn", "per lap", "usage", "using")) Score(RaceRadioIntent.FuelBurn, 9);

        if (Any(text, "best lap", "best time", "fastest lap", "fastest time", "personal best", "pb")) Score(RaceRadioIntent.BestLap, 10);
        if (Any(text, "last lap", "last time", "previous lap")) Score(RaceRadioIntent.LastLap, 10);
        if (Any(text, "position", "place am i", "what place", "running position")) Score(RaceRadioIntent.Position, 9);
        if (Any(text, "laps left", "laps remaining", "how many laps", "to go")) Score(RaceRadioIntent.LapsRemaining, 9);
        if (Any(text, "time left", "time remaining", "how much time")) Score(RaceRadioIntent.TimeRemaining, 9);
        if (Any(text, "gap ahead", "gap in front", "gap to the car ahead", "gap to him", "ahead gap")) Score(RaceRadioIntent.GapAhead, 10);
        if (Any(text, "gap behind", "gap back", "behind gap", "gap to the car behind")) Score(RaceRadioIntent.GapBehind, 10);
        if (Any(text, "who is ahead", "who's ahead", "who is in front", "car ahead", "driver ahead")) Score(RaceRadioIntent.DriverAhead, 9);
        if (Any(text, "who is behind", "who's behind", "car behind", "driver behind")) Score(RaceRadioIntent.DriverBehind, 9);
        if (Any(text, "pace", "catching", "gaining", "losing time", "speed compared", "how am i doing")) Score(RaceRadioIntent.PaceStatus, 7);
        if (Any(text, "tire", "tyre", "tires", "tyres")) Score(RaceRadioIntent.TireWear, 6);
        // Adds to the points from the tire words above: "tire wear" scores 6 + 4 = 10, while
        // "wear" alone scores 4 and falls below the threshold of 5.
        if (Any(text, "wear", "worn", "left on")) Score(RaceRadioIntent.TireWear, 4);
        if (Any(text, "damage", "damaged", "car hurt", "car okay", "car ok", "something broken")) Score(RaceRadioIntent.DamageStatus, 9);
        if (Any(text, "repair", "repairs", "fix time")) Score(RaceRadioIntent.RepairTime, 9);
        if (Any(text, "incident count", "incidents", "x count")) Score(RaceRadioIntent.IncidentCount, 9);
        if (Any(text, "flag", "race control")) Score(RaceRadioIntent.FlagStatus, 6);
        if (Any(text, "track temp", "track temperature", "surface temp")) Score(RaceRadioIntent.TrackTemperature, 10);
        if (Any(text, "air temp", "air temperature", "ambient temp")) Score(RaceRadioIntent.AirTemperature, 10);
        if (Any(text, "should i pit", "need to pit", "pit now", "when should i pit", "pit window")) Score(RaceRadioIntent.PitRecommendation, 10);
        if (Any(text, "current lap", "what lap", "lap am i on", "which lap")) Score(RaceRadioIntent.CurrentLap, 10);
        // Scored high enough to beat the generic fuel and lap groups: "how many laps of fuel"
        // gives FuelLevel 5, LapsRemaining 9 and FuelLaps 11, so FuelLaps wins.
        if (mentionsFuel && Any(text, "fuel laps", "laps of fuel", "laps left in the tank", "range")) Score(RaceRadioIntent.FuelLaps, 11);
        if (Any(text, "pit speed", "pit limit", "speed limit in pit", "pit road speed")) Score(RaceRadioIntent.PitSpeedLimit, 10);
        if (Any(text, "tire sets", "tyre sets", "sets left", "tires left", "tyres left")) Score(RaceRadioIntent.TireSets, 10);
        if (Any(text, "tow time", "how long is the tow", "tow remaining")) Score(RaceRadioIntent.TowTime, 10);
        if (Any(text, "session type", "what session", "practice qualifying race", "what are we in")) Score(RaceRadioIntent.SessionType, 8);
        if (Any(text, "strength of field", "sof")) Score(RaceRadioIntent.StrengthOfField, 10);
        if (Any(text, "what split", "split am i in", "split number")) Score(RaceRadioIntent.SplitInfo, 10);
        if (Any(text, "weather", "wind", "humidity", "conditions")) Score(RaceRadioIntent.WeatherSummary, 6);

        if (scores.Count == 0)
            return new RaceRadioCommand(RaceRadioIntent.Unknown, original, confidence);

        // The sort is stable, so when two totals tie, the entry that comes first in the
        // dictionary's enumeration wins.
        var best = scores.OrderByDescending(x => x.Value).First();
        // A winning total below 5 is treated as not understood.
        return best.Value >= 5
            ? new RaceRadioCommand(best.Key, original, confidence)
            : new RaceRadioCommand(RaceRadioIntent.Unknown, original, confidence);
    }

    /// <summary>
    /// Lowercases, expands common contractions, turns every run of characters other than a-z, 0-9,
    /// '+', '#', '.' and space into a single space, then collapses the whitespace. For example,
    /// "What's my GAP-ahead?" becomes "what is my gap ahead".
    /// </summary>
    private static string Normalize(string text)
    {
        text = text.ToLowerInvariant().Replace("what's", "what is").Replace("who's", "who is").Replace("i've", "i have");
        text = Regex.Replace(text, "[^a-z0-9+#. ]+", " ");
        return Regex.Replace(text, "\\s+", " ").Trim();
    }

    /// <summary>
    /// Phrases are normalized the same way as the transcript, so "who's ahead" matches "who is
    /// ahead". A single word must stand alone, so "end" does not match inside "spend". A phrase of
    /// several words is found by ordinal substring search.
    /// </summary>
    private static bool TokenOrPhrase(string text, string phrase)
    {
        phrase = Normalize(phrase);
        if (!phrase.Contains(' '))
            return Regex.IsMatch(text, $@"(?<![a-z0-9]){Regex.Escape(phrase)}(?![a-z0-9])");
        return text.Contains(phrase, StringComparison.Ordinal);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct JOYINFOEX
    {
        public uint dwSize;
        public uint dwFlags;
        public uint dwXpos;
        public uint dwYpos;
        public uint dwZpos;
        public uint dwRpos;
        public uint dwUpos;
        public uint dwVpos;
        public uint dwButtons;
        public uint dwButtonNumber;
        public uint dwPOV;
        public uint dwReserved1;
        public uint dwReserved2;
        public static JOYINFOEX Create() => new() { dwSize = (uint)Marshal.SizeOf<JOYINFOEX>() };
    }

    /// <summary>
    /// Reports the first control held down on any of the first 16 joysticks: the lowest-numbered
    /// button, otherwise a POV hat direction. Devices are scanned in order, the string is 1-based,
    /// such as "JOY1BTN3" or "JOY2POVLEFT", and any failure simply returns false.
    /// </summary>
    public static bool TryGetPressedControllerBinding(out string binding)
    {
        binding = string.Empty;
        try
        {
            var count = Math.Min((int)joyGetNumDevs(), 16);
            for (var i = 0; i < count; i++)
            {
                var state = JOYINFOEX.Create();
                state.dwFlags = JOY_RETURNBUTTONS | JOY_RETURNPOV;
                if (joyGetPosEx((uint)i, ref state) != JOYERR_NOERROR)
                    continue;
                if (state.dwButtons != 0)
                {
                    for (var button = 0; button < 32; button++)
                    {
                        if ((state.dwButtons & (1u << button)) != 0)
                        {
                            binding = $"JOY{i + 1}BTN{button + 1}";
                            return true;
                        }
                    }
                }
                // POV is in hundredths of a degree (0..35999) and 0xFFFF means centered. Ranges
                // are split into quarters around the compass, so 9000 is RIGHT, 27000 is LEFT and
                // 31500 wraps to UP.
                if (state.dwPOV != JOY_POVCENTERED && state.dwPOV <= 35999)
                {
                    var direction = state.dwPOV switch
                    {
                        < 4500 or >= 31500 => "UP",
                        < 13500 => "RIGHT",
                        < 22500 => "DOWN",
                        _ => "LEFT"
                    };
                    binding = $"JOY{i + 1}POV{direction}";
                    return true;
                }
            }
        }
        catch
        {
            // Detection remains available during the next poll if Windows declines the query.
        }
        return false;
    }

    /// <summary>
    /// Parses "JOY&lt;n&gt;BTN&lt;m&gt;" or "JOY&lt;n&gt;POV&lt;dir&gt;" and queries device n-1
    /// directly. For example, "JOY2BTN5" reads device 1 and tests mask 1&lt;&lt;4. The POV ranges
    /// match TryGetPressedControllerBinding, so a captured binding reads back as pressed.
    /// </summary>
    private static bool IsControllerBindingDown(string part)
    {
        var match = Regex.Match(part, @"^JOY(?<joy>\d+)(?:BTN(?<btn>\d+)|POV(?<pov>UP|RIGHT|DOWN|LEFT))$", RegexOptions.IgnoreCase);
        if (!match.Success || !int.TryParse(match.Groups["joy"].Value, out var joyIndex) || joyIndex < 1)
            return false;
        var state = JOYINFOEX.Create();
        state.dwFlags = JOY_RETURNBUTTONS | JOY_RETURNPOV;
        if (joyGetPosEx((uint)(joyIndex - 1), ref state) != JOYERR_NOERROR)
            return false;
        if (match.Groups["btn"].Success)
        {
            if (!int.TryParse(match.Groups["btn"].Value, out var button) || button < 1 || button > 32)
                return false;
            return (state.dwButtons & (1u << (button - 1))) != 0;
        }
        var direction = match.Groups["pov"].Value.ToUpperInvariant();
        if (state.dwPOV == JOY_POVCENTERED || state.dwPOV > 35999)
            return false;
        return direction switch
        {
            "UP" => state.dwPOV is < 4500 or >= 31500,
            "RIGHT" => state.dwPOV is >= 4500 and < 13500,
            "DOWN" => state.dwPOV is >= 13500 and < 22500,
            "LEFT" => state.dwPOV is >= 22500 and < 31500,
            _ => false
        };
    }

    /// <summary>
    /// A binding such as "CTRL+SHIFT+F9" is split on '+', and every part must be down at the same
    /// time. A null or empty binding falls back to F9. Because '+' is the separator, the plus key
    /// is written as "PLUS".
    /// </summary>
    private static bool IsHotkeyDown(string binding)
    {
        var parts = (binding ?? "F9").Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            parts = new[] { "F9" };
        foreach (var part in parts)
        {
            if (!IsBindingPartDown(part.ToUpperInvariant()))
                return false;
        }
        return true;
    }

    private const uint JOYERR_NOERROR = 0;
    private const uint JOY_RETURNBUTTONS = 0x80;
    private const uint JOY_RETURNPOV = 0x00000040;
    /// <summary>
    /// Value that joyGetPosEx reports in dwPOV when the hat is centered.
    /// </summary>
    private const uint JOY_POVCENTERED = 0xFFFF;

    [DllImport("winmm.dll")]
    private static extern uint joyGetNumDevs();

    [DllImport("winmm.dll")]
    private static extern uint joyGetPosEx(uint uJoyID, ref JOYINFOEX pji);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Generic modifiers accept either the left or right key. Named keys map to Windows virtual-key
    /// codes, and anything else goes to VirtualKeyFromWpfName, where 0 means the key can never be
    /// pressed.
    /// </summary>
    private static bool IsBindingPartDown(string part)
    {
        if (part.StartsWith("JOY", StringComparison.OrdinalIgnoreCase))
            return IsControllerBindingDown(part);

        if (part is "CTRL") return KeyDown(0xA2) || KeyDown(0xA3);
        if (part is "ALT") return KeyDown(0xA4) || KeyDown(0xA5);
        if (part is "SHIFT") return KeyDown(0xA0) || KeyDown(0xA1);
        if (part is "WIN") return KeyDown(0x5B) || KeyDown(0x5C);
        var vk = part switch
        {
            "MOUSE1" => 0x01,
            "MOUSE2" => 0x02,
            "MOUSE3" => 0x04,
            "MOUSE4" => 0x05,
            "MOUSE5" => 0x06,
            "LEFTCTRL" => 0xA2,
            "RIGHTCTRL" => 0xA3,
            "LEFTALT" => 0xA4,
            "RIGHTALT" => 0xA5,
            "LEFTSHIFT" => 0xA0,
            "RIGHTSHIFT" => 0xA1,
            "LEFTWIN" => 0x5B,
            "RIGHTWIN" => 0x5C,
            "SPACE" => 0x20,
            "ENTER" => 0x0D,
            "TAB" => 0x09,
            "CAPSLOCK" => 0x14,
            "PLUS" => 0xBB,
            "MINUS" => 0xBD,
            "COMMA" => 0xBC,
            "PERIOD" => 0xBE,
            "SLASH" => 0xBF,
            "SEMICOLON" => 0xBA,
            "QUOTE" => 0xDE,
            "LBRACKET" => 0xDB,
            "RBRACKET" => 0xDD,
            "BACKSLASH" => 0xDC,
            "TILDE" => 0xC0,
            _ => VirtualKeyFromWpfName(part)
        };
        return vk > 0 && KeyDown(vk);
    }

    /// <summary>
    /// F1..F24 map straight to 0x70..0x87, so F9 gives 0x70 + 8 = 0x78. Other names are parsed
    /// case-insensitively as WPF Key members and converted with KeyInterop.
    /// </summary>
    private static int VirtualKeyFromWpfName(string name)
    {
        if (name.Length >= 2 && name[0] == 'F' && int.TryParse(name[1..], out var f) && f is >= 1 and <= 24)
            return 0x70 + f - 1;
        try
        {
            if (Enum.TryParse<System.Windows.Input.Key>(name, true, out var key))
                return System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
        }
        catch
        {
            // Unknown custom keys simply never trigger.
        }
        return 0;
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is physically down.
    /// </summary>
    private static bool KeyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>
    /// _disposed is set before Stop so timer ticks and capture starts that check it during teardown
    /// return early; a repeated Dispose returns immediately.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }

    /// <summary>
    /// Forward-only stream between NAudio callbacks, which add chunks, and the speech engine, which
    /// reads them. Read waits for data and reports the end of the stream (0 bytes) only after
    /// Complete has been called and the queue is empty.
    /// </summary>
    private sealed class BlockingAudioStream : Stream
    {
        private readonly BlockingCollection<byte[]> _chunks = new(new ConcurrentQueue<byte[]>());
        private byte[]? _current;
        private int _offset;

        public void WriteChunk(byte[] bytes)
        {
            // Chunks arriving after Complete are dropped rather than added to a collection that no
            // longer accepts items.
            if (!_chunks.IsAddingCompleted)
                _chunks.Add(bytes);
        }

        public void Complete()
        {
            if (!_chunks.IsAddingCompleted)
                _chunks.CompleteAdding();
        }

        /// <summary>
        /// Waits in 250 ms slices until a chunk arrives, then returns after copying from that
        /// single chunk even if count is larger. A 4,096-byte request against a 1,280-byte chunk
        /// returns 1,280, and the next call continues from _offset.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            var copied = 0;
            while (copied < count)
            {
                if (_current == null || _offset >= _current.Length)
                {
                    if (!_chunks.TryTake(out _current, 250))
                    {
                        if (_chunks.IsCompleted)
                            break;
                        continue;
                    }
                    _offset = 0;
                }

                var toCopy = Math.Min(count - copied, _current.Length - _offset);
                Buffer.BlockCopy(_current, _offset, buffer, offset + copied, toCopy);
                _offset += toCopy;
                copied += toCopy;
                if (copied > 0)
                    break;
            }
            return copied;
        }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => 0; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
