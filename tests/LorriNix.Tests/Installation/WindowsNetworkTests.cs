/*
 * Exercises the Windows network and uninstall policies against in-memory fakes of their stores, so
 * that firewall rules, network categories, the multicast setting and process control are checked
 * without touching the system. Each fake keeps its state in a public collection or property that
 * the tests assert on. Several fakes can be told to fail or silently ignore a write, which drives
 * the policy into its error path. A delegate passed to each policy answers the platform check, so
 * one host runs both the Windows branch and the unsupported branch. Two tests depend on the host:
 * one launches /bin/sleep, and one expects the null cleanup from the factory.
 */
using LorriNix.Installation;

namespace LorriNix.Tests.Installation;

public sealed class WindowsFirewallTests
{
    /// <summary>
    /// In-memory firewall store. Upsert can be made to throw on a chosen call, which lets a test
    /// check that Configure rolls back.
    /// </summary>
    private sealed class Rules : IWindowsFirewallRuleStore
    {
        /// <summary>
        /// Uses an ordinal comparer, so rule names match case-sensitively, byte for byte.
        /// </summary>
        public Dictionary<string, WindowsFirewallRule> Stored { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the 1-based number of the Upsert call that throws. The int.MaxValue default means
        /// no call fails in practice.
        /// </summary>
        public int FailUpsertAt { get; set; } = int.MaxValue;
        private int _upserts;
        public WindowsFirewallRule? Read(string name) => Stored.GetValueOrDefault(name);
        public void Upsert(WindowsFirewallRule rule)
        {
            // The counter is incremented before the comparison, so with FailUpsertAt = 2 the first
            // write is stored and the second throws before anything is written.
            if (++_upserts == FailUpsertAt) throw new UnauthorizedAccessException("denied");
            Stored[rule.Name] = rule;
        }
        public void Delete(string name) => Stored.Remove(name);
    }

    /// <summary>
    /// Builds a fresh policy over the shared store each time. The install root is a LorriNix folder
    /// under the temp path, and the `windows` flag answers the policy's platform check.
    /// </summary>
    private static WindowsFirewallPolicy Policy(Rules rules, bool windows = true) => new(Path.Combine(Path.GetTempPath(), "LorriNix"), rules, () => windows);

    [Fact]
    public void The_private_LAN_rules_are_configured_and_legacy_rules_removed()
    {
        var rules = new Rules();
        // Seeds the store with a rule from the policy's own legacy list, so Configure has an old
        // rule to delete.
        var legacy = Policy(rules).LegacyMigrationRules[0];
        rules.Stored[legacy.Name] = legacy;
        var before = Policy(rules).Inspect();
        // With only the legacy rule present, Inspect reports that repair is needed and lists three
        // non-compliant rules.
        Assert.Equal((WindowsFirewallState.RepairRequired, 3), (before.State, before.NonCompliantRules.Count));

        var configured = Policy(rules).Configure();
        Assert.True(configured.IsCompliant);
        // Sorting ordinally and then reversing removes any dependence on dictionary order. The
        // assertion proves that only the two required rules remain and that the legacy rule is
        // gone.
        Assert.Equal([WindowsFirewallPolicy.UdpRuleName, WindowsFirewallPolicy.TcpRuleName], rules.Stored.Keys.Order().Reverse());
        var udp = rules.Stored[WindowsFirewallPolicy.UdpRuleName];
        Assert.Equal((WindowsFirewallPolicy.UdpPorts, WindowsFirewallPolicy.LocalSubnet, WindowsFirewallPolicy.PrivateProfile), (udp.LocalPorts, udp.RemoteAddresses, udp.Profiles));
        // Checks that the program path of the UDP rule ends in Runtime/python/python.exe, built
        // with the platform's separator.
        Assert.EndsWith(Path.Combine("Runtime", "python", "python.exe"), udp.ProgramPath);
    }

