using System.Runtime.ExceptionServices;

namespace LorriNix.Installation;

/// <summary>
/// Decides whether a failed package download is worth a repeat and performs
/// it. Only a stalled or interrupted download is repeated, up to
/// <see cref="MaximumAttempts"/> attempts in total, and the access grant is
/// renewed before each repeat. When the release service refuses the grant on
/// a repeat, the earlier download failure is kept.
/// </summary>
public sealed class SetupDownloadRetry
{
    /// <summary>Upper bound for the total number of download attempts.</summary>
    public const int MaximumAttempts = 3;

    /// <summary>Pause before the first repeat.</summary>
    public TimeSpan FirstPause { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Pause before the second repeat.</summary>
    public TimeSpan SecondPause { get; init; } = TimeSpan.FromSeconds(15);

    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;

    /// <summary>Reports that the n-th attempt of the operation is about to start.</summary>
    public Action<int>? Retrying { get; init; }

    /// <summary>Receives warnings about failed attempts and grant renewals.</summary>
    public Action<string>? Warning { get; init; }

    private const string SignInExpiredWarning =
        "Package download not retried: the Setup sign-in expired and no Hub session can renew it.";

    /// <summary>Whether the failure may be repeated: the download stalled or was interrupted.</summary>
    public static bool IsRetryable(Exception exception) =>
        exception is SetupAccessException
        {
            Code: "setup_download_stalled" or "setup_download_interrupted"
        };

    private static bool IsGrantRejection(Exception exception) =>
        exception is SetupAccessException
        {
            Code:
                "invalid_setup_grant" or
                "setup_grant_expired" or
                "setup_grant_install_mismatch" or
                "invalid_setup_ticket" or
                "setup_ticket_grant_mismatch"
        };

    /// <summary>
    /// Runs <paramref name="download"/> with the current grant, repeating
    /// the operation with a fresh grant when it failed for a recoverable cause.
    /// </summary>
    public async Task<T> RunAsync<T>(
        SetupGrantLease held,
        Func<CancellationToken, Task<SetupGrantLease>> currentGrant,
        Func<SetupAccessGrant, CancellationToken, Task<T>> download,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(held);
        ArgumentNullException.ThrowIfNull(currentGrant);
        ArgumentNullException.ThrowIfNull(download);

        SetupGrantLease lease = await FirstLeaseAsync(held, currentGrant, cancellationToken);
        SetupAccessException? lastRecoverableFailure = null;
        bool everyFailureBeforeAnyReceipt = true;
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return await download(lease.Grant, cancellationToken);
            }
            catch (SetupAccessException exception) when (attempt < MaximumAttempts && IsRetryable(exception) && !cancellationToken.IsCancellationRequested)
            {
                // Once cancellation is requested, a stall or interruption is no longer caught here
                // and propagates directly instead of waiting for a repeat.
                lastRecoverableFailure = exception;
                // Stays true only while every recorded failure carries transfer data with zero
                // bytes received; a failure without transfer data clears it.
                everyFailureBeforeAnyReceipt =
                    everyFailureBeforeAnyReceipt
                    && exception.Transfer is { BytesReceived: 0 };
            }
            catch (SetupAccessException exception) when (attempt == MaximumAttempts && IsRetryable(exception))
            {
                // Only the final failure is annotated; NothingReceived holds only if no attempt
                // received a byte.
                exception.Attempts = attempt;
                exception.NothingReceived = everyFailureBeforeAnyReceipt
                    && exception.Transfer is { BytesReceived: 0 };
                throw;
            }
            catch (SetupAccessException exception) when (
                lastRecoverableFailure is not null && IsGrantRejection(exception))
            {
                Warning?.Invoke(
                    FormattableString.Invariant(
                        $"Package download attempt {attempt} of {MaximumAttempts} was refused by the release service ({exception.Code}); keeping the download failure."));
                // Rethrows the earlier stall or interruption with its original stack trace, so the
                // caller sees the download failure and not a refusal that only arose on a repeat.
                // A refusal on the first attempt has no earlier failure and propagates as it is.
                ExceptionDispatchInfo.Throw(lastRecoverableFailure);
            }

            // Only attempts 1 and 2 get here, because the last attempt returns or throws above.
            // With the defaults, attempt 2 starts after 5 s and attempt 3 after a further 15 s.
            TimeSpan pause = attempt == 1 ? FirstPause : SecondPause;
            // The grant must outlast the pause: one lapsing 10 s from now fails a 15 s pause. A
            // lease with a session can still be renewed afterwards, so it skips this check.
            if (lease.Session is null && !lease.IsUsable(Now() + pause))
            {
                // Without a session nothing can renew a grant that lapses during the pause.
                Warning?.Invoke(SignInExpiredWarning);
                // Reaching this point means the first catch ran, so the earlier failure is set.
                ExceptionDispatchInfo.Throw(lastRecoverableFailure!);
            }

            Warning?.Invoke(
                FormattableString.Invariant(
                    $"Package download attempt {attempt} of {MaximumAttempts} failed ({lastRecoverableFailure!.Message}); trying again in {pause.TotalSeconds:0} s."));
            // Announced before the pause, so listeners hear of attempt 2 a full FirstPause before
            // it starts.
            Retrying?.Invoke(attempt + 1);
            // Cancellation during the pause ends the run with the cancellation exception, not the
            // download failure.
            await Task.Delay(pause, cancellationToken);
            // Renewed after the pause, so the repeat uses the freshest grant available.
            SetupGrantLease? renewed = await RetryLeaseAsync(lease, currentGrant, cancellationToken);
            if (renewed is null)
            {
                ExceptionDispatchInfo.Throw(lastRecoverableFailure);
            }

            lease = renewed;
        }
    }

    /// <summary>
    /// Falls back to the held lease only if it is usable now; otherwise the renewal failure itself
    /// propagates. Cancellation and out-of-memory always propagate.
    /// </summary>
    private async Task<SetupGrantLease> FirstLeaseAsync(
        SetupGrantLease held,
        Func<CancellationToken, Task<SetupGrantLease>> currentGrant,
        CancellationToken cancellationToken)
    {
        try
        {
            return await currentGrant(cancellationToken);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested && exception is not OutOfMemoryException && held.IsUsable(Now()))
        {
            Warning?.Invoke("The Setup sign-in could not be renewed; the package download starts with the current one. " + SetupLog.Describe(exception));
            return held;
        }
    }

    private async Task<SetupGrantLease?> RetryLeaseAsync(
        SetupGrantLease previous,
        Func<CancellationToken, Task<SetupGrantLease>> currentGrant,
        CancellationToken cancellationToken)
    {
        try
        {
            SetupGrantLease renewed = await currentGrant(cancellationToken);
            // A renewal that returns an unusable lease ends the repeats.
            if (renewed.IsUsable(Now()))
            {
                return renewed;
            }

            Warning?.Invoke(SignInExpiredWarning);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested && exception is not OutOfMemoryException)
        {
            // After a failed renewal the previous lease is reused only while it is still usable.
            if (previous.IsUsable(Now()))
            {
                Warning?.Invoke("The Setup sign-in could not be renewed; the package download is tried again with the current one. " + SetupLog.Describe(exception));
                return previous;
            }

            Warning?.Invoke("Package download not retried: the Setup sign-in could not be renewed. " + SetupLog.Describe(exception));
        }

        return null;
    }
}
