/*
 * Removes the bundled game companions from detected games during product uninstall. UninstallAsync
 * loads saved game path overrides, detects installations, and for each detected "assetto-corsa" or
 * "beamng-drive" game it reads the matching adapter manifest under the product root, checks the
 * manifest's game id, and passes it to a GameAdapterService uninstall. With an administrator
 * backups root, each game gets its own service over a JunctionSafeFileSystem given that game's
 * folder and that root, and that root replaces the user's backups root. I/O, access and data
 * failures inside one game's uninstall become failed results instead of ending the loop.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorriNix.Installation;

public sealed class InstalledGameCompanionUninstaller : IProductCompanionUninstaller
{
    /// <summary>
    /// Web defaults match property names case-insensitively. Disallow makes any manifest property
    /// that AdapterPackage does not map throw a JsonException, which is then reported as a
    /// malformed manifest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    private readonly GameInstallationDetector _detector;
    private readonly GameAdapterService _adapters;
    private readonly string? _administratorBackupsRoot;

    public InstalledGameCompanionUninstaller(
        GameInstallationDetector? detector = null,
        GameAdapterService? adapters = null,
        string? administratorBackupsRoot = null)
    {
        _detector = detector ?? new GameInstallationDetector();
        _adapters = adapters ?? new GameAdapterService();
        // Stored as an absolute path. When set, it replaces paths.BackupsRoot and scopes each
        // per-game file system.
        _administratorBackupsRoot = administratorBackupsRoot is null
            ? null
            : Path.GetFullPath(administratorBackupsRoot);
    }

    public async Task<IReadOnlyList<AdapterOperationResult>> UninstallAsync(
        string productRoot,
        ProductPaths paths,
        CancellationToken cancellationToken = default)
    {
        var overrides = new GamePathOverridesStore(paths.DataRoot).Load();
        // A missing override key just leaves beamngPath null; the full override map is still
        // passed to detection.
        _ = overrides.TryGetValue("beamng-drive:companion", out var beamngPath);
        var installations = _detector.Detect(new GameDetectionOptions(null, beamngPath, null,
            overrides, null));
        var results = new List<AdapterOperationResult>();
        foreach (var game in installations.Where(game => game.IsDetected))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only the two known game ids map to a bundled manifest. Any other game, or a game
            // whose manifest file is absent, is skipped and adds no result entry.
            var manifestPath = game.GameId switch
            {
                "assetto-corsa" => Path.Combine(
                    productRoot, "Adapters", "Assetto", "adapter-manifest.json"),
                "beamng-drive" => Path.Combine(
                    productRoot, "Adapters", "BeamNG", "adapter-manifest.json"),
                _ => null,
            };
            if (manifestPath is null || !File.Exists(manifestPath)) continue;
            AdapterPackage package;
            // A null document or a JsonException surfaces as InvalidDataException outside the
            // per-game catch below, so it ends the whole call rather than producing a failed
            // result.
            try
            {
                package = JsonSerializer.Deserialize<AdapterPackage>(
                    File.ReadAllText(manifestPath), JsonOptions) ??
                    throw new InvalidDataException("Bundled companion manifest is empty.");
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException(
                    "Bundled companion manifest is malformed.", exception);
            }
            // A manifest built for another game aborts the call instead of being applied to this
            // one; the comparison ignores case.
            if (!package.GameId.Equals(game.GameId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Bundled companion manifest game identity is invalid.");

            // BeamNG companions sit in the user data folder and others under the install folder; a
            // blank folder skips the game silently.
            var baseFolder = game.GameId == "beamng-drive"
                ? game.UserDataPath
                : game.InstallPath;
            if (string.IsNullOrWhiteSpace(baseFolder)) continue;
            // Any id other than "assetto-corsa" gets the BeamNG file names; by this point only the
            // two known ids remain.
            string[] requiredGameFiles = game.GameId == "assetto-corsa"
                ? ["acs", "acs_x86", "AssettoCorsa"]
                : ["BeamNG.drive", "BeamNG.drive.x64"];
            // Without an administrator root, the shared injected service is reused for every game.
            var adapters = _administratorBackupsRoot is null
                ? _adapters
                : new GameAdapterService(new JunctionSafeFileSystem(
                    [baseFolder, _administratorBackupsRoot]));
            AdapterOperationResult result;
            try
            {
                result = await adapters.UninstallInstalledAsync(
                    package,
                    baseFolder,
                    _administratorBackupsRoot ?? paths.BackupsRoot,
                    requiredGameFiles,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // The failure gets a new 32-hex-digit GUID id and records only the exception type
                // and HResult. For example, an HResult of -2147024864 prints as "IOException
                // 0x80070020".
                result = new AdapterOperationResult(Guid.NewGuid().ToString("N"),
                    AdapterOperationKind.Uninstall, game.GameId, false, null,
                    "The LorriNix companion could not be removed from this game.",
                    $"{exception.GetType().Name} 0x{exception.HResult:X8}");
            }
            results.Add(result);
        }
        // Results follow detection order, one per game that reached the uninstall step.
        return results;
    }
}
