/*
 * Reports whether the game executable is installed as a Steam edition, a Microsoft Store edition,
 * or both. Search roots come from the options, or else from defaults built from fixed drives,
 * registry keys and `.GamingRoot` marker files. `SteamVdfParser.ReadLibraryPaths` expands the
 * Steam roots into library folders, and each root then expands into candidate folders that are
 * probed for the executable. Store candidates also need a matching `MicrosoftGame.Config` identity
 * and must lie outside the Steam roots. `MetadataError` turns file, registry and XML failures into
 * "not found" rather than letting them propagate.
 */
namespace LorriNix.Installation;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;
using System.Xml.Linq;

public sealed record ForzaSetupEditions(
    bool Steam,
    bool MicrosoftStore);

public sealed record ForzaSetupDetectionOptions(
    IReadOnlyList<string>? SteamRoots = null,
    IReadOnlyList<string>? XboxRoots = null,
    IReadOnlyList<string>? FixedDriveRoots = null);

public static class ForzaSetupDetector
{
    /// <summary>
    /// Caps `MicrosoftGame.Config` at 1 MiB; it serves both as the file-length limit and as the
    /// `XmlReader` character limit.
    /// </summary>
    private const int MaximumConfigBytes = 1_048_576;

    /// <summary>
    /// A null options object or null list means use the defaults, but an explicit empty list
    /// disables that source, because `??` replaces only null.
    /// </summary>
    public static ForzaSetupEditions Detect(ForzaSetupDetectionOptions? options = null)
    {
        options ??= new ForzaSetupDetectionOptions();
        // Drives are resolved once and shared by both default root builders.
        var drives = options.FixedDriveRoots ?? FixedDrives();
        // Library paths are deduplicated case-insensitively, so two roots naming the same library
        // probe it only once.
        var steamLibraries = (options.SteamRoots ?? DefaultSteamRoots(drives))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .SelectMany(SteamVdfParser.ReadLibraryPaths)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var steamGameRoots = steamLibraries
            .Select(path => Path.Combine(path, "steamapps", "common"))
            .ToArray();
        var xboxRoots = options.XboxRoots ?? DefaultXboxRoots(drives);

        var steam = steamGameRoots.Any(root => Candidates(root).Any(IsForzaExecutable));
        // Excluding candidates inside Steam roots stops a Steam install that happens to sit under
        // a store root from also counting as the store edition.
        var store = xboxRoots.Any(root => Candidates(root).Any(candidate =>
            IsForzaExecutable(candidate) &&
            HasMicrosoftIdentity(candidate) &&
            !steamGameRoots.Any(steamRoot => IsWithin(candidate, steamRoot))));
        return new(steam, store);
    }

    /// <summary>
    /// Lazily yields the root, root\Content and root\Forza Horizon 6\Content, then each of up to
    /// 1024 subfolders and its Content folder; callers use `Any`, so enumeration stops at the first
    /// match.
    /// </summary>
    private static IEnumerable<string> Candidates(string root)
    {
        string normalized;
        // If the root cannot be normalized, the sequence is empty.
        try { normalized = Path.GetFullPath(root); }
        catch (Exception error) when (MetadataError(error)) { yield break; }
        yield return normalized;
        yield return Path.Combine(normalized, "Content");
        yield return Path.Combine(normalized, "Forza Horizon 6", "Content");
        IEnumerable<string> directories;
        // The listing is materialized inside try because C# forbids `yield return` inside a try
        // block that has a catch clause.
        try
        {
            directories = Directory.Exists(normalized)
                ? Directory.EnumerateDirectories(normalized).Take(1024).ToArray()
                : Array.Empty<string>();
        }
        catch (Exception error) when (MetadataError(error)) { directories = Array.Empty<string>(); }
        foreach (var child in directories)
        {
            yield return child;
            yield return Path.Combine(child, "Content");
        }
    }

    private static bool IsForzaExecutable(string root)
    {
        try { return File.Exists(Path.Combine(root, "forzahorizon6.exe")); }
        catch (Exception error) when (MetadataError(error)) { return false; }
    }

    /// <summary>
    /// Returns true only when the config is 1 to 1,048,576 bytes and the root's `Identity` child
    /// has `Name` equal to `Microsoft.ForteBaseGame`, ignoring case; any metadata error yields
    /// false.
    /// </summary>
    private static bool HasMicrosoftIdentity(string root)
    {
        try
        {
            var config = new FileInfo(Path.Combine(root, "MicrosoftGame.Config"));
            if (!config.Exists || config.Length <= 0 || config.Length > MaximumConfigBytes) return false;
            // `FileShare.ReadWrite` lets the file be read even while another process holds it open
            // for writing.
            using var stream = new FileStream(
                config.FullName,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);
            // Prohibiting DTDs and clearing the resolver keeps parsing from fetching external
            // entities.
            using var reader = XmlReader.Create(stream, new()
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaximumConfigBytes
            });
            var identity = XDocument.Load(reader).Root?.Element("Identity");
            return string.Equals((string?)identity?.Attribute("Name"),
                "Microsoft.ForteBaseGame",
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception error) when (MetadataError(error))
        {
            return false;
        }
    }

