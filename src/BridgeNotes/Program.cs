/*
 * Runs the Notes back end through AppHost and answers its IPC calls against one Notebook kept in
 * the "bridge-notes" package. PC calls go straight to Answer, while phone calls must first pass a
 * permission check for each method. Every write that changes something then sends the whole
 * notebook to listeners through Notify.
 */
using System.Text.Json;
using Bridge.Kit;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.Notes.Contracts;

namespace Bridge.Notes;

/// Bridge Notes: the back end that keeps the notes, read and written over
/// the IPC. Its notes are documents inside its package.
internal static class Program
{
    [STAThread]
    static int Main(string[] args) => AppHost.Run(args,
        () => new BackEnd(),
        hooks: null,
        onPrepareWindow: null);
}

/// The IPC methods. The phone reads with notes.read and saves or deletes
/// with notes.write; folders are changed only on the PC.
internal sealed class BackEnd : IMobileBackEnd
{
    private readonly Notebook _notes = new(PackageStore.For("bridge-notes"));

    public event Action<string, object> Notify;

    private static T Read<T>(JsonElement? param) where T : class
    {
        // A missing param, or one that is not a JSON object, is handled like one that deserializes
        // to null, and both end in a Plain error.
        T value = param is { ValueKind: JsonValueKind.Object } e
            ? JsonSerializer.Deserialize<T>(e, Rpc.Json) : null;
        return value ?? throw new Plain("That couldn't be read. Try again.");
    }

    /// After a change, everything held goes out to every listener.
    private void Changed() => Notify?.Invoke(Methods.NotesChanged, _notes.All());

    public Task<object> Call(string method, JsonElement? param) =>
        Task.FromResult(Answer(method, param, phone: false));

    public Task<object> CallFromPhone(string method, JsonElement? param, IReadOnlyList<string> permissions)
    {
        switch (method)
        {
            case Methods.NotesAll or Methods.NotesChanges:
                if (!permissions.Contains("notes.read")) throw new Plain("This phone can't read your notes.");
                break;
            case Methods.NotesSave or Methods.NotesDelete:
                if (!permissions.Contains("notes.write")) throw new Plain("This phone can only read your notes.");
                break;
            // Folder changes, and any unknown method, are refused from a phone before Answer runs.
            default:
                throw new Plain("That is done in Notes on your PC.");
        }
        return Task.FromResult(Answer(method, param, phone: true));
    }

    private object Answer(string method, JsonElement? param, bool phone)
    {
        switch (method)
        {
            case Methods.NotesAll:
                return _notes.All();
            case Methods.NotesSave:
            {
                // The phone flag becomes keepTime: a phone's save keeps the time it sent (capped
                // at now), so an older phone edit can lose to the held copy and get that copy
                // back, while a PC save is always stamped now.
                var saved = _notes.Save(Read<Note>(param), phone);
                Changed();
                return saved;
            }
            case Methods.NotesDelete:
            {
                var ok = _notes.Delete(Read<NoteId>(param).Id);
                // Only a delete that removed something is broadcast.
                if (ok) Changed();
                return new Ack { Ok = ok };
            }
            case Methods.NotesSetFolders:
            {
                var folders = _notes.SetFolders(Read<NotesFolders>(param).Folders);
                Changed();
                return new NotesFolders { Folders = folders };
            }
            case Methods.NotesChanges:
                return _notes.Since(Read<NotesSince>(param).Since);
            default:
                throw new Plain("That isn't something Notes does.");
        }
    }
}
