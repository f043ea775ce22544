namespace LorriNix.Installation;

/// <summary>
/// Where LorriNix lives for one Windows user: the program under <c>%LOCALAPPDATA%\Programs\LorriNix</c>,
/// and its data, updates, rollback copies, backups and logs under <c>%LOCALAPPDATA%\LorriNix</c>.
/// </summary>
public sealed class ProductPaths(string programsRoot, string dataRoot)
{
    public string ProgramsRoot { get; } = Path.GetFullPath(programsRoot);
    public string DataRoot { get; } = Path.GetFullPath(dataRoot);
    public string InstallRoot => Path.Combine(ProgramsRoot, "LorriNix");
    public string UpdatesRoot => Path.Combine(DataRoot, "Updates");
    public string RollbackRoot => Path.Combine(DataRoot, "Rollback");
    public string StagingRoot => Path.Combine(DataRoot, "Staging");
    public string BackupsRoot => Path.Combine(DataRoot, "Backups");
    public string LogsRoot => Path.Combine(DataRoot, "Logs");
    public string InstallationLogsRoot => Path.Combine(LogsRoot, "installation");

    public static ProductPaths ForCurrentUser()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new ProductPaths(Path.Combine(localAppData, "Programs"), Path.Combine(localAppData, "LorriNix"));
    }
}
