using System.Text.Json.Serialization;
using LorriNix.ConfigurationContracts;

namespace LorriNix.Installation;

public interface ICrashEvidenceCollector
{
    CrashEvidenceSnapshot Capture();
}

public interface IProductProcessLauncher
{
    void Start(string executablePath);
}
