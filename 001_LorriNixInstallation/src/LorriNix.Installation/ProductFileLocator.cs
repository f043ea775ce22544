/*
 * Finds the installed product folder and the files inside it, starting from a base directory. A
 * directory counts as the product root when it contains Manifests/product-manifest.json, and only
 * the start directory and its parent are checked for this. SearchDirectories walks upward from the
 * start directory. It stops at the product root in normal builds but goes all the way to the
 * filesystem root in development builds, and Find returns the first candidate file that exists, in
 * that walk order.
 */
namespace LorriNix.Installation;

public static class ProductFileLocator
{
    public static string? InstalledProductRoot(string baseDirectory)
    {
        var directory = new DirectoryInfo(Path.GetFullPath(baseDirectory));
        foreach (var candidate in new[] { directory, directory.Parent })
        {
            if (candidate is not null && File.Exists(Path.Combine(candidate.FullName, "Manifests", "product-manifest.json")))
            {
                return candidate.FullName;
            }
        }
        return null;
    }

    public static IEnumerable<string> SearchDirectories(string baseDirectory, bool developmentBuild)
    {
        var current = new DirectoryInfo(Path.GetFullPath(baseDirectory));
        var productRoot = InstalledProductRoot(current.FullName);
        // Outside development builds with no product root found, only the start directory is
        // yielded; for example, starting at C:\P\bin with root C:\P yields C:\P\bin and then C:\P.
        for (var directory = current; directory is not null; directory = directory.Parent)
        {
            yield return directory.FullName;
            if (developmentBuild)
            {
                continue;
            }

            // Trailing separators are trimmed and case is ignored, so "C:\P\" matches "C:\P".
            if (productRoot is null ||
                string.Equals(
                    directory.FullName.TrimEnd(Path.DirectorySeparatorChar),
                    productRoot.TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
        }
    }

    public static string? Find(string baseDirectory, bool developmentBuild, params string[][] relativeCandidates)
    {
        foreach (var directory in SearchDirectories(baseDirectory, developmentBuild))
        {
            // Nearer directories win over candidate order; within one directory, earlier
            // candidates win.
            foreach (var relative in relativeCandidates)
            {
                var candidate = Path.Combine([directory, .. relative]);
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
        }
        return null;
    }
}
