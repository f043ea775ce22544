/*
 * Decides whether Setup installs or updates the CarX companion, and turns every outcome into a
 * result that the Setup summary can show. Synchronize wraps SynchronizeCore so that any exception
 * other than OutOfMemoryException becomes a skipped result instead of stopping Setup.
 * SynchronizeCore loads the companion bundle from productRoot and inspects gameRoot. It returns
 * early for states that need the user to act or need nothing. Otherwise it checks that the game is
 * not running, installs, and inspects again to confirm the install.
 */
namespace LorriNix.Installation;

using System;

/// <summary>Applies and reports the CarX Setup synchronization decision.</summary>
public static class SetupCarXCompanion
{
    /// <summary>
    /// When no gameRunning delegate is given, the installer's own IsGameRunning is used. The same
    /// delegate goes to the installer and to the pre-install check in SynchronizeCore.
    /// </summary>
    public static CompanionSynchronizationResult Synchronize(
        string productRoot,
        string dataRoot,
        string? gameRoot,
        Func<bool>? gameRunning = null)
    {
        // The exception filter lets OutOfMemoryException propagate. Any other failure, including
        // one from loading or inspecting, is reported through Skipped with the exception message.
        try
        {
            gameRunning ??= CarXCompanionInstaller.IsGameRunning;
            return SynchronizeCore(productRoot, dataRoot, gameRoot, gameRunning);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The companion branch can never veto LorriNix or the other three adapters.
            return Skipped(
                $"LorriNix could not check the CarX companion ({exception.Message}). Use the CarX card in LorriNix Hub.");
        }
    }

    private static CompanionSynchronizationResult SynchronizeCore(
        string productRoot,
        string dataRoot,
        string? gameRoot,
        Func<bool> gameRunning)
    {
        // A null gameRoot reports not-detected before the bundle is read, so a missing or
        // unreadable bundle does not matter when there is no game.
        if (gameRoot is null)
        {
            return NotDetected();
        }

        // A null bundle means the package's companion content could not be read, so there is
        // nothing to compare or install.
        var bundle = CarXCompanionBundle.TryLoad(productRoot);
        if (bundle is null)
        {
            return Skipped("This LorriNix package's CarX companion could not be read. Run Setup again.");
        }

        // The installer shares dataRoot and the same gameRunning delegate, so its internal checks
        // and the check below agree.
        var installer = new CarXCompanionInstaller(bundle, dataRoot, gameRunning);
        var inspection = installer.Inspect(gameRoot);
        // Case guards are tested in order. UpdateAvailable with InstalledByLorriNix false is
        // caught at the guarded case before the plain UpdateAvailable case, which only falls
        // through for LorriNix-installed copies. Only NotInstalled and that case reach the install
        // path.
        switch (inspection.State)
        {
            case CarXCompanionState.GameNotDetected:
                return NotDetected();
            case CarXCompanionState.ModdableBranchRequired:
                return Skipped("Select the moddable branch of CarX in Steam (Properties › Betas), let Steam update the game, then select Install on the CarX card in LorriNix Hub.");
            case CarXCompanionState.LoaderConflict:
                // The ordinal Replace swaps the installer's retry phrase for a Hub instruction. If
                // Detail does not contain the phrase, Detail is kept unchanged.
                return Skipped(inspection.Status + " in CarX. Nothing was changed. " +
                    inspection.Detail.Replace(
                        CarXCompanionInstaller.LoaderConflictRetry,
                        "then select Install on the CarX card in LorriNix Hub.",
                        StringComparison.Ordinal));
            case CarXCompanionState.Installed:
                return new CompanionSynchronizationResult(
                    "carx-drift-racing-online", true, false, true,
                    "The companion is already current.");
            case CarXCompanionState.UpdateAvailable when !inspection.InstalledByLorriNix:
                return Skipped("This companion was installed outside LorriNix Hub. Select Repair on the CarX card in LorriNix Hub to replace it.");
            case CarXCompanionState.NotInstalled:
                break;
            case CarXCompanionState.UpdateAvailable:
                break;
        }

        // The running check comes after inspection, so an already-current or blocked game is
        // reported as such even while CarX runs. The message depends on whether this would have
        // been an update or a first install.
        if (gameRunning())
        {
            return Skipped(inspection.State == CarXCompanionState.UpdateAvailable
                ? "CarX is running. LorriNix Hub updates its companion when CarX closes."
                : "CarX is running. Close it, then select Install on the CarX card in LorriNix Hub.");
        }

        var result = installer.Install(gameRoot);
        if (!result.Succeeded)
        {
            // The installer's own failure message becomes the skip reason unchanged.
            return Skipped(result.Message);
        }

        // Even an unexpected no-op must be explainable in the Setup summary.
        var after = installer.Inspect(gameRoot);
        // Only a second inspection reporting Installed counts as success. Any other state is a
        // skip even though Install reported success.
        return after.State == CarXCompanionState.Installed
            ? new CompanionSynchronizationResult("carx-drift-racing-online", true, true, true, result.Message)
            : Skipped("The companion install did not complete. Select Repair on the CarX card in LorriNix Hub.");
    }

    private static CompanionSynchronizationResult NotDetected() => new(
        "carx-drift-racing-online", false, false, true, "Game not detected.");

    /// <summary>
    /// Every skip is marked as detected and carries the Skipped flag, which DescribeResult checks
    /// before success.
    /// </summary>
    private static CompanionSynchronizationResult Skipped(string message) => new(
        "carx-drift-racing-online", true, false, false, message, Skipped: true);
}
