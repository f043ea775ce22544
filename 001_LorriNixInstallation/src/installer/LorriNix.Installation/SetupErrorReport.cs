using System.Net;

namespace LorriNix.Installation;

public sealed record SetupErrorReportSendResult(
    bool Succeeded,
    string? ReportId,
    string? ErrorCode,
    HttpStatusCode? StatusCode = null)
{
    public string Describe() => Succeeded
        ? "Report sent. Reference: " + ReportId
        : SupportReportUploadErrors.Describe(StatusCode, ErrorCode);
}
