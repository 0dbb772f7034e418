/*
 * Speaks queued cues one at a time on a dedicated background thread. SpeakCue and TrySpeakExactCue
 * build an Utterance, fixing its clip path from the profile current at that moment, and Enqueue
 * inserts it under _gate and pulses the worker. Run waits on the same monitor and either takes the
 * head of _pending or, when the requested profile differs from the applied one, reapplies the
 * voice first. Play streams the WAV or freshly synthesized PCM through optional radio filtering
 * and gain while other programs are ducked. Queue, settings and current item are guarded by _gate;
 * _stopPlaying is volatile so Play's polling loop sees stop requests without the lock.
 */
using System.IO;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SelreFen.Models;

namespace SelreFen.Services;

/// <summary>
/// Speaks race engineer and spotter cues on one background thread: a recorded clip from
/// Assets/RaceEngineer/&lt;profile&gt;/&lt;cue&gt;.wav when there is one, otherwise the text through
/// the Windows voice the profile picks. Priority cues go ahead of the queue; while a cue plays,
/// other programs' audio is lowered by the voice priority percentage.
/// </summary>
public sealed class RaceEngineerVoiceService : IDisposable
{
    /// <summary>
    /// Used both for the synthesizer's output format and for the raw stream that reads it back, so
    /// the two always agree; if they differed, speech would play at the wrong speed and pitch.
    /// </summary>
    private const int SpeechSampleRate = 22050;

    /// <summary>
    /// A null ClipPath means Text is synthesized. The path is fixed when the cue is queued, so a
    /// later profile change does not redirect cues already waiting.
    /// </summary>
    private sealed record Utterance(RaceEngineerCue Cue, string Text, string? ClipPath, bool Priority);

    private readonly object _gate = new();
    private readonly List<Utterance> _pending = new();
    private readonly Thread _worker;
    private SpeechSynthesizer? _synth;
    /// <summary>
    /// _voiceProfile is the profile asked for and _appliedProfile the one the synthesizer was last
    /// set to; the worker reapplies whenever they differ.
    /// </summary>
    private CrewChiefVoiceProfile _voiceProfile;
    private CrewChiefVoiceProfile? _appliedProfile;
    private double _voicePriority;
    private double _voiceGainPercent;
    private bool _radioFxEnabled;
    /// <summary>
    /// Set and cleared by the worker under _gate so StopSpotterPlayback can see which cue is
    /// sounding.
    /// </summary>
    private Utterance? _playing;
    /// <summary>
    /// Reset as each utterance is dequeued, so a stop request only ends the cue that was playing
    /// when it was made.
    /// </summary>
    private volatile bool _stopPlaying;
    private bool _disposed;

    /// <summary>
    /// Set once by the worker after the synthesizer exists; if creation fails it stays false, the
    /// worker loop never runs and Enqueue drops every cue.
    /// </summary>
    public bool IsAvailable { get; private set; }
    public string VoiceName { get; private set; } = "—";
    /// <summary>
    /// Raised on the worker thread, once after the startup attempt (success or failure) and after
    /// every profile reapply.
    /// </summary>
    public event EventHandler? StatusChanged;

    public RaceEngineerVoiceService(double voicePriority, double voiceGainPercent, bool radioFxEnabled, CrewChiefVoiceProfile voiceProfile)
    {
        _voicePriority = voicePriority;
        _voiceGainPercent = voiceGainPercent;
        _radioFxEnabled = radioFxEnabled;
        _voiceProfile = voiceProfile;
        // All synthesizer work happens on this thread; being a background thread it does not keep
        // the process alive.
        _worker = new Thread(Run) { IsBackground = true, Name = "Race Engineer voice" };
        _worker.Start();
    }

    public void SpeakCue(RaceEngineerCue cue, string text, bool priority = false)
        => Enqueue(new Utterance(cue, text, HasExactCue(cue) ? ExactCuePath(cue) : null, priority));

