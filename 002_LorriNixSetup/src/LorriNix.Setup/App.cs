using System.Reflection;
using System.Windows;
using LorriNix.Installation;

namespace LorriNix.Setup;

/// <summary>LorriNix Hub Setup: sign-in, license, games and install, ready.</summary>
internal static class App
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args is [SetupInstallPage.ElevatedArgument, ..])
            return SetupInstallPage.RunElevated(args);
        SetupFailureHandling.InstallProcessHandlers();
        SetupLog.Current.Enter(SetupStage.Launch, Environment.ProcessPath);
        SetupAccessPage.SelfUpdateUsed = SetupSelfUpdate.StartedBySelfUpdate(args) is not null;
        var release = SetupPrivateReleaseMetadata.ReadFromAssembly(Assembly.GetExecutingAssembly());
        var preview = release is null ? SetupInstallPage.ReadBundledPreview() : null;
        SetupFailureHandling.ReportIdentity = release is not null ? (release.ProductVersion, release.BuildVersion)
            : preview is not null ? (preview.ProductVersion, preview.BuildVersion) : ("0.0.0", "setup-preview");

        var app = new Application();
        SetupFailureHandling.InstallDispatcherHandler(app);
        var window = SetupShellWindow.ForSignIn(shell => new SetupAccessPage(
            "required",
            release,
            onAuthorized: (grant, installId, session, obtainedAtUtc) =>
                shell.ShowLicense(() => new SetupInstallPage(shell, release, preview, new SetupGrantLease(grant, session, obtainedAtUtc), installId)),
            embeddedPreview: preview,
            previewContinue: release is null && preview is null
                ? () => shell.ShowLicense(() => new SetupInstallPage(shell, null, null), previewOnly: true)
                : null));
        window.SetVersion(release?.DisplayVersion ?? SetupInstallPage.ReadBundledProductVersion());
        return app.Run(window);
    }
}
