using System.Diagnostics;
using System.Text.Json;

namespace BridgeNotes.Tests;

/// Bridge Notes started as a user runs it, with its own data folder.
public sealed class Host
{
    public string Data { get; } = Directory.CreateTempSubdirectory("bridge-notes-").FullName;

    /// Writes the request lines, ends the input, and returns every line written back.
    public List<JsonElement> Run(params string[] requests)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "BridgeNotes.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // LocalApplicationData follows XDG_DATA_HOME on Linux, so the program keeps its data in
        // this Host's own folder. Two Runs on the same Host share that data.
        start.Environment["XDG_DATA_HOME"] = Data;
        using var process = Process.Start(start);
        foreach (var request in requests) process.StandardInput.WriteLine(request);
        // Closing input tells the program its input has ended, so it can exit and ReadToEnd can
        // return.
        process.StandardInput.Close();
        // Output is read to the end before waiting for exit, since a full output pipe would block
        // the program.
        var lines = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return lines.Select(l => JsonDocument.Parse(l).RootElement).ToList();
    }

    /// <summary>
    /// Lines with no id, such as broadcasts, are skipped. A missing or repeated reply to an id
    /// fails the test.
    /// </summary>
    private static JsonElement Reply(List<JsonElement> lines, int id) =>
        lines.Single(l => l.TryGetProperty("id", out var i) && i.GetInt32() == id);

    /// What request id returned.
    public static JsonElement Result(List<JsonElement> lines, int id) => Reply(lines, id).GetProperty("result");

    /// The error request id was refused with.
    public static string Error(List<JsonElement> lines, int id) => Reply(lines, id).GetProperty("error").GetString();

    /// The ids of a reply's notes, in order.
    public static string[] Ids(JsonElement reply) =>
        reply.GetProperty("notes").EnumerateArray().Select(n => n.GetProperty("id").GetString()).ToArray();
}
