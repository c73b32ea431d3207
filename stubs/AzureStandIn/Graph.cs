// Stand-in for Microsoft Graph's v1.0 directory paths that IdentityProviderLibrary requests (see
// Program.cs): domains; users and groups with $select, $top, $orderby, $count and a $filter of the
// form `property eq 'value'`; one user by id or user principal name; a group's members cast to
// users or groups; memberOf and transitiveMemberOf; paging by @odata.nextLink ($skiptoken); and
// users/delta with its @odata.deltaLink ($deltatoken) giving only what changed since. Every answer
// is computed from the directory data file; a request without a valid bearer token gets 401.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Extensions;

static class Graph
{
    /// <summary>One round of users/delta: its items, paged out, and the snapshot its deltaLink compares with.</summary>
    private record DeltaRound(List<JsonObject> Items, Dictionary<string, string> Snapshot, string[] Select);

    private static readonly ConcurrentDictionary<string, DeltaRound> DeltaRounds = new();
    private static readonly Regex EqFilter = new(@"^\s*(\w+)\s+eq\s+'((?:[^']|'')*)'\s*$");

    public static void Map(WebApplication app, DirectoryData directory, TokenIssuer tokens)
    {
        app.MapGet("/v1.0/{**path}", (HttpRequest r, string path) =>
        {
            if (tokens.Validate(r) == null)
                return Error(401, "InvalidAuthenticationToken", "Access token is empty or not valid.");
            var dir = directory.Load();
            var users = dir["users"]!.AsArray().Select(u => u!.AsObject()).ToList();
            var groups = dir["groups"]!.AsArray().Select(g => g!.AsObject()).ToList();
            int pageSize = (int?)dir["pageSize"] ?? 100;
            string[] s = path.Split('/', StringSplitOptions.RemoveEmptyEntries);

            switch (s)
            {
                case ["domains"]:
                    return Results.Json(new JsonObject { ["value"] = new JsonArray(dir["domains"]!.AsArray().Select(d => d!.DeepClone()).ToArray()) });
                case ["users"]:
                    return List(r, users, pageSize);
                case ["groups"]:
                    return List(r, groups, pageSize);
                case ["users", "delta"]:
                    return Delta(r, users, pageSize);
                case ["users", var key]:
                    var user = users.FirstOrDefault(u => Is(u, "id", key) || Is(u, "userPrincipalName", key));
                    return user == null ? NotFound(key) : Results.Json(Project(user, Select(r)));
                case ["groups", var groupId, "members", var cast]:
                    var group = groups.FirstOrDefault(g => Is(g, "id", groupId));
                    if (group == null)
                        return NotFound(groupId);
                    var memberIds = Members(group);
                    return cast switch
                    {
                        "microsoft.graph.user" => List(r, users.Where(u => memberIds.Contains((string)u["id"]!)).ToList(), pageSize),
                        "microsoft.graph.group" => List(r, groups.Where(g => memberIds.Contains((string)g["id"]!)).ToList(), pageSize),
                        _ => Error(400, "Request_BadRequest", $"Unsupported type cast '{cast}'.")
                    };
                // memberOf here lists only groups, in one unpaged response. Graph also lists
                // directory roles and administrative units, and pages the result with nextLink.
                case ["users" or "groups", var id, "memberOf" or "transitiveMemberOf"]:
                    var self = (s[0] == "users" ? users : groups).FirstOrDefault(o => Is(o, "id", id));
                    if (self == null)
                        return NotFound(id);
                    var parents = Parents(groups, id, s[2] == "transitiveMemberOf");
                    var select = Select(r);
                    return Results.Json(new JsonObject
                    {
                        ["value"] = new JsonArray(parents.Select(p =>
                        {
                            var item = new JsonObject { ["@odata.type"] = "#microsoft.graph.group" };
                            foreach (var field in Project(p, select))
                                item[field.Key] = field.Value?.DeepClone();
                            return (JsonNode)item;
                        }).ToArray())
                    });
                // groups/{id}/members without a type cast also lands here and gets 400, whereas
                // Graph serves it.
                default:
                    return Error(400, "Request_BadRequest", $"Unsupported path '{path}'.");
            }
        });
    }

    private static bool Is(JsonObject o, string field, string value) => o[field] is JsonValue v && v.TryGetValue(out string? text) && string.Equals(text, value, StringComparison.OrdinalIgnoreCase);

    private static HashSet<string> Members(JsonObject group) => (group["members"]?.AsArray() ?? new JsonArray()).Select(m => (string)m!).ToHashSet();

    /// <summary>The groups that hold id directly, or also through other groups.</summary>
    private static List<JsonObject> Parents(List<JsonObject> groups, string id, bool transitive)
    {
        var found = new List<JsonObject>();
        var pending = new Queue<string>(new[] { id });
        while (pending.Count > 0)
        {
            string child = pending.Dequeue();
            foreach (var g in groups.Where(g => Members(g).Contains(child) && !found.Contains(g)))
            {
                found.Add(g);
                if (transitive)
                    pending.Enqueue((string)g["id"]!);
            }
        }
        return found;
    }

