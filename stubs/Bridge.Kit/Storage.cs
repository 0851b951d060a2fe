// Stands in for the maker's Bridge kit: where a package's file is, and how it is read and written.
using System.Text;

namespace Bridge.Kit.Storage;

public static class PackageFile
{
    /// The user's local application data folder (XDG_DATA_HOME on Linux), in Bridge/.
    public static string PathFor(string package) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Bridge", package + ".json");

    public static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    /// On disk before it returns: written whole beside it, then moved over it.
    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var temp = path + ".tmp";
        using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write))
        {
            file.Write(Encoding.UTF8.GetBytes(text));
            file.Flush(flushToDisk: true);
        }
        File.Move(temp, path, overwrite: true);
    }
}
