/*
 * Two readers report Windows-only machine state for support data, each returning a status string
 * with its result instead of throwing. One lists the antivirus products that Security Center
 * reports over WMI. The other checks whether the administrator component's files still match its
 * manifest. Off Windows both return at once with status "unsupported".
 */
using System.Management;

namespace LorriNix.Installation;

/// <summary>
/// Machine state for a support report that only Windows can tell: the antivirus products Windows Security
/// Center knows, and whether the administrator component is in place. "unsupported" elsewhere; the
/// <c>…Safe</c> readers never throw.
/// </summary>
public static class WindowsSupportEnvironmentProbe
{
    public static SupportAntivirus ReadAntivirusSafe()
    {
        if (!OperatingSystem.IsWindows()) return new SupportAntivirus("unsupported", []);
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct");
            using var found = searcher.Get();
            // At most eight products are kept and each is disposed after reading. A missing name
            // becomes "unknown", and a missing productState stays null rather than zero.
            var products = found.Cast<ManagementBaseObject>().Take(8)
                .Select(product => { using (product) return new SupportAntivirusProduct(
                    product["displayName"] as string ?? "unknown",
                    product["productState"] is { } state ? Convert.ToInt32(state) : null); })
                .ToArray();
            return new SupportAntivirus(products.Length == 0 ? "empty" : "collected", products);
        }
        catch (UnauthorizedAccessException) { return new SupportAntivirus("denied", []); }
        catch (Exception) { return new SupportAntivirus("unavailable", []); }
    }

    public static SupportElevatedComponent ReadElevatedSafe()
    {
        // The with expressions copy NotCollected and change only its Status.
        if (!OperatingSystem.IsWindows()) return SupportElevatedComponent.NotCollected with { Status = "unsupported" };
        try
        {
            var root = ElevatedComponentLayout.Root;
            // A missing manifest file means "not_installed", and it is checked before any manifest
            // read.
            if (!File.Exists(Path.Combine(root, ElevatedComponentLayout.ManifestName)))
                return new SupportElevatedComponent("not_installed", false, "The administrator component is not installed.", null, null, []);
            var manifest = ElevatedComponentManifest.Read(root);
            // The first manifest entry whose file, resolved under the root, fails Matches decides
            // the result. If there is none, the component is healthy and has no message; otherwise
            // the message names that entry's path. Any exception here becomes "unreadable", or
            // "denied" for access errors.
            var changed = manifest.Files.FirstOrDefault(entry => !ElevatedComponentInstaller.Matches(
                SafePath.ResolveChild(root, entry.Path), entry));
            return new SupportElevatedComponent("collected", changed is null,
                changed is null ? null : "An administrator component file is missing or changed: " + changed.Path,
                manifest.ProductVersion, manifest.BuildVersion, []);
        }
        catch (UnauthorizedAccessException) { return SupportElevatedComponent.NotCollected with { Status = "denied" }; }
        catch (Exception) { return SupportElevatedComponent.NotCollected with { Status = "unreadable" }; }
    }
}
