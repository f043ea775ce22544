/*
 * Defines the LorriNix Hub's Windows Firewall policy as two exact inbound allow rules plus a list
 * of older rules to remove, and applies it through an IWindowsFirewallRuleStore. Inspect reads
 * each rule by name and reports every difference. Configure upserts the required rules, deletes
 * exact legacy matches and then re-inspects. RemoveOwnedRules deletes only required rules that
 * still match exactly. All comparisons go through Matches, so a rule edited in any checked field
 * is treated as not owned, and both writing operations undo their own changes before rethrowing.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace LorriNix.Installation;

/// <summary>Exact Windows Firewall identity, scope, protocol and ports owned by LorriNix.</summary>
/// <remarks>Port 9847 is intentionally absent from the required rules.</remarks>
public sealed record WindowsFirewallRule(
    string Name,
    string Description,
    string Grouping,
    string ProgramPath,
    WindowsFirewallProtocol Protocol,
    string LocalPorts,
    string RemoteAddresses,
    int Profiles,
    bool Enabled,
    bool Inbound,
    bool Allow,
    bool EdgeTraversal);

/// <summary>Firewall compliance state and the rules that need repair.</summary>
public sealed record WindowsFirewallSnapshot(
    WindowsFirewallState State,
    bool IsCompliant,
    bool RequiresRepair,
    IReadOnlyList<string> NonCompliantRules);

/// <summary>Exact owned policy plus removal of rules left by previous versions.</summary>
public sealed class WindowsFirewallPolicy
{
    /// <summary>
    /// Profiles value written on both required rules; Matches compares it with ==, so a required
    /// rule widened to more profiles reads as non-compliant.
    /// </summary>
    public const int PrivateProfile = 2;
    public const string LocalSubnet = "LocalSubnet";
    public const string UdpRuleName = "LorriNix Hub (Private LAN UDP)";
    public const string TcpRuleName = "LorriNix Hub (Private LAN TCP)";
    public const string UdpPorts = "5353,9050";
    /// <summary>
    /// Ports of the older BeamNG UDP rule; used only in the legacy list so that rule can be
    /// recognised for removal, never written.
    /// </summary>
    private const string PrePairingUdpPorts = "5353,9000,9050,9847";
    public const string TcpPorts = "9051,9054";
    public const string RuleGrouping = "LorriNix Hub";
    private const string LegacyDescription = "Installed by LorriNix. Limited to devices on the local subnet.";
    private const string LegacyGrouping = "LorriNix";
    /// <summary>
    /// Profiles value carried by the older iOS-named rules; exact equality in Matches means only
    /// rules with this value count as those legacy rules.
    /// </summary>
    private const int AllProfiles = 0x7fffffff;

    private readonly IWindowsFirewallRuleStore _store;
    private readonly Func<bool> _isWindows;
    private readonly IReadOnlyList<WindowsFirewallRule> _requiredRules;
    private readonly IReadOnlyList<WindowsFirewallRule> _legacyRules;

    /// <summary>
    /// Each dependency can be passed in; otherwise the install root is the current user's, the
    /// store is the COM-backed one, and the platform check is OperatingSystem.IsWindows. Both
    /// required rules are bound to the one program path built from the full install root.
    /// </summary>
    public WindowsFirewallPolicy(
        string? installRoot = null,
        IWindowsFirewallRuleStore? store = null,
        Func<bool>? isWindows = null)
    {
        var owner = ProductLayout.PrivatePythonExecutable(
            Path.GetFullPath(installRoot ?? ProductPaths.ForCurrentUser().InstallRoot));
        _store = store ?? new WindowsComFirewallRuleStore();
        _isWindows = isWindows ?? (() => OperatingSystem.IsWindows());
        _requiredRules =
        [
            RequiredRule(
                UdpRuleName,
                "Allows LorriNix Hub discovery, tracking and local control from the private LAN.",
                owner,
                WindowsFirewallProtocol.Udp,
                UdpPorts),
            RequiredRule(
                TcpRuleName,
                "Allows LorriNix Hub Live View and record transfers from the private LAN.",
                owner,
                WindowsFirewallProtocol.Tcp,
                TcpPorts)
        ];
        // Legacy entries are matched on every field, including the empty description and grouping
        // and "*" remote addresses of the BeamNG ones, so a same-named rule that differs anywhere
        // is neither reported nor deleted.
        _legacyRules =
        [
            LegacyRule("LorriNix iOS - Bonjour discovery (UDP 5353)", WindowsFirewallProtocol.Udp, "5353"),
            LegacyRule("LorriNix iOS - Local bridge (UDP 9050)", WindowsFirewallProtocol.Udp, "9050"),
            LegacyRule("LorriNix iOS - OSC pose (UDP 9000)", WindowsFirewallProtocol.Udp, "9000"),
            LegacyRule("LorriNix iOS - Live View H.264 (TCP 9051)", WindowsFirewallProtocol.Tcp, "9051"),
            BeamNgLegacyRule("LorriNix BeamNG Wi-Fi UDP", WindowsFirewallProtocol.Udp, PrePairingUdpPorts),
            BeamNgLegacyRule("LorriNix BeamNG Live View TCP", WindowsFirewallProtocol.Tcp, "9051")
        ];
    }

    public IReadOnlyList<WindowsFirewallRule> RequiredRules => _requiredRules;

    public IReadOnlyList<WindowsFirewallRule> LegacyMigrationRules => _legacyRules;

    public WindowsFirewallSnapshot Inspect()
    {
        // Off Windows nothing is read, and RequiresRepair is false, so no repair follows.
        if (!_isWindows())
            return new WindowsFirewallSnapshot(
                WindowsFirewallState.Unsupported,
                false,
                false,
                Array.Empty<string>());

        try
        {
            // Each rule is read once by name; the list holds required rules that are missing or
            // differ, then legacy rules still present exactly. E.g. with the TCP rule's ports
            // changed to "9051" and the old iOS UDP 5353 rule still there, the list is
            // [TcpRuleName, "LorriNix iOS - Bonjour discovery (UDP 5353)"].
            var nonCompliant = _requiredRules
                .Where(required => !Matches(required, _store.Read(required.Name)))
                .Select(required => required.Name)
                .Concat(_legacyRules
                    .Where(expected => Matches(expected, _store.Read(expected.Name)))
                    .Select(expected => expected.Name))
                .ToArray();

            return nonCompliant.Length == 0
                ? new WindowsFirewallSnapshot(
                    WindowsFirewallState.Ready,
                    true,
                    false,
                    Array.Empty<string>())
                : new WindowsFirewallSnapshot(
                    WindowsFirewallState.RepairRequired,
                    false,
                    true,
                    nonCompliant);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or SecurityException or COMException or InvalidOperationException)
        {
            // When the store itself fails, every required rule is reported as needing repair
            // because none could be checked.
            return new WindowsFirewallSnapshot(
                WindowsFirewallState.Unavailable,
                false,
                true,
                _requiredRules.Select(rule => rule.Name).ToArray());
        }
    }

    public WindowsFirewallSnapshot Configure()
    {
        if (!_isWindows())
            throw new PlatformNotSupportedException("Windows Firewall policy is only available on Windows.");

        // Records each required rule as it stands now, null where the read returns none, so a
        // failure can put it back; taken before the try because nothing has changed yet.
        var previous = _requiredRules.ToDictionary(
            rule => rule.Name,
            rule => _store.Read(rule.Name),
            StringComparer.Ordinal);
        var removedLegacy = new List<WindowsFirewallRule>();

        try
        {
            // Required rules are written before any legacy rule is removed.
            foreach (var rule in _requiredRules) _store.Upsert(rule);
            foreach (var legacy in _legacyRules)
            {
                var actual = _store.Read(legacy.Name);
                if (Matches(legacy, actual))
                {
                    // Deletes the rule as read and keeps that copy so the rollback can recreate
                    // it.
                    _store.Delete(actual!.Name);
                    removedLegacy.Add(actual);
                }
            }

            // Confirms through Inspect that the store kept what was written; a store error here
            // yields an Unavailable snapshot, which fails this check and starts the rollback.
            var snapshot = Inspect();
            if (!snapshot.IsCompliant)
            {
                throw new InvalidOperationException(
                    "Windows Firewall did not retain the required private-network rules.");
            }

            return snapshot;
        }
        catch
        {
            // Runs on any exception, including the one thrown just above; each restore step
            // swallows its own error so one failure doesn't stop the rest, and the original
            // exception is then rethrown.
            RestoreBestEffort(previous);
            foreach (var rule in removedLegacy)
            {
                try { _store.Upsert(rule); } catch { }
            }
            throw;
        }
    }

    public void RemoveOwnedRules()
    {
        if (!_isWindows())
            throw new PlatformNotSupportedException("Windows Firewall policy is only available on Windows.");

        // Only required rules that still match exactly are collected; edited or absent ones stay,
        // and legacy rules are not touched here.
        var removed = _requiredRules
            .Select(expected => (Expected: expected, Actual: _store.Read(expected.Name)))
            .Where(candidate => Matches(candidate.Expected, candidate.Actual))
            .ToDictionary(candidate => candidate.Expected.Name, candidate => candidate.Actual!, StringComparer.Ordinal);

        try
        {
            foreach (var rule in removed.Values)
                _store.Delete(rule.Name);
        }
        catch
        {
            // After a failed delete, every collected rule is upserted back from its read copy,
            // including any not yet deleted.
            foreach (var rule in removed.Values)
            {
                try { _store.Upsert(rule); } catch { }
            }
            throw;
        }
    }

    private static WindowsFirewallRule RequiredRule(
        string name,
        string description,
        string programPath,
        WindowsFirewallProtocol protocol,
        string localPorts)
    {
        // Enabled inbound allow rule without edge traversal, limited to LocalSubnet remotes and
        // the private profile; the program path is made full so Matches compares like with like.
        return new WindowsFirewallRule(
            name,
            description,
            RuleGrouping,
            Path.GetFullPath(programPath),
            protocol,
            localPorts,
            LocalSubnet,
            PrivateProfile,
            true,
            true,
            true,
            false);
    }

    /// <summary>
    /// The empty program path matches only a read rule whose program path is also empty.
    /// </summary>
    private static WindowsFirewallRule LegacyRule(
        string name,
        WindowsFirewallProtocol protocol,
        string localPorts) => new(
            name,
            LegacyDescription,
            LegacyGrouping,
            string.Empty,
            protocol,
            localPorts,
            LocalSubnet,
            AllProfiles,
            true,
            true,
            true,
            false);

    private static WindowsFirewallRule BeamNgLegacyRule(
        string name,
        WindowsFirewallProtocol protocol,
        string localPorts) => new(
            name,
            string.Empty,
            string.Empty,
            string.Empty,
            protocol,
            localPorts,
            "*",
            3,
            true,
            true,
            true,
            false);

    /// <summary>
    /// Most text fields compare ordinally and case-sensitively; remote addresses ignore case, so
    /// "localsubnet" matches "LocalSubnet", and program paths go through ProgramPathsMatch.
    /// </summary>
    private static bool Matches(WindowsFirewallRule required, WindowsFirewallRule? actual) =>
        actual is not null
        && actual.Name.Equals(required.Name, StringComparison.Ordinal)
        && actual.Description.Equals(required.Description, StringComparison.Ordinal)
        && actual.Grouping.Equals(required.Grouping, StringComparison.Ordinal)
        && ProgramPathsMatch(required.ProgramPath, actual.ProgramPath)
        && actual.Protocol == required.Protocol
        && actual.LocalPorts.Equals(required.LocalPorts, StringComparison.Ordinal)
        && actual.RemoteAddresses.Equals(required.RemoteAddresses, StringComparison.OrdinalIgnoreCase)
        && actual.Profiles == required.Profiles
        && actual.Enabled == required.Enabled
        && actual.Inbound == required.Inbound
        && actual.Allow == required.Allow
        && actual.EdgeTraversal == required.EdgeTraversal;

    private static bool ProgramPathsMatch(string required, string actual)
    {
        // An empty path matches only another empty path, so a program-bound rule never matches a
        // legacy entry without a program.
        if (required.Length == 0 || actual.Length == 0)
            return required.Length == 0 && actual.Length == 0;
        try
        {
            return Path.GetFullPath(actual).Equals(
                Path.GetFullPath(required),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException
            or PathTooLongException)
        {
            // A path that can't be made full counts as a mismatch instead of breaking the
            // comparison.
            return false;
        }
    }

    private void RestoreBestEffort(IReadOnlyDictionary<string, WindowsFirewallRule?> previous)
    {
        foreach (var pair in previous)
        {
            try
            {
                // A required rule that was absent before is deleted; one that existed is rewritten
                // to its earlier form.
                if (pair.Value is null) _store.Delete(pair.Key);
                else _store.Upsert(pair.Value);
            }
            catch { }
        }
    }
}
