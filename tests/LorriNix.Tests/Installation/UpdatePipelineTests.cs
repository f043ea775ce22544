/*
 * Exercises the update pipeline in temporary folders. It covers manifest and delta-index
 * verification against the fixture's pinned key, staging of packages and prepared payloads, setup
 * promotion with its journal, the in-product update transaction with rollback and recovery,
 * detection of processes holding product files, and the game-name and detail-text helpers. Tests
 * build on-disk product layouts through TestFolder and ProductPackageFixture. They drive the code
 * through fakes for directory moves, runtime health, finalizers, holder probes and process
 * control. Many asserts match message fragments, so rewording an error in the product code can
 * break them.
 */
using System.Text;
using System.Text.Json;
using LorriNix.Contracts;
using LorriNix.Installation;
using LorriNix.PackageContract;

namespace LorriNix.Tests.Installation;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own key and store and can
/// narrow AllowedChannels without touching the others.
/// </summary>
public sealed class UpdateManifestVerifierTests : IDisposable
{
    private readonly UpdateManifestFixture _keys = new();
    private readonly UpdateManifestVerifier _verifier;
    /// <summary>
    /// Installed 1.3.0 build sta.3.1 at sequence 4, with 1.2.0 build sta.2.9 kept in rollback
    /// folder product-1 and a highest applied sequence of 4. The replay, downgrade and rollback
    /// cases below are measured against these numbers.
    /// </summary>
    private static readonly UpdateInstallationState Installed = new(new UpdateVersionIdentity("1.3.0", "sta.3.1", 4),
        new UpdateRollbackState("1.2.0", "sta.2.9", 3, "product-1"), 4, null);

    public UpdateManifestVerifierTests() => _verifier = new UpdateManifestVerifier(_keys);

    public void Dispose() => _keys.Dispose();

    /// <summary>
    /// Re-signs whatever fields the test changed, so a refusal comes from a field rule rather than
    /// from the signature. The context expects Stable, win-x64 and the current time.
    /// </summary>
    private VerifiedUpdateManifest Verify(UpdateManifest manifest, bool allowDowngrade = false, UpdateInstallationState? state = null) =>
        _verifier.Verify(_keys.Sign(manifest), new UpdateVerificationContext(state ?? Installed, UpdateChannel.Stable, "win-x64", DateTimeOffset.UtcNow, allowDowngrade));

