// Stand-in for BrariVia's server: the exporter's revit/import/ route. Rooms and zones are kept per project; a room is
// upserted by its Revit space unique id (numbered on creation) and the answer is {created, updated, total} for the rooms sent.
using System.Text.Json.Nodes;

namespace BrariViaServer
{
    public sealed class ExporterRoutes : IServerArea
    {
        readonly object sync = new object();
        readonly Dictionary<int, List<JsonObject>> rooms = new Dictionary<int, List<JsonObject>>();
        readonly Dictionary<int, List<string>> zones = new Dictionary<int, List<string>>();
        int nextRoomId = 1;

        /// <summary>The rooms stored for a project, as last sent (plus their ids).</summary>
        public IReadOnlyList<JsonObject> Rooms(int project) { lock (sync) return rooms.TryGetValue(project, out var list) ? list.ToList() : new List<JsonObject>(); }

        public IReadOnlyList<string> Zones(int project) { lock (sync) return zones.TryGetValue(project, out var list) ? list.ToList() : new List<string>(); }

        public void Map(ServerApp server, RouteGroupBuilder proxy)
        {
            proxy.MapPost("/revit/import/", async (HttpRequest request) =>
            {
                var body = await AuthRoutes.Body(request) as JsonObject;
                if (body?["rooms"] is not JsonArray sent || sent.Count == 0)
                    return Results.Json(new { rooms = new[] { "This list may not be empty." } }, statusCode: 400);
                var errors = new List<string>();
                foreach (var room in sent)
                {
                    int? project = room?["project"] is JsonValue p && p.TryGetValue(out int id) ? id : null;
                    if (project == null || server.Store.FindProject(project.Value) == null) errors.Add("project: Invalid pk - object does not exist.");
                    if (!(room?["revit_space_unique_id"] is JsonValue u && u.TryGetValue(out string uid) && !string.IsNullOrWhiteSpace(uid)))
                        errors.Add("revit_space_unique_id: This field is required.");
                }
                if (errors.Count > 0) return Results.Json(new { rooms = errors.Distinct() }, statusCode: 400);
                var created = new JsonArray();
                var updated = new JsonArray();
                lock (sync)
                {
                    foreach (var zone in body["zones"] as JsonArray ?? new JsonArray())
                    {
                        int project = (int)zone["project"];
                        if (!zones.TryGetValue(project, out var names)) zones[project] = names = new List<string>();
                        if (!names.Contains((string)zone["name"])) names.Add((string)zone["name"]);
                    }
                    foreach (JsonObject room in sent.Select(r => r.DeepClone()).Cast<JsonObject>())
                    {
                        int project = (int)room["project"];
                        if (!rooms.TryGetValue(project, out var list)) rooms[project] = list = new List<JsonObject>();
                        var existing = list.FindIndex(r => (string)r["revit_space_unique_id"] == (string)room["revit_space_unique_id"]);
                        room["id"] = existing >= 0 ? (int)list[existing]["id"] : nextRoomId++;
                        if (existing >= 0) list[existing] = room; else list.Add(room);
                        var answer = new JsonObject
                        {
                            ["id"] = (int)room["id"], ["name"] = (string)room["name"], ["number"] = (string)room["number"],
                            ["area"] = (double)room["area"], ["zones"] = new JsonArray(),
                            ["project"] = new JsonObject { ["id"] = project, ["name"] = server.Store.FindProject(project).Name }
                        };
                        (existing >= 0 ? updated : created).Add(answer);
                    }
                    return Results.Json(new JsonObject { ["created"] = created, ["updated"] = updated, ["total"] = created.Count + updated.Count });
                }
            });
        }
    }
}
