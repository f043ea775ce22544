/*
 * Loads the embedded prerequisite list once and checks both the running Windows and a package
 * against it. Parse reads a schema-1 JSON document and requires the minimum build to equal the
 * number in its "Windows 10 <build>" label. It also passes each required path through
 * SafePath.NormalizeRelative. CheckWindows turns an unsupported version or architecture into a
 * user-facing sentence. ValidatePackage throws InvalidDataException when the manifest's declared
 * minimum, this PC's build or the required files disagree with the list.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LorriNix.Installation;

/// <summary>The platform prerequisites read from the embedded resource.</summary>
public sealed partial class WindowsPrerequisites
{
    public const string ResourceName = "LorriNix.Windows.Prerequisites.json";
    public const string ForzaComponentId = "forza-horizon-6-companion";

    /// <summary>
    /// The resource is read and parsed only on the first access to Current. A missing resource
    /// surfaces there as InvalidDataException.
    /// </summary>
    static readonly Lazy<WindowsPrerequisites> Embedded = new(() =>
    {
        using var stream = typeof(WindowsPrerequisites).Assembly.GetManifestResourceStream(ResourceName)
                           ?? throw new InvalidDataException("The Windows prerequisite list is missing from LorriNix.");
        return Parse(stream);
    });

    WindowsPrerequisites(string minimumWindowsLabel, int minimumWindowsBuild,
        IReadOnlyList<string> requiredPackageFiles, IReadOnlyList<string> requiredForzaPackageFiles)
    {
        MinimumWindowsLabel = minimumWindowsLabel;
        MinimumWindowsBuild = minimumWindowsBuild;
        RequiredPackageFiles = requiredPackageFiles;
        RequiredForzaPackageFiles = requiredForzaPackageFiles;
    }

    public static WindowsPrerequisites Current => Embedded.Value;
    public string MinimumWindowsLabel { get; }
    public int MinimumWindowsBuild { get; }
    public IReadOnlyList<string> RequiredPackageFiles { get; }
    public IReadOnlyList<string> RequiredForzaPackageFiles { get; }

    public static WindowsPrerequisites Parse(Stream json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.GetProperty("schemaVersion").GetInt32() != 1)
            throw new InvalidDataException("Unsupported Windows prerequisite list.");

        var minimum = root.GetProperty("minimumWindows");
        var build = minimum.GetProperty("build").GetInt32();
        var label = minimum.GetProperty("label").GetString() ?? string.Empty;
        // For example, build 19041 with the label "Windows 10 19041" passes. Build 19041 with the
        // label "Windows 10 2004" fails, because the pattern needs five or more digits and so
        // yields null.
        if (build <= 0 || ParseMinimumBuild(label) != build)
            throw new InvalidDataException("The minimum Windows version of the prerequisite list is invalid.");

        return new WindowsPrerequisites(label, build,
            Strings(root, "requiredPackageFiles"), Strings(root, "requiredForzaPackageFiles"));
    }

    /// <summary>LorriNix's minimum label is "Windows 10 &lt;build&gt;".</summary>
    public static int? ParseMinimumBuild(string minimumRuntime)
    {
        // A null label becomes empty and never matches. A digit run too large for int fails
        // TryParse, so both cases return null.
        var match = MinimumRuntimePattern().Match(minimumRuntime ?? string.Empty);
        return match.Success && int.TryParse(match.Groups[1].Value, out var build) ? build : null;
    }

    /// <summary>The user-facing sentence for an unsupported Windows, or null when supported.</summary>
    public string? CheckWindows(Version osVersion, Architecture osArchitecture)
    {
        ArgumentNullException.ThrowIfNull(osVersion);
        // Any major version above 10 passes whatever its build. With a minimum of 19041, version
        // 10.0.18363 gets the update message.
        if (osVersion.Major < 10 || (osVersion.Major == 10 && osVersion.Build < MinimumWindowsBuild))
            return $"LorriNix needs 64-bit Windows 10 version 2004 (build {MinimumWindowsBuild}) or later. " +
                   $"This PC runs Windows build {osVersion.Build}. Update Windows, then run LorriNix Setup again.";
        // The architecture is checked only once the version passes, so at most one sentence is
        // returned.
        if (osArchitecture != Architecture.X64 && osArchitecture != Architecture.Arm64)
            return $"LorriNix needs 64-bit Windows. This PC is {osArchitecture}.";
        return null;
    }

    /// <summary>CheckWindows applied to this machine.</summary>
    public string? CheckCurrentWindows() => CheckWindows(
        Environment.OSVersion.Version,
        RuntimeInformation.OSArchitecture);

    /// <summary>
    /// Checks that the package's minimum Windows version agrees with the prerequisites and this PC,
    /// and that every required file is owned by a component and present, non-empty, in the package.
    /// </summary>
    public void ValidatePackage(ProductManifest manifest, string packageRoot, Version osVersion)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(osVersion);

        var required = ParseMinimumBuild(manifest.MinimumRuntime)
            ?? throw new InvalidDataException(
                "The package names no minimum Windows version (" + manifest.MinimumRuntime + ").");
        if (required < MinimumWindowsBuild)
            throw new InvalidDataException(
                $"The package declares {manifest.MinimumRuntime}, below LorriNix's {MinimumWindowsLabel}.");
        // Only Windows 10 builds are compared with the package's own minimum; a higher major
        // version skips this check.
        if (osVersion.Major == 10 && osVersion.Build < required)
            throw new InvalidDataException(
                $"This package needs {manifest.MinimumRuntime}; this PC runs Windows build {osVersion.Build}.");

        // Keys are slash-normalized destinations compared case-insensitively. When two components
        // install to the same destination, TryAdd keeps the first source.
        var owned = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Components.SelectMany(component => component.Files))
            owned.TryAdd(Normalize(file.Destination), file.Source);

        IEnumerable<string> requiredFiles = RequiredPackageFiles;
        // The Forza files are required only when a component's id matches ForzaComponentId exactly
        // (ordinal comparison).
        if (manifest.Components.Any(component => component.Id == ForzaComponentId))
            requiredFiles = requiredFiles.Concat(RequiredForzaPackageFiles);

        // A required file counts as missing when no component installs to it, or when its source
        // under packageRoot is absent or zero bytes long. Every missing name is collected before
        // the throw.
        var missing = requiredFiles.Where(relative =>
        {
            if (!owned.TryGetValue(Normalize(relative), out var source)) return true;
            var info = new FileInfo(SafePath.ResolveChild(packageRoot, source));
            return !info.Exists || info.Length <= 0;
        }).ToArray();
        if (missing.Length > 0)
            throw new InvalidDataException("The package is missing required LorriNix files: " + string.Join(", ", missing) + ".");
    }

    /// <summary>
    /// Only separators are unified here; letter case is handled by the dictionary's comparer.
    /// </summary>
    static string Normalize(string relative) => relative.Replace('\\', '/');

    static IReadOnlyList<string> Strings(JsonElement root, string name)
    {
        // A JSON null entry yields a null string, which is turned into an InvalidDataException
        // naming the array.
        var values = root.GetProperty(name).EnumerateArray()
            .Select(item => item.GetString() ?? throw new InvalidDataException(name + " has an empty entry."))
            .ToArray();
        foreach (var value in values)
            SafePath.NormalizeRelative(value);
        return values;
    }
    /// <summary>
    /// The pattern is anchored, so the whole label must be "Windows 10 " followed only by five or
    /// more digits.
    /// </summary>
    [GeneratedRegex("^Windows 10 (\\d{5,})$")]
    private static partial Regex MinimumRuntimePattern();
}