    /// <summary>
    /// Matches only a fragment of the message, so the rest of each refusal's wording can change
    /// freely.
    /// </summary>
    private void Refused(string message, UpdateManifest manifest, bool allowDowngrade = false) =>
        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => Verify(manifest, allowDowngrade)).Message);

    [Fact]
    public void The_signed_payload_binds_every_field_in_canonical_form()
    {
        // A missing expiry, a backslash path and an upper-case hash are chosen to exercise how
        // null, path separators and hex case are written.
        var manifest = UpdateManifestFixture.Manifest() with { ExpiresAtUtc = null, PackagePath = "sub\\package.zip", PackageSha256 = new string('A', 64) };
        var text = Encoding.UTF8.GetString(UpdateManifestCanonicalizer.GetSignedPayload(manifest));
        var lines = text.Split('\n');
        Assert.Equal(UpdateManifestCanonicalizer.ChannelBoundHeader, lines[0]);
        Assert.Equal("channel:c3RhYmxl", lines[7]);
        // Backslashes become forward slashes, then the bytes are written as Base64url without
        // padding ('+' to '-', '/' to '_', '=' dropped). The 15 bytes of sub/package.zip give 20
        // characters with no padding.
        Assert.Equal("packagePath:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("sub/package.zip")).TrimEnd('=').Replace('+', '-').Replace('/', '_'), lines[8]);
        // A null value is written as a tilde rather than left out, so removing an expiry changes
        // the signed bytes.
        Assert.Contains("expiresAtUtc:~", lines);
        // Schema 1 manifests get the legacy header and no channel line, so a schema 1 signature
        // never binds a channel.
        Assert.Equal(UpdateManifestCanonicalizer.LegacyHeader, Encoding.UTF8.GetString(UpdateManifestCanonicalizer.GetSignedPayload(manifest with { SchemaVersion = 1 })).Split('\n')[0]);
        Assert.DoesNotContain("channel:", Encoding.UTF8.GetString(UpdateManifestCanonicalizer.GetSignedPayload(manifest with { SchemaVersion = 1 })));
        // Upper-case and lower-case hashes yield the same payload, so one signature covers either
        // spelling of the hash.
        Assert.Equal(text, Encoding.UTF8.GetString(UpdateManifestCanonicalizer.GetSignedPayload(manifest with { PackageSha256 = new string('a', 64) })));
    }

    [Fact]
    public void A_newer_signed_release_is_verified()
    {
        // The available identity is copied from the manifest (1.4.0, sta.4.12, sequence 5), and
        // the rollback identity from the installed state's kept version.
        var verified = Verify(UpdateManifestFixture.Manifest());
        Assert.Equal(new UpdateVersionIdentity("1.4.0", "sta.4.12", 5), verified.Versions.Available);
        Assert.Equal(new UpdateVersionIdentity("1.2.0", "sta.2.9", 3), verified.Versions.Rollback);
    }

    [Fact]
    public void Signature_and_channel_trust_are_enforced()
    {
        // Signed once; each case below then alters one thing after signing.
        var signed = _keys.Sign(UpdateManifestFixture.Manifest());
        var context = new UpdateVerificationContext(Installed, UpdateChannel.Stable, "win-x64", DateTimeOffset.UtcNow);
        // Package size is part of the signed payload, so changing it after signing breaks the
        // signature.
        Assert.Contains("signature is invalid", Assert.Throws<InvalidDataException>(() => _verifier.Verify(signed with { PackageSize = 101 }, context)).Message);
        // An unknown key ID makes TryGet return false.
        Assert.Contains("not trusted.", Assert.Throws<InvalidDataException>(() => _verifier.Verify(signed with { KeyId = "other" }, context)).Message);
        // The manifest says stable but the installation expects Dev.
        Assert.Contains("does not match this installation's channel", Assert.Throws<InvalidDataException>(() =>
            _verifier.Verify(signed, context with { ExpectedChannel = UpdateChannel.Dev })).Message);
        // Narrowing the key to Dev makes it unusable for a stable manifest, even with the same
        // signature.
        _keys.AllowedChannels = new HashSet<UpdateChannel> { UpdateChannel.Dev };
        Assert.Contains("not trusted for this channel", Assert.Throws<InvalidDataException>(() => _verifier.Verify(signed, context)).Message);
        // With the key still limited to Dev, an Auto expectation does not let the stable manifest
        // through either; only the exception type is checked.
        Assert.Throws<InvalidDataException>(() => _verifier.Verify(signed, context with { ExpectedChannel = UpdateChannel.Auto }));
    }

    [Fact]
    public void Replays_downgrades_and_expired_manifests_are_refused()
    {
        // Sequence 4 equals the highest applied sequence, so it counts as a replay.
        Refused("replay", UpdateManifestFixture.Manifest(sequence: 4));
        // 1.2.0 is older than the installed 1.3.0, and no downgrade was allowed.
        Refused("downgrade is not authorized", UpdateManifestFixture.Manifest(version: "1.2.0"));
        // Same version and build as installed, with the state's sequence at 0, so the replay check
        // passes and only the not-newer rule can refuse it.
        Assert.Contains("not newer", Assert.Throws<InvalidDataException>(() => Verify(UpdateManifestFixture.Manifest(version: "1.3.0", build: "sta.3.1"),
            state: new(new UpdateVersionIdentity("1.3.0", "sta.3.1", 0), null, 0, null))).Message);
        // Published two days ago and expired a day ago; the publish time is moved too, so only the
        // expiry decides.
        Refused("expired", UpdateManifestFixture.Manifest() with { PublishedAtUtc = DateTimeOffset.UtcNow.AddDays(-2), ExpiresAtUtc = DateTimeOffset.UtcNow.AddDays(-1) });
        // A publish time an hour ahead of the verification clock is refused.
        Refused("future", UpdateManifestFixture.Manifest() with { PublishedAtUtc = DateTimeOffset.UtcNow.AddHours(1) });
        // The release requires at least 1.3.5, which is above the installed 1.3.0.
        Refused("compatibility range", UpdateManifestFixture.Manifest() with { MinimumInstalledVersion = "1.3.5" });
        Refused("architecture", UpdateManifestFixture.Manifest() with { Architecture = "win-arm64" });
        // A schema 1 manifest that still names a channel is refused, since schema 1 payloads carry
        // no channel line.
        Refused("cannot carry a channel", UpdateManifestFixture.Manifest() with { SchemaVersion = 1 });
        // A new build of the same product version counts as newer: dev.8 is accepted over dev.7 at
        // 1.3.0, on the stable channel.
        Assert.Equal("dev.8", Verify(UpdateManifestFixture.Manifest(version: "1.3.0", build: "dev.8", channel: "stable"),
            state: new(new UpdateVersionIdentity("1.3.0", "dev.7", 0), null, 0, null)).Manifest.BuildVersion);
    }

    [Fact]
    public void A_rollback_needs_permission_and_must_name_the_kept_version()
    {
        // Names exactly the kept version and build from the installed state, 1.2.0 and sta.2.9,
        // plus the installed 1.3.0 it replaces.
        var rollback = UpdateManifestFixture.Manifest(version: "1.2.0", build: "sta.2.9") with { IsRollback = true, RollbackFromVersion = "1.3.0" };
        Assert.Equal("1.2.0", Verify(rollback, allowDowngrade: true).Manifest.ProductVersion);
        // Without allowDowngrade, a rollback is still a downgrade and is refused.
        Refused("downgrade is not authorized", rollback);
        // Permission is not enough when the build differs from the kept sta.2.9.
        Refused("downgrade is not authorized", rollback with { BuildVersion = "sta.2.8" }, allowDowngrade: true);
        // A rollback flag on 1.4.0, which is newer than the installed version, is refused.
        Refused("invalid for an upgrade", UpdateManifestFixture.Manifest() with { IsRollback = true, RollbackFromVersion = "1.3.0" }, allowDowngrade: true);
    }

    [Fact]
    public void Setup_checks_the_manifest_against_its_own_release()
    {
        var manifest = _keys.Sign(UpdateManifestFixture.Manifest());
        // Expected values come from setup's own release. The hash is upper-case while the
        // manifest's is lower-case, so the comparison ignores case.
        var context = new SetupManifestVerificationContext("win-x64", UpdateChannel.Stable, "1.4.0", "sta.4.12", 100, new string('A', 64), DateTimeOffset.UtcNow);
        // Returns the same manifest instance on success.
        Assert.Same(manifest, _verifier.VerifyForSetup(manifest, context));
        Assert.Throws<InvalidDataException>(() => _verifier.VerifyForSetup(manifest, context with { ExpectedPackageSize = 99 }));
        Assert.Throws<InvalidDataException>(() => _verifier.VerifyForSetup(manifest, context with { ExpectedChannel = UpdateChannel.Beta }));
        // Re-signed with another package name, so the signature holds and only the setup
        // comparison can refuse it.
        Assert.Throws<InvalidDataException>(() => _verifier.VerifyForSetup(_keys.Sign(manifest with { PackagePath = "other.zip" }), context));
    }

    [Fact]
    public void A_delta_index_must_be_signed_and_belong_to_its_manifest()
    {
        var verified = Verify(UpdateManifestFixture.Manifest());
        var manifest = verified.Manifest;
        // Built from the verified manifest's ID, size and hash; Sign replaces the empty signature.
        var delta = _keys.Sign(new UpdateDeltaIndex(1, manifest.ManifestId, "stable", "1.4.0", "sta.4.12", "win-x64", 100, manifest.PackageSha256,
            ["Desktop"], [new UpdateDeltaFile("Desktop/LorriNix.Desktop.exe", new string('b', 64), 3, 0, 3, 0)],
            UpdateManifestVerifier.SignatureAlgorithm, UpdateManifestFixture.KeyId, ""));

        // The result carries the very delta instance that was passed in.
        Assert.Same(delta, _verifier.VerifyDelta(delta, verified, UpdateChannel.Stable).Delta);
        // The size is changed without re-signing, so the signature no longer matches.
        Assert.Throws<InvalidDataException>(() => _verifier.VerifyDelta(delta with { Files = [delta.Files![0] with { Size = 4 }] }, verified, UpdateChannel.Stable));
        // Re-signed but pointing at another manifest ID, so it does not belong to the verified
        // release.
        Assert.Throws<InvalidDataException>(() => _verifier.VerifyDelta(_keys.Sign(delta with { ManifestId = Guid.NewGuid().ToString() }), verified, UpdateChannel.Stable));
        // A path that climbs out of the payload root is refused, even with a good signature.
        Assert.Throws<InvalidDataException>(() => _verifier.VerifyDelta(_keys.Sign(delta with { Files = [delta.Files![0] with { Path = "../x" }] }), verified, UpdateChannel.Stable));
        // A directory entry that repeats a file path is refused.
        Assert.Throws<InvalidDataException>(() => _verifier.VerifyDelta(_keys.Sign(delta with { Directories = ["Desktop/LorriNix.Desktop.exe"] }), verified, UpdateChannel.Stable));
    }
}