    /// <summary>
    /// Plays the cue's recorded clip and returns true; without a clip nothing is spoken.
    /// </summary>
    public bool TrySpeakExactCue(RaceEngineerCue cue, string text, bool priority = false)
    {
        if (!HasExactCue(cue)) return false;
        Enqueue(new Utterance(cue, text, ExactCuePath(cue), priority));
        return true;
    }

    public bool HasExactCue(RaceEngineerCue cue) => File.Exists(ExactCuePath(cue));

    public void ClearPending()
    {
        // Only waiting cues are dropped; the one playing runs to its end.
        lock (_gate) _pending.Clear();
    }

    public void StopSpotterPlayback()
    {
        // A non-spotter cue is never cut; Play notices the flag within about 10 ms. Queued cues
        // stay.
        lock (_gate)
            if (_playing is not null && IsSpotterCue(_playing.Cue)) _stopPlaying = true;
    }

    /// <summary>
    /// Play copies these at the start of each cue, so a change takes effect from the next cue.
    /// </summary>
    public void SetVoicePriority(double value) { lock (_gate) _voicePriority = value; }
    public void SetVoiceGainPercent(double value) { lock (_gate) _voiceGainPercent = value; }
    public void SetRadioFxEnabled(bool enabled) { lock (_gate) _radioFxEnabled = enabled; }