    [Fact]
    public void A_failed_write_restores_the_previous_rules()
    {
        // The second Upsert during Configure throws, so at least one change has already been
        // applied when the failure happens.
        var rules = new Rules { FailUpsertAt = 2 };
        var policy = Policy(rules);
        // A required rule the user has edited to another port. It must come back exactly as it was
        // after the failure.
        var userRule = policy.RequiredRules[0] with { LocalPorts = "1234" };
        // Indexing at 4 requires the legacy list to hold at least five rules.
        var legacy = policy.LegacyMigrationRules[4];
        rules.Stored[userRule.Name] = userRule;
        rules.Stored[legacy.Name] = legacy;
        Assert.Throws<UnauthorizedAccessException>(policy.Configure);
        Assert.Equal(userRule, rules.Stored[userRule.Name]);
        Assert.Equal(legacy, rules.Stored[legacy.Name]);
        // The TCP rule was never stored before the failure, so after rollback it must stay absent
        // rather than be left half-applied.
        Assert.False(rules.Stored.ContainsKey(WindowsFirewallPolicy.TcpRuleName));
    }

    [Fact]
    public async Task Uninstall_removes_only_the_rules_LorriNix_owns()
    {
        var rules = new Rules();
        var policy = Policy(rules);
        policy.Configure();
        // Disables the configured TCP rule so it no longer matches the policy's definition. The
        // following assertion expects uninstall to keep a rule changed this way.
        rules.Stored[WindowsFirewallPolicy.TcpRuleName] = rules.Stored[WindowsFirewallPolicy.TcpRuleName] with { Enabled = false };
        await new WindowsFirewallUninstallCleanup(policy).RemoveOwnedNetworkConfigurationAsync();
        Assert.Equal([WindowsFirewallPolicy.TcpRuleName], rules.Stored.Keys);

        // Off Windows, Inspect reports Unsupported instead of throwing, while the mutating calls
        // below throw PlatformNotSupportedException.
        Assert.Equal(WindowsFirewallState.Unsupported, Policy(rules, windows: false).Inspect().State);
        Assert.Throws<PlatformNotSupportedException>(Policy(rules, windows: false).Configure);
        Assert.Throws<PlatformNotSupportedException>(Policy(rules, windows: false).RemoveOwnedRules);
    }
}

public sealed class WindowsNetworkProfileTests
{
    /// <summary>
    /// In-memory network list. SetCategory replaces the entry with the same name. An unknown name
    /// gives index -1, and the indexer then throws.
    /// </summary>
    private sealed class Networks(params WindowsNetworkProfile[] connected) : IWindowsNetworkProfileStore
    {
        public List<WindowsNetworkProfile> Connected { get; } = [.. connected];
        /// <summary>
        /// When set, SetCategory returns without changing anything. This models a category change
        /// that does not take effect.
        /// </summary>
        public bool Ignore { get; set; }
        public IReadOnlyList<WindowsNetworkProfile> ReadConnected() => Connected;
        public void SetCategory(WindowsNetworkProfile network, WindowsNetworkProfileCategory category)
        {
            if (Ignore) return;
            Connected[Connected.FindIndex(item => item.Name == network.Name)] = network with { Category = category };
        }
    }

    [Fact]
    public void The_network_with_the_default_route_is_made_private()
    {
        // Both networks start Public. The third constructor argument is true only for Home, and
        // only Home is expected to become private.
        var store = new Networks(new("Home", WindowsNetworkProfileCategory.Public, true), new("VPN", WindowsNetworkProfileCategory.Public));
        var policy = new WindowsNetworkProfilePolicy(store, () => true);
        var before = policy.Inspect();
        Assert.Equal(WindowsNetworkProfileState.RepairRequired, before.State);
        Assert.Equal(["Home", "VPN"], before.PublicConnectedNetworks);
        // Both public networks are reported, but only the one carrying the flag is chosen for the
        // change.
        Assert.Equal(["Home"], before.NetworksToMakePrivate);
        Assert.True(policy.MakeLorriNixNetworkPrivate().IsCompliant);
        // Checks in list order: Home is now Private and VPN is still Public.
        Assert.Equal([WindowsNetworkProfileCategory.Private, WindowsNetworkProfileCategory.Public], store.Connected.Select(network => network.Category));
    }

