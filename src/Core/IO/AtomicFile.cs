/*
 * Writes text to a path by filling a sibling .tmp file first, then moving it over the target.
 */
using System.Text;

namespace TeamPing.Core.IO;

public static class AtomicFile
{
    public static void WriteAllText(string path, string contents, Encoding? encoding = null)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        var tmp = path + ".tmp";

        if (encoding is null)
            File.WriteAllText(tmp, contents);
        else
            File.WriteAllText(tmp, contents, encoding);

        // Passing true lets the move replace an existing file at path.
        File.Move(tmp, path, true);
    }
}
