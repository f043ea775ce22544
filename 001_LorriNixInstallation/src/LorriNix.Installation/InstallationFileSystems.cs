using System.Diagnostics;

namespace LorriNix.Installation;

public class PhysicalInstallationFileSystem : IInstallationFileSystem
{
    public virtual bool FileExists(string path) => File.Exists(path);
    public virtual bool DirectoryExists(string path) => Directory.Exists(path);
    public virtual void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public virtual void CopyFile(string source, string destination, bool overwrite)
    {
        // The destination folder is created first, so a copy into a new subfolder does not fail.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, overwrite);
    }

    public virtual void MoveFile(string source, string destination, bool overwrite) => File.Move(source, destination, overwrite);
    public virtual void DeleteFile(string path) => File.Delete(path);
    /// <summary>
    /// Recursive; this base version descends into linked folders, unlike the JunctionSafeFileSystem
    /// override.
    /// </summary>
    public virtual IEnumerable<string> EnumerateFiles(string path) => Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories);
    public virtual string ReadAllText(string path) => File.ReadAllText(path);
    public virtual void WriteAllText(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }
}

/// <summary>
/// File operations confined to their allowed roots: no path outside them is touched, and no step follows a
/// junction or link out of them; links met while deleting are removed, never followed.
/// </summary>
public sealed class JunctionSafeFileSystem(params string[] allowedRoots) : PhysicalInstallationFileSystem
{
    /// <summary>
    /// Roots are stored as full paths without a trailing separator, so Guard's prefix test compares
    /// like with like.
    /// </summary>
    private readonly string[] _roots = allowedRoots.Select(root => Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))).ToArray();

    public override bool FileExists(string path) => base.FileExists(Guard(path));
    public override bool DirectoryExists(string path) => base.DirectoryExists(Guard(path));
    public override void CreateDirectory(string path) => base.CreateDirectory(Guard(path));
    public override void CopyFile(string source, string destination, bool overwrite) => base.CopyFile(Guard(source), Guard(destination), overwrite);
    public override void MoveFile(string source, string destination, bool overwrite) => base.MoveFile(Guard(source), Guard(destination), overwrite);
    public override void DeleteFile(string path) => base.DeleteFile(Guard(path));
    public override IEnumerable<string> EnumerateFiles(string path) =>
        Directory.EnumerateFiles(Guard(path), "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint });
    public override string ReadAllText(string path) => base.ReadAllText(Guard(path));
    public override void WriteAllText(string path, string content) => base.WriteAllText(Guard(path), content);

    public byte[] ReadAllBytes(string path, int maximumBytes)
    {
        using var stream = new FileStream(Guard(path), FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before allocating, so an oversized file fails without being read.
        if (stream.Length > maximumBytes) throw new InvalidDataException("The file is larger than allowed.");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>Removes a link itself, or a real folder through <see cref="DeleteDirectoryTree"/>.</summary>
    public void DeleteLink(string path)
    {
        // With allowLinkAtEnd only the parent is checked, since the final entry may itself be the
        // link to remove.
        var info = new DirectoryInfo(Guard(path, allowLinkAtEnd: true));
        // A missing entry reads as every attribute set; it falls through to the no-op file delete.
        if (info.Attributes != (FileAttributes)(-1) && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            // DirectoryInfo.Delete without recursion removes the junction itself, never its
            // target's contents.
            if (info.Attributes.HasFlag(FileAttributes.Directory)) info.Delete();
            else File.Delete(info.FullName);
        }
        else if (info.Exists) DeleteDirectoryTree(info.FullName, ignoreMissing: true);
        else File.Delete(info.FullName);
    }

    public void DeleteDirectoryTree(string path, bool ignoreMissing)
    {
        var root = new DirectoryInfo(Guard(path));
        if (!root.Exists)
        {
            if (ignoreMissing) return;
            throw new DirectoryNotFoundException("The folder to remove was not found.");
        }
        foreach (var entry in root.EnumerateFileSystemInfos())
        {
            // Links and files are removed as single entries; only real folders are recursed into,
            // so link targets stay untouched.
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint) || entry is FileInfo) entry.Delete();
            else DeleteDirectoryTree(entry.FullName, ignoreMissing: true);
        }
        // Non-recursive delete, which succeeds because every entry was removed above.
        root.Delete();
    }

    private string Guard(string path, bool allowLinkAtEnd = false)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // The separator after the root matters: root C:\Games admits C:\Games\x but not
        // C:\GamesOld. Comparison is case-insensitive, as Windows paths are.
        var root = _roots.FirstOrDefault(root => full.Equals(root, StringComparison.OrdinalIgnoreCase) ||
            full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("The path is outside the folders LorriNix may change: " + path);
        // Checks from the matched root down to the path, or only to its parent when the final
        // entry may be a link.
        SafePath.RejectReparseEscape(root, allowLinkAtEnd ? Path.GetDirectoryName(full)! : full);
        return full;
    }
}

public sealed class WindowsProcessProbe : IProcessProbe
{
    public bool IsAnyRunning(IEnumerable<string> processNames) =>
        processNames.Any(name =>
        {
            // GetProcessesByName takes names without an extension, so "game.exe" is looked up as
            // "game".
            var processes = Process.GetProcessesByName(name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name);
            // Only the count is needed, so every returned handle is released at once.
            foreach (var process in processes) process.Dispose();
            return processes.Length > 0;
        });
}
