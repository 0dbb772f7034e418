/*
 * Keeps the list of session records as compact JSON in a primary file and a backup copy, and
 * routes every public operation through one semaphore so that loads and read-modify-write updates
 * never interleave. Each public method takes the gate and calls LoadCoreAsync, which tries the
 * primary, then the backup, then the in-memory last-known-good list, and then writes through
 * SaveCoreAsync. SaveCoreAsync sorts by date, caps each lap's telemetry, writes the primary and
 * then the backup, and refreshes that cache. A load can itself write: trimmed or oversized primary
 * data is rewritten, and a recovery from the backup restores the primary.
 */
using System.IO;
using System.Text.Json;
using System.Threading;
using SelreFen.Models;

namespace SelreFen.Services;

public sealed class SessionStorageService
{
    // Session records can be intentionally large after a race: every completed
    // lap contains a replay buffer plus incidents and splits. Keep the ceiling
    // high enough for a full season while still preventing an accidental
    // pointer to an enormous file.
    private const long MaxSessionDatabaseReadBytes = 256L * 1024 * 1024;
    /// <summary>
    /// A primary file larger than this is rewritten after any successful load, even when no replay
    /// buffer had to be trimmed.
    /// </summary>
    private const long RewriteThresholdBytes = 8L * 1024 * 1024;

    // Stored replay buffers are compacted so one verbose lap cannot cause
    // multi-megabyte rewrites on every later save.
    private const int MaxPersistedTelemetrySamplesPerLap = 120;

    private readonly string _filePath;
    private readonly string _backupPath;
    /// <summary>
    /// Set once a read succeeds, a save completes or no file exists. From then on, failed reads
    /// return _lastKnownGood instead of throwing, and LoadAsync no longer swallows IOException.
    /// </summary>
    private bool _cacheInitialized;
    /// <summary>
    /// A single permit, so LoadCoreAsync and SaveCoreAsync run only while a public method holds it.
    /// SemaphoreSlim is not reentrant, so the core methods must never call the public ones.
    /// </summary>
    private readonly SemaphoreSlim _ioGate = new(1, 1);
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// The list from the most recent successful read or write. LoadCoreAsync returns it by
    /// reference, so every caller copies it with ToList before changing it.
    /// </summary>
    private List<SessionRecord> _lastKnownGood = [];

    public SessionStorageService()
    {
        SecurityPolicy.EnsureDataRoot();
        _filePath = SecurityPolicy.DataPath("sessions.json");
        _backupPath = SecurityPolicy.DataPath("sessions.backup.json");
    }

    public async Task<IReadOnlyList<SessionRecord>> LoadAsync()
    {
        await _ioGate.WaitAsync();
        try
        {
            // Copied so callers can never add to or remove from the cached list.
            return (await LoadCoreAsync()).ToList();
        }
        catch (IOException) when (!_cacheInitialized)
        {
            // Readers see no sessions while the stored files cannot be read; writers get the error.
            return [];
        }
        finally
        {
            _ioGate.Release();
        }
    }

    public async Task SaveAsync(IEnumerable<SessionRecord> sessions)
    {
        await _ioGate.WaitAsync();
        try
        {
            await SaveCoreAsync(sessions);
        }
        finally
        {
            _ioGate.Release();
        }
    }

    public async Task UpsertAsync(SessionRecord session)
    {
        ArgumentNullException.ThrowIfNull(session);
        await _ioGate.WaitAsync();
        try
        {
            var existing = (await LoadCoreAsync()).ToList();
            var previous = existing.FirstOrDefault(x => x.Id == session.Id);
            // An operator's reviewed split is deliberately durable.  Completion
            // rewrites enrich lap/incident data, but must not let a later
            // empty/stale rediscovery reset the split back to unknown.
            if (previous?.SplitManuallyEdited == true && !session.SplitManuallyEdited)
            {
                session.SplitNumber = previous.SplitNumber;
                session.SplitCount = previous.SplitCount;
                session.SplitConfirmedByUser = previous.SplitConfirmedByUser;
                session.SplitManuallyEdited = true;
            }
            // Removes every record with this Id, duplicates included, before appending the new
            // one, so each Id is stored once after the save.
            existing.RemoveAll(x => x.Id == session.Id);
            existing.Add(session);
            await SaveCoreAsync(existing.OrderByDescending(x => x.Date));
        }
        finally
        {
            _ioGate.Release();
        }
    }

