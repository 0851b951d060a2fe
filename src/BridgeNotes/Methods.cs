using Bridge.Kit.Ipc;

namespace Bridge.Notes;

/// The method names Notes speaks over the IPC.
public sealed class Methods : Bridge.Kit.Ipc.Methods
{
    /// Everything it holds, and the folders.
    public const string NotesAll = "notes.all";
    /// Add or replace a note, by id, whole. Returns the note as it was saved.
    public const string NotesSave = "notes.save";
    /// Remove a note.
    public const string NotesDelete = "notes.delete";
    /// Replace the folders, whole. A note in a folder that is gone loses it.
    public const string NotesSetFolders = "notes.setFolders";
    /// What changed since a version, for keeping a held copy current.
    public const string NotesChanges = "notes.changes";

    /// Broadcast after a change, carrying everything Notes holds.
    public const string NotesChanged = "notes.changed";

    /// <summary>
    /// There are no instances; the class only carries method-name constants.
    /// </summary>
    private Methods() { }
}