public sealed class UpdateStagingTests
{
    /// <summary>
    /// Writes the given package bytes but always takes the manifest hash from a fresh fixture zip
    /// and the size from the given bytes. A same-length altered package therefore fails only on its
    /// hash.
    /// </summary>
    private static (UpdateStagingManager Staging, ProductPaths Paths, string ManifestPath, UpdateManifest Manifest) Prepare(TestFolder folder, byte[] package, string version = "1.4.0")
    {
        var paths = new ProductPaths(folder["Programs"], folder["Data"]);
        File.WriteAllBytes(folder["release/package.zip"], package);
        var manifest = UpdateManifestFixture.Manifest(version: version, size: package.Length,
            sha256: Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(ProductPackageFixture.Zip())));
        var manifestPath = folder.Write("release/manifest.json", JsonSerializer.Serialize(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return (new UpdateStagingManager(paths), paths, manifestPath, manifest);
    }

    /// <summary>
    /// Wraps the manifest as already verified, with installed 1.3.0 at sequence 4, so staging is
    /// tested without signatures.
    /// </summary>
    private static VerifiedUpdateManifest Verified(UpdateManifest manifest) =>
        new(manifest, new UpdateVersionSet(new("1.3.0", "sta.3.1", 4), new(manifest.ProductVersion, manifest.BuildVersion, manifest.ReleaseSequence), null));

    [Fact]
    public async Task A_verified_package_is_staged_and_cleaned_up()
    {
        using var folder = new TestFolder();
        // File.WriteAllBytes in Prepare does not create folders, so the release folder must exist
        // first.
        Directory.CreateDirectory(folder["release"]);
        var (staging, paths, manifestPath, manifest) = Prepare(folder, ProductPackageFixture.Zip());
        var source = new LocalUpdateSource(manifestPath);
        // The local source reads the manifest file back, and the matching ID shows the round trip
        // keeps it.
        Assert.Equal(manifest.ManifestId, (await source.GetAvailableAsync())!.ManifestId);

        // Staging extracts the package under StagingRoot and reads its product manifest, whose
        // version is 1.4.0.
        var staged = await staging.StageAsync(source, Verified(manifest));
        Assert.Equal("1.4.0", staged.ProductManifest.ProductVersion);
        // Payload files appear under PayloadRoot with the package's own folder layout.
        Assert.True(File.Exists(Path.Combine(staged.PayloadRoot, "Desktop", "LorriNix.Desktop.exe")));
        Assert.StartsWith(paths.StagingRoot, staged.OperationRoot);
        // Cleanup removes the whole operation folder, not only the payload.
        staging.Cleanup(staged);
        Assert.False(Directory.Exists(staged.OperationRoot));
    }

    [Fact]
    public async Task A_package_that_differs_from_its_manifest_leaves_nothing_staged()
    {
        using var folder = new TestFolder();
        Directory.CreateDirectory(folder["release"]);
        var tampered = ProductPackageFixture.Zip();
        // Flipping one bit keeps the length equal to the manifest size, so only the SHA-256 check
        // can catch it.
        tampered[^30] ^= 1;
        var (staging, paths, manifestPath, manifest) = Prepare(folder, tampered);
        Assert.Contains("SHA-256", (await Assert.ThrowsAsync<InvalidDataException>(() => staging.StageAsync(new LocalUpdateSource(manifestPath), Verified(manifest)))).Message);
        // A failed staging leaves no entries behind in the staging root.
        Assert.Empty(Directory.EnumerateFileSystemEntries(paths.StagingRoot));

        // The same package under a manifest claiming 1.5.0: the hash and size match, but the
        // product manifest inside the zip says 1.4.0. It overwrites the same release files and
        // shares the same staging root.
        var (other, _, otherPath, otherManifest) = Prepare(folder, ProductPackageFixture.Zip(), version: "1.5.0");
        Assert.Contains("does not match its signed manifest", (await Assert.ThrowsAsync<InvalidDataException>(() =>
            other.StageAsync(new LocalUpdateSource(otherPath), Verified(otherManifest)))).Message);
        Assert.Empty(Directory.EnumerateFileSystemEntries(paths.StagingRoot));
    }

    [Fact]
    public async Task A_prepared_payload_is_staged_from_its_assembled_files()
    {
        using var folder = new TestFolder();
        Directory.CreateDirectory(folder["release"]);
        var (staging, _, manifestPath, manifest) = Prepare(folder, ProductPackageFixture.Zip());
        // The payload is the fixture files plus the product manifest, laid out as loose files
        // under release/payload.
        var files = ProductPackageFixture.Files.Append(("Manifests/product-manifest.json", ProductPackageFixture.Manifest())).ToArray();
        foreach (var (path, text) in files) folder.Write("release/payload/" + path, text);
        // An unsigned delta listing each file's hash and length, plus Engine as a listed
        // directory. StagePayloadAsync takes it already wrapped as verified, so no signature is
        // needed.
        var delta = new UpdateDeltaIndex(1, manifest.ManifestId, "stable", "1.4.0", "sta.4.12", "win-x64", manifest.PackageSize, manifest.PackageSha256,
            ["Engine"], files.Select(file => new UpdateDeltaFile(file.Item1, ProductPackageFixture.Sha256(file.Item2), file.Item2.Length, 0, 0, 8)).ToArray(),
            UpdateManifestVerifier.SignatureAlgorithm, UpdateManifestFixture.KeyId, "");
        File.WriteAllText(folder["release/delta.json"], JsonSerializer.Serialize(delta, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        var source = new PreparedPayloadUpdateSource(manifestPath, folder["release/delta.json"], folder["release/payload"]);
        // ReadDelta parses delta.json back with the same file count.
        Assert.Equal(delta.Files!.Count, source.ReadDelta().Files!.Count);

        var staged = await staging.StagePayloadAsync(source, new VerifiedUpdateDelta(delta, manifest));
        // Listed directories are created in the payload root.
        Assert.True(Directory.Exists(Path.Combine(staged.PayloadRoot, "Engine")));

        // Changing a payload file after the delta was written makes its hash disagree with the
        // listed one.
        folder.Write("release/payload/Desktop/LorriNix.Desktop.exe", "HUB");
        await Assert.ThrowsAsync<InvalidDataException>(() => staging.StagePayloadAsync(source, new VerifiedUpdateDelta(delta, manifest)));
        // Uses the operation root of the earlier successful staging, so it passes only if that
        // folder is gone after the failed attempt.
        Assert.False(Directory.Exists(staged.OperationRoot));
    }
}

public sealed class SetupPromotionTests
{
    /// <summary>
    /// Replaces directory moves in the promoter. It throws a sharing-violation IOException for the
    /// first Refusals calls, then moves for real.
    /// </summary>
    private sealed class Moves
    {
        public int Refusals;
        public void Move(string source, string destination)
        {
            // Post-decrement: with Refusals = 2, calls 1 and 2 throw and call 3 moves.
            // int.MaxValue keeps throwing for any test's length.
            if (Refusals-- > 0) throw new IOException("The process cannot access the file because it is being used by another process.");
            Directory.Move(source, destination);
        }
    }

    /// <summary>
    /// Lays out an optional installed 1.3.0 with an "old hub" Desktop exe. It then extracts the
    /// fixture package into a LorriNix.staging-&lt;operation&gt; folder beside the install.
    /// </summary>
    private static (ProductPaths Paths, string Staging, string Operation) Prepare(TestFolder folder, bool previous = true)
    {
        var paths = new ProductPaths(folder["Programs"], folder["Data"]);
        if (previous)
        {
            folder.Write("Programs/LorriNix/Manifests/product-manifest.json", ProductPackageFixture.Manifest("1.3.0", "sta.3.1"));
            folder.Write("Programs/LorriNix/Desktop/LorriNix.Desktop.exe", "old hub");
        }
        // The "N" format gives 32 hex digits without dashes.
        var operation = Guid.NewGuid().ToString("N");
        var staging = Path.Combine(paths.ProgramsRoot, "LorriNix.staging-" + operation);
        // Blocks on the async extraction because this helper is synchronous.
        ProductPackageArchive.ExtractVerifiedAsync(new MemoryStream(ProductPackageFixture.Zip()), staging, default).GetAwaiter().GetResult();
        return (paths, staging, operation);
    }

    /// <summary>
    /// Delays finish at once, so retries run without waiting. A running "acs" process is always
    /// reported, so held-file messages name a game.
    /// </summary>
    private static SetupProductPromoter Promoter(Moves? moves = null) =>
        new(moveDirectory: (moves ?? new Moves()).Move, delay: (_, _) => Task.CompletedTask, runningGames: () => ["acs"], currentFolderPrograms: _ => []);

    [Fact]
    public async Task Setup_promotes_the_new_version_and_completes_with_its_state()
    {
        using var folder = new TestFolder();
        var (paths, staging, operation) = Prepare(folder);
        var promoter = Promoter();

        // Promotion moves the old install aside and the staged build into place, and leaves a
        // setup journal until CompleteAsync runs.
        var promotion = await promoter.PromoteAsync(paths, staging, operation);
        Assert.True(SetupProductPromoter.HasPendingTransaction(paths));
        // The old exe now sits in the rollback folder named by the promotion result.
        Assert.Equal("old hub", File.ReadAllText(Path.Combine(promotion.RollbackPath!, "Desktop", "LorriNix.Desktop.exe")));
        Assert.Equal("hub", File.ReadAllText(Path.Combine(paths.InstallRoot, "Desktop", "LorriNix.Desktop.exe")));
        // The staging folder itself was moved into place, so it no longer exists.
        Assert.False(Directory.Exists(staging));

        // Completion writes the state from the package's version and the given sequence 5, records
        // the rollback folder as a retention candidate, and removes the journal.
        await promoter.CompleteAsync(paths, promotion, new NullProductUpdateFinalizer(), new SetupInstalledRelease(UpdateChannel.Stable, 5, Guid.NewGuid().ToString()));
        Assert.False(SetupProductPromoter.HasPendingTransaction(paths));
        var state = (await new JsonUpdateStateStore(paths).LoadAsync())!;
        Assert.Equal(new UpdateVersionIdentity("1.4.0", "sta.4.12", 5), state.Installed);
        Assert.Equal(5, state.HighestAppliedSequence);
        // Completion also stores the channel enrollment under UpdatesRoot.
        Assert.Equal(UpdateChannel.Stable, new UpdateChannelEnrollmentStore(paths.UpdatesRoot).Load()!.Channel);
        using var retention = JsonDocument.Parse(File.ReadAllText(Path.Combine(paths.UpdatesRoot, "retention-candidate.json")));
        // The retention record names the rollback folder by its directory name only.
        Assert.Equal(Path.GetFileName(promotion.RollbackPath), retention.RootElement.GetProperty("BackupDirectoryName").GetString());
    }

    [Fact]
    public async Task A_folder_setup_does_not_recognise_is_refused()
    {
        using var folder = new TestFolder();
        // No previous product manifest, but the folder holds a file that setup did not put there.
        var (paths, staging, operation) = Prepare(folder, previous: false);
        folder.Write("Programs/LorriNix/notes.txt", "mine");
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => Promoter().PromoteAsync(paths, staging, operation));
        Assert.StartsWith(SetupProductPromoter.UnrecognizedInstallFolder, refused.Message);
        // The unrecognised folder and its file are left untouched, and no journal is written.
        Assert.True(File.Exists(folder["Programs/LorriNix/notes.txt"]));
        Assert.False(SetupProductPromoter.HasPendingTransaction(paths));
        // An operation ID other than the staging folder's is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => Promoter().PromoteAsync(paths, staging, "not-an-operation"));
    }

    [Fact]
    public async Task Held_files_are_waited_for_then_named_when_they_stay_held()
    {
        using var folder = new TestFolder();
        var (paths, staging, operation) = Prepare(folder);
        var waits = new List<SetupPromotionWait>();
        // Two refused moves, then success. SyncProgress makes every wait report land in the list
        // before the asserts run.
        var promotion = await Promoter(new Moves { Refusals = 2 }).PromoteAsync(paths, staging, operation, new SyncProgress<SetupPromotionWait>(waits.Add));
        Assert.Equal(SetupProductPromoter.FilesWaitStatus, waits[0].Status);
        // Attempts are counted from 1, so two refusals end with a move at attempt 3.
        Assert.Contains(waits, wait => wait.Detail.Contains("moved at attempt 3"));
        Assert.True(Directory.Exists(promotion.InstallRoot));

        using var other = new TestFolder();
        var (paths2, staging2, operation2) = Prepare(other);
        // Moves never succeed, so the retry gives up and throws.
        var held = await Assert.ThrowsAsync<IOException>(() => Promoter(new Moves { Refusals = int.MaxValue }).PromoteAsync(paths2, staging2, operation2));
        // HeldKind names the folder that stayed held as the installed one.
        Assert.Equal("installed", HeldFileRetry.HeldKind(held));
        // The message reports 10 s even though every delay returned at once.
        Assert.Contains("Still refused after 10 s.", held.Message);
        // The "acs" process is shown by its game name.
        Assert.Contains("Games running: Assetto Corsa.", held.Message);
        // The old version stays in place, and no journal remains.
        Assert.Equal("old hub", File.ReadAllText(other["Programs/LorriNix/Desktop/LorriNix.Desktop.exe"]));
        Assert.False(SetupProductPromoter.HasPendingTransaction(paths2));
    }

    [Fact]
    public async Task A_failed_install_restores_the_previous_version()
    {
        using var folder = new TestFolder();
        var (paths, staging, operation) = Prepare(folder);
        var promoter = Promoter();
        // Promotes first, so there is a new install and a rollback folder to swap back.
        var promotion = await promoter.PromoteAsync(paths, staging, operation);

        // The failed new version is moved to failed-<operation> under RollbackRoot and kept there,
        // and the old version returns to the install root.
        await promoter.RestoreAsync(paths, promotion, Path.Combine(paths.RollbackRoot, "failed-" + operation), new NullProductUpdateFinalizer());
        Assert.Equal("old hub", File.ReadAllText(Path.Combine(paths.InstallRoot, "Desktop", "LorriNix.Desktop.exe")));
        Assert.True(File.Exists(Path.Combine(paths.RollbackRoot, "failed-" + operation, "Desktop", "LorriNix.Desktop.exe")));
        Assert.False(SetupProductPromoter.HasPendingTransaction(paths));
    }

    [Fact]
    public async Task An_interrupted_promotion_is_recovered_from_its_journal()
    {
        using var folder = new TestFolder();
        var (paths, staging, operation) = Prepare(folder);
        // Reproduces a crash in phase 1: the old install has already moved to Rollback/product-1,
        // the staging folder is still present, and a journal names both.
        Directory.CreateDirectory(paths.RollbackRoot);
        Directory.Move(paths.InstallRoot, Path.Combine(paths.RollbackRoot, "product-1"));
        folder.Write("Data/Updates/setup-transaction.json", JsonSerializer.Serialize(new
        {
            schemaVersion = 2, operationId = operation, stagingDirectoryName = Path.GetFileName(staging), rollbackDirectoryName = "product-1",
            hadPreviousProduct = true, previousProductDirectoryName = "LorriNix", phase = 1
        }));

        // Recovery puts the old version back, deletes the staging folder and clears the journal. A
        // second call finds nothing and returns false.
        Assert.True(await Promoter().RecoverInterruptedAsync(paths, new NullProductUpdateFinalizer()));
        Assert.Equal("old hub", File.ReadAllText(Path.Combine(paths.InstallRoot, "Desktop", "LorriNix.Desktop.exe")));
        Assert.False(Directory.Exists(staging));
        Assert.False(SetupProductPromoter.HasPendingTransaction(paths));
        Assert.False(await Promoter().RecoverInterruptedAsync(paths, new NullProductUpdateFinalizer()));

        using var stopped = new TestFolder();
        (paths, staging, operation) = Prepare(stopped);
        var promotion = await Promoter().PromoteAsync(paths, staging, operation);
        // A folder named state.json makes writing the state fail with an IOException after
        // promotion.
        Directory.CreateDirectory(Path.Combine(paths.UpdatesRoot, "state.json"));
        await Assert.ThrowsAnyAsync<IOException>(() => Promoter().CompleteAsync(paths, promotion, new NullProductUpdateFinalizer(), new SetupInstalledRelease(UpdateChannel.Stable, 5)));
        Directory.Delete(Path.Combine(paths.UpdatesRoot, "state.json"));
        // With the obstacle gone, recovery completes the setup, and the state is then written as
        // 1.4.0 at sequence 5.
        Assert.True(await Promoter().RecoverInterruptedAsync(paths, new NullProductUpdateFinalizer()));
        Assert.Equal(new UpdateVersionIdentity("1.4.0", "sta.4.12", 5), (await new JsonUpdateStateStore(paths).LoadAsync())!.Installed);
    }
}

/// <summary>Reports on the caller's thread, so a test sees every report before it asserts.</summary>
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

public sealed class UpdateTransactionRecoveryTests
{
    /// <summary>
    /// Health is read from the installed Desktop exe text, so setting FailingHub to "hub" or "old
    /// hub" makes the new or the old version fail its check.
    /// </summary>
    private sealed class Runtime : IProductUpdateRuntime
    {
        public List<string> Restarted { get; } = [];
        /// <summary>The Hub of a version that starts but never becomes healthy.</summary>
        public string? FailingHub { get; init; }
        /// <summary>
        /// Stops = false makes StopOwnedAsync report failure, which models an update that cannot
        /// stop the product.
        /// </summary>
        public bool Stops { get; init; } = true;
        /// <summary>Cancelled by the first health check, as when the person cancels while the new version is checked.</summary>
        public CancellationTokenSource? CancelledWhenChecked { get; init; }
        public Task<bool> StopOwnedAsync(string installRoot, CancellationToken cancellationToken = default) => Task.FromResult(Stops);
        /// <summary>
        /// Records each restart's install root, so tests can check exactly which folder was
        /// restarted.
        /// </summary>
        public Task RestartAsync(string installRoot, CancellationToken cancellationToken = default) { Restarted.Add(installRoot); return Task.CompletedTask; }
        public Task<UpdateHealthCheckResult> CheckHealthAsync(string installRoot, CancellationToken cancellationToken = default)
        {
            // Cancels before returning the result, so the transaction sees cancellation right
            // after its first health check.
            CancelledWhenChecked?.Cancel();
            return Task.FromResult(new UpdateHealthCheckResult(File.ReadAllText(Path.Combine(installRoot, "Desktop", "LorriNix.Desktop.exe")) != FailingHub));
        }
    }

    /// <summary>
    /// Finalize and rollback succeed; only the final commit throws.
    /// </summary>
    private sealed class CommitFails : IProductUpdateFinalizer
    {
        public Task<IReadOnlyList<CompanionSynchronizationResult>> FinalizeAsync(ProductPaths paths, string productRoot, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<CompanionSynchronizationResult>>([]);
        public Task RollbackAsync(ProductPaths paths, string productRoot, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task CommitAsync(ProductPaths paths, CancellationToken cancellationToken = default) => throw new IOException("companions held");
    }

    /// <summary>Version 1.3.0 installed, and a signed 1.4.0 release beside it.</summary>
    private static (ProductPaths Paths, LocalUpdateSource Source, UpdateManifest Manifest) Installed(TestFolder folder, UpdateManifestFixture keys)
    {
        // Installed 1.3.0 at sequence 4 with no rollback kept. The signed 1.4.0 manifest carries
        // the real size and hash of the package written beside it.
        var paths = new ProductPaths(folder["Programs"], folder["Data"]);
        folder.Write("Programs/LorriNix/Manifests/product-manifest.json", ProductPackageFixture.Manifest("1.3.0", "sta.3.1"));
        folder.Write("Programs/LorriNix/Desktop/LorriNix.Desktop.exe", "old hub");
        folder.Write("Data/Updates/state.json", JsonSerializer.Serialize(new UpdateInstallationState(new("1.3.0", "sta.3.1", 4), null, 4, null),
            new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        var package = ProductPackageFixture.Zip();
        var manifest = keys.Sign(UpdateManifestFixture.Manifest(size: package.Length,
            sha256: Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(package))));
        var manifestPath = folder.Write("release/manifest.json", JsonSerializer.Serialize(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        File.WriteAllBytes(folder["release/package.zip"], package);
        return (paths, new LocalUpdateSource(manifestPath), manifest);
    }

    [Fact]
    public async Task An_update_is_applied_with_the_previous_version_kept_for_rollback()
    {
        using var folder = new TestFolder();
        using var keys = new UpdateManifestFixture();
        var (paths, source, manifest) = Installed(folder, keys);
        var runtime = new Runtime();

        // Runs a full apply with the fake runtime; the other constructor arguments stay at their
        // defaults.
        var result = await new ProductUpdateTransaction(paths, new UpdateManifestVerifier(keys), runtime: runtime).ApplyAsync(source, manifest);
        Assert.Equal(UpdateTransactionStatus.Updated, result.Status);
        Assert.Equal("hub", File.ReadAllText(Path.Combine(paths.InstallRoot, "Desktop", "LorriNix.Desktop.exe")));
        var state = (await new JsonUpdateStateStore(paths).LoadAsync())!;
        // The state records the new identity, the highest sequence 5 and the manifest ID.
        Assert.Equal((new UpdateVersionIdentity("1.4.0", "sta.4.12", 5), 5L, manifest.ManifestId), (state.Installed, state.HighestAppliedSequence, state.LastManifestId));
        // The previous version is kept under RollbackRoot, in the folder named by the state.
        Assert.Equal(("1.3.0", "old hub"), (state.Rollback!.ProductVersion,
            File.ReadAllText(Path.Combine(paths.RollbackRoot, state.Rollback.DirectoryName, "Desktop", "LorriNix.Desktop.exe"))));
        // The product is restarted once, from the install root.
        Assert.Equal([paths.InstallRoot], runtime.Restarted);
        // No transaction journal remains.
        Assert.Null(ProductUpdateTransaction.ReadInterruptedOperationId(paths));
        Assert.Empty(Directory.EnumerateFileSystemEntries(paths.StagingRoot));
    }

    [Fact]
    public async Task An_update_that_starts_unhealthy_or_fails_to_commit_is_rolled_back()
    {
        using var folder = new TestFolder();
        using var keys = new UpdateManifestFixture();
        var (paths, source, manifest) = Installed(folder, keys);
        // Cancelled during the first health check of the first case.
        using var cancellation = new CancellationTokenSource();

        async Task RolledBack(ProductUpdateTransaction transaction, CancellationToken cancellationToken)
        {
            Assert.Equal(UpdateTransactionStatus.RolledBack, (await transaction.ApplyAsync(source, manifest, cancellationToken)).Status);
            Assert.Equal("old hub", File.ReadAllText(Path.Combine(paths.InstallRoot, "Desktop", "LorriNix.Desktop.exe")));
            Assert.Equal("1.3.0", (await new JsonUpdateStateStore(paths).LoadAsync())!.Installed.ProductVersion);
            Assert.Null(ProductUpdateTransaction.ReadInterruptedOperationId(paths));
        }
        // An unhealthy new version is rolled back even though the caller's token was cancelled
        // during the check.
        await RolledBack(new(paths, new UpdateManifestVerifier(keys), runtime: new Runtime { FailingHub = "hub", CancelledWhenChecked = cancellation }), cancellation.Token);
        // A commit failure after a healthy start also leads to a rollback.
        await RolledBack(new(paths, new UpdateManifestVerifier(keys), runtime: new Runtime(), finalizer: new CommitFails()), default);
    }

    [Fact]
    public async Task A_product_that_cannot_be_stopped_is_left_in_place()
    {
        using var folder = new TestFolder();
        using var keys = new UpdateManifestFixture();
        var (paths, source, manifest) = Installed(folder, keys);
        var runtime = new Runtime { Stops = false };

        var result = await new ProductUpdateTransaction(paths, new UpdateManifestVerifier(keys), runtime: runtime).ApplyAsync(source, manifest);
        // When stopping fails, the transaction gives up before moving any folder.
        Assert.Equal(UpdateTransactionStatus.FailedBeforePromotion, result.Status);
        Assert.Equal("old hub", File.ReadAllText(Path.Combine(paths.InstallRoot, "Desktop", "LorriNix.Desktop.exe")));
        // No rollback folder is created, and the staging root is emptied.
        Assert.False(Directory.Exists(paths.RollbackRoot));
        Assert.Empty(Directory.EnumerateFileSystemEntries(paths.StagingRoot));
        // The running product is restarted from where it was.
        Assert.Equal([paths.InstallRoot], runtime.Restarted);
        Assert.Null(ProductUpdateTransaction.ReadInterruptedOperationId(paths));
    }

    /// <summary>
    /// Simulates a crash mid-update at the given phase. The old version sits in Rollback/product-1,
    /// and transaction.json targets 1.4.0.
    /// </summary>
    private static ProductPaths Interrupted(TestFolder folder, int phase, string installedVersion = "1.3.0")
    {
        var paths = new ProductPaths(folder["Programs"], folder["Data"]);
        folder.Write("Data/Rollback/product-1/Desktop/LorriNix.Desktop.exe", "old hub");
        // The programs root is created but the install folder is not, as if the old version had
        // already been moved out.
        Directory.CreateDirectory(paths.ProgramsRoot);
        folder.Write("Data/Updates/state.json", JsonSerializer.Serialize(new UpdateInstallationState(new(installedVersion, "sta.3.1", 4), null, 4, null),
            new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        folder.Write("Data/Updates/transaction.json", JsonSerializer.Serialize(new
        {
            schemaVersion = 2, operationId = Guid.NewGuid().ToString("N"), manifestId = Guid.NewGuid().ToString(),
            target = new { productVersion = "1.4.0", buildVersion = "sta.4.12", releaseSequence = 5 }, phase,
            rollbackDirectoryName = "product-1", hadPreviousProduct = true, previousProductWasLegacy = false, previousProductDirectoryName = "LorriNix"
        }));
        return paths;
    }

    [Fact]
    public async Task An_interrupted_update_puts_the_previous_version_back()
    {
        using var folder = new TestFolder();
        var paths = Interrupted(folder, phase: 2);
        // Recovery does not need state.json to restore the old version.
        File.Delete(folder["Data/Updates/state.json"]);
        var runtime = new Runtime();
        var transaction = new ProductUpdateTransaction(paths, new UpdateManifestVerifier(new UpdateManifestFixture()), runtime: runtime);
        Assert.NotNull(ProductUpdateTransaction.ReadInterruptedOperationId(paths));

        // Moves product-1 back, restarts it and clears the journal; a second call returns false.
        Assert.True(await transaction.RecoverInterruptedAsync());
        Assert.Equal("old hub", File.ReadAllText(Path.Combine(paths.InstallRoot, "Desktop", "LorriNix.Desktop.exe")));
        Assert.Equal([paths.InstallRoot], runtime.Restarted);
        Assert.Null(ProductUpdateTransaction.ReadInterruptedOperationId(paths));
        Assert.False(await transaction.RecoverInterruptedAsync());

        using var stopped = new TestFolder();
        paths = Interrupted(stopped, phase: 1);
        // At phase 1, with the old version already back at the install root, recovery still
        // reports work done and restarts it.
        Directory.Move(stopped["Data/Rollback/product-1"], paths.InstallRoot);
        runtime = new Runtime();
        Assert.True(await new ProductUpdateTransaction(paths, new UpdateManifestVerifier(new UpdateManifestFixture()), runtime: runtime).RecoverInterruptedAsync());
        Assert.Equal([paths.InstallRoot], runtime.Restarted);
    }

    [Fact]
    public async Task Recovery_refuses_while_setup_is_pending_or_when_the_restored_version_is_unhealthy()
    {
        using var folder = new TestFolder();
        var paths = Interrupted(folder, phase: 2);
        // Any setup-transaction.json, even an empty object, makes update recovery refuse with an
        // IOException.
        folder.Write("Data/Updates/setup-transaction.json", "{}");
        var transaction = new ProductUpdateTransaction(paths, new UpdateManifestVerifier(new UpdateManifestFixture()), runtime: new Runtime { FailingHub = "old hub" });
        await Assert.ThrowsAsync<IOException>(() => transaction.RecoverInterruptedAsync());
        File.Delete(folder["Data/Updates/setup-transaction.json"]);
        // Without the setup journal, the restored "old hub" fails its health check and recovery
        // refuses with a health-check message.
        Assert.Contains("health check", (await Assert.ThrowsAsync<InvalidDataException>(() => transaction.RecoverInterruptedAsync())).Message);
    }
}

public sealed class ProductFileHolderTests
{
    /// <summary>
    /// Answers probe calls in order and repeats the last answer once the list runs out. With two
    /// answers, calls 1, 2 and 3 get answers 0, 1 and 1.
    /// </summary>
    private sealed class Probe(params IReadOnlyList<ProductFileHolder>?[] answers) : IProductFileHolderProbe
    {
        private int _call;
        public IReadOnlyList<ProductFileHolder>? FindHolders(IReadOnlyList<string> files) => answers[Math.Min(_call++, answers.Length - 1)];
    }

    /// <summary>
    /// Reports process 1 as the current process and records every kill; exits are always confirmed.
    /// </summary>
    private sealed class Control : IProductProcessControl
    {
        public List<int> Killed { get; } = [];
        public int CurrentProcessId => 1;
        public IReadOnlyList<ProductProcessSnapshot> Snapshot() => [];
        public void RequestClose(int processId) { }
        public Task<bool> WaitForExitAsync(int processId, TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(true);
        public void KillProcess(int processId) => Killed.Add(processId);
    }

    /// <summary>
    /// Process 1 matches Control's current process. Hub and Scanner differ in name and in whether
    /// an executable path is given.
    /// </summary>
    private static readonly ProductFileHolder Self = new(1, "LorriNix.Setup", "Setup", null, 1);
    private static readonly ProductFileHolder Hub = new(20, "LorriNix.Desktop", "LorriNix Hub", null, 1);
    private static readonly ProductFileHolder Scanner = new(30, "MsMpEng", "Defender", "/av/MsMpEng.exe", 1);

    private static TestFolder Product()
    {
        var folder = new TestFolder();
        folder.Write("LorriNix/Desktop/LorriNix.Desktop.exe", "hub");
        folder.Write("LorriNix/readme.txt", "text");
        return folder;
    }

    [Fact]
    public async Task LorriNix_holders_are_closed_until_the_files_are_released()
    {
        using var folder = Product();
        var control = new Control();
        // The first probe sees the scanner, the Hub twice and setup itself; the second sees
        // nothing.
        var holders = new ProductFileHolders(new Probe([Scanner, Hub, Hub, Self], []), control, (_, _) => Task.CompletedTask);
        var release = await holders.ReleaseAsync(folder["LorriNix"], TimeSpan.FromMinutes(1));
        Assert.Same(ProductFilesRelease.Released, release);
        // Only the Hub is killed, and only once: duplicates, the current process and the outside
        // scanner are skipped.
        Assert.Equal([20], control.Killed);
    }

    [Fact]
    public async Task Holders_are_listed_once_and_a_blocked_or_unknown_release_reported()
    {
        using var folder = Product();
        var found = new ProductFileHolders(new Probe([Scanner, Hub, Hub, Self]), new Control()).FindHolders(folder["LorriNix"])!;
        // Duplicates and the current process are dropped, and 20 comes before 30 even though the
        // scanner was reported first.
        Assert.Equal([20, 30], found.Select(holder => holder.ProcessId));

        var now = DateTimeOffset.UtcNow;
        // Each clock read moves 30 s ahead, so the 45 s budget runs out while the scanner still
        // holds the files.
        var blocked = await new ProductFileHolders(new Probe([Scanner]), new Control(), (_, _) => Task.CompletedTask, () => now += TimeSpan.FromSeconds(30))
            .ReleaseAsync(folder["LorriNix"], TimeSpan.FromSeconds(45));
        // The result is Blocked, and BlockedByLorriNix is false because the only holder is outside
        // the product.
        Assert.Equal((ProductFilesReleaseState.Blocked, false), (blocked.State, blocked.BlockedByLorriNix));
        Assert.Equal([30], blocked.Blockers.Select(holder => holder.ProcessId));
        // A probe that returns null gives Unknown rather than Released or Blocked.
        Assert.Same(ProductFilesRelease.Unknown, await new ProductFileHolders(new Probe([null]), new Control()).ReleaseAsync(folder["LorriNix"], TimeSpan.FromSeconds(1)));
        // A product folder that does not exist counts as released.
        Assert.Same(ProductFilesRelease.Released, await new ProductFileHolders(new Probe([Scanner]), new Control()).ReleaseAsync(folder["missing"], TimeSpan.FromSeconds(1)));
        var staged = await new ProductFileHolders(new Probe([Scanner]), new Control(), (_, _) => Task.CompletedTask, () => now += TimeSpan.FromSeconds(30))
            .WaitForStagedFilesAsync(folder["LorriNix"], TimeSpan.FromSeconds(10));
        // An outside holder alone does not stop StagedFiles from being reported.
        Assert.True(staged.StagedFiles);
        // A process counts as LorriNix when its executable lies under the product folder, whatever
        // its name.
        Assert.True(ProductFileHolders.IsLorriNix(new ProductFileHolder(5, "python", "", folder["LorriNix/Runtime/python.exe"], 1), folder["LorriNix"]));
    }
}

public sealed class GameSafetyAndLimitsTests
{
    [Fact]
    public void Running_games_are_named_for_the_close_notice()
    {
        // Several process names can map to one game, and an unmatched name is passed through
        // unchanged.
        Assert.Equal(["Assetto Corsa", "Forza Horizon 6", "unknown"], GameProcessUpdateGuard.GameNames(["acs", "AssettoCorsa", "forzahorizon6", "unknown"]));
        // Two games are joined with "and" inside a fixed sentence.
        Assert.Equal("Close Assetto Corsa and BeamNG.drive before installing the update.", GameProcessUpdateGuard.CloseGamesMessage(["acs", "BeamNG.drive.x64"]));
        // With no names it falls back to "your games", and the second argument replaces the action
        // wording.
        Assert.Equal("Close your games before repairing.", GameProcessUpdateGuard.CloseGamesMessage([], "repairing"));
        Assert.True(GameProcessUpdateGuard.RequiresClosedGames(LorriNix.Contracts.GameAdapterUpdatePolicy.SnapshotSwap));
        // FindRunning reads the live process list, so only the absence of an "acs" entry is
        // asserted.
        Assert.DoesNotContain("acs", GameProcessUpdateGuard.FindRunning());
    }

    [Fact]
    public void Bootstrap_details_lose_control_characters_and_are_capped()
    {
        // Outer whitespace is trimmed and control characters are removed, so " a", NUL, " b",
        // newline gives "a b".
        Assert.Equal("a b", UpdateBootstrapResultLimits.Detail(" a\u0000 b\n"));
        // 700 characters are cut to 600.
        Assert.Equal(600, UpdateBootstrapResultLimits.Detail(new string('x', 700)).Length);
        // Whitespace-only input gives null rather than an empty string.
        Assert.Null(UpdateBootstrapResultLimits.Detail("  "));
    }
}
