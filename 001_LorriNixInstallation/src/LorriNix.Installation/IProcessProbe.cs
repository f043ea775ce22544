using System.Text.Json;
using LorriNix.Contracts;

namespace LorriNix.Installation;

public interface IProcessProbe
{
    bool IsAnyRunning(IEnumerable<string> processNames);
}
