// Stands in for the maker's Bridge kit: a package's JSON documents, with its version and the
// log of its changes.
using System.Text.Json;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Packages;

/// One change in a package's log.
public sealed class PackageChange
{
    public long Version { get; set; }
    public string Kind { get; set; } = "doc";
    public string Name { get; set; }
    public bool Deleted { get; set; }
}

public sealed class PackageStore
{
    private const int LogSize = 1000;
    private readonly string _path;
    private readonly State _state;

    private sealed class State
    {
        public Dictionary<string, JsonElement> Docs { get; set; } = new();
        public long Version { get; set; }
        public List<PackageChange> Log { get; set; } = new();
    }

    private PackageStore(string path)
    {
        _path = path;
        _state = PackageFile.Read(path) is string json ? JsonSerializer.Deserialize<State>(json) : new State();
    }

    public static PackageStore For(string name) => new(PackageFile.PathFor(name));

    public JsonElement? Doc(string name)
    {
        lock (_state) return _state.Docs.TryGetValue(name, out var e) ? e : null;
    }

    public List<string> Docs()
    {
        lock (_state) return _state.Docs.Keys.ToList();
    }

    public void SetDoc(string name, JsonElement element)
    {
        lock (_state)
        {
            _state.Docs[name] = element.Clone();
            Log(name, deleted: false);
        }
    }

    /// False where there was none.
    public bool DeleteDoc(string name)
    {
        lock (_state)
        {
            if (!_state.Docs.Remove(name)) return false;
            Log(name, deleted: true);
            return true;
        }
    }

    /// Raises the version, logs the change and writes the package to disk.
    private void Log(string name, bool deleted)
    {
        _state.Version++;
        _state.Log.Add(new PackageChange { Version = _state.Version, Name = name, Deleted = deleted });
        if (_state.Log.Count > LogSize) _state.Log.RemoveRange(0, _state.Log.Count - LogSize);
        PackageFile.Write(_path, JsonSerializer.Serialize(_state));
    }

    /// The latest change of each name after since; full, with no changes, where since is older
    /// than the log still covers or newer than the version.
    public (long Version, bool Full, List<PackageChange> Changes) ChangesSince(long since)
    {
        lock (_state)
        {
            var version = _state.Version;
            if (since > version || since < version - _state.Log.Count) return (version, true, new());
            var changes = _state.Log.Where(c => c.Version > since)
                .GroupBy(c => c.Name).Select(g => g.Last()).ToList();
            return (version, false, changes);
        }
    }
}
