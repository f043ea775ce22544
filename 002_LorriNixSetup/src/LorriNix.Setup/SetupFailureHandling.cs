/*
 * Provides the Setup's last-resort error handling. Process-wide handlers and a dispatcher handler
 * send unexpected exceptions either to a visible window that can show the failure itself or to
 * ShowFatal. ShowFatal runs its work at most once per process, guarded by _fatalShown. It logs the
 * error, writes an attempt receipt, builds and saves a report, asks for consent, then uploads the
 * report and tells the user the outcome. Each report is built with whatever pair ReportIdentity
 * holds at that moment.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using LorriNix.Contracts;
using LorriNix.Installation;

namespace LorriNix.Setup;

internal static class SetupFailureHandling
{
    /// <summary>
    /// Stays 0 until the first ShowFatal call swaps in 1. Later calls return at once, so a cascade
    /// of failures yields one receipt, one report and one dialog.
    /// </summary>
    private static int _fatalShown;

    /// <summary>
    /// The version and diagnostic name that unexpected-error reports are filed under.
    /// </summary>
    internal static (string Version, string Diagnostic) ReportIdentity { get; set; } = ("0.0.0", "setup-unknown");

    /// <summary>
    /// Last-resort handlers: an unhandled exception is written to the Setup log and shown
    /// as a fatal error; a background task failure nobody observed is logged and marked observed.
    /// </summary>
    public static void InstallProcessHandlers()
    {
        // Only thrown objects that are Exception instances are handled. The process still
        // terminates after this handler returns.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception)
            {
                ShowFatal(exception, SetupLog.Current.Stage);
            }
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            SetupLog.Current.Error("A background Setup task failed without being observed.", args.Exception);
            // The background failure is marked observed only after it has been logged.
            args.SetObserved();
        };
    }

    /// <summary>
    /// Handles exceptions thrown on app's dispatcher. Marking them handled keeps the dispatcher
    /// running, so the handler can then choose between recovery in a window and a fatal stop.
    /// </summary>
    public static void InstallDispatcherHandler(Application app)
    {
        app.DispatcherUnhandledException += (_, args) =>
        {
            args.Handled = true;
            SetupLog.Current.Error("Unexpected error in a Setup window.", args.Exception);
            // Takes the last visible window in app.Windows order that implements
            // ISetupFailureScreen; hidden windows and windows without that interface are skipped.
            var recoverable = app.Windows.OfType<Window>()
                .Where(window => window.IsVisible)
                .OfType<ISetupFailureScreen>()
                .LastOrDefault();
            if (recoverable is not null)
            {
                try
                {
                    // Returning here leaves the application running, with the window showing the
                    // failure.
                    recoverable.ShowUnexpectedFailure(args.Exception);
                    return;
                }
                catch (Exception screenFailure)
                    when (screenFailure is not OutOfMemoryException)
                {
                    // If the window's own error screen throws, that failure is logged and handling
                    // falls through to the fatal path. OutOfMemoryException is never caught here.
                    SetupLog.Current.Error("The Setup error screen could not be shown.", screenFailure);
                }
            }

            ShowFatal(args.Exception, SetupLog.Current.Stage);
            // Shutdown with exit code 1 runs only after the whole fatal flow, dialogs included,
            // has returned.
            app.Shutdown(1);
        };
    }

    public static void ShowFatal(Exception exception, SetupStage stage)
    {
        // Exchange returns the previous value, so only the first caller sees 0 and goes on.
        if (Interlocked.Exchange(ref _fatalShown, 1) == 1)
        {
            return;
        }

        var log = SetupLog.Current;
        // The category is worked out once and reused for the receipt and for both report builds.
        var category = SetupFailureDescriber.Category(stage, exception);
        log.Error($"Setup stopped unexpectedly during {stage}.", exception);

        // The receipt is written before any UI that can fail.
        var paths = ProductPaths.ForCurrentUser();
        // This call sits outside any try block, so if it throws, ShowFatal exits before any report
        // or dialog.
        SetupAttemptReceipts.Write(
            paths.InstallationLogsRoot,
            new SetupAttemptRecord(
                "setup-unexpected-error",
                false,
                stage,
                category,
                null,
                null,
                null,
                null,
                false,
                null,
                null,
                null,
                null,
                exception,
                null));

        // Both stay null if building throws. If saving throws after building, report is set while
        // reportPath stays null.
        byte[]? report = null;
        string? reportPath = null;
        try
        {
            var context = SetupReportContext.From(stage, exception).WithEnvironment(paths, log);
            report = SetupErrorReportBuilder.Build(
                ReportIdentity.Version,
                ReportIdentity.Diagnostic,
                paths.InstallationLogsRoot,
                category,
                context);
            reportPath = SetupErrorReportBuilder.SaveInDocuments(report);
        }
        catch (Exception reportFailure) when (reportFailure is not OutOfMemoryException)
        {
            log.Error("The Setup report file could not be created.", reportFailure);
        }

        try
        {
            // Only the file name of the saved report is shown, not its full path.
            var summary =
                $"LorriNix Setup stopped because of an unexpected error ({exception.GetType().Name}).\n\n" +
                (reportPath is null
                    ? "A report file could not be saved."
                    : "A report file was saved in Documents\\LorriNix Reports:\n" + Path.GetFileName(reportPath));
            // With no report there is nothing to send, so only the summary is shown.
            if (report is null)
            {
                MessageBox.Show(summary, "LorriNix Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // If the user declines, the method returns and no network call is made.
            if (!ConfirmFatalReport(summary, out var discordName, out var problem))
            {
                return;
            }
            // The saved report predates the dialog, so give it the optional Discord
            // name and problem before it leaves this PC.
            if (discordName is not null || problem is not null)
            {
                // If the rebuild throws, the earlier report without the name and problem is the
                // one sent.
                try
                {
                    report = SetupErrorReportBuilder.Build(
                        ReportIdentity.Version,
                        ReportIdentity.Diagnostic,
                        paths.InstallationLogsRoot,
                        category,
                        SetupReportContext.From(stage, exception).WithEnvironment(paths, log),
                        discordName,
                        problem);
                }
                catch (Exception rebuildFailure) when (rebuildFailure is not OutOfMemoryException)
                {
                    log.Error("The Setup report could not be rebuilt with the Discord name and problem.", rebuildFailure);
                }
            }

            using var client = new SetupErrorReportClient(LorriNixWorkerEndpoint.BaseUri);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            // The send runs on a thread-pool thread while this thread blocks on the result, so the
            // send's continuations never need the blocked UI thread. The token cancels after 45
            // seconds. Any exception from the send is caught below and only logged, and no dialog
            // is shown.
            var result = Task.Run(() => client.SendAsync(report, cancellationToken: timeout.Token))
                .GetAwaiter()
                .GetResult();
            // A successful send shows the reference with an information icon; a failed send shows
            // the result's description with a warning icon.
            MessageBox.Show(
                result.Succeeded
                    // The identifier goes into the dialog text itself, so it can be
                    // copied (Ctrl+C copies a MessageBox's text) without finding the
                    // saved file in Documents.
                    ? "Report sent. Give this reference to LorriNix support (Ctrl+C copies this message):\n\n" + result.ReportId
                    : "The report was not sent. " + result.Describe() + " Share the saved report file with LorriNix support instead.",
                "LorriNix Setup",
                MessageBoxButton.OK,
                result.Succeeded ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception dialogFailure) when (dialogFailure is not OutOfMemoryException)
        {
            log.Error("The unexpected-error dialog failed.", dialogFailure);
        }
    }

    /// <summary>
    /// Prefers the Setup's own dialog, which can carry the optional Discord name. If
    /// that cannot be shown, a plain Yes/No question still stands between the user's
    /// file and the network.
    /// </summary>
    private static bool ConfirmFatalReport(string summary, out string? discordName, out string? problem)
    {
        try
        {
            return SetupReportConsentDialog.Confirm(
                null,
                summary + "\n\nSend this report to LorriNix support now? It contains no account token or access key.",
                out discordName,
                out problem);
        }
        catch (Exception dialogFailure) when (dialogFailure is not OutOfMemoryException)
        {
            SetupLog.Current.Error("The Setup report question could not be shown.", dialogFailure);
            // The fallback question has no fields for a name or problem, so both outs are null and
            // the unchanged report is the one sent.
            discordName = null;
            problem = null;
            return MessageBox.Show(
                summary + "\n\nSend this report to LorriNix support now? It contains no account token or access key.",
                "LorriNix Setup",
                MessageBoxButton.YesNo,
                MessageBoxImage.Error) == MessageBoxResult.Yes;
        }
    }
}
