/*
 * Gathers recent crash records for the product's processes from two Windows sources, the
 * Application event log and the Error Reporting report folders, and merges them into one bounded
 * snapshot. Capture passes each lazy reader to Collect. Collect pulls at most one item past the
 * cap, adds what it got to a shared list, and turns the outcome or a caught exception into a
 * status string for that source. Event-log items are appended first, so when the combined list is
 * cut to twenty they come before report-folder items.
 */
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Text;

namespace LorriNix.Installation;

/// <summary>
/// The product's recent crashes from Windows' own records: Application Error events (ID 1000) and the Windows
/// Error Reporting archive, for LorriNix processes in the last seven days. Off Windows there are none to read.
/// </summary>
public sealed class WindowsCrashEvidenceCollector : ICrashEvidenceCollector
{
    private const int LookbackDays = 7;
    private const int MaximumItems = 20;
    /// <summary>
    /// Names are compared with the process's file name minus its extension, ignoring case, so
    /// "python.exe" or a full path to "LorriNix.Core.exe" also match.
    /// </summary>
    private static readonly string[] Processes = ["LorriNix.Desktop", "LorriNix.Core", "python", "pythonw"];

    public CrashEvidenceSnapshot Capture()
    {
        if (!OperatingSystem.IsWindows()) return new CrashEvidenceSnapshot("unavailable", "unavailable", []);
        var evidence = new List<CrashEvidenceItem>();
        var eventLog = Collect(evidence, ReadEvents);
        var wer = Collect(evidence, ReadWer);
        // Each source may add up to 21 items. For example, 25 events and 3 reports give 21 + 3 =
        // 24 items; the first 20, all events, are kept and the truncation flag is true.
        return new CrashEvidenceSnapshot(eventLog, wer, evidence.Take(MaximumItems).ToArray(), LookbackDays, evidence.Count > MaximumItems);
    }

    private static string Collect(List<CrashEvidenceItem> evidence, Func<IEnumerable<CrashEvidenceItem>> read)
    {
        try
        {
            // Taking one more than the cap lets the status tell "bounded" from "collected" without
            // reading the whole source. Because the readers are lazy iterators, their exceptions
            // surface here inside the try, and nothing from a failed source is added. Other
            // exception types propagate to Capture's caller.
            var found = read().Take(MaximumItems + 1).ToArray();
            evidence.AddRange(found);
            return found.Length == 0 ? "empty" : found.Length > MaximumItems ? "bounded" : "collected";
        }
        catch (UnauthorizedAccessException) { return "denied"; }
        catch (Exception exception) when (exception is IOException or EventLogException or InvalidOperationException) { return "unavailable"; }
    }

    private static bool IsProduct(string process) =>
        Processes.Any(name => Path.GetFileNameWithoutExtension(process).Equals(name, StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<CrashEvidenceItem> ReadEvents()
    {
        if (!OperatingSystem.IsWindows()) yield break;
        // The filter keeps Application Error events with ID 1000 that are at most 7 × 86,400,000 =
        // 604,800,000 ms old, and ReverseDirection returns them newest first, so the cap keeps the
        // most recent.
        var query = new EventLogQuery("Application", PathType.LogName,
            $"*[System[Provider[@Name='Application Error'] and (EventID=1000) and TimeCreated[timediff(@SystemTime) <= {LookbackDays * 86_400_000L}]]]")
        { ReverseDirection = true };
        using var reader = new EventLogReader(query);
        for (var record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
            using (record)
            {
                // Null property values become empty strings, so indexing never meets null. Records
                // with fewer than eight properties are skipped because index 7 is read, and the
                // using block disposes each record even when it is skipped.
                var values = record.Properties.Select(property => property.Value?.ToString() ?? string.Empty).ToArray();
                if (values.Length < 8 || !IsProduct(values[0])) continue;
                // A missing creation time gives an empty timestamp rather than dropping the
                // record.
                yield return new CrashEvidenceItem("event_log", record.TimeCreated?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
                    values[0], values[3], values[6], "Application Error", record.Id, ProcessVersion: values[1], FaultOffset: values[7]);
            }
    }

    private static IEnumerable<CrashEvidenceItem> ReadWer()
    {
        var cutoff = DateTime.UtcNow.AddDays(-LookbackDays);
        // The search covers the machine-wide and per-user folders, each with an archive and a
        // queue, so there are up to four roots and only existing ones are searched. Folders
        // written within seven days are visited newest first.
        var roots = new[] { Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.LocalApplicationData }
            .SelectMany(folder => new[] { "ReportArchive", "ReportQueue" }
                .Select(kind => Path.Combine(Environment.GetFolderPath(folder), "Microsoft", "Windows", "WER", kind)))
            .Where(Directory.Exists);
        foreach (var report in roots.SelectMany(root => Directory.EnumerateDirectories(root, "AppCrash_*"))
                     .Where(folder => Directory.GetLastWriteTimeUtc(folder) >= cutoff)
                     .OrderByDescending(Directory.GetLastWriteTimeUtc))
        {
            var file = Path.Combine(report, "Report.wer");
            if (!File.Exists(file)) continue;
            // Report.wer is read as UTF-16. Each line splits at its first '=', so values may
            // contain '='; lines without one are dropped, and a repeated key keeps its first
            // value.
            var values = File.ReadLines(file, Encoding.Unicode).Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2)
                .GroupBy(pair => pair[0]).ToDictionary(group => group.Key, group => group.First()[1]);
            var process = values.GetValueOrDefault("Sig[0].Value", string.Empty);
            if (!IsProduct(process)) continue;
            // EventTime is parsed as a FILETIME, a count of 100-ns ticks since 1601 in UTC. If it
            // is absent or not a number, the report folder's last-write time is used.
            var time = long.TryParse(values.GetValueOrDefault("EventTime"), out var fileTime) ? DateTime.FromFileTimeUtc(fileTime) : Directory.GetLastWriteTimeUtc(report);
            yield return new CrashEvidenceItem("wer", time.ToString("O", CultureInfo.InvariantCulture), process,
                values.GetValueOrDefault("Sig[3].Value", string.Empty), values.GetValueOrDefault("Sig[6].Value", string.Empty),
                values.GetValueOrDefault("EventType", "APPCRASH"), TimestampBasis: "Windows Error Reporting EventTime",
                ProcessVersion: values.GetValueOrDefault("Sig[1].Value"), FaultOffset: values.GetValueOrDefault("Sig[7].Value"));
        }
    }
}
