using System.Text.Json.Serialization;

namespace Bridge.Notes.Contracts;

/// One note, not a row in a table: its own JSON document inside the package.
public sealed class Note
{
    /// <summary>
    /// An id that is not 6 to 32 lowercase letters or digits is replaced with a fresh one when
    /// saved.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; }
    /// "note" or "list"; an unknown value is saved as a note.
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    /// The body of a note; null for a list.
    [JsonPropertyName("text")] public string Text { get; set; }
    /// A list's checklist; null for a note.
    [JsonPropertyName("items")] public List<NoteItem> Items { get; set; }
    /// Which folder it is in; null is none.
    [JsonPropertyName("folder")] public string Folder { get; set; }
    /// <summary>
    /// Carried through Clean unchanged, so null stays null.
    /// </summary>
    [JsonPropertyName("pinned")] public bool? Pinned { get; set; }
    /// When it last changed, milliseconds since 1970 (UTC).
    [JsonPropertyName("modified")] public double Modified { get; set; }
}

/// One box in a list.
public sealed class NoteItem
{
    /// <summary>
    /// Same id rule as a note: a missing or ill-formed id gets a fresh one on save.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("done")] public bool Done { get; set; }
}

/// A named group of notes.
public sealed class NoteFolder
{
    /// <summary>
    /// Same id rule as a note. A folder whose trimmed name is empty is dropped when the folders are
    /// set.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
}

/// The folders document: its own document inside the package.
public sealed class NotesFolders
{
    [JsonPropertyName("folders")]
    public List<NoteFolder> Folders { get; set; } = new();
}
