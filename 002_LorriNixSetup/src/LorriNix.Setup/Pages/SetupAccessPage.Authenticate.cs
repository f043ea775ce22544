using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LorriNix.Contracts;
using LorriNix.Installation;

namespace LorriNix.Setup;

internal sealed partial class SetupAccessPage
{
    /// <summary>
    /// Runs one sign-in: the exchange the caller gives, then the desktop session, and for a release Setup the
    /// release check. A confirmed sign-in keeps its lease and shows Continue; a failure shows its wording, and a
    /// Setup update the Worker offers is tried once.
    /// </summary>
    private async void AuthenticateAsync(Func<CancellationToken, Task<(SetupAccessGrant Grant, SetupDesktopSession? Session)>> authenticate)
    {
        if (_working || _accessClient is null || _installId is null)
            return;
        _working = true;
        _failure = null;
        _authorized = null;
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _attempt = attempt;
        SetPreviewState("checking");
        _statePanel.Visibility = Visibility.Visible;
        _cancelSignInAction.Visibility = _lastMethod == SignInMethod.Patreon ? Visibility.Visible : Visibility.Collapsed;
        var releaseCheck = false;
        try
        {
            if (_lastMethod != SignInMethod.RestoredSession)
                SetupLog.Current.Enter(SetupStage.SignIn, _lastMethod.ToString());
            var (grant, session) = await authenticate(attempt.Token);
            session ??= await TryCreateDesktopSessionAsync(grant);
            _lease = new SetupGrantLease(grant, session!, _lease?.Grant == grant ? _lease.ObtainedAtUtc : DateTimeOffset.UtcNow);
            if (_release is not null)
            {
                releaseCheck = true;
                SetupLog.Current.Enter(SetupStage.ReleaseCheck, _release.DisplayVersion);
                using var releases = new SetupReleaseClient(LorriNixWorkerEndpoint.BaseUri, LorriNixUpdateTrust.CreateDefault());
                await releases.VerifyAvailabilityAsync(grant, _installId, _release.ToReleaseIdentity(), attempt.Token);
            }
            _authorized = (grant, session, _lease.ObtainedAtUtc);
            SetupLog.Current.Info(session is null ? "Access confirmed without a Hub session." : "Access confirmed.");
            ShowAuthorized(_lastMethod == SignInMethod.RestoredSession);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (OperationCanceledException) when (attempt.IsCancellationRequested)
        {
            SetupLog.Current.Info("Sign-in was canceled.");
            SetAccessState("setup_auth_cancelled");
        }
        catch (SetupAccessException ex)
        {
            RecordFailure(ex, releaseCheck);
            if (ex.SetupUpdate is { } offer && await TrySelfUpdateAsync(offer))
                return;
            SetAccessState(ex.Code ?? (releaseCheck ? "setup_release_invalid" : "setup_signin_failed"));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            RecordFailure(ex, releaseCheck);
            SetAccessState("setup_network_unavailable");
        }
        catch (InvalidDataException ex)
        {
            RecordFailure(ex, releaseCheck);
            SetAccessState(releaseCheck ? "setup_release_invalid" : "invalid_worker_response");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            RecordFailure(ex, releaseCheck);
            SetAccessState("setup_unexpected_error");
        }
        finally
        {
            _attempt = null;
            if (!_lifetime.IsCancellationRequested)
            {
                _working = false;
                _cancelSignInAction.Visibility = Visibility.Collapsed;
                SetMethodsEnabled(true);
            }
        }
    }
}
