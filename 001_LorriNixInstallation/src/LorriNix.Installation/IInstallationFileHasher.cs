/*
 * Abstracts hashing a file to a string, and names the release states of product files.
 */
namespace LorriNix.Installation;

public interface IInstallationFileHasher
{
    string HashFile(string path);
}

public enum ProductFilesReleaseState
{
    Free,
    Blocked,
    Unknown
}
