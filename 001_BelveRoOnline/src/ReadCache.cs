/*
 * Keeps up to PerMember answers per member in memory, keyed by their argument string and ordered
 * newest first. Attach binds the cache to a file, merging in entries no older than MaxAge unless
 * the file is stamped for another company. Company, Detach and Forget change that binding later,
 * and Put starts a save at most once per Every. Shown records the oldest read time presented until
 * Live clears it.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace BelveRo.Online;

/// The answers already read, kept from run to run in a compressed file, each with the
/// time it was read. A file that cannot be read reads as empty, and one written for
/// another company is not loaded.
public sealed partial class ReadCache
{
    /// <summary>
    /// Entries beyond this count are cut from the end of each member's list, which holds the oldest
    /// puts.
    /// </summary>
    public const int PerMember = 20;
    public static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan SaveEveryFlying = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <param name="time">The clock read times and ages are taken on; null is the system clock.</param>
    public ReadCache(TimeProvider? time)
    {
        _time = time ?? TimeProvider.System;
        Every = SaveEvery;
    }
    /// <summary>
    /// Member key under which the file records its company: the first entry's Arguments holds the
    /// company id as text, and this key is never loaded as an answer.
    /// </summary>
    private const string Stamp = "@stamp";

    /// How often the file is written at most.
    public TimeSpan Every { get; set; }
    /// The current time by the cache's clock.
    public DateTime UtcNow => Now;

    /// <summary>
    /// Every read time and age check goes through _time, so all of them follow the provider given.
    /// </summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// The company the file was written for, per the file itself rather than the host.
    public Guid? FileCompany { get; private set; }
    private Guid? _company;

    private readonly TimeProvider _time;
    private readonly object _gate = new(), _fileGate = new();
    private readonly Dictionary<string, List<Entry>> _members = new();
    private string? _path;
    private int _generation;
    /// <summary>
    /// Time the last save was started by SaveSoon, used to space saves out.
    /// </summary>
    private DateTime _savedUtc;
    /// <summary>
    /// Set by Put, by Attach when the file is not loaded or belongs to another company, and by a
    /// company change; cleared by Detach and Forget.
    /// </summary>
    private bool _dirty;

    /// The oldest read time among the answers shown since <see cref="Live"/> was last called.
    private DateTime? _oldestShown;
    public DateTime? OldestShownUtc { get { lock (_gate) return _oldestShown; } }

    public int Count { get { lock (_gate) return _members.Values.Sum(e => e.Count); } }

    public void Put(string member, string arguments, JsonElement value, DateTime? askedUtc = null)
    {
        lock (_gate)
        {
            // askedUtc lets a caller stamp an answer with the time it was asked instead of the
            // time it is stored.
            var read = askedUtc ?? Now;
            if (!_members.TryGetValue(member, out var kept))
                _members[member] = kept = [];
            var existing = kept.FirstOrDefault(e => e.Arguments == arguments);
            // If the kept answer was read at 12:05 and this one at 12:00, the newer answer stays
            // and nothing is marked dirty.
            if (existing is not null && existing.ReadUtc > read) return;   // the later read is kept
            kept.RemoveAll(e => e.Arguments == arguments);
            // The newest answer goes first, so with PerMember at 20 a 21st entry drops whichever
            // was put least recently.
            kept.Insert(0, new(arguments, read, value));
            if (kept.Count > PerMember) kept.RemoveRange(PerMember, kept.Count - PerMember);
            _dirty = true;
        }
        SaveSoon();
    }

    /// The saved answer shown in place of an asked one, with the time it was read.
    public Entry? Shown(string member, string arguments)
    {
        lock (_gate)
        {
            Entry? entry = null;
            if (_members.TryGetValue(member, out var kept))
                entry = kept.FirstOrDefault(e => e.Arguments == arguments);
            // Remembers the oldest answer shown.
            if (entry is not null && (_oldestShown is not { } oldest || entry.ReadUtc < oldest))
                _oldestShown = entry.ReadUtc;
            return entry;
        }
    }

    /// Starts the oldest answer shown afresh.
    public void Live() { lock (_gate) _oldestShown = null; }

    public void Attach(string path, bool load = true, Guid? company = null)
    {
        Dictionary<string, List<Entry>>? loaded = null;
        try
        {
            // Nothing is read when load is false or no file exists, and the cache then merges an
            // empty set.
            if (load && File.Exists(path))
            {
                using var input = File.OpenRead(path);
                using var gzip = new GZipStream(input, CompressionMode.Decompress);
                loaded = JsonSerializer.Deserialize<Dictionary<string, List<Entry>>>(gzip, Json);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        { loaded = null; }

        // The company the file was written for, from its stamp.
        Guid? fileCompany = loaded is not null && loaded.TryGetValue(Stamp, out var stamp) && stamp.Count > 0
            && Guid.TryParse(stamp[0].Arguments, out var c) ? c : null;
        // closer is true only when both the host company and the file stamp are known and they
        // differ; in that case nothing from the file is merged.
        var closer = company is not null && fileCompany is { } other && other != company;

        lock (_gate)
        {
            _path = path;
            _generation++;
            // For a file of another company, FileCompany takes the host's company, since the file
            // is marked to be rewritten.
            FileCompany = closer ? company : fileCompany ?? company;
            // With neither a host nor a file company, the previously set company is kept.
            _company = company ?? fileCompany ?? _company;
            if (!load || closer) _dirty = true;     // empty - rewritten with this account
            // Loaded entries read before Now minus MaxAge (14 days) are skipped.
            var oldest = Now - MaxAge;
            foreach (var (member, answers) in
                     closer ? [] : loaded ?? new Dictionary<string, List<Entry>>())
            {
                if (member == Stamp) continue;
                if (!_members.TryGetValue(member, out var kept))
                    _members[member] = kept = [];
                // Loaded entries are appended after those already in memory and only for arguments
                // not yet held, so answers put before Attach win.
                kept.AddRange(answers.Where(e => e.ReadUtc >= oldest && kept.All(k => k.Arguments != e.Arguments)));
                if (kept.Count > PerMember) kept.RemoveRange(PerMember, kept.Count - PerMember);
                if (kept.Count == 0) _members.Remove(member);
            }
        }
    }

    /// Sets the company the answers are kept for; a change marks the file to be written again.
    public void Company(Guid company)
    {
        lock (_gate)
        {
            if (_company == company) return;
            _company = company;
            _dirty = true;
        }
    }

    /// <summary>
    /// Unbinds the file and empties the cache without touching the disk; clearing _dirty leaves
    /// nothing pending.
    /// </summary>
    public void Detach()
    {
        lock (_gate)
        {
            _generation++;
            _path = null; _dirty = false;
            _oldestShown = null;
            _company = null; FileCompany = null;
            _members.Clear();
        }
    }

    /// Closes the cache and removes its file.
    public bool Forget()
    {
        string? path;
        lock (_gate)
        {
            path = _path;
            _generation++;
            _path = null; _dirty = false;
            _company = null; FileCompany = null;
            _members.Clear();
        }
        // With no file bound there is nothing to delete, which counts as success.
        if (path is null) return true;
        // Deletion takes _fileGate rather than _gate, so Put and Shown are not held up by disk
        // work.
        lock (_fileGate)
        {
            try { File.Delete(path); return true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }
    }

    private void SaveSoon()
    {
        lock (_gate)
        {
            // With Every at 30 seconds, puts 10 seconds apart start at most one save per 30
            // seconds; the puts in between only leave the cache dirty.
            if (_path is null || Now - _savedUtc < Every) return;
            // The timestamp is taken under the lock before the save starts, so concurrent puts
            // cannot start a second one.
            _savedUtc = Now;
        }
        _ = Task.Run(Save);
    }

    /// <summary>
    /// Writes the answers to the bound file, stamped with the company, when anything changed since
    /// the last write. The whole save holds _fileGate, so a save waits for one already writing and
    /// returns only once the file is whole; the copy is taken under _gate, and a write that fails
    /// leaves the cache dirty for the next save.
    /// </summary>
    public void Save()
    {
        lock (_fileGate)
        {
            string path;
            int generation;
            Dictionary<string, List<Entry>> copy;
            lock (_gate)
            {
                if (_path is null || !_dirty) return;
                path = _path;
                generation = _generation;
                copy = _members.ToDictionary(m => m.Key, m => m.Value.ToList());
                if (_company is { } company)
                    copy[Stamp] = [new(company.ToString(), Now, JsonSerializer.SerializeToElement(company))];
                _dirty = false;
            }

            // Written beside the file and moved over it, so a crash mid-write leaves the last whole copy.
            var temp = path + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                using (var output = File.Create(temp))
                using (var gzip = new GZipStream(output, CompressionLevel.Fastest))
                    JsonSerializer.Serialize(gzip, copy, Json);
                File.Move(temp, path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lock (_gate)
                    if (generation == _generation) _dirty = true;
            }
        }
    }

    public sealed record Entry(string Arguments, DateTime ReadUtc, JsonElement Value);
}
