// Stand-in for BrariVia's server: the room calculations route of the add-in's "Import Calculations from BrariVia"
// command, GET /api/cli/proxy/projects/{project}/room-calculations/. Per server instance it holds each project's
// per-room HCAI/ASHRAE calculation values (a test sets them with SetRoom, keyed by revit_space_unique_id). The route
// answers one record per room the exporter uploaded to the project (the room's id and identity, with the values held
// for it), then the records held for rooms not uploaded, as held.
using System.Text.Json.Nodes;

namespace BrariViaServer
{
    public sealed class CalculationsRoutes : IServerArea
    {
        // The uploaded room's fields a calculation record carries (RoomCalculationData's identity and geometry).
        static readonly string[] RoomFields =
        {
            "id", "name", "number", "internal_number", "revit_space_unique_id", "revit_level_name", "revit_department",
            "revit_sync_status", "area", "room_height"
        };

        readonly Dictionary<int, List<JsonObject>> rooms = new Dictionary<int, List<JsonObject>>();
        readonly object gate = new object();
        int nextId;

        /// <summary>Adds a room's calculation record to a project, or replaces the one with the same revit_space_unique_id
        /// (keeping its id); returns the record's id.</summary>
        public int SetRoom(int project, JsonObject record)
        {
            lock (gate)
            {
                if (!rooms.TryGetValue(project, out var list)) rooms[project] = list = new List<JsonObject>();
                string key = (string)record["revit_space_unique_id"];
                int index = list.FindIndex(r => key != null && (string)r["revit_space_unique_id"] == key);
                var copy = (JsonObject)record.DeepClone();
                copy["id"] = index < 0 ? ++nextId : (int)list[index]["id"];
                if (index < 0) list.Add(copy); else list[index] = copy;
                return (int)copy["id"];
            }
        }

        public void Map(ServerApp server, RouteGroupBuilder proxy)
        {
            proxy.MapGet("/projects/{project:int}/room-calculations/", (int project) =>
            {
                if (server.Store.FindProject(project) == null) return Results.Json(new { detail = "Not found." }, statusCode: 404);
                IReadOnlyList<JsonObject> uploaded = server.Area<ExporterRoutes>().Rooms(project);
                lock (gate)
                {
                    var held = rooms.TryGetValue(project, out var list) ? list : new List<JsonObject>();
                    var answer = new JsonArray();
                    foreach (JsonObject room in uploaded)
                    {
                        var record = new JsonObject();
                        foreach (string field in RoomFields) record[field] = room[field]?.DeepClone();
                        var values = held.FirstOrDefault(r => (string)r["revit_space_unique_id"] == (string)room["revit_space_unique_id"]);
                        foreach (var (field, value) in values ?? new JsonObject())
                            if (!record.ContainsKey(field)) record[field] = value?.DeepClone();
                        answer.Add(record);
                    }
                    foreach (JsonObject record in held.Where(r => !uploaded.Any(room => (string)room["revit_space_unique_id"] == (string)r["revit_space_unique_id"])))
                        answer.Add(record.DeepClone());
                    return Results.Json(answer);
                }
            });
        }
    }
}