    [Fact]
    public void Several_networks_without_a_default_route_are_left_alone_and_a_refused_change_reported()
    {
        var ambiguous = new WindowsNetworkProfilePolicy(new Networks(new("A", WindowsNetworkProfileCategory.Public), new("B", WindowsNetworkProfileCategory.Public)), () => true);
        // With two public networks and neither flagged, no network is chosen, and Inspect reports
        // compliance instead of asking for repair.
        Assert.True(ambiguous.Inspect().IsCompliant);
        var ignored = new WindowsNetworkProfilePolicy(new Networks(new WindowsNetworkProfile("Home", WindowsNetworkProfileCategory.Public)) { Ignore = true }, () => true);
        // The store ignores the write, so the category stays Public and the call is expected to
        // throw instead of reporting success.
        Assert.Throws<InvalidOperationException>(ignored.MakeLorriNixNetworkPrivate);
        // An empty network list with the platform check false gives Unsupported.
        Assert.Equal(WindowsNetworkProfileState.Unsupported, new WindowsNetworkProfilePolicy(new Networks([]), () => false).Inspect().State);
    }
}

public sealed class WindowsMulticastTests
{
    /// <summary>
    /// Fake multicast setting. A null level means no value is stored, and Ignore makes WriteLevel a
    /// no-op.
    /// </summary>
    private sealed class Level(int? level) : IWindowsMulticastSettingsStore
    {
        public int? Value { get; private set; } = level;
        public bool Ignore { get; init; }
        public int? ReadLevel() => Value;
        public void WriteLevel(int level) { if (!Ignore) Value = level; }
    }

    [Fact]
    public void Multicast_receive_support_is_inspected_and_restored()
    {
        // An absent value counts as DefaultEnabled.
        Assert.Equal(WindowsMulticastState.DefaultEnabled, new WindowsMulticastPolicy(new Level(null), () => true).Inspect().State);
        var store = new Level(1);
        var policy = new WindowsMulticastPolicy(store, () => true);
        // A level of 1 is SendOnly and needs repair. A restore then writes RequiredLevel and
        // reports ReceiveEnabled.
        Assert.Equal((WindowsMulticastState.SendOnly, true), (policy.Inspect().State, policy.Inspect().RequiresRepair));
        Assert.Equal(WindowsMulticastState.ReceiveEnabled, policy.RestoreReceiveSupport().State);
        Assert.Equal(WindowsMulticastPolicy.RequiredLevel, store.Value);
        // A level of 7 is outside the values the policy recognises and is reported as Invalid.
        Assert.Equal(WindowsMulticastState.Invalid, new WindowsMulticastPolicy(new Level(7), () => true).Inspect().State);
        // A write that does not take effect is expected to make RestoreReceiveSupport throw. Off
        // Windows the call throws PlatformNotSupportedException instead.
        Assert.Throws<InvalidOperationException>(new WindowsMulticastPolicy(new Level(0) { Ignore = true }, () => true).RestoreReceiveSupport);
        Assert.Throws<PlatformNotSupportedException>(new WindowsMulticastPolicy(new Level(0), () => false).RestoreReceiveSupport);
    }
}

public sealed class ProductProcessAndToolTests
{
    /// <summary>
    /// Fake process table with current process id 1. RequestClose removes only a LorriNix.Desktop
    /// entry, so a graceful close works for the desktop app and for no other process. KillProcess
    /// removes any entry.
    /// </summary>
    private sealed class Processes : IProductProcessControl
    {
        public List<ProductProcessSnapshot> Running { get; } = [];
        public List<string> Calls { get; } = [];
        public int CurrentProcessId => 1;
        public IReadOnlyList<ProductProcessSnapshot> Snapshot() => [.. Running];
        public void RequestClose(int processId)
        {
            Calls.Add("close " + processId);
            Running.RemoveAll(process => process.ProcessId == processId && process.ProcessName == "LorriNix.Desktop");
        }
        /// <summary>
        /// Always reports the process as exited, so the test never waits on a timeout.
        /// </summary>
        public Task<bool> WaitForExitAsync(int processId, TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(true);
        public void KillProcess(int processId)
        {
            Calls.Add("kill " + processId);
            Running.RemoveAll(process => process.ProcessId == processId);
        }
    }