    /// <summary>
    /// Normalizes root to end in exactly one separator, so for root C:\S the paths C:\S and C:\S\X
    /// match but C:\SX does not; path itself is compared as given.
    /// </summary>
    private static bool IsWithin(string path, string root)
    {
        var rootWithSeparator = Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        return path.Equals(rootWithSeparator[..^1], StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds four conventional Steam folders per drive, then on Windows the `SteamPath` and
    /// `InstallPath` values from both hives in both registry views; duplicates are removed only
    /// after library parsing.
    /// </summary>
    private static IReadOnlyList<string> DefaultSteamRoots(IEnumerable<string> drives)
    {
        var roots = new List<string>(drives.SelectMany(root => new[]
        {
            Path.Combine(root, "SteamLibrary"),
            Path.Combine(root, "Steam"),
            Path.Combine(root, "Program Files (x86)", "Steam"),
            Path.Combine(root, "Program Files", "Steam")
        }));
        if (OperatingSystem.IsWindows())
        {
            foreach (var hive in new[]
            {
                Microsoft.Win32.RegistryHive.CurrentUser,
                Microsoft.Win32.RegistryHive.LocalMachine
            })
                foreach (var view in new[]
                {
                    Microsoft.Win32.RegistryView.Registry64,
                    Microsoft.Win32.RegistryView.Registry32
                })
                try
                {
                    using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
                    using var key = root.OpenSubKey(@"Software\Valve\Steam");
                    foreach (var name in new[] { "SteamPath", "InstallPath" })
                    {
                        var path = key?.GetValue(name) as string;
                        if (!string.IsNullOrWhiteSpace(path)) roots.Add(path);
                    }
                }
                catch (Exception error) when (MetadataError(error))
                {
                    // Missing or hostile app metadata is not an exceptional install state.
                }
        }
        return roots;
    }

    /// <summary>
    /// Combines XboxGames on each drive, any marker-declared root, and the `Root` value of
    /// GamingServices packages whose `Package` value starts with, or whose key name contains, the
    /// base-game prefix.
    /// </summary>
    private static IReadOnlyList<string> DefaultXboxRoots(IEnumerable<string> drives)
    {
        var roots = new List<string>();
        foreach (var drive in drives)
        {
            roots.Add(Path.Combine(drive, "XboxGames"));
            var marked = ReadGamingRootMarker(drive);
            if (marked is not null) roots.Add(marked);
        }
        if (OperatingSystem.IsWindows())
            try
            {
                using var repository = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\GamingServices\PackageRepository\Root");
                if (repository is not null)
                    foreach (var userName in repository.GetSubKeyNames())
                    {
                        using var user = repository.OpenSubKey(userName);
                        if (user is null) continue;
                        foreach (var packageName in user.GetSubKeyNames())
                        {
                            using var package = user.OpenSubKey(packageName);
                            var name = package?.GetValue("Package") as string;
                            var root = package?.GetValue("Root") as string;
                            if (!string.IsNullOrWhiteSpace(root) &&
                                (name?.StartsWith("Microsoft.ForteBaseGame_", StringComparison.OrdinalIgnoreCase) == true ||
                                 packageName.Contains("Microsoft.ForteBaseGame_", StringComparison.OrdinalIgnoreCase)))
                                roots.Add(root);
                        }
                    }
            }
            catch (Exception error) when (MetadataError(error))
            {
                // Missing store registry data means the store edition is not registered.
            }
        // Deduplicated case-insensitively, since a marker or registry entry often repeats
        // XboxGames.
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static string? ReadGamingRootMarker(string drive)
    {
        try
        {
            var marker = new FileInfo(Path.Combine(drive, ".GamingRoot"));
            // Requires more than the 8-byte header and no more than 4096 bytes, so the header
            // slice below cannot go out of range.
            if (!marker.Exists || marker.Length <= 8 || marker.Length > 4096) return null;
            var bytes = File.ReadAllBytes(marker.FullName);
            if (System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "RGBX") return null;
            // Bytes 4 to 7 are skipped, and the rest is read as UTF-16LE with trailing NULs and
            // whitespace removed.
            var relative = System.Text.Encoding.Unicode.GetString(bytes, 8, bytes.Length - 8)
                .TrimEnd('\0')
                .Trim();
            // A non-qualified path is joined to the drive after its leading separators are
            // stripped, so "\XboxGames" on D:\ becomes D:\XboxGames.
            return string.IsNullOrWhiteSpace(relative) ? null : Path.GetFullPath(
                Path.IsPathFullyQualified(relative)
                    ? relative
                    : Path.Combine(drive, relative.TrimStart('\\', '/')));
        }
        catch (Exception error) when (MetadataError(error))
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps only fixed drives that report ready; a drive that throws while being queried is
    /// skipped.
    /// </summary>
    private static IReadOnlyList<string> FixedDrives()
    {
        var drives = new List<string>();
        foreach (var drive in DriveInfo.GetDrives())
            try
            {
                if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                    drives.Add(drive.RootDirectory.FullName);
            }
            catch (Exception error) when (MetadataError(error))
            {
                // A disappearing drive is a normal state during detection races.
            }
        return drives;
    }

    /// <summary>
    /// Exceptions of these types mean the metadata is absent; any other exception propagates to the
    /// caller of `Detect`.
    /// </summary>
    private static bool MetadataError(Exception error) =>
        error is IOException or UnauthorizedAccessException or SecurityException or
        ArgumentException or NotSupportedException or XmlException;
}
