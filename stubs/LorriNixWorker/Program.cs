// Stand-in for the LorriNix Worker, the licence and sign-in service that LorriNix Setup talks to, which cannot be had
// here. As a licence server it refuses every sign-in and every release or update request; nothing passes it. It
// stores the support reports Setup sends, as the Worker would. Run it on loopback only:
//   dotnet run --project stubs/LorriNixWorker -- --urls http://127.0.0.1:8787

var app = WebApplication.CreateBuilder(args).Build();
var reports = Path.GetFullPath(app.Configuration["ReportsFolder"] ?? Path.Combine(AppContext.BaseDirectory, "support-reports"));
const int MaximumReportBytes = 1024 * 1024;

static IResult Refuse(int status, string error, string? reason = null) =>
    Results.Json(reason is null ? new { error } : (object)new { error, reason }, statusCode: status);

// Patreon sign-in: the browser goes back to Setup's loopback listener, and the code exchange is refused.
app.MapGet("/api/setup/auth/start", (string? client_state, int? callback_port) =>
    callback_port is >= 1024 and <= 65535 && !string.IsNullOrWhiteSpace(client_state)
        ? Results.Redirect($"http://127.0.0.1:{callback_port}/?state={Uri.EscapeDataString(client_state)}&code={Guid.NewGuid():N}")
        : Refuse(400, "invalid_setup_auth_request"));
app.MapPost("/api/setup/auth/exchange", () => Refuse(403, "setup_active_paid_membership_required", "patreon_no_membership"));
app.MapPost("/api/setup/auth/manual", () => Refuse(403, "invalid_or_expired_access_code"));
app.MapPost("/api/setup/auth/session", () => Refuse(401, "setup_desktop_session_required"));
app.MapPost("/api/setup/auth/desktop", () => Refuse(401, "setup_desktop_session_required"));
app.MapPost("/api/desktop/session/refresh", () => Refuse(401, "setup_desktop_session_required"));

// Releases and updates need a grant or token that this stand-in never issues.
app.Map("/api/setup/releases/{**path}", () => Refuse(401, "invalid_setup_grant"));
app.Map("/api/setup/setup-exe", () => Refuse(401, "invalid_setup_grant"));
app.Map("/api/v1/updates/{**path}", () => Refuse(401, "invalid_setup_grant"));

// Support reports are taken with or without a grant: a zip of at most 1 MiB, kept in the reports folder.
app.MapPost("/api/setup/support-reports", async (HttpRequest request) =>
{
    if (request.ContentLength > MaximumReportBytes) return Refuse(413, "invalid_report_size");
    using var body = new MemoryStream();
    var buffer = new byte[81920];
    int read;
    while ((read = await request.Body.ReadAsync(buffer)) > 0)
    {
        if (body.Length + read > MaximumReportBytes) return Refuse(413, "invalid_report_size");
        body.Write(buffer, 0, read);
    }
    var report = body.ToArray();
    if (report.Length < 4 || report[0] != 'P' || report[1] != 'K' || report[2] != 3 || report[3] != 4)
        return Refuse(400, "invalid_report");
    var id = Guid.NewGuid().ToString("D");
    Directory.CreateDirectory(reports);
    await File.WriteAllBytesAsync(Path.Combine(reports, id + ".zip"), report);
    return Results.Json(new { ok = true, id }, statusCode: 201);
});

app.MapFallback(() => Refuse(404, "not_found"));
app.Run();
