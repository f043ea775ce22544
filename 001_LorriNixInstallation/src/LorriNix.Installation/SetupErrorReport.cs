/*
 * Turns the outcome of a report upload into the message the user sees. A result record shows its
 * report reference on success and otherwise goes through the error-code mapping. Server codes
 * first pass through SafeCode, so only short lowercase codes can reach the message text. Any other
 * code counts as absent, and the HTTP status decides instead.
 */
using System.Net;

namespace LorriNix.Installation;

public sealed record SetupErrorReportSendResult(
    bool Succeeded,
    string? ReportId,
    string? ErrorCode,
    HttpStatusCode? StatusCode = null)
{
    /// <summary>
    /// Success shows the report id. Failure passes both status and code, because Describe needs the
    /// status when the code is missing or unknown.
    /// </summary>
    public string Describe() => Succeeded
        ? "Report sent. Reference: " + ReportId
        : SupportReportUploadErrors.Describe(StatusCode, ErrorCode);
}

/// <summary>The error codes a report upload may show, and what they tell the user.</summary>
public static partial class SupportReportUploadErrors
{
    /// <summary>The code when it has the Worker's plain form; anything else is dropped.</summary>
    public static string? SafeCode(string? errorCode) =>
        errorCode is not null && CodePattern().IsMatch(errorCode) ? errorCode : null;

    /// <summary>
    /// Arm order matters. Known codes come first, then a 429 check that runs before the generic
    /// code arm, so an unknown code arriving with 429 still reads as rate limiting. A null code
    /// with status 500 gives "(HTTP 500)", and with no status at all it gives the plain not-sent
    /// text.
    /// </summary>
    public static string Describe(HttpStatusCode? status, string? errorCode) => SafeCode(errorCode) switch
    {
        "invalid_report_size" or "report_too_large" =>
            "The report is larger than the report service accepts. Save the report file and share it on Discord instead.",
        "report_network_unavailable" =>
            "LorriNix could not reach the report service. Check the internet connection, or save the report file instead.",
        "report_service_unavailable" =>
            "The report service is not available right now. Save the report file and try sending it later.",
        "untrusted_redirect" or "invalid_worker_url" or "invalid_worker_response" =>
            "The report service gave an unexpected answer, so nothing was sent. Save the report file instead.",
        "rate_limited" => "Too many reports were sent from this PC. Try again later.",
        _ when status == HttpStatusCode.TooManyRequests => "Too many reports were sent from this PC. Try again later.",
        { } code => $"The report service did not accept the report ({code}). Save the report file instead.",
        null => status is { } value
            ? $"The report service did not accept the report (HTTP {(int)value}). Save the report file instead."
            : "The report was not sent. Save the report file instead."
    };

    /// <summary>
    /// A code must start with a lowercase letter, followed by up to 63 lowercase letters, digits or
    /// underscores, so 64 characters at most. "Report-Error" fails and becomes null.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z][a-z0-9_]{0,63}$")]
    private static partial System.Text.RegularExpressions.Regex CodePattern();
}
