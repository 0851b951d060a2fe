using System.Text.Json.Serialization;

namespace Bridge.Notes.Contracts;

/// Every note held, and the folders.
public sealed class NotesAll
{
    [JsonPropertyName("notes")] public List<Note> Notes { get; set; } = new();
    [JsonPropertyName("folders")] public List<NoteFolder> Folders { get; set; } = new();
}

/// A note by id.
public sealed class NoteId
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
}

/// The version to catch up from.
public sealed class NotesSince
{
    /// <summary>
    /// Since() truncates the fraction and reads a negative value, NaN or anything from 9e15 up as
    /// 0. For example, 12.7 asks from 12.
    /// </summary>
    [JsonPropertyName("since")] public double Since { get; set; }
}

/// What changed. When since was too old to say, full is true and the
/// reply carries every note held and the folders; otherwise only the notes
/// changed since, the ids that no longer exist, and the folders when they
/// changed.
public sealed class NotesChanges
{
    [JsonPropertyName("version")] public double Version { get; set; }
    [JsonPropertyName("full")] public bool Full { get; set; }
    [JsonPropertyName("notes")] public List<Note> Notes { get; set; } = new();
    [JsonPropertyName("gone")] public List<string> Gone { get; set; } = new();
    /// <summary>
    /// Left null in a partial reply when the folders document did not change. A full reply always
    /// sets it.
    /// </summary>
    [JsonPropertyName("folders")] public List<NoteFolder> Folders { get; set; }
}
