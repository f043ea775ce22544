/*
 * Turns a setup failure, given either as a stage and an exception or as an administrator step's
 * exit code, into a user-facing message, a next action and a short category string. Describe tests
 * special cases in a fixed priority order before falling back to a switch on exception type. That
 * order runs through a partial restore, a release-service access code, an unrecognized install
 * folder, an interrupted download, a timeout, a full disk, a declined elevation prompt and a held
 * file. Category is computed once and passed to every description Describe returns, and Detail
 * flattens and redacts the exception message. SetupReportContext gathers the same failure's
 * identifying fields for a report, and WithEnvironment adds machine state read under a deadline.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorriNix.Installation;

public static class SetupFailureDescriber
{
    /// <summary>
    /// Windows' ERROR_CANCELLED code, compared against Win32Exception.NativeErrorCode, which is how
    /// a declined administrator prompt surfaces when elevation is requested through the shell.
    /// </summary>
    public const int ErrorCancelled = 1223;
    /// <summary>
    /// HRESULT forms (0x8007xxxx) of the Win32 disk-full and handle-disk-full errors; unchecked is
    /// required because the literal exceeds int.MaxValue, and the cast reinterprets the bits as the
    /// negative int that Exception.HResult holds.
    /// </summary>
    private const int DiskFull = unchecked((int)0x80070070);
    private const int HandleDiskFull = unchecked((int)0x80070027);

    /// <summary>
    /// The first matching check wins, so the order of the if-blocks decides the message: for
    /// example, an IOException during Download reads as an interrupted download only when
    /// IsDiskFull is false, otherwise it reaches the disk-full case.
    /// </summary>
    public static SetupFailureDescription Describe(SetupStage stage, Exception exception)
    {
        // Only the exception is validated; stage is used as given.
        ArgumentNullException.ThrowIfNull(exception);
        // Computed up front even though several branches never append it, so a failing Redact
        // affects every path.
        var detail = Detail(exception);
        var category = Category(stage, exception);
        // Checked before any other InvalidDataException case, which would otherwise describe this
        // as a verification failure; the match is a case-insensitive substring of the message.
        if (exception is InvalidDataException &&
            exception.Message.Contains("could not fully restore", StringComparison.OrdinalIgnoreCase))
        {
            return new SetupFailureDescription(
                "The package update failed, and Setup could not confirm a complete restore of the previous version.",
                "Send a report, then run Setup again.",
                category);
        }
        // Release-service failures carry their own code, and Access maps that code rather than the
        // exception type.
        if (exception is SetupAccessException access) return Access(access, category);
        if (exception is InvalidDataException &&
            exception.Message.StartsWith(SetupProductPromoter.UnrecognizedInstallFolder, StringComparison.Ordinal))
        {
            // The exception's own message is shown first, since it starts with the recognized
            // prefix and names the folder problem.
            return new SetupFailureDescription(
                exception.Message + " Setup did not move or change it.",
                "Move or rename the LorriNix folder in %LOCALAPPDATA%\\Programs (keep its files if you need them), then select Try again.",
                category);
        }
        // && binds tighter than ||, so any HttpIOException counts as an interruption at any stage,
        // while a plain IOException counts only during Download and only when it is not a
        // disk-full error.
        if (exception is HttpIOException || exception is IOException && stage == SetupStage.Download && !IsDiskFull(exception))
            return new SetupFailureDescription(
                "The download was interrupted before the package was complete.",
                "Check your connection, then select Try again.",
                category);
        // Every TaskCanceledException is described as a timeout, whatever cancelled the task.
        if (exception is TaskCanceledException or TimeoutException)
            return new SetupFailureDescription(
                "The download timed out before the package was complete.",
                "Check your connection, then select Try again.",
                category);
        // Applies at any stage and also matches a disk-full HRESULT nested in the InnerException
        // chain.
        if (IsDiskFull(exception))
            return new SetupFailureDescription(
                "The disk is full. " + detail,
                "Free some disk space, then select Try again.",
                category);
        if (exception is Win32Exception { NativeErrorCode: ErrorCancelled })
            return new SetupFailureDescription(
                "Windows administrator approval was canceled.",
                "Select Try again and approve the Windows administrator prompt.",
                category);
        // Held returns null when the failure is not a locked or in-use file, letting the type
        // switch below decide.
        var held = Held(stage, exception, category);
        if (held is not null) return held;

        // Arms are tried top to bottom, so the stage-specific InvalidDataException arm must stay
        // above the general one: an InvalidDataException during Hashing gets the package message,
        // while one during Promotion gets the installation-state message.
        return exception switch
        {
            InvalidDataException when stage is SetupStage.Download or SetupStage.Hashing or SetupStage.AppxSignature => new SetupFailureDescription(
                "The setup package failed verification. " + detail,
                "Get a fresh installer and retry. Send a report if verification fails again.",
                category),
            InvalidDataException => new SetupFailureDescription(
                "The installation state failed verification. " + detail,
                "Send a report, then select Try again.",
                category),
            UnauthorizedAccessException or SecurityException => new SetupFailureDescription(
                "Windows denied access to a required file or folder. " + detail,
                "Close LorriNix and any antivirus scan of the LorriNix folder, then select Try again.",
                category),
            IOException => new SetupFailureDescription(
                "A required file could not be read or written. " + detail,
                "Close running LorriNix apps, check available disk space, then select Try again.",
                category),
            InvalidOperationException => new SetupFailureDescription(
                "Setup found an unfinished or incompatible installation state. " + detail,
                "Send a report, then select Try again.",
                category),
            Win32Exception win32 => new SetupFailureDescription(
                $"Windows could not complete a required operation (error {win32.NativeErrorCode}). {detail}",
                "Send a report, then select Try again.",
                category),
            JsonException => new SetupFailureDescription(
                "Setup metadata could not be read. " + detail,
                "Get a fresh installer and retry.",
                category),
            CryptographicException => new SetupFailureDescription(
                "Windows could not protect or read LorriNix's sign-in data. " + detail,
                "Send a report, then select Try again.",
                category),
            NotSupportedException => new SetupFailureDescription(
                "A required file or operation is not supported on this Windows configuration. " + detail,
                "Send a report.",
                category),
            _ => new SetupFailureDescription(
                "An unexpected " + exception.GetType().Name + " error interrupted Setup. " + detail,
                "Send a report or save a report file, then select Try again.",
                category)
        };
    }

    /// <summary>
    /// Categories here come from the exit code, not from Category: codes 2 to 6 are labeled
    /// AdministratorStep and 10 to 14 NetworkConfiguration, and any other code, such as 7, becomes
    /// "AdministratorStep:exit-7" with the code shown in the message.
    /// </summary>
    public static SetupFailureDescription DescribeAdministratorExit(int exitCode) => exitCode switch
    {
        2 => new SetupFailureDescription(
            "Setup's administrator step received invalid arguments.",
            "Run Setup again. Send a report if it fails again.",
            $"AdministratorStep:exit-{exitCode}"),
        3 => new SetupFailureDescription(
            "Setup's administrator step did not run with administrator rights.",
            "Select Try again and approve the Windows administrator prompt.",
            $"AdministratorStep:exit-{exitCode}"),
        4 or 5 => new SetupFailureDescription(
            "LorriNix's administrator component could not be written to Program Files.",
            "Run Setup again. If your antivirus blocked it, allow LorriNix Setup and try again.",
            $"AdministratorStep:exit-{exitCode}"),
        6 => new SetupFailureDescription(
            "Setup's administrator step stopped because of an unexpected error.",
            "Send a report, then run Setup again.",
            $"AdministratorStep:exit-{exitCode}"),
        10 => new SetupFailureDescription(
            "LorriNix's administrator helper did not start or stopped unexpectedly.",
            "Send a report, then run Setup again.",
            $"NetworkConfiguration:exit-{exitCode}"),
        11 => new SetupFailureDescription(
            "The administrator helper could not validate the installed LorriNix product.",
            "Run Setup again. Send a report if it fails again.",
            $"NetworkConfiguration:exit-{exitCode}"),
        12 => new SetupFailureDescription(
            "Windows multicast reception could not be configured.",
            "Run Setup again on a trusted network, or ask your PC administrator.",
            $"NetworkConfiguration:exit-{exitCode}"),
        13 => new SetupFailureDescription(
            "The LorriNix firewall rules could not be configured.",
            "Run Setup again on a trusted network, or ask your PC administrator to allow LorriNix on private networks.",
            $"NetworkConfiguration:exit-{exitCode}"),
        14 => new SetupFailureDescription(
            "The Windows network profile could not be changed to Private.",
            "Set your network to Private in Windows Settings, then run Setup again.",
            $"NetworkConfiguration:exit-{exitCode}"),
        _ => new SetupFailureDescription(
            $"LorriNix's administrator setup stopped with code {exitCode}.",
            "Send a report, then run Setup again.",
            $"AdministratorStep:exit-{exitCode}")
    };

    /// <summary>
    /// Example: a SetupAccessException with code "rate_limited" at stage Download gives
    /// "Download:SetupAccessException:rate_limited", and a Win32Exception with native code 1223
    /// appends ":1223".
    /// </summary>
    public static string Category(SetupStage stage, Exception exception)
    {
        var category = $"{stage}:{exception.GetType().Name}";
        if (exception is SetupAccessException access) category += ":" + access.Code;
        else if (exception is Win32Exception win32) category += $":{win32.NativeErrorCode}";
        // Caps the category at 120 characters; a long access code is cut off rather than rejected.
        return category.Length > 120 ? category[..120] : category;
    }

    /// <summary>
    /// Walks the InnerException chain recursively until a disk-full HRESULT is found or the chain
    /// ends in null; for an AggregateException only its first inner exception is followed.
    /// </summary>
    public static bool IsDiskFull(Exception exception) =>
        exception.HResult is HandleDiskFull or DiskFull
        || exception.InnerException is { } inner && IsDiskFull(inner);

    /// <summary>
    /// Several service codes share one description, and only the download-interrupted and
    /// download-stalled codes adjust their next action by attempt count; an unrecognized code is
    /// shown to the user in parentheses.
    /// </summary>
    private static SetupFailureDescription Access(SetupAccessException access, string category) => access.Code switch
    {
        "setup_network_unavailable" => new SetupFailureDescription(
            "LorriNix could not reach the release service.",
            "Check your connection, then select Try again.",
            category),
        "setup_download_interrupted" => new SetupFailureDescription(
            "The download was interrupted before the package was complete.",
            DownloadNextAction(
                access,
                "Check your connection, then select Try again."),
            category),
        "setup_download_stalled" => new SetupFailureDescription(
            "The download stopped receiving data for a minute.",
            DownloadNextAction(
                access,
                "Check your connection or proxy, then select Try again."),
            category),
        "setup_entitlement_required" or "setup_download_denied" or
        "setup_active_paid_membership_required" or "setup_patreon_no_membership" or
        "setup_patreon_membership_ended" or "account_inactive" =>
            new SetupFailureDescription(
                "The release service no longer authorizes this account for the selected version.",
                "Check your LorriNix access, then sign in again.",
                category),
        "setup_release_unavailable" or "setup_release_changed" or "setup_release_not_available" =>
            new SetupFailureDescription(
                "The selected release is no longer available from the release service.",
                "Close Setup and download the latest installer.",
                category),
        "installer_out_of_date" => new SetupFailureDescription(
            "This installer is out of date.",
            "Close Setup and download the latest installer.",
            category),
        "setup_storage_unavailable" or "setup_release_objects_unavailable" or
        "setup_migration_required" or "internal_error" =>
            new SetupFailureDescription(
                "The release service cannot provide the selected package right now.",
                "Try again later. Send a report if it keeps failing.",
                category),
        "setup_ticket_grant_mismatch" or "invalid_setup_grant" or "setup_grant_expired" or
        "setup_grant_install_mismatch" or "invalid_setup_ticket" =>
            new SetupFailureDescription(
                "Your Setup sign-in expired before the download finished.",
                "Close Setup, open it again and sign in, then install.",
                category),
        "rate_limited" => new SetupFailureDescription(
            "Too many attempts in a short time.",
            "Wait a few minutes, then select Try again.",
            category),
        "untrusted_redirect" or "invalid_worker_response" => new SetupFailureDescription(
            "The release service answered in an unexpected way. A proxy or security product may be changing the connection.",
            "Try another network or pause HTTPS inspection, then select Try again.",
            category),
        _ => new SetupFailureDescription(
            "The release service could not authorize or complete this download (" + access.Code + ").",
            "Close Setup, get the latest installer, and sign in again before retrying.",
            category)
    };

    /// <summary>
    /// Example: with Attempts 1 the given action is returned unchanged; with Attempts 3 and some
    /// data received it becomes "Setup tried 3 times. " plus the action.
    /// </summary>
    private static string DownloadNextAction(SetupAccessException access, string nextAction)
    {
        if (access.Attempts <= 1) return nextAction;
        if (!access.NothingReceived)
            return $"Setup tried {access.Attempts} times. {nextAction}";
        // When nothing at all arrived across several attempts, the caller's action is dropped and
        // replaced by guidance about software that can hold back downloads.
        return $"Setup tried {access.Attempts} times and received none of the package. " +
            $"Security software that scans downloads, a proxy or a VPN may be holding it back: " +
            $"allow LorriNix Setup in your security software, or turn off the VPN or try another " +
            $"network, then select Try again. Send a report if it keeps failing.";
    }

    // A held file is usually not a Setup defect: an antivirus product is still
    // scanning the new files, someone left the folder open in Explorer, or a
    // LorriNix program is holding one.
    //
    // Setup wraps a rename failure in an InvalidDataException whose inner error carries
    // the aggregate of every failed attempt; the error that says what is held is the
    // first one inside it, and that is the one to read.
    private static SetupFailureDescription? Held(SetupStage stage, Exception exception, string category)
    {
        // Defaults to the outer exception, so an unwrapped failure is classified directly.
        var held = exception;
        // Unwraps only when the first aggregated cause is itself recognized as held; otherwise the
        // outer InvalidDataException is kept and classified as-is.
        if (exception is InvalidDataException &&
            exception.InnerException is AggregateException inner &&
            inner.InnerExceptions is { Count: >= 1 } causes &&
            HeldFileRetry.HeldKind(causes[0]) is not null)
            held = causes[0];

        // Kind is one of "new", "installed" or "lease" for a recognized held file, and null
        // otherwise.
        var kind = HeldFileRetry.HeldKind(held);
        // A file HeldFileRetry.IsHeld reports as held but without a kind is still treated as held
        // during Promotion, and gets the generic last arm; at other stages it returns null.
        if (kind is null && !(stage == SetupStage.Promotion && HeldFileRetry.IsHeld(held))) return null;
        // Detail comes from the unwrapped cause, so the user sees the message naming the held file
        // rather than the wrapper's.
        var detail = Detail(held);
        return kind switch
        {
            "new" => new SetupFailureDescription(
                "Windows denied access to a required file or folder. " + detail,
                "Security software may still be scanning or holding the new LorriNix files: pause it or allow LorriNix Setup in it, then select Try again.",
                category),
            "installed" => new SetupFailureDescription(
                "Windows denied access to a required file or folder. " + detail,
                "Close LorriNix, your games, your web browser and any program or File Explorer window open in the LorriNix folder, then select Try again. Restarting Windows also releases them.",
                category),
            "lease" => new SetupFailureDescription(
                "Another LorriNix program is updating or checking the LorriNix installation. " + detail,
                "Close LorriNix, wait a few seconds, then select Try again.",
                category),
            _ => new SetupFailureDescription(
                "Windows denied access to a required file or folder. " + detail,
                "Close LorriNix if it is open. Security software may still be scanning or holding the new LorriNix files: pause it or allow LorriNix Setup in it, then select Try again.",
                category),
        };
    }

    /// <summary>
    /// Line breaks become spaces so the detail stays on one line inside the sentence it is appended
    /// to.
    /// </summary>
    private static string Detail(Exception exception)
    {
        var message = exception.Message.Replace('\r', ' ').Replace('\n', ' ').Trim();
        message = SupportDiagnosticPrivacy.Redact(message, 240);
        // The blank test runs after redaction, so whatever Redact returns is what gets tested, and
        // the type name stands in for an empty result.
        return string.IsNullOrWhiteSpace(message) ? exception.GetType().Name : message;
    }
}

/// <summary>
/// Every field is optional: From fills the failure fields, and WithEnvironment adds the antivirus,
/// elevated-component, data-root and log fields.
/// </summary>
public sealed record SetupReportContext(
    string? SignInState = null,
    SetupStage? Stage = null,
    string? ExceptionType = null,
    string? ErrorCode = null,
    string? HResult = null,
    int? NativeErrorCode = null,
    int? AdministratorExitCode = null,
    IReadOnlyList<string>? StackFrames = null,
    // Which antivirus and security products are present. Read again when a report
    // is sent.
    SupportAntivirus? Antivirus = null,
    SupportElevatedComponent? Elevated = null,
    string? ProductDataRoot = null,
    IReadOnlyList<string>? RecentLogLines = null)
{
    /// <summary>
    /// Example: a disk-full IOException yields HResult "0x80070070"; a null exception or a zero
    /// HResult leaves it null, ErrorCode is set only for a SetupAccessException, and
    /// NativeErrorCode only for a Win32Exception.
    /// </summary>
    public static SetupReportContext From(
        SetupStage stage,
        Exception? exception,
        string? signInState = null,
        int? administratorExitCode = null) => new(
        signInState,
        stage,
        exception?.GetType().Name,
        (exception as SetupAccessException)?.Code,
        exception is null || exception.HResult == 0 ? null : $"0x{exception.HResult:X8}",
        (exception as Win32Exception)?.NativeErrorCode,
        administratorExitCode,
        exception is null ? null : SetupLog.StackFrames(exception, 16));

    // The machine state is read again when the report is sent. The probes run off
    // thread under a deadline, so the report never waits long on a machine-state probe.
    public SetupReportContext WithEnvironment(ProductPaths paths, SetupLog log)
    {
        // Both arguments are checked before any probe starts.
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(log);
        // The probes run on thread-pool tasks so the wait below can bound them.
        var antivirusTask = Task.Run(() => WindowsSupportEnvironmentProbe.ReadAntivirusSafe());
        var elevatedTask = Task.Run(() => WindowsSupportEnvironmentProbe.ReadElevatedSafe());
        try
        {
            // WaitAll with a timeout returns false when the deadline passes rather than throwing,
            // and unfinished probes are not cancelled but keep running in the background.
            Task.WaitAll(new Task[] { antivirusTask, elevatedTask }, TimeSpan.FromSeconds(6));
        }
        catch (AggregateException)
        {
            // A probe's own exception is never allowed to abort the report. Each
            // task is judged on its own below: one can finish inside the deadline
            // while the other has failed, and the finished one must be reported.
        }
        // The with-expression copies this record, keeping the fields From filled; a probe that
        // faulted or did not finish in six seconds is recorded with status "timeout" either way.
        return this with
        {
            Antivirus = antivirusTask.IsCompletedSuccessfully
                ? antivirusTask.Result
                : new SupportAntivirus("timeout", []),
            Elevated = elevatedTask.IsCompletedSuccessfully
                ? elevatedTask.Result
                : SupportElevatedComponent.NotCollected with { Status = "timeout" },
            ProductDataRoot = paths.DataRoot,
            RecentLogLines = log.ReadRecentLines(SetupErrorReportBuilder.MaximumEventLines)
        };
    }
}
