/*
 * Declares the seams an updater uses to find, fetch and track updates. These are a source that
 * returns an available manifest or null and opens its package, a delta source that can also read
 * byte ranges, a store for the installation state, a download progress that is told its total, and
 * an HTTP transport.
 */
namespace LorriNix.Installation;

public interface IUpdateDeltaSource
{
 bool DeltaAvailable { get; }
 Task<byte[]> GetDeltaAsync(CancellationToken cancellationToken = default);
 /// <summary>
 /// The offset and length pick a byte range within the package named by the manifest.
 /// </summary>
 Task<Stream> OpenPackageRangeAsync(UpdateManifest manifest, long offset, long length, CancellationToken cancellationToken = default);
}

public enum UpdateResultSendStatus { Accepted, RetryLater, Rejected }

public interface IUpdateSource
{
 Task<UpdateManifest?> GetAvailableAsync(CancellationToken cancellationToken = default);
 Task<Stream> OpenPackageAsync(UpdateManifest manifest, CancellationToken cancellationToken = default);
}

public interface IUpdateStateStore
{
 Task<UpdateInstallationState?> LoadAsync(CancellationToken cancellationToken = default);
 Task SaveAsync(UpdateInstallationState state, CancellationToken cancellationToken = default);
}

public interface IUpdateDownloadProgress : IProgress<long> { void SetTotal(long totalBytes); }

public interface IUpdateHttpTransport : IDisposable
{
 Task<HttpResponseMessage> SendAsync(HttpMethod method, Uri uri, IReadOnlyDictionary<string, string> headers, HttpCompletionOption completionOption, CancellationToken cancellationToken);
}
