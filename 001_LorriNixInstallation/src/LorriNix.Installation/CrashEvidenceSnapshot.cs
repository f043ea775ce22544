namespace LorriNix.Installation;

/// <summary>Bounded crash-evidence metadata for a support bundle.</summary>
/// <param name="EventLogStatus">Status of the bounded Windows Event Log query.</param>
/// <param name="WerStatus">Status of the bounded WER report directory scan.</param>
/// <param name="Evidence">Collected metadata items.</param>
/// <param name="LookbackDays">The bounded look-back window applied.</param>
/// <param name="Bounded">True when the collection volume limit was applied.</param>
/// <param name="MemoryDumpsIncluded">True when memory dumps are included; false by default.</param>
/// <param name="DisplayDriverStatus">DxDiag display-driver status when available.</param>
public sealed record CrashEvidenceSnapshot(
    string EventLogStatus,
    string WerStatus,
    IReadOnlyList<CrashEvidenceItem> Evidence,
    int LookbackDays = 7,
    bool Bounded = true,
    bool MemoryDumpsIncluded = false,
    string DisplayDriverStatus = "unavailable")
{
    public string EventLogReason => StatusReason(EventLogStatus);
    public string WerReason => StatusReason(WerStatus);
    public string DisplayDriverReason => StatusReason(DisplayDriverStatus);
    /// <summary>
    /// Fixed text, shown beside the reasons so that an empty evidence list is not read as proof
    /// that no crash happened.
    /// </summary>
    public string Interpretation => "No evidence does not rule out a crash. Controlled EXIT/FAILED log symptoms are separate from Windows crash evidence.";

    /// <summary>
    /// Any status not listed here falls to the last arm, including the DisplayDriverStatus default
    /// "unavailable". A new status string needs its own arm, or it will read as unreadable.
    /// </summary>
    private static string StatusReason(string status) => status switch
    {
        "collected" => "Relevant recent crash metadata was collected.",
        "empty" => "No relevant recent crash evidence was found within the collection bounds.",
        "denied" => "Windows refused read access to the source.",
        "timeout" => "The source exceeded the collection time limit.",
        "bounded" => "The collection volume limit was reached; additional evidence may exist.",
        "partial_denied" => "Some evidence was collected; Windows refused access to other folders.",
        "partial_unavailable" => "Some evidence was collected; other source folders could not be read.",
        _ => "The source could not be read or is not available on this platform."
    };
}
