/*
 * Abstracts asking whether any process with one of the given names is running.
 */
namespace LorriNix.Installation;

public interface IProcessProbe
{
    bool IsAnyRunning(IEnumerable<string> processNames);
}
