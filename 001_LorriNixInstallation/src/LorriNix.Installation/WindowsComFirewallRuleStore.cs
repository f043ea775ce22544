/*
 * Reads, replaces and deletes Windows Firewall rules by name through the HNetCfg COM firewall
 * policy, using late-bound dynamic calls. Each public method creates its own policy object, works
 * on its Rules collection, and releases the COM objects it obtains in a finally block. A rule that
 * cannot be found surfaces as FileNotFoundException or a COMException accepted by IsNotFound, and
 * is treated as absent rather than as an error. Upsert combines Read and AddRule: it snapshots the
 * existing rule, replaces it, and restores the snapshot if the replacement fails.
 */
using System.Runtime.InteropServices;

namespace LorriNix.Installation;

internal sealed class WindowsComFirewallRuleStore : IWindowsFirewallRuleStore
{
    /// <summary>
    /// AddRule always writes these two constants, so every rule this store creates is inbound and
    /// allowing; Read compares against the same values.
    /// </summary>
    private const int InboundDirection = 1;
    private const int AllowAction = 1;

    public WindowsFirewallRule? Read(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        dynamic policy = CreateComObject("HNetCfg.FwPolicy2");
        dynamic rules = policy.Rules;
        object? comRule = null;
        try
        {
            try
            {
                // Item throws for an unknown name instead of returning null, and both not-found
                // forms become a null result.
                comRule = rules.Item(name);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (COMException exception) when (IsNotFound(exception))
            {
                return null;
            }

            dynamic resolved = comRule!;
            // Null COM strings become empty strings, and the inbound and allow flags are true only
            // when the numeric value equals the matching constant.
            return new WindowsFirewallRule(
                Convert.ToString(resolved.Name) ?? String.Empty,
                Convert.ToString(resolved.Description) ?? String.Empty,
                Convert.ToString(resolved.Grouping) ?? String.Empty,
                Convert.ToString(resolved.ApplicationName) ?? String.Empty,
                (WindowsFirewallProtocol)Convert.ToInt32(resolved.Protocol),
                Convert.ToString(resolved.LocalPorts) ?? String.Empty,
                Convert.ToString(resolved.RemoteAddresses) ?? String.Empty,
                Convert.ToInt32(resolved.Profiles),
                Convert.ToBoolean(resolved.Enabled),
                Convert.ToInt32(resolved.Direction) == InboundDirection,
                Convert.ToInt32(resolved.Action) == AllowAction,
                Convert.ToBoolean(resolved.EdgeTraversal));
        }
        finally
        {
            // comRule is still null if Item threw, and Release skips null.
            Release(comRule);
            Release(rules);
            Release(policy);
        }
    }

    public void Upsert(WindowsFirewallRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // The snapshot is taken through a separate COM policy object before anything changes, so a
        // failed add can be undone.
        var previous = Read(rule.Name);
        dynamic policy = CreateComObject("HNetCfg.FwPolicy2");
        dynamic rules = policy.Rules;
        try
        {
            try
            {
                // The rule is replaced by Remove then Add rather than edited in place, and a rule
                // that does not exist yet is not an error.
                rules.Remove(rule.Name);
            }
            catch (FileNotFoundException)
            {
            }
            catch (COMException exception) when (IsNotFound(exception))
            {
            }
            AddRule(rules, rule);
        }
        catch
        {
            // Rollback drops any half-added rule and re-adds the snapshot; errors here are
            // swallowed so the bare throw rethrows the original failure.
            try
            {
                try
                {
                    rules.Remove(rule.Name);
                }
                catch (FileNotFoundException)
                {
                }
                catch (COMException exception) when (IsNotFound(exception))
                {
                }
                if (previous is not null)
                {
                    AddRule(rules, previous);
                }
            }
            catch
            {
            }
            throw;
        }
        finally
        {
            Release(rules);
            Release(policy);
        }
    }

    public void Delete(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        dynamic policy = CreateComObject("HNetCfg.FwPolicy2");
        dynamic rules = policy.Rules;
        try
        {
            // Deleting a name that has no rule is silently ignored.
            rules.Remove(name);
        }
        catch (FileNotFoundException)
        {
        }
        catch (COMException exception) when (IsNotFound(exception))
        {
        }
        finally
        {
            Release(rules);
            Release(policy);
        }
    }

    private static void AddRule(dynamic rules, WindowsFirewallRule rule)
    {
        object? comRule = null;
        try
        {
            comRule = CreateComObject("HNetCfg.FWRule");
            dynamic target = comRule!;
            target.Name = rule.Name;
            target.Description = rule.Description;
            target.Grouping = rule.Grouping;
            // An empty ProgramPath is sent as null instead of an empty string.
            target.ApplicationName = rule.ProgramPath.Length == 0 ? null : rule.ProgramPath;
            target.Protocol = (int)rule.Protocol;
            target.LocalPorts = rule.LocalPorts;
            target.RemoteAddresses = rule.RemoteAddresses;
            target.Profiles = rule.Profiles;
            // Direction and Action come from the constants, not from the rule, so a snapshot read
            // back as outbound or blocking is re-added as inbound allow.
            target.Direction = InboundDirection;
            target.Action = AllowAction;
            target.EdgeTraversal = rule.EdgeTraversal;
            target.Enabled = rule.Enabled;
            // If any setter above throws, Add is never reached and nothing is added to the policy.
            rules.Add(comRule);
        }
        finally
        {
            Release(comRule);
        }
    }

    private static bool IsNotFound(COMException exception)
    {
        return exception.HResult is unchecked((int)0x80070002) or unchecked((int)0x80070490);
    }

    private static object CreateComObject(string programmaticId)
    {
        // With throwOnError set, an unregistered ProgID throws; the null checks turn any remaining
        // null into InvalidOperationException.
        return Activator.CreateInstance(
                   Type.GetTypeFromProgID(programmaticId, throwOnError: true) ??
                   throw new InvalidOperationException($"Windows Firewall COM component {programmaticId} is unavailable."))
               ?? throw new InvalidOperationException(
                   $"Windows Firewall COM component {programmaticId} could not be created.");
    }

    private static void Release(object? value)
    {
        // FinalReleaseComObject drops every reference held by the runtime wrapper, so the object
        // must not be used afterwards.
        if (value is not null && Marshal.IsComObject(value))
        {
            Marshal.FinalReleaseComObject(value);
        }
    }
}
