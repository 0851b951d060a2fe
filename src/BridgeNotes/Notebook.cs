using System.Text.Json;
using System.Text.RegularExpressions;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Notes.Contracts;

namespace Bridge.Notes;

/// Bridge Notes' one store: each note a JSON document inside the package,
/// and the folders one more.
internal sealed class Notebook
{
    private readonly PackageStore _store;
    private readonly object _lock = new();
    /// <summary>
    /// \z rather than $, so a trailing newline does not match. Only lowercase letters and digits
    /// ever reach a document name.
    /// </summary>
    private static readonly Regex IdForm = new("^[a-z0-9]{6,32}\\z", RegexOptions.CultureInvariant);
    internal const int MaxTitle = 200;
    internal const int MaxText = 200_000;
    internal const int MaxItems = 1000;
    internal const int MaxItemText = 1_000;
    internal const int MaxFolders = 200;
    internal const int MaxFolderName = 60;

    public Notebook(PackageStore store)
    {
        _store = store;
    }

    private static string DocName(string id) => "note-" + id;
    /// <summary>
    /// 16 lowercase hex characters, which always passes IdForm.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..16];

    private static double NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static string Cut(string s, int max)
    {
        // Null counts as empty, so callers can chain string calls on the result.
        s ??= "";
        return s.Length <= max ? s : s[..max];
    }

    private Note Read(string id)
    {
        // The id is checked before it becomes a document name. A malformed id reads as absent.
        if (!IdForm.IsMatch(id)) return null;
        if (_store.Doc(DocName(id)) is not JsonElement e) return null;
        try
        {
            var n = JsonSerializer.Deserialize<Note>(e, Rpc.Json);
            // A document whose stored id differs from its name is ignored.
            return n != null && n.Id == id ? n : null;
        }
        catch (JsonException) { return null; }
    }

    public List<NoteFolder> Folders()
    {
        // A missing or unreadable folders document reads as no folders rather than failing.
        if (_store.Doc("folders") is not JsonElement e) return new();
        try { return JsonSerializer.Deserialize<NotesFolders>(e, Rpc.Json)?.Folders ?? new(); }
        catch (JsonException) { return new(); }
    }

    public NotesAll All()
    {
        lock (_lock)
        {
            // n[5..] strips "note-". The result is newest first by Modified.
            var notes = _store.Docs()
                .Where(n => n.StartsWith("note-", StringComparison.Ordinal))
                .Select(n => Read(n[5..]))
                .OfType<Note>()
                .OrderByDescending(n => n.Modified)
                .ToList();
            return new NotesAll { Notes = notes, Folders = Folders() };
        }
    }

    /// Clamp an incoming note's every field. Unknown kinds, over-long
    /// titles and lists, and folders that are not held all land as their
    /// nearest valid form.
    internal Note Clean(Note n, IReadOnlyCollection<string> folders)
    {
        var kind = n.Kind == "list" ? "list" : "note";
        // Takes no lock. Save calls it while holding _lock. The Modified clamp maps a value at or
        // below 0, or at or above 4e12, to now.
        return new Note
        {
            Id = n.Id != null && IdForm.IsMatch(n.Id) ? n.Id : NewId(),
            Kind = kind,
            Title = Cut(n.Title, MaxTitle).ReplaceLineEndings(" ").Trim(),
            Text = kind == "note" ? Cut(n.Text, MaxText) : null,
            Items = kind == "list" ? (n.Items ?? [])
                .Take(MaxItems)
                .Select(i => new NoteItem
                {
                    Id = i.Id != null && IdForm.IsMatch(i.Id) ? i.Id : NewId(),
                    Text = Cut(i.Text, MaxItemText).ReplaceLineEndings(" "),
                    Done = i.Done,
                }).ToList() : null,
            Folder = n.Folder != null && folders.Contains(n.Folder) ? n.Folder : null,
            Pinned = n.Pinned,
            // Never a future time, so a sender can't keep a note above
            // everything newer by sending a date that has not arrived.
            Modified = n.Modified is > 0 and < 4e12 ? Math.Min(n.Modified, NowMs()) : NowMs(),
        };
    }

