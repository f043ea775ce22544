using System.Diagnostics;
using System.Linq;

namespace LorriNix.Installation;

/// <summary>Process-level mechanics behind the game-safety gate: finding a managed game, closing
/// one gracefully, and the forced restart.</summary>
public static class GameProcessUpdateGuard
{
    /// <summary>The managed game clients' process image names, mapped to their display names.</summary>
    private static readonly Dictionary<string, string> GameProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        ["acs"] = "Assetto Corsa",
        ["acs_x86"] = "Assetto Corsa",
        ["AssettoCorsa"] = "Assetto Corsa",
        ["AssettoCorsaCompetizione"] = "Assetto Corsa Competizione",
        ["AssettoCorsaEVO"] = "Assetto Corsa EVO",
        ["BeamNG.drive.x64"] = "BeamNG.drive",
        ["BeamNG.drive"] = "BeamNG.drive",
        ["forzahorizon6"] = "Forza Horizon 6",
        ["forzahorizon5"] = "Forza Horizon 5",
        ["Drift Racing Online"] = "CarX Drift Racing Online"
    };

    /// <summary>Process image names of known game clients that are running now.</summary>
    public static IReadOnlyList<string> FindRunning()
    {
        // Case-insensitive, so several running instances of one image name are reported once.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            // Every Process from GetProcesses holds a handle, so each is disposed whether or not
            // it matches.
            using (process)
            {
                try
                {
                    // ProcessName is the image name without ".exe"; reading it throws
                    // InvalidOperationException once the process has exited.
                    if (GameProcesses.ContainsKey(process.ProcessName))
                    {
                        names.Add(process.ProcessName);
                    }
                }
                catch (InvalidOperationException)
                {
                    // The process exited between enumeration and inspection; nothing to report.
                }
            }
        }

        // Sorted so callers get a stable order, independent of process enumeration order.
        return names.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>Asks every managed game to close (equivalent to clicking its window's close
    /// button; games get their normal save prompt). Returns how many received the request.</summary>
    public static int RequestClose() => ForEachRunningGame(process => process.CloseMainWindow());

    /// <summary>Terminates every managed game (forced restart; unsaved game state
    /// is lost). Returns how many were terminated.</summary>
    public static int ForceClose()
    {
        return ForEachRunningGame(process =>
        {
            // Kill counts as success; if it throws one of the exceptions caught below, the process
            // is not counted.
            process.Kill();
            return true;
        });
    }

    /// <summary>Applies <paramref name="action"/> to every running game process (the shared
    /// snapshot-and-skip-exits enumeration), counting the affected processes.</summary>
    private static int ForEachRunningGame(Func<Process, bool> action)
    {
        var count = 0;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // The action runs only for managed games; a false result, such as
                    // CloseMainWindow on a process with no main window, is not counted.
                    if (GameProcesses.ContainsKey(process.ProcessName) && action(process))
                    {
                        count++;
                    }
                }
                catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
                {
                    // The process exited mid-request (or rejected it); nothing left to do for it.
                }
            }
        }

        return count;
    }

    /// <summary>Managed game (display) names for any process image names, for the notice.</summary>
    public static IReadOnlyList<string> GameNames(IEnumerable<string> processNames)
        => processNames.Select(name => GameProcesses.GetValueOrDefault(name, name)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>The wording behind both the exit notice and the confirmation dialog (describes
    /// the real games, all names when several are running).</summary>
    public static string CloseGamesMessage(IEnumerable<string> processNames, string action = "installing the update")
    {
        // Unknown image names pass through as they are; "acs" and "acs_x86" collapse into one
        // "Assetto Corsa".
        var names = GameNames(processNames);
        // Example: acs, AssettoCorsaCompetizione and forzahorizon5 give "Assetto Corsa, Assetto
        // Corsa Competizione and Forza Horizon 5"; no names give "your games".
        var text = names.Count switch
        {
            0 => "your games",
            1 => names[0],
            _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1]
        };
        return $"Close {text} before {action}.";
    }

    /// <summary>Whether a plan's policy closes games.</summary>
    public static bool RequiresClosedGames(LorriNix.Contracts.GameAdapterUpdatePolicy policy)
        => policy is LorriNix.Contracts.GameAdapterUpdatePolicy.SnapshotSwap or LorriNix.Contracts.GameAdapterUpdatePolicy.DualComponent;
}
