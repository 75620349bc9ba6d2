// Stands in for the sync server (ExternalSyncEndpointUrl, /sync). CyreDor POSTs every payload to
// this one URL with its secret in the x-cyredor-sync-secret header; "syncType" names the work.
// Unlike the licence and billing stand-ins it does the real work, in memory: it keeps what each
// push sends and answers each pull from what was pushed. The phone-side pushes that feed the
// pulls (scanner results, remote commands) are accepted here too.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace CyreDor.StubServer;

public static class SyncServerStub
{
    public const string SecretHeaderName = "x-cyredor-sync-secret";

    public static void Map(WebApplication app, string secret)
    {
        app.MapPost(StubServerApp.SyncPath, async (HttpRequest request) =>
        {
            // An unset secret refuses everything rather than letting every caller in.
            var sent = request.Headers[SecretHeaderName].ToString();
            if (string.IsNullOrEmpty(secret) || !string.Equals(sent, secret, StringComparison.Ordinal))
            {
                return Fail("The sync secret is not valid.", StatusCodes.Status401Unauthorized);
            }

            var body = await StubJson.ReadObjectAsync(request);
            if (body is null)
            {
                return Fail("The request body is not a JSON object.", StatusCodes.Status400BadRequest);
            }

            var store = request.HttpContext.RequestServices.GetRequiredService<SyncStore>();
            var syncType = StubJson.Text(body["syncType"]);
            return syncType switch
            {
                "official_advisory_class" => Pushed(store.KeepLatest(syncType, body, StubJson.Text(body["classInfo"]?["gradeSection"])), CountOf(body, "students")),
                "class_record_classes" => Pushed(store.KeepLatest(syncType, body, string.Empty), CountOf(body, "classes")),
                "cyredor_events" => Pushed(store.KeepLatest(syncType, body, StubJson.Text(body["schoolYear"])), CountOf(body, "events")),
                "student_mobile_login_accounts" or "parent_mobile_login_accounts"
                    => Pushed(store.KeepLatest(syncType, body, StubJson.Text(body["classInfo"]?["gradeSection"])), CountOf(body, "accounts")),
                "subject_teacher_record_to_adviser" => Pushed(store.KeepSubjectTeacherRecords(body), null),
                "subject_teacher_record_link_pull" => Results.Json(store.PullSubjectTeacherRecords(body)),
                "automatic_checker_results" => Pushed(store.KeepCheckerResults(body), null),
                "automatic_checker_results_pull" => Results.Json(store.PullCheckerResults(body)),
                "automatic_checker_results_ack" => Pushed(store.AcknowledgeCheckerResults(body), null),
                "presentation_remote_commands" => Pushed(store.QueueRemoteCommands(body), null),
                "presentation_remote_exchange" => Results.Json(store.ExchangeRemote(body)),
                _ => Fail($"Unknown syncType '{syncType}'.", StatusCodes.Status400BadRequest)
            };
        });
    }

    private static int CountOf(JsonObject body, string listName) => (body[listName] as JsonArray)?.Count ?? 0;

    private static IResult Pushed(int storedCount, int? reportedCount) => Results.Json(new JsonObject
    {
        ["success"] = true,
        ["syncedCount"] = reportedCount ?? storedCount,
        ["message"] = $"Synced {reportedCount ?? storedCount} item(s)."
    });

    private static IResult Fail(string message, int statusCode) => Results.Json(new JsonObject
    {
        ["success"] = false,
        ["syncedCount"] = 0,
        ["message"] = message
    }, statusCode: statusCode);
}