    /// Add or replace a note, by id, whole. keepTime keeps the time the
    /// sender gave (never one in the future); otherwise it saves now. A copy
    /// already held that is newer stays, and is returned instead.
    public Note Save(Note incoming, bool keepTime = false)
    {
        lock (_lock)
        {
            var folders = Folders();
            // A folder with a null id adds "" to the set.
            var n = Clean(incoming, folders.Select(f => f.Id ?? "").ToHashSet());
            // Only calls from the phone pass keepTime, so PC saves are always stamped now.
            if (!keepTime) n.Modified = NowMs();
            // An arrival older than the copy held leaves that copy as it is.
            if (Read(n.Id) is Note held && held.Modified > n.Modified) return held;
            _store.SetDoc(DocName(n.Id), JsonSerializer.SerializeToElement(n, Rpc.Json));
            return n;
        }
    }

    public bool Delete(string id)
    {
        lock (_lock)
        {
            return IdForm.IsMatch(id) && _store.DeleteDoc(DocName(id));
        }
    }

    /// Replace the folders, whole; a note in a folder that is no longer
    /// there loses it.
    public List<NoteFolder> SetFolders(IEnumerable<NoteFolder> folders)
    {
        lock (_lock)
        {
            // Take runs first, so the limit of 200 counts folders before nameless ones are
            // dropped. On a duplicate id, the first one is kept.
            var seen = new HashSet<string>();
            var cleaned = (folders ?? [])
                .Take(MaxFolders)
                .Select(f => new NoteFolder
                {
                    Id = f.Id != null && IdForm.IsMatch(f.Id) ? f.Id : NewId(),
                    Name = Cut(f.Name, MaxFolderName).ReplaceLineEndings(" ").Trim(),
                })
                .Where(f => f.Name.Length > 0 && seen.Add(f.Id))
                .ToList();
            // Folders are written before notes are walked. All() inside this lock is fine because
            // Monitor locks are reentrant.
            _store.SetDoc("folders", JsonSerializer.SerializeToElement(new NotesFolders { Folders = cleaned }, Rpc.Json));
            // A note left in a folder that is gone loses it, and is saved
            // again so the change shows.
            foreach (var n in All().Notes.Where(n => n.Folder != null && !seen.Contains(n.Folder)))
            {
                n.Folder = null;
                // Written directly rather than through Save, so Modified and the note's place in
                // the order stay as they were.
                _store.SetDoc(DocName(n.Id), JsonSerializer.SerializeToElement(n, Rpc.Json));
            }
            return cleaned;
        }
    }

    /// What changed since a version: the notes, the ids that no longer
    /// exist, and the folders when they changed; or everything, where
    /// since was too old to say.
    public NotesChanges Since(double since)
    {
        lock (_lock)
        {
            // Example: since -1 or NaN asks from 0.
            var (version, full, changes) = _store.ChangesSince(since >= 0 && since < 9e15 ? (long)since : 0);
            if (full)
            {
                var all = All();
                return new NotesChanges
                {
                    Version = version,
                    Full = true,
                    Notes = all.Notes,
                    Gone = new(),
                    Folders = all.Folders,
                };
            }
            // Only document changes matter here; other kinds are ignored.
            var docChanges = changes.Where(c => c.Kind == "doc").ToList();
            // A note changed and then deleted fails Read and is dropped from Notes. Its deletion
            // still lists it in Gone.
            return new NotesChanges
            {
                Version = version,
                Full = false,
                Notes = docChanges.Where(c => !c.Deleted && c.Name.StartsWith("note-", StringComparison.Ordinal))
                    .Select(c => Read(c.Name[5..])).OfType<Note>().ToList(),
                Gone = docChanges.Where(c => c.Deleted && c.Name.StartsWith("note-", StringComparison.Ordinal))
                    .Select(c => c.Name[5..]).ToList(),
                Folders = docChanges.Any(c => c.Name == "folders") ? Folders() : null,
            };
        }
    }
}
