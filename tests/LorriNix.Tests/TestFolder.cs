/*
 * Gives each test its own fresh temporary directory, writes text files at relative paths beneath
 * it, builds in-memory zip archives from name and text pairs, and deletes the directory on
 * Dispose.
 */
using System.IO.Compression;
using System.Text;

namespace LorriNix.Tests;

/// <summary>A temporary folder for one test, removed afterwards.</summary>
public sealed class TestFolder : IDisposable
{
    /// <summary>
    /// Created once per instance under the system temp path with a unique suffix, so separate
    /// instances never share files.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("lorrinix-test-").FullName;

    /// <summary>
    /// Path.Combine returns an absolute argument unchanged, so only relative paths land under Root.
    /// </summary>
    public string this[string relative] => Path.Combine(Root, relative);

    public string Write(string relative, string text)
    {
        var path = this[relative];
        // Creates any missing parent folders first, since WriteAllText throws when the directory
        // is absent.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Every entry carries one fixed time, so the same entries always make the same bytes.</summary>
    public static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable after the archive closes, and closing the archive at
        // the end of this block writes the zip's central directory, which must happen before
        // ToArray.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in entries)
            {
                var entry = zip.CreateEntry(name);
                entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                // UTF8Encoding(false) writes no byte-order mark, so each entry holds only the
                // text's UTF-8 bytes.
                using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
        return buffer.ToArray();
    }

    public void Dispose()
    {
        // An IOException, such as a file still held open, is ignored so cleanup does not fail the
        // test, while other exceptions still propagate.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