    /// <summary>
    /// Persists an operator's verified race split.  Split 0 with count 0
    /// explicitly clears a prior assumption; out-of-range values are rejected.
    /// </summary>
    public async Task<bool> SetVerifiedSplitAsync(Guid sessionId, int number, int count)
    {
        // For example, (2,3) passes and (0,0) clears the split. (0,3) fails because a zero number
        // needs a zero count, and (4,3) fails because the number exceeds the count. (3,0) passes
        // because the number-versus-count check only applies when the count is positive.
        if (number < 0 || count < 0 || number > 9999 || count > 9999 ||
            (number == 0 && count != 0) ||
            (count > 0 && number > count))
            throw new ArgumentOutOfRangeException(nameof(number), "Invalid result split.");

        await _ioGate.WaitAsync();
        try
        {
            var list = (await LoadCoreAsync()).ToList();
            // Incomplete checkpoint records never match, so both they and unknown ids give false.
            var record = list.FirstOrDefault(x => x.Id == sessionId && !x.IsIncomplete);
            if (record is null) return false;

            record.SplitNumber = number;
            record.SplitCount = count;
            // A cleared split is not confirmed. SplitManuallyEdited is still set, so UpsertAsync
            // keeps the cleared value.
            record.SplitConfirmedByUser = number > 0;
            record.SplitManuallyEdited = true;
            await SaveCoreAsync(list);
            return true;
        }
        finally
        {
            _ioGate.Release();
        }
    }


    public async Task UpsertCheckpointAsync(SessionRecord checkpoint)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        // A null LapRecords yields a null Count, which is not 1, so it is rejected here as well.
        if (!checkpoint.IsIncomplete || checkpoint.LapRecords?.Count != 1)
            throw new ArgumentException("A checkpoint must contain exactly one completed lap.", nameof(checkpoint));

