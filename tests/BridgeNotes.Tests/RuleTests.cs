/*
 * Checks the rules the notes jobs rest on by driving the started program with request lines and
 * reading the replies by id. The cases cover how saved fields are cleaned, how modified times are
 * set for PC and phone saves, how folders are cleaned, what changes returns, what each phone
 * permission allows, and how bad lines are answered without stopping the loop.
 */
using System.Text.RegularExpressions;
using static BridgeNotes.Tests.Host;

namespace BridgeNotes.Tests;

/// The rules and error paths the jobs rest on, through the program started as a user runs it.
public class RuleTests
{
    private readonly Host _host = new();

    [Fact]
    public void SavingCleansEveryField()
    {
        // Request 1 breaks every field at once, request 2 has no id and puts text on a list, and
        // request 3 stamps a time far past now.
        var lines = _host.Run(
            $$$"""{"id":1,"method":"notes.save","params":{"id":"Bad id","kind":"poster","title":"  Two\nlines{{{new string('a', 250)}}}","items":[{"text":"x"}],"folder":"nope01"}}""",
            """{"id":2,"method":"notes.save","params":{"kind":"list","text":"body","items":[{"id":"bad","text":"a"}]}}""",
            """{"id":3,"method":"notes.save","permissions":["notes.write"],"params":{"id":"future1","modified":3000000000000}}""");
        var idForm = new Regex("^[a-z0-9]{6,32}$");
        var note = Result(lines, 1);
        Assert.Equal("note", note.GetProperty("kind").GetString());
        Assert.False(note.TryGetProperty("items", out _));
        Assert.False(note.TryGetProperty("folder", out _));
        // Trace: the leading spaces go, the newline becomes one space, and the title is cut to 198
        // characters, which is "Two lines" followed by 189 letters.
        Assert.Equal("Two lines" + new string('a', 189), note.GetProperty("title").GetString());
        // The bad id is replaced by 6 to 32 lowercase letters and digits, the same form a list
        // item's id must take.
        Assert.Matches(idForm, note.GetProperty("id").GetString());
        var list = Result(lines, 2);
        Assert.False(list.TryGetProperty("text", out _));
        Assert.Matches(idForm, list.GetProperty("items")[0].GetProperty("id").GetString());
        // A phone's time in the future is not kept, so the result must lie between 1 and now.
        Assert.InRange(Result(lines, 3).GetProperty("modified").GetInt64(), 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    [Fact]
    public void APcSaveIsStampedNowAPhoneKeepsItsTimeAndAnOlderArrivalLeavesTheHeldCopy()
    {
        // This is taken before the program starts, so a PC save stamped on arrival must be at or
        // after it.
        var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var lines = _host.Run(
            """{"id":1,"method":"notes.save","params":{"id":"note01","modified":1000}}""",
            """{"id":2,"method":"notes.save","permissions":["notes.write"],"params":{"id":"note02","title":"held","modified":5000}}""",
            """{"id":3,"method":"notes.save","permissions":["notes.write"],"params":{"id":"note02","title":"stale","modified":4000}}""");
        Assert.True(Result(lines, 1).GetProperty("modified").GetInt64() >= before);
        Assert.Equal(5000, Result(lines, 2).GetProperty("modified").GetInt64());
        // The later phone save carries modified 4000, older than the held 5000, so the reply is
        // the held copy, still titled held.
        Assert.Equal("held", Result(lines, 3).GetProperty("title").GetString());
    }

    [Fact]
    public void FoldersDropEmptyNamesAndRepeatedIdsAndANoteLeftOutShowsInChanges()
    {
        var lines = _host.Run(
            """{"id":1,"method":"notes.setFolders","params":{"folders":[{"id":"home01","name":"Home"},{"id":"work01","name":"  "},{"id":"home01","name":"Again"}]}}""",
            """{"id":2,"method":"notes.save","params":{"id":"note01","folder":"home01"}}""",
            """{"id":3,"method":"notes.setFolders","params":{"folders":[]}}""",
            """{"id":4,"method":"notes.changes","params":{"since":2}}""");
        // The blank-named folder and the second home01 are dropped, while the first home01 keeps
        // its name.
        Assert.Equal("""[{"id":"home01","name":"Home"}]""", Result(lines, 1).GetProperty("folders").ToString());
        var changes = Result(lines, 4);
        Assert.Equal(["note01"], Ids(changes));
        // Clearing every folder changes note01 without a save, so it shows in changes after
        // version 2 with its folder gone.
        Assert.False(changes.GetProperty("notes")[0].TryGetProperty("folder", out _));
    }

    [Fact]
    public void ChangesGiveGoneNotesFoldersOnlyWhenChangedAndEverythingWhenTooNew()
    {
        var lines = _host.Run(
            """{"id":1,"method":"notes.save","params":{"id":"note01"}}""",
            """{"id":2,"method":"notes.save","params":{"id":"note02"}}""",
            """{"id":3,"method":"notes.setFolders","params":{"folders":[{"id":"home01","name":"Home"}]}}""",
            """{"id":4,"method":"notes.delete","params":{"id":"note01"}}""",
            """{"id":5,"method":"notes.delete","params":{"id":"note02"}}""",
            """{"id":6,"method":"notes.save","params":{"id":"note02"}}""",
            """{"id":7,"method":"notes.changes","params":{"since":3}}""",
            """{"id":8,"method":"notes.changes","params":{"since":2}}""",
            """{"id":9,"method":"notes.changes","params":{"since":99}}""");
        var since3 = Result(lines, 7);
        // note02 was deleted and then saved again, so it shows as a note, while note01 shows only
        // in gone.
        Assert.Equal(["note02"], Ids(since3));
        Assert.Equal(["note01"], since3.GetProperty("gone").EnumerateArray().Select(g => g.GetString()));
        // Folders last changed at request 3, so since 3 leaves them out, while since 2 includes
        // them.
        Assert.False(since3.TryGetProperty("folders", out _));
        Assert.Equal("Home", Result(lines, 8).GetProperty("folders")[0].GetProperty("name").GetString());
        var tooNew = Result(lines, 9);
        // Since 99 is past the current version, so the reply is full, with every held note and
        // every folder.
        Assert.True(tooNew.GetProperty("full").GetBoolean());
        Assert.Equal(["note02"], Ids(tooNew));
        Assert.Equal(1, tooNew.GetProperty("folders").GetArrayLength());
    }

    [Fact]
    public void APhoneIsRefusedWhatItsPermissionsDoNotAllowAndNothingChanges()
    {
        var lines = _host.Run(
            """{"id":1,"method":"notes.save","params":{"id":"note01"}}""",
            """{"id":2,"method":"notes.all","permissions":["notes.write"]}""",
            """{"id":3,"method":"notes.save","permissions":["notes.read"],"params":{"id":"note02"}}""",
            """{"id":4,"method":"notes.delete","permissions":["notes.read"],"params":{"id":"note01"}}""",
            """{"id":5,"method":"notes.setFolders","permissions":["notes.read","notes.write"],"params":{"folders":[{"name":"Home"}]}}""",
            """{"id":6,"method":"notes.all"}""");
        // A phone with write but no read can't list notes, a phone with only read can't save or
        // delete, and even both permissions can't set folders.
        Assert.Equal("This phone can't read your notes.", Error(lines, 2));
        Assert.Equal("This phone can only read your notes.", Error(lines, 3));
        Assert.Equal("This phone can only read your notes.", Error(lines, 4));
        Assert.Equal("That is done in Notes on your PC.", Error(lines, 5));
        // Every refused request left things as they were: no folders and only note01.
        Assert.Equal(0, Result(lines, 6).GetProperty("folders").GetArrayLength());
        Assert.Equal(["note01"], Ids(Result(lines, 6)));
    }

    [Fact]
    public void UnreadableRequestsGetAnErrorAndTheNextLineIsAnswered()
    {
        var lines = _host.Run(
            """{"id":1,"method":"notes.save","params":[1]}""",
            """{"id":2,"method":"notes.rename","params":{}}""",
            "not json",
            """{"id":4,"method":"notes.all"}""");
        // An array where an object belongs gets its own readable message, not the generic
        // "Something went wrong."
        Assert.Equal("That couldn't be read. Try again.", Error(lines, 1));
        Assert.Equal("That isn't something Notes does.", Error(lines, 2));
        // The line that isn't JSON fails before its id is read, so its error reply has no id and
        // is found this way instead.
        Assert.Contains(lines, l => !l.TryGetProperty("id", out _) && l.TryGetProperty("error", out _));
        Assert.Empty(Ids(Result(lines, 4)));
    }
}
