/*
 * Puts the file operations used by installation behind one replaceable interface, and enumerates
 * CarX companion states and loader kinds.
 */
namespace LorriNix.Installation;

public interface IInstallationFileSystem
{
 bool FileExists(string path); bool DirectoryExists(string path); void CreateDirectory(string path);
 /// <summary>
 /// Copy and move take an explicit overwrite flag, so each caller decides whether an existing
 /// destination is replaced.
 /// </summary>
 void CopyFile(string source, string destination, bool overwrite); void MoveFile(string source, string destination, bool overwrite); void DeleteFile(string path);
 IEnumerable<string> EnumerateFiles(string path); string ReadAllText(string path); void WriteAllText(string path, string content);
}

public enum CarXCompanionState
{
 GameNotDetected,
 ModdableBranchRequired,
 LoaderConflict,
 NotInstalled,
 UpdateAvailable,
 Installed
}

public enum CarXLoaderKind
{
 None,
 LorriNix,
 CompatibleBepInEx5,
 OrphanDoorstop,
 IncompatibleBepInEx,
 BepInEx6,
 OtherLoader
}