        await _ioGate.WaitAsync();
        try
        {
            var list = (await LoadCoreAsync()).ToList();
            var existing = list.FirstOrDefault(x => x.Id == checkpoint.Id);
            // Once a completed record exists, later checkpoints for that Id are ignored without
            // error.
            if (existing is not null && !existing.IsIncomplete) return;

            if (existing is null)
            {
                existing = checkpoint;
                list.Add(existing);
            }
            else
            {
                var lap = checkpoint.LapRecords[0];
                // A lap number that is already stored keeps its first record. A repeated
                // checkpoint then only adds its incidents, field strength, split and driver name.
                if (existing.LapRecords.All(x => x.LapNumber != lap.LapNumber))
                    existing.LapRecords.Add(lap);
                // Max keeps these counts from going backwards when checkpoints arrive out of
                // order.
                existing.Incidents = Math.Max(existing.Incidents, checkpoint.Incidents);
                existing.StrengthOfField = Math.Max(existing.StrengthOfField, checkpoint.StrengthOfField);
                if (checkpoint.SplitNumber > 0) existing.SplitNumber = checkpoint.SplitNumber;
                if (checkpoint.SplitCount > 0) existing.SplitCount = checkpoint.SplitCount;
                if (!string.IsNullOrWhiteSpace(checkpoint.DriverName)) existing.DriverName = checkpoint.DriverName;
            }

            // All summary figures are recomputed from every stored lap with a positive time, not
            // updated incrementally.
            var valid = existing.LapRecords.Where(x => x.LapTime > 0).ToList();
            existing.Laps = valid.Count;
            existing.BestLap = valid.Count > 0 ? valid.Min(x => x.LapTime) : 0;
            existing.AverageLap = valid.Count > 0 ? valid.Average(x => x.LapTime) : 0;
            var withFuel = valid.Where(x => x.FuelUsedGallons > 0).ToList();
            existing.AverageFuelPerLap = withFuel.Count > 0 ? withFuel.Average(x => x.FuelUsedGallons) : 0;
            if (valid.Count > 1 && existing.AverageLap > 0)
            {
                var variance = valid.Average(x => Math.Pow(x.LapTime - existing.AverageLap, 2));
                // For laps of 90 and 92 the average is 91 and the variance 1, giving 100 -
                // 1/91*1000, about 89.0. A spread of 10% of the average or more clamps to 0.
                existing.Consistency = Math.Clamp(100 - Math.Sqrt(variance) / existing.AverageLap * 1000, 0, 100);
            }
            else existing.Consistency = valid.Count == 1 ? 100 : 0;
            // Appended laps may arrive out of order, so the list is re-sorted by lap number before
            // saving.
            existing.LapRecords.Sort((a, b) => a.LapNumber.CompareTo(b.LapNumber));
            await SaveCoreAsync(list);
        }
        finally { _ioGate.Release(); }
    }

    private async Task<IReadOnlyList<SessionRecord>> LoadCoreAsync()
    {
        var primary = await TryReadAsync(_filePath, "primary");
        if (primary is not null)
        {
            // The cache is updated before any rewrite, so a failed rewrite throws but still leaves
            // the read data cached.
            _lastKnownGood = primary.Sessions;
            _cacheInitialized = true;
            if (primary.NeedsRewrite)
            {
                await SaveCoreAsync(primary.Sessions);
                App.WriteDiagnostic($"Session storage compacted {primary.Sessions.Count} session(s) after loading legacy data.");
            }
            return primary.Sessions;
        }

        var backup = await TryReadAsync(_backupPath, "backup");
        if (backup is not null)
        {
            _lastKnownGood = backup.Sessions;
            _cacheInitialized = true;
            App.WriteDiagnostic($"Session storage recovered {backup.Sessions.Count} session(s) from backup.");
            // Restores the primary from the backup. The backup is also rewritten with the same
            // content.
            await SaveCoreAsync(backup.Sessions);
            return backup.Sessions;
        }

        if (_cacheInitialized)
        {
            App.WriteDiagnostic($"Session storage read failed; retaining {_lastKnownGood.Count} last-known-good session(s) in memory.");
            return _lastKnownGood;
        }

        // Files that are there but could not be read are not an empty store: nothing is cached, and
        // the save that called this fails rather than overwrite them with nothing.
        if (File.Exists(_filePath) || File.Exists(_backupPath))
            throw new IOException("Stored sessions could not be read, so they are left untouched.");

        // Neither file exists, so this is a genuinely empty store.
        _cacheInitialized = true;
        _lastKnownGood = [];
        return _lastKnownGood;
    }

    private async Task<ReadResult?> TryReadAsync(string path, string label)
    {
        // A missing file returns null without a diagnostic. Every other failure, whether the path
        // check, the size ceiling or malformed JSON, is logged below and also returns null, so the
        // caller falls through to the next source.
        if (!File.Exists(path)) return null;
        try
        {
            var safePath = SecurityPolicy.EnsureUnderDataRoot(path);
            var info = new FileInfo(safePath);
            if (info.Length > MaxSessionDatabaseReadBytes)
                throw new InvalidDataException("Session database exceeds the defensive read ceiling.");
            await using var stream = new FileStream(safePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, useAsync: true);
            // A JSON null document deserializes to null and becomes an empty list.
            var sessions = await JsonSerializer.DeserializeAsync<List<SessionRecord>>(stream, _jsonOptions) ?? [];
            var compacted = CompactForStorage(sessions);
            // The sessions were already trimmed in place by CompactForStorage, so the result holds
            // the compacted data.
            return new ReadResult(sessions, compacted || info.Length > RewriteThresholdBytes);
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic($"Session storage {label} read failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private async Task SaveCoreAsync(IEnumerable<SessionRecord> sessions)
    {
        // ToList gives a private list, but compaction still changes the caller's record objects,
        // because their Telemetry lists are replaced.
        var stable = sessions.OrderByDescending(x => x.Date).ToList();
        CompactForStorage(stable);
        var json = JsonSerializer.Serialize(stable, _jsonOptions);
        // If the primary write throws, the backup and cache stay unchanged and the exception
        // reaches the caller. A backup failure is only logged, so the backup can lag behind the
        // primary.
        await SecurityPolicy.AtomicWriteTextAsync(_filePath, json);

        try
        {
            await SecurityPolicy.AtomicWriteTextAsync(_backupPath, json);
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Session storage backup write failed: " + ex.GetType().Name + ": " + ex.Message);
        }

        _lastKnownGood = stable;
        _cacheInitialized = true;
    }

    /// <summary>
    /// The stable database stores only a bounded replay trace per lap.
    /// Returns true when at least one buffer was reduced so the next
    /// successful startup pass can proactively rewrite old inflated records.
    /// </summary>
    private static bool CompactForStorage(List<SessionRecord> sessions)
    {
        var changed = false;
        foreach (var session in sessions)
        {
            // Null lap and telemetry lists are normalized to empty without counting as a change,
            // so they alone trigger no rewrite.
            session.LapRecords ??= [];
            foreach (var lap in session.LapRecords)
            {
                lap.Telemetry ??= [];
                if (lap.Telemetry.Count <= MaxPersistedTelemetrySamplesPerLap) continue;
                lap.Telemetry = EvenlyDownsample(lap.Telemetry, MaxPersistedTelemetrySamplesPerLap);
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Evenly selects samples across the full lap, always keeping the first
    /// and last sample.
    /// </summary>
    private static List<TelemetrySample> EvenlyDownsample(
        IReadOnlyList<TelemetrySample> source,
        int maxSamples)
    {
        // Short buffers are returned as a copy.
        if (source.Count <= maxSamples) return source.ToList();
        // When maxSamples is 1 or less, only the first sample is kept.
        if (maxSamples <= 1) return [source[0]];

        var selected = new List<TelemetrySample>(maxSamples);
        var lastSourceIndex = source.Count - 1;
        for (var i = 0; i < maxSamples; i++)
        {
            // For 241 samples capped at 120, the step is 240/119, about 2.017. So i=1 maps to 2
            // and i=119 to 240. Whenever the source is longer than the cap, the step exceeds 1, so
            // the chosen indices are distinct and increasing.
            var sourceIndex = (int)Math.Round(
                (double)i * lastSourceIndex / (maxSamples - 1));
            selected.Add(source[sourceIndex]);
        }
        return selected;
    }

    /// <summary>
    /// NeedsRewrite is true when a buffer was trimmed or the file exceeded RewriteThresholdBytes.
    /// </summary>
    private sealed record ReadResult(
        List<SessionRecord> Sessions,
        bool NeedsRewrite);
}
