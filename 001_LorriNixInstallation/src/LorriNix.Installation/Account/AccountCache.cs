/*
 * Stores an account snapshot and a separate clock mark on disk, each encrypted for the current
 * Windows user with DPAPI. AccountCache is built from a setup session, clamping its timing values
 * and deriving a clock offset from the lease. DpapiAccountCacheStore serializes the record as
 * JSON, protects it, and writes it to a uniquely named temporary file that is then moved over the
 * target. The clock mark uses its own file and entropy, and DeleteAsync removes only the account
 * file, so the mark survives. Loads return null for a missing file or for the caught read,
 * decryption and parse failures.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorriNix.Installation;

public sealed record AccountCache(
	string InstallId,
	string RefreshToken,
	string DisplayName,
	string EntitlementState,
	bool AccessAllowed,
	bool Premium,
	DateTimeOffset ValidatedAtUtc,
	DateTimeOffset? ValidUntilUtc,
	int OfflineGraceSeconds,
	int LeaseRefreshSeconds = 900,
	string? AccessSource = null,
	string? AccessLease = null,
	long WorkerClockOffsetSeconds = 0,
	IReadOnlyDictionary<string, string>? CompanionTables = null,
	string? AvatarUrl = null,
	string? TierTitle = null,
	DateTimeOffset? MemberSinceUtc = null)
{
	/// <summary>
	/// FromSetupSession clamps offline grace into 0 to 21600 seconds.
	/// </summary>
	public const int MaximumOfflineGraceSeconds = 21600;

	/// <summary>
	/// The grace value is clamped so that 30000 becomes 21600 and -5 becomes 0, and the lease
	/// refresh is clamped into 30 to 900, so 10 becomes 30 and 3600 becomes 900; the offset comes
	/// from the lease, install id and validation time.
	/// </summary>
	public static AccountCache FromSetupSession(string installId, SetupDesktopSession session, DateTimeOffset validatedAtUtc) =>
		new(installId, session.RefreshToken, session.Account.DisplayName, session.Entitlement.State,
			session.Entitlement.AccessActive, session.Entitlement.Premium, validatedAtUtc, session.Entitlement.ValidUntil,
			Math.Clamp(session.Entitlement.OfflineGraceSeconds, 0, MaximumOfflineGraceSeconds),
			Math.Clamp(session.Entitlement.LeaseRefreshSeconds, 30, 900),
			session.Account.Source, session.Entitlement.Lease,
			AccessLeaseVerifier.WorkerClockOffsetSeconds(session.Entitlement.Lease, installId, validatedAtUtc));
}

public interface IAccountCacheStore
{
	Task<AccountCache?> LoadAsync(CancellationToken cancellationToken);
	Task SaveAsync(AccountCache cache, CancellationToken cancellationToken);
	Task DeleteAsync(CancellationToken cancellationToken);

	/// <summary>Monotonic lease-expiry high-water mark. Persisted outside the encrypted
	/// account document, so deleting that document does not discard the mark.
	/// Defaults are no-ops for stores that cannot persist it.</summary>
	Task<DateTimeOffset?> LoadClockMarkAsync(CancellationToken cancellationToken) => Task.FromResult<DateTimeOffset?>(null);
	Task SaveClockMarkAsync(DateTimeOffset value, CancellationToken cancellationToken) => Task.CompletedTask;
}

public sealed class DpapiAccountCacheStore : IAccountCacheStore
{
	/// <summary>
	/// DPAPI only unprotects data with the same entropy it was protected with, so the account file
	/// and clock file cannot be read with each other's value.
	/// </summary>
	static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LorriNix.Account.V1");
	/// <summary>
	/// These options must stay the same, or files already written may no longer deserialize.
	/// </summary>
	static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
	readonly string _path;
	readonly string _clockMarkPath;

	public DpapiAccountCacheStore(string accountDirectory)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(accountDirectory);
		_path = Path.Combine(accountDirectory, "account.dat");
		_clockMarkPath = Path.Combine(accountDirectory, "clock.dat");
	}

	static readonly byte[] ClockMarkEntropy = Encoding.UTF8.GetBytes("LorriNix.ClockMark.V1");

	public async Task<DateTimeOffset?> LoadClockMarkAsync(CancellationToken cancellationToken)
	{
		try
		{
			if (!File.Exists(_clockMarkPath)) return null;
			var protectedBytes = await File.ReadAllBytesAsync(_clockMarkPath, cancellationToken).ConfigureAwait(false);
			// With CurrentUser scope, another Windows user cannot decrypt the file; the
			// CryptographicException is caught below and yields null.
			var bytes = ProtectedData.Unprotect(protectedBytes, ClockMarkEntropy, DataProtectionScope.CurrentUser);
			// This reads the round-trip "O" string written by SaveClockMarkAsync; text that does
			// not parse gives null rather than an exception.
			return DateTimeOffset.TryParse(Encoding.UTF8.GetString(bytes), System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.RoundtripKind, out var mark) ? mark : null;
		}
		catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException) { return null; }
	}

	public async Task SaveClockMarkAsync(DateTimeOffset value, CancellationToken cancellationToken)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(_clockMarkPath)!);
		var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value.ToUniversalTime().ToString("O")),
			ClockMarkEntropy, DataProtectionScope.CurrentUser);
		// A fresh GUID per save keeps concurrent writers from sharing a temporary file, and the
		// target is only replaced after the full content is written.
		var temporaryPath = $"{_clockMarkPath}.{Guid.NewGuid():N}.tmp";
		try
		{
			await File.WriteAllBytesAsync(temporaryPath, protectedBytes, cancellationToken).ConfigureAwait(false);
			File.Move(temporaryPath, _clockMarkPath, overwrite: true);
		}
		finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
	}

	public async Task<AccountCache?> LoadAsync(CancellationToken cancellationToken)
	{
		// A missing file returns null before any read or decryption is attempted.
		if (!File.Exists(_path)) return null;
		try
		{
			var protectedBytes = await File.ReadAllBytesAsync(_path, cancellationToken).ConfigureAwait(false);
			var bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
			// Returns null if the decrypted JSON is the literal null.
			return JsonSerializer.Deserialize<AccountCache>(bytes, JsonOptions);
		}
		catch (Exception exception) when (exception is CryptographicException or JsonException or IOException) { return null; }
	}

	public async Task SaveAsync(AccountCache cache, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(cache);
		Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
		var bytes = JsonSerializer.SerializeToUtf8Bytes(cache, JsonOptions);
		var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
		var temporaryPath = $"{_path}.{Guid.NewGuid():N}.tmp";
		try
		{
			await File.WriteAllBytesAsync(temporaryPath, protectedBytes, cancellationToken).ConfigureAwait(false);
			File.Move(temporaryPath, _path, overwrite: true);
		}
		finally
		{
			if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
		}
	}

	public Task DeleteAsync(CancellationToken cancellationToken)
	{
		// Only account.dat is removed; clock.dat is left in place so the expiry mark persists.
		if (File.Exists(_path)) File.Delete(_path);
		return Task.CompletedTask;
	}
}

public sealed record AdapterFile(string Source, string Destination, string Sha256);