    [Fact]
    public async Task The_products_processes_are_closed_then_stopped_and_others_left_running()
    {
        var root = Path.Combine(Path.GetTempPath(), "Programs", "LorriNix");
        var processes = new Processes();
        processes.Running.AddRange([
            new(10, "LorriNix.Desktop", Path.Combine(root, "Desktop", "LorriNix.Desktop.exe"), true),
            new(11, "python", Path.Combine(root, "Runtime", "python", "python.exe"), false),
            new(12, "python", "/usr/bin/python", false),
            new(1, "LorriNix.Setup", Path.Combine(root, "Setup.exe"), true)]);
        // Process 10 (the desktop app under root) is asked to close. Process 11 (python under
        // root) is killed without a close request. Process 12 lies outside root, and process 1 is
        // the current process, so both are left running.
        Assert.True(await new WindowsProductUninstallRuntime(processes).StopOwnedAsync(root));
        Assert.Equal(["close 10", "kill 11"], processes.Calls);
        Assert.Equal([12, 1], processes.Running.Select(process => process.ProcessId));
    }

    [Fact]
    public void A_running_program_is_found_by_its_whole_name_with_or_without_exe()
    {
        // Copies /bin/sleep under an unusual name and runs it for 60 seconds, so the test needs a
        // host that has that binary. The finally block kills the process so it never outlives the
        // test.
        using var folder = new TestFolder();
        var program = folder["Probe.drive.x64"];
        File.Copy("/bin/sleep", program);
        using var running = System.Diagnostics.Process.Start(program, "60");
        try
        {
            Assert.True(new WindowsProcessProbe().IsAnyRunning(["Probe.drive", "Probe.drive.x64"]));
            Assert.True(new WindowsProcessProbe().IsAnyRunning(["Probe.drive.x64.exe"]));
            // "Probe.drive" alone does not match even though ".x64" looks like an extension.
            // Matching uses the whole name, with an optional ".exe".
            Assert.False(new WindowsProcessProbe().IsAnyRunning(["Probe.drive"]));
        }
        finally { running.Kill(); running.WaitForExit(); }
    }

    [Fact]
    public void PowerShell_is_found_in_the_system_folder_then_on_PATH()
    {
        var system = Path.Combine(Path.GetTempPath(), "System32");
        var onPath = Path.Combine(Path.GetTempPath(), "tools");
        var inSystem = Path.Combine(system, "WindowsPowerShell", "v1.0", "powershell.exe");
        // When every path exists, the copy under the system folder wins over the PATH entries.
        Assert.Equal(inSystem, WindowsPowerShell.Resolve(system, onPath, _ => true));
        // The system copy is reported missing. The "relative" entry is skipped even though the
        // existence check would accept it. The quotes around the second entry are stripped, giving
        // onPath/powershell.exe.
        Assert.Equal(Path.Combine(onPath, "powershell.exe"), WindowsPowerShell.Resolve(system, $"relative{Path.PathSeparator}\"{onPath}\"", path => path != inSystem));
        // An empty system folder and a PATH holding only a relative entry give null.
        Assert.Null(WindowsPowerShell.Resolve("", "relative", _ => true));
    }

    [Fact]
    public async Task Uninstall_cleanup_changes_nothing_off_Windows()
    {
        // On a non-Windows host the factory returns the null cleanup, and its removal completes
        // without doing anything. A whitespace-only path argument is rejected with
        // ArgumentException.
        var cleanup = ProductUninstallSystemCleanupFactory.CreateDefault(new ProductPaths(Path.GetTempPath(), Path.GetTempPath()), Path.GetTempPath());
        Assert.IsType<NullProductUninstallSystemCleanup>(cleanup);
        await cleanup.RemoveOwnedNetworkConfigurationAsync();
        Assert.Throws<ArgumentException>(() => ProductUninstallSystemCleanupFactory.CreateDefault(new ProductPaths(Path.GetTempPath(), Path.GetTempPath()), " "));
        // The first instance ID is accepted. A different vendor/product pair is rejected, and so
        // is an ID that carries an &MI_00 interface segment.
        Assert.True(AndroidUsbAccessorySwitch.IsSwitchablePhone(@"USB\VID_04E8&PID_6860\R58M123ABC"));
        Assert.False(AndroidUsbAccessorySwitch.IsSwitchablePhone(@"USB\VID_18D1&PID_2D01\R58M123ABC"));
        Assert.False(AndroidUsbAccessorySwitch.IsSwitchablePhone(@"USB\VID_04E8&PID_6860&MI_00\6&1"));
    }
}