    public void SetVoiceProfile(CrewChiefVoiceProfile profile)
    {
        lock (_gate)
        {
            _voiceProfile = profile;
            // Wakes an idle worker so the new voice is applied even with nothing queued.
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// For profile Deep and a cue named X this gives &lt;base&gt;/Assets/RaceEngineer/Deep/X.wav;
    /// enum names are used exactly as written.
    /// </summary>
    private string ExactCuePath(RaceEngineerCue cue)
        => Path.Combine(AppContext.BaseDirectory, "Assets", "RaceEngineer", _voiceProfile.ToString(), cue + ".wav");

    /// <summary>
    /// A cue counts as spotter purely by its enum name starting with "Spotter".
    /// </summary>
    private static bool IsSpotterCue(RaceEngineerCue cue) => cue.ToString().StartsWith("Spotter", StringComparison.Ordinal);

    private void Enqueue(Utterance utterance)
    {
        lock (_gate)
        {
            // Cues are silently dropped after Dispose, and before or without a working
            // synthesizer.
            if (_disposed || !IsAvailable) return;
            // Priority cues go behind earlier priority cues and ahead of everything else.
            var index = utterance.Priority ? _pending.FindIndex(x => !x.Priority) : -1;
            // Example: with [P1, N1, N2] a new priority P2 finds index 1 and gives [P1, P2, N1,
            // N2]; when no normal cue is waiting, FindIndex gives -1 and the cue is appended.
            _pending.Insert(index < 0 ? _pending.Count : index, utterance);
            Monitor.PulseAll(_gate);
        }
    }

    private void Run()
    {
        try
        {
            // The synthesizer is created on this thread and used only here.
            _synth = new SpeechSynthesizer();
            ApplyVoiceProfile();
            IsAvailable = true;
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Race Engineer voice unavailable: " + ex.GetType().Name + ": " + ex.Message);
        }
        // Raised on failure too, so listeners can read IsAvailable and VoiceName either way.
        StatusChanged?.Invoke(this, EventArgs.Empty);

        while (IsAvailable)
        {
            Utterance? next = null;
            lock (_gate)
            {
                // Sleeps until there is work: disposal, a queued cue or a profile change. The loop
                // rechecks after each wake.
                while (!_disposed && _pending.Count == 0 && _appliedProfile == _voiceProfile)
                    Monitor.Wait(_gate);
                // Leaves the outer loop; anything still queued was cleared by Dispose.
                if (_disposed) break;
                // A profile change wins over queued cues: next stays null, the voice is reapplied,
                // and the cue plays on the following pass in the new voice.
                if (_appliedProfile == _voiceProfile)
                {
                    next = _pending[0];
                    _pending.RemoveAt(0);
                    _playing = next;
                    _stopPlaying = false;
                }
            }

            try
            {
                if (next is null)
                {
                    ApplyVoiceProfile();
                    StatusChanged?.Invoke(this, EventArgs.Empty);
                }
                else Play(next);
            }
            catch (Exception ex) { App.WriteDiagnostic($"Race Engineer voice cue {next?.Cue.ToString() ?? "profile"} failed: {ex.Message}"); }
            // Cleared so a later StopSpotterPlayback cannot flag a cue that has already finished.
            lock (_gate) _playing = null;
        }

        // Runs after disposal or when startup failed; if the synthesizer was created but
        // ApplyVoiceProfile threw, it is still disposed here.
        _synth?.Dispose();
    }

    /// <summary>
    /// Picks the first installed voice of the profile's gender and accent, then of its gender,
    /// then the system default; Deep speaks slower and Clear faster.
    /// </summary>
    private void ApplyVoiceProfile()
    {
        var profile = _voiceProfile;
        // Recorded before voice selection, so if selection throws the worker does not retry the
        // same profile forever.
        _appliedProfile = profile;
        // Rate is the synthesizer's -10..10 scale, so -1 and 1 are slight shifts; any other
        // profile value gives a US male voice at normal speed.
        var (gender, culture, rate) = profile switch
        {
            CrewChiefVoiceProfile.Deep => (VoiceGender.Male, "en-US", -1),
            CrewChiefVoiceProfile.Clear => (VoiceGender.Male, "en-US", 1),
            CrewChiefVoiceProfile.SystemFemale => (VoiceGender.Female, "en-US", 0),
            CrewChiefVoiceProfile.BritishMale => (VoiceGender.Male, "en-GB", 0),
            CrewChiefVoiceProfile.BritishFemale => (VoiceGender.Female, "en-GB", 0),
            _ => (VoiceGender.Male, "en-US", 0)
        };
        var voices = _synth!.GetInstalledVoices().Where(x => x.Enabled).Select(x => x.VoiceInfo).ToList();
        // Example: BritishFemale with no en-GB female but an en-US female installed picks the US
        // voice. With no voice of that gender, SelectVoice is skipped and the synthesizer keeps
        // whichever voice it already had.
        var voice = voices.FirstOrDefault(x => x.Gender == gender && x.Culture.Name.Equals(culture, StringComparison.OrdinalIgnoreCase))
                    ?? voices.FirstOrDefault(x => x.Gender == gender);
        if (voice is not null) _synth.SelectVoice(voice.Name);
        _synth.Rate = rate;
        // Reports the voice actually in use, not the one asked for.
        VoiceName = _synth.Voice.Name;
    }

    private void Play(Utterance utterance)
    {
        double priority, gain;
        bool radioFx;
        // A snapshot under the lock, so settings changed during a cue apply to the next one.
        lock (_gate) (priority, gain, radioFx) = (_voicePriority, _voiceGainPercent, _radioFxEnabled);

        using var source = utterance.ClipPath is not null ? new WaveFileReader(utterance.ClipPath) : Synthesize(utterance.Text);
        var samples = source.ToSampleProvider();
        // Built anew for every cue, so filter state never carries from one cue into the next.
        if (radioFx) samples = new RadioFxSampleProvider(samples);
        using var output = new WaveOutEvent { DesiredLatency = 80 };
        // Gain is a percentage mapped to 0..1: 75 gives 0.75, 150 is clamped to 1 so it never
        // amplifies, and negatives give silence.
        output.Init(new VolumeSampleProvider(samples) { Volume = (float)Math.Clamp(gain / 100.0, 0, 1) });

        // Ducking starts just before playback; the finally block restores levels even when
        // playback throws.
        var ducked = DuckOtherAudio(priority);
        try
        {
            output.Play();
            // Ends when the audio finishes or when StopSpotterPlayback or Dispose sets the flag.
            while (output.PlaybackState == PlaybackState.Playing && !_stopPlaying)
                Thread.Sleep(10);
            output.Stop();
        }
        finally
        {
            foreach (var (volume, level) in ducked)
                try { volume.Volume = level; } catch { }
        }
    }

    private WaveStream Synthesize(string text)
    {
        // The whole text is synthesized into memory first, so playback starts only after Speak
        // returns.
        var pcm = new MemoryStream();
        _synth!.SetOutputToAudioStream(pcm, new SpeechAudioFormatInfo(SpeechSampleRate, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
        _synth.Speak(text);
        // Detaches the synthesizer from the stream before it is read back.
        _synth.SetOutputToNull();
        pcm.Position = 0;
        // The stream is headerless 16-bit mono PCM, so its format is given here and must match the
        // one set above.
        return new RawSourceWaveStream(pcm, new WaveFormat(SpeechSampleRate, 16, 1));
    }

    /// <summary>
    /// Lowers every other program's audio session on the default output by the priority
    /// percentage and returns the levels to restore; 0% leaves them alone.
    /// </summary>
    private static List<(SimpleAudioVolume Volume, float Level)> DuckOtherAudio(double priorityPercent)
    {
        var ducked = new List<(SimpleAudioVolume, float)>();
        if (priorityPercent <= 0) return ducked;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Only sessions on the default multimedia output device are lowered.
            var sessions = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioSessionManager.Sessions;
            for (var i = 0; i < sessions.Count; i++)
            {
                var session = sessions[i];
                // The system sounds session and this process's own session are skipped, so the
                // voice never ducks itself.
                if (session.IsSystemSoundsSession || session.GetProcessID == (uint)Environment.ProcessId) continue;
                var level = session.SimpleAudioVolume.Volume;
                // Example: level 0.8 at 60% gives 0.8 × 0.4 = 0.32; anything above 100% is
                // clamped, so at most the session is muted.
                session.SimpleAudioVolume.Volume = level * (float)(1 - Math.Clamp(priorityPercent, 0, 100) / 100.0);
                ducked.Add((session.SimpleAudioVolume, level));
            }
        }
        catch (Exception ex)
        {
            // Sessions lowered before the failure remain in the list and are still restored by
            // Play.
            App.WriteDiagnostic("Race Engineer audio ducking unavailable: " + ex.Message);
        }
        return ducked;
    }

    /// <summary>
    /// Only signals the worker and does not wait for it: the current cue stops, the worker sees
    /// _disposed and exits, then disposes the synthesizer.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _stopPlaying = true;
            _pending.Clear();
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Team-radio sound: a 300–3400 Hz band-pass per channel with soft clipping.
    /// </summary>
    private sealed class RadioFxSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        /// <summary>
        /// One filter pair per channel, because each biquad keeps state from the samples it has
        /// already seen.
        /// </summary>
        private readonly BiQuadFilter[] _highPass;
        private readonly BiQuadFilter[] _lowPass;

        public RadioFxSampleProvider(ISampleProvider source)
        {
            _source = source;
            var rate = source.WaveFormat.SampleRate;
            // A 300 Hz high-pass and a 3400 Hz low-pass, both with Q 0.7, at the source's own
            // sample rate.
            _highPass = Enumerable.Range(0, source.WaveFormat.Channels).Select(_ => BiQuadFilter.HighPassFilter(rate, 300, 0.7f)).ToArray();
            _lowPass = Enumerable.Range(0, source.WaveFormat.Channels).Select(_ => BiQuadFilter.LowPassFilter(rate, 3400, 0.7f)).ToArray();
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            var read = _source.Read(buffer, offset, count);
            for (var i = 0; i < read; i++)
            {
                // Interleaved samples: for stereo, even positions go to channel 0 and odd ones to
                // channel 1. The channel is counted from the start of this read, so each read must
                // begin on a frame boundary.
                var channel = i % _highPass.Length;
                var sample = _lowPass[channel].Transform(_highPass[channel].Transform(buffer[offset + i]));
                // Soft clip: small samples come out about 1.6 times larger and output never
                // exceeds ±0.8; for example 0.5 gives tanh(1) × 0.8 ≈ 0.61.
                buffer[offset + i] = MathF.Tanh(sample * 2f) * 0.8f;
            }
            return read;
        }
    }
}
