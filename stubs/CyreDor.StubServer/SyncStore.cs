// Memory of the stand-in sync server: what each push sent, kept until the process ends.
using System.Text.Json.Nodes;

namespace CyreDor.StubServer;

public sealed class SyncStore
{
    private static readonly TimeSpan DefaultCommandLifetime = TimeSpan.FromMinutes(1);

    private readonly object gate = new();
    private readonly Dictionary<string, JsonObject> latestPushes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, JsonObject>> recordsByLinkCode = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, JsonObject>> checkerResultsByTeacher = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<JsonObject>> remoteCommandsBySession = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, JsonObject> remoteStateBySession = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whole-list pushes replace the previous push of the same kind from the same teacher (and
    /// class, where there is one). Returns how many such lists are kept.
    /// </summary>
    public int KeepLatest(string syncType, JsonObject body, string scope)
    {
        lock (gate)
        {
            latestPushes[$"{syncType}|{TeacherKey(body)}|{scope}"] = (JsonObject)body.DeepClone();
            return latestPushes.Count;
        }
    }

    /// <summary>
    /// Keeps each record under its link code; a record with the same record key (or class index)
    /// replaces the earlier one. Records without a link code cannot be pulled and are skipped.
    /// </summary>
    public int KeepSubjectTeacherRecords(JsonObject body)
    {
        var kept = 0;
        lock (gate)
        {
            foreach (var record in Objects(body["records"]))
            {
                var linkCode = NormalizeCode(StubJson.Text(record["linkCode"]));
                if (linkCode.Length == 0)
                {
                    continue;
                }

                var recordKey = StubJson.Text(record["recordKey"]);
                if (recordKey.Length == 0)
                {
                    recordKey = $"{TeacherKey(body)}|{record["classIndex"]?.ToJsonString()}";
                }

                if (!recordsByLinkCode.TryGetValue(linkCode, out var records))
                {
                    recordsByLinkCode[linkCode] = records = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
                }

                records[recordKey] = (JsonObject)record.DeepClone();
                kept++;
            }
        }

        return kept;
    }

    public JsonObject PullSubjectTeacherRecords(JsonObject body)
    {
        var records = new JsonArray();
        lock (gate)
        {
            foreach (var linkCode in Strings(body["linkCodes"]).Select(NormalizeCode).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (recordsByLinkCode.TryGetValue(linkCode, out var kept))
                {
                    foreach (var record in kept.Values)
                    {
                        records.Add(record.DeepClone());
                    }
                }
            }
        }

        return new JsonObject
        {
            ["success"] = true,
            ["message"] = $"Found {records.Count} subject teacher record(s).",
            ["records"] = records
        };
    }

    /// <summary>
    /// The scanner app's push: results for one teacher, each with its own resultId (one is given
    /// when missing).
    /// </summary>
    public int KeepCheckerResults(JsonObject body)
    {
        var kept = 0;
        lock (gate)
        {
            var teacher = TeacherKey(body);
            if (!checkerResultsByTeacher.TryGetValue(teacher, out var results))
            {
                checkerResultsByTeacher[teacher] = results = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
            }

            foreach (var result in Objects(body["results"]))
            {
                var copy = (JsonObject)result.DeepClone();
                var resultId = StubJson.Text(copy["resultId"]);
                if (resultId.Length == 0)
                {
                    copy["resultId"] = resultId = Guid.NewGuid().ToString("N");
                }

                results[resultId] = copy;
                kept++;
            }
        }

        return kept;
    }

    /// <summary>
    /// Results kept for the teacher whose class index is among the requested classes; they stay
    /// until acknowledged.
    /// </summary>
    public JsonObject PullCheckerResults(JsonObject body)
    {
        var classIndexes = Objects(body["classes"])
            .Select(item => item["classIndex"]?.ToJsonString() ?? string.Empty)
            .ToHashSet(StringComparer.Ordinal);
        var results = new JsonArray();
        lock (gate)
        {
            if (checkerResultsByTeacher.TryGetValue(TeacherKey(body), out var kept))
            {
                foreach (var result in kept.Values.Where(result => classIndexes.Contains(result["classIndex"]?.ToJsonString() ?? string.Empty)))
                {
                    results.Add(result.DeepClone());
                }
            }
        }

        return new JsonObject
        {
            ["success"] = true,
            ["message"] = $"Found {results.Count} checker result(s).",
            ["results"] = results
        };
    }

    public int AcknowledgeCheckerResults(JsonObject body)
    {
        lock (gate)
        {
            return checkerResultsByTeacher.TryGetValue(TeacherKey(body), out var kept)
                ? Strings(body["resultIds"]).Count(kept.Remove)
                : 0;
        }
    }

    /// <summary>
    /// The phone's push: commands for one presentation session. A command without an id or an
    /// expiry gets one.
    /// </summary>
    public int QueueRemoteCommands(JsonObject body)
    {
        var sessionId = StubJson.Text(body["sessionId"]);
        var queued = 0;
        lock (gate)
        {
            if (!remoteCommandsBySession.TryGetValue(sessionId, out var queue))
            {
                remoteCommandsBySession[sessionId] = queue = new List<JsonObject>();
            }

            foreach (var command in Objects(body["commands"]))
            {
                var copy = (JsonObject)command.DeepClone();
                if (StubJson.Text(copy["commandId"]).Length == 0)
                {
                    copy["commandId"] = Guid.NewGuid().ToString();
                }

                if (copy["expiresAt"] is null)
                {
                    copy["expiresAt"] = DateTimeOffset.UtcNow.Add(DefaultCommandLifetime).ToString("O");
                }

                queue.Add(copy);
                queued++;
            }
        }

        return queued;
    }

    /// <summary>
    /// The presenter's poll: acknowledged commands leave the queue, the slide state is kept for the
    /// phone, and the commands still queued for the session are returned. An inactive poll ends
    /// the session.
    /// </summary>
    public JsonObject ExchangeRemote(JsonObject body)
    {
        var sessionId = StubJson.Text(body["sessionId"]);
        var acknowledged = Objects(body["acknowledgements"])
            .Select(ack => StubJson.Text(ack["commandId"]))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var commands = new JsonArray();
        lock (gate)
        {
            if (remoteCommandsBySession.TryGetValue(sessionId, out var queue))
            {
                queue.RemoveAll(command => acknowledged.Contains(StubJson.Text(command["commandId"])));
                foreach (var command in queue)
                {
                    commands.Add(command.DeepClone());
                }
            }

            if (body["active"]?.GetValue<bool>() == false)
            {
                remoteCommandsBySession.Remove(sessionId);
                remoteStateBySession.Remove(sessionId);
            }
            else
            {
                remoteStateBySession[sessionId] = (JsonObject)body.DeepClone();
            }
        }

        return new JsonObject
        {
            ["success"] = true,
            ["message"] = $"{commands.Count} command(s) queued.",
            ["commands"] = commands
        };
    }

    private static string TeacherKey(JsonObject body)
    {
        var username = StubJson.Text(body["teacher"]?["username"]);
        return (username.Length > 0 ? username : StubJson.Text(body["teacher"]?["email"])).ToLowerInvariant();
    }

    private static string NormalizeCode(string code) => code.Replace(" ", string.Empty).Replace("-", string.Empty).ToUpperInvariant();

    private static IEnumerable<JsonObject> Objects(JsonNode? node) => (node as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();

    private static IEnumerable<string> Strings(JsonNode? node)
        => (node as JsonArray)?.Select(StubJson.Text).Where(text => text.Length > 0) ?? Enumerable.Empty<string>();
}
