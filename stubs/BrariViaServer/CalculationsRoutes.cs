// Stand-in for BrariVia's server: the room calculations route of the add-in's "Import Calculations from BrariVia"
// command, GET /api/cli/proxy/projects/{project}/room-calculations/. Per server instance it holds each project's
// per-room HCAI/ASHRAE calculation records (a test or the web app sets them with SetRoom) and returns them as held.
using System.Text.Json.Nodes;

namespace BrariViaServer
{
    public sealed class CalculationsRoutes : IServerArea
    {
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
                lock (gate)
                    return Results.Json(new JsonArray((rooms.TryGetValue(project, out var list) ? list : new List<JsonObject>())
                        .Select(r => (JsonNode)r.DeepClone()).ToArray()));
            });
        }
    }
}
