/*
 * Two small seams: one captures a crash evidence snapshot, the other starts an executable by path.
 */
namespace LorriNix.Installation;

public interface ICrashEvidenceCollector
{
    CrashEvidenceSnapshot Capture();
}

public interface IProductProcessLauncher
{
    void Start(string executablePath);
}
