/*
 * Runs each notes job end to end: every test feeds request lines to a freshly started program
 * through Host.Run, then picks replies out by id with Result, Error and Ids. Requests carrying a
 * permissions list take the phone route, and the rest take the PC route. A test's Host keeps one
 * data folder, so a second Run in the same test sees what the first one wrote.
 */
using static BridgeNotes.Tests.Host;

namespace BridgeNotes.Tests;

/// One test a job, each through the program started as a user runs it.
public class JobTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with its own empty data
    /// folder.
    /// </summary>
    private readonly Host _host = new();

    [Fact]
    public void AllGivesEveryNoteNewestFirstAndTheFolders()
    {
        // Lines are answered in order, so the notes.all at id 4 sees both saves, and the phone
        // route keeps the modified times given.
        var lines = _host.Run(
            """{"id":1,"method":"notes.setFolders","params":{"folders":[{"id":"home01","name":"Home"}]}}""",
            """{"id":2,"method":"notes.save","permissions":["notes.write"],"params":{"id":"older1","modified":1000}}""",
            """{"id":3,"method":"notes.save","permissions":["notes.write"],"params":{"id":"newer1","modified":2000}}""",
            """{"id":4,"method":"notes.all"}""");
        var all = Result(lines, 4);
        // Newest first: modified 2000 comes before 1000, the reverse of the order the notes were
        // saved in.
        Assert.Equal(["newer1", "older1"], Ids(all));
        Assert.Equal("Home", all.GetProperty("folders")[0].GetProperty("name").GetString());
    }

    [Fact]
    public void SaveReplacesByIdWholeAndReturnsTheNoteAsSaved()
    {
        var lines = _host.Run(
            """{"id":1,"method":"notes.save","params":{"id":"note01","title":"First","text":"body"}}""",
            """{"id":2,"method":"notes.save","params":{"id":"note01","kind":"list","title":"Shop","items":[{"text":"milk"}]}}""",
            """{"id":3,"method":"notes.all"}""");
        var saved = Result(lines, 2);
        Assert.Equal("list", saved.GetProperty("kind").GetString());
        // The second save replaces the whole note, so the first save's text is gone rather than
        // merged in.
        Assert.False(saved.TryGetProperty("text", out _));
        Assert.Equal("milk", saved.GetProperty("items")[0].GetProperty("text").GetString());
        // Comparing the JSON text checks that notes.all holds exactly what the save returned, as
        // one note, since both saves used note01.
        Assert.Equal(saved.ToString(), Result(lines, 3).GetProperty("notes").EnumerateArray().Single().ToString());
    }

    [Fact]
    public void DeleteRemovesANoteAndSaysWhereThereWasNone()
    {
        var lines = _host.Run(
            """{"id":1,"method":"notes.save","params":{"id":"note01"}}""",
            """{"id":2,"method":"notes.delete","params":{"id":"note01"}}""",
            """{"id":3,"method":"notes.delete","params":{"id":"note01"}}""",
            """{"id":4,"method":"notes.all"}""");
        // The first delete finds note01 and reports ok true; the second, on the same id, reports
        // false rather than failing.
        Assert.True(Result(lines, 2).GetProperty("ok").GetBoolean());
        Assert.False(Result(lines, 3).GetProperty("ok").GetBoolean());
        Assert.Empty(Ids(Result(lines, 4)));
    }

    [Fact]
    public void SetFoldersReplacesThemAndANoteInAGoneFolderLosesIt()
    {
        var lines = _host.Run(
            """{"id":1,"method":"notes.setFolders","params":{"folders":[{"id":"home01","name":"Home"},{"id":"work01","name":"Work"}]}}""",
            """{"id":2,"method":"notes.save","params":{"id":"note01","folder":"work01"}}""",
            """{"id":3,"method":"notes.setFolders","params":{"folders":[{"id":"home01","name":"Home"}]}}""",
            """{"id":4,"method":"notes.all"}""");
        Assert.Equal("work01", Result(lines, 2).GetProperty("folder").GetString());
        var all = Result(lines, 4);
        Assert.Equal(Result(lines, 3).GetProperty("folders").ToString(), all.GetProperty("folders").ToString());
        // Work01 is no longer a folder, so note01, the only note, must have no folder field at
        // all.
        Assert.False(all.GetProperty("notes")[0].TryGetProperty("folder", out _));
    }

    [Fact]
    public void ChangesGivesWhatChangedSinceAVersion()
    {
        var lines = _host.Run(
            """{"id":1,"method":"notes.save","params":{"id":"note01"}}""",
            """{"id":2,"method":"notes.save","params":{"id":"note02"}}""",
            """{"id":3,"method":"notes.changes","params":{"since":1}}""");
        var changes = Result(lines, 3);
        // Two saves give version 2, and since 1 leaves out the first save, so only note02 comes
        // back, with full false.
        Assert.Equal(2, changes.GetProperty("version").GetInt32());
        Assert.False(changes.GetProperty("full").GetBoolean());
        Assert.Equal(["note02"], Ids(changes));
    }

    [Fact]
    public void APhoneWithReadAndWriteSavesAndReads()
    {
        var lines = _host.Run(
            """{"id":1,"method":"notes.save","permissions":["notes.read","notes.write"],"params":{"id":"note01","modified":1000}}""",
            """{"id":2,"method":"notes.all","permissions":["notes.read","notes.write"]}""");
        Assert.Equal(1000, Result(lines, 1).GetProperty("modified").GetInt64());
        Assert.Equal(["note01"], Ids(Result(lines, 2)));
    }

    [Fact]
    public void ChangedIsBroadcastAfterEachChangeWithEverythingHeld()
    {
        var lines = _host.Run(
            """{"id":1,"method":"notes.save","params":{"id":"note01"}}""",
            """{"id":2,"method":"notes.delete","params":{"id":"note01"}}""",
            """{"id":3,"method":"notes.delete","params":{"id":"note01"}}""");
        // Broadcasts have a method and no id, so they are picked out by method name rather than
        // through Result.
        var changed = lines.Where(l => l.TryGetProperty("method", out var m) && m.GetString() == "notes.changed")
            .Select(l => l.GetProperty("params")).ToList();
        // Three requests give only two broadcasts, because deleting a note that is already gone
        // sends none; each broadcast carries every note held after its change, so the second is
        // empty.
        Assert.Equal(2, changed.Count);
        Assert.Equal(["note01"], Ids(changed[0]));
        Assert.Empty(Ids(changed[1]));
    }

    [Fact]
    public void ARestartKeepsTheNotesAndTheVersion()
    {
        _host.Run("""{"id":1,"method":"notes.save","params":{"id":"note01"}}""");
        var lines = _host.Run(
            """{"id":1,"method":"notes.all"}""",
            """{"id":2,"method":"notes.save","params":{"id":"note02"}}""",
            """{"id":3,"method":"notes.changes","params":{"since":1}}""");
        Assert.Contains("note01", Ids(Result(lines, 1)));
        // A new process on the same folder carries the version on: one save before and one now
        // make 2, and since 1 gives just note02.
        Assert.Equal(2, Result(lines, 3).GetProperty("version").GetInt32());
        Assert.Equal(["note02"], Ids(Result(lines, 3)));
    }
}