    private static string[] Select(HttpRequest r) => r.Query["$select"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToArray();

    /// <summary>The selected fields of an object (null where it has none), or all but its members.</summary>
    private static JsonObject Project(JsonObject o, string[] select)
    {
        var result = new JsonObject();
        // With no $select, every stored field except members and roles is returned, unlike Graph,
        // which returns a default set of properties.
        foreach (string field in select.Length > 0 ? select : o.Select(p => p.Key).Where(k => k != "members" && k != "roles").ToArray())
            result[field] = o[field]?.DeepClone();
        return result;
    }

    /// <summary>$filter, $orderby, $count, $top and $skiptoken over a collection, then $select.</summary>
    private static IResult List(HttpRequest r, List<JsonObject> items, int pageSize)
    {
        string filter = r.Query["$filter"].ToString();
        if (filter.Length > 0)
        {
            // Only a single `property eq 'value'` is accepted, and anything else gets 400. Graph
            // also accepts and, or, startswith and other operators.
            var m = EqFilter.Match(filter);
            if (!m.Success)
                return Error(400, "Request_UnsupportedQuery", $"Unsupported filter '{filter}'.");
            items = items.Where(o => Is(o, m.Groups[1].Value, m.Groups[2].Value.Replace("''", "'"))).ToList();
        }
        string[] order = r.Query["$orderby"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (order.Length > 0)
        {
            Func<JsonObject, string> sortKey = o => o[order[0]] is JsonValue v && v.TryGetValue(out string? t) ? t : "";
            items = (order.Length > 1 && order[1] == "desc" ? items.OrderByDescending(sortKey, StringComparer.OrdinalIgnoreCase) : items.OrderBy(sortKey, StringComparer.OrdinalIgnoreCase)).ToList();
        }
        int top = int.TryParse(r.Query["$top"], out int t2) && t2 > 0 ? Math.Min(t2, pageSize) : pageSize;
        // $skiptoken here is the plain numeric offset of the next item, unlike Graph, whose skip
        // tokens are opaque.
        int skip = int.TryParse(r.Query["$skiptoken"], out int s2) ? s2 : 0;
        var select = Select(r);
        var page = new JsonObject { ["value"] = new JsonArray(items.Skip(skip).Take(top).Select(o => (JsonNode)Project(o, select)).ToArray()) };
        // $count is honoured without the ConsistencyLevel: eventual header, which Graph requires
        // for $count on directory objects.
        if (r.Query["$count"] == "true")
            page["@odata.count"] = items.Count;
        if (skip + top < items.Count)
        {
            var query = new QueryBuilder(r.Query.Where(q => q.Key != "$skiptoken")) { { "$skiptoken", (skip + top).ToString() } };
            page["@odata.nextLink"] = $"{r.Scheme}://{r.Host}{r.Path}{query}";
        }
        return Results.Json(page);
    }

    /// <summary>
    /// users/delta: a first round gives every user; a deltaLink gives the users added or changed
    /// since its round and the deleted ones as just id and @removed; each round is paged by nextLink.
    /// </summary>
    private static IResult Delta(HttpRequest r, List<JsonObject> users, int pageSize)
    {
        string skipToken = r.Query["$skiptoken"].ToString(), deltaToken = r.Query["$deltatoken"].ToString();
        string roundId;
        int offset = 0;
        if (skipToken.Length > 0)
        {
            string[] parts = skipToken.Split('.');
            if (parts.Length != 2 || !DeltaRounds.ContainsKey(parts[0]) || !int.TryParse(parts[1], out offset))
                return Error(400, "Request_BadRequest", "Invalid $skiptoken.");
            roundId = parts[0];
        }
        else
        {
            DeltaRound? previous = null;
            if (deltaToken.Length > 0 && !DeltaRounds.TryGetValue(deltaToken, out previous))
                return Error(400, "Request_BadRequest", "Invalid $deltatoken.");
            var select = previous?.Select ?? Select(r);
            var current = users.ToDictionary(u => (string)u["id"]!, u => Project(u, select));
            var snapshot = current.ToDictionary(c => c.Key, c => c.Value.ToJsonString());
            var items = current.Where(c => previous == null || !previous.Snapshot.TryGetValue(c.Key, out string? before) || before != snapshot[c.Key])
                .Select(c => c.Value).ToList();
            if (previous != null)
                items.AddRange(previous.Snapshot.Keys.Where(id => !current.ContainsKey(id))
                    .Select(id => new JsonObject { ["id"] = id, ["@removed"] = new JsonObject { ["reason"] = "deleted" } }));
            roundId = Guid.NewGuid().ToString("N");
            DeltaRounds[roundId] = new DeltaRound(items, snapshot, select);
        }

        var round = DeltaRounds[roundId];
        int top = int.TryParse(r.Query["$top"], out int t) && t > 0 ? Math.Min(t, pageSize) : pageSize;
        var page = new JsonObject { ["value"] = new JsonArray(round.Items.Skip(offset).Take(top).Select(o => o.DeepClone()).ToArray()) };
        string link = $"{r.Scheme}://{r.Host}/v1.0/users/delta";
        if (offset + top < round.Items.Count)
            page["@odata.nextLink"] = $"{link}?$skiptoken={roundId}.{offset + top}&$top={top}";
        else
            page["@odata.deltaLink"] = $"{link}?$deltatoken={roundId}";
        return Results.Json(page);
    }

    private static IResult NotFound(string id) => Error(404, "Request_ResourceNotFound", $"Resource '{id}' does not exist or one of its queried reference-property objects are not present.");

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);
}
